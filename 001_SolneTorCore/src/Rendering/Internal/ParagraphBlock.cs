/*
 * Paragraph content takes one of two record forms: a list of text lines, or image bytes with a
 * width and height.
 */
using System.Collections.Generic;

namespace SolneTor.Core.Rendering.Internal;

internal abstract record ParagraphBlock;

internal sealed record TextBlock(IReadOnlyList<TextLine> Lines) : ParagraphBlock;

internal sealed record ImageBlock(byte[] Bytes, double WidthPt, double HeightPt) : ParagraphBlock;
