/*
 * Immutable result that pairs the output bytes with a slide count.
 */
namespace SolneTor.Core.Pptx;

public sealed record TemplatePptxResult(byte[] Content, int SlideCount);
