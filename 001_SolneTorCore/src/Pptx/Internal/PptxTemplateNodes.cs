/*
 * Declares two PPTX template node records: a leaf wrapping a single image token, and a block that
 * pairs an opening token and its kind with the matching closing token.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using A = DocumentFormat.OpenXml.Drawing;

namespace SolneTor.Core.Pptx.Internal
{
    internal sealed record PptxImageLeafNode(PptxTemplateToken Token) : PptxTemplateNode;

    internal sealed record PptxBlockNode(
        SolneTor.Core.Templating.Internal.TemplateTokenKind OpenKind,
        PptxTemplateToken OpenToken,
        PptxTemplateToken CloseToken) : PptxTemplateNode;
}
