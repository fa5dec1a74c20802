using System;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;

namespace SolneTor.Core.Licensing.TrialWatermark;

/// <summary>
/// PowerPoint slide watermark for unlicensed/trial PPTX output.
/// Injects a large diagonal text shape into every slide in the presentation.
/// </summary>
public static class PptxTrialWatermark
{
    public const string WatermarkText = "SOLNETOR TRIAL";

    // Dimensions chosen to cover most slide centres across common slide ratios.
    private const long DefaultSlideWidthEmu  = 9144000L;  // 10 in
    private const long DefaultSlideHeightEmu = 6858000L;  // 7.5 in
    private const long ShapeWidthEmu  = 6858000L;  // 7.5 in
    private const long ShapeHeightEmu = 1371600L;  // 1.5 in

    public static byte[] Apply(byte[] pptxBytes)
    {
        if (pptxBytes is null)
        {
            throw new ArgumentNullException(nameof(pptxBytes));
        }

        using var ms = new MemoryStream();
        ms.Write(pptxBytes, 0, pptxBytes.Length);
        ms.Position = 0;

        using (var presentation = PresentationDocument.Open(ms, true))
        {
            var presentationPart = presentation.PresentationPart
                ?? throw new Envelope.SolneTorException("document read", "Presentation has no content.");

            // Read slide size from presentation part (fallback to default).
            var slideSize = presentationPart.Presentation?.SlideSize;
            // Sizes are in EMU (914400 per inch). The 9144000 by 6858000 fallback is a 10 by 7.5
            // in slide.
            long slideWidth  = slideSize?.Cx?.Value  ?? DefaultSlideWidthEmu;
            long slideHeight = slideSize?.Cy?.Value  ?? DefaultSlideHeightEmu;

            // Centres the shape. On the fallback slide, offsetX = (9144000 - 6858000) / 2 =
            // 1143000 and offsetY = (6858000 - 1371600) / 2 = 2743200. A slide narrower than the
            // shape gives a negative offset, so the shape overhangs both edges.
            long offsetX = (slideWidth  - ShapeWidthEmu)  / 2;
            long offsetY = (slideHeight - ShapeHeightEmu) / 2;

            var slideParts = presentationPart.SlideParts.ToList();
            // An empty presentation is rejected instead of being returned without a watermark.
            if (slideParts.Count == 0)
            {
                throw new Envelope.SolneTorException("pptx watermark", "Presentation has no slides.");
            }

            for (int slideIndex = 0; slideIndex < slideParts.Count; slideIndex++)
            {
                var slidePart = slideParts[slideIndex];
                var slide = slidePart.Slide
                    ?? throw new Envelope.SolneTorException("document read", "Slide has no content.");

                var shapeTree = slide.CommonSlideData?.ShapeTree
                    ?? throw new Envelope.SolneTorException("document read", "Slide has no shape tree.");

                // Generate a unique shape id for this slide.
                uint shapeId = NextShapeId(shapeTree, slideIndex);

                var watermarkShape = BuildWatermarkShape(shapeId, offsetX, offsetY);
                // Appended last, so it draws above every existing shape on the slide.
                shapeTree.AppendChild(watermarkShape);

                slide.Save();
            }
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Returns an id that is above any id already used in the shape tree for this slide.
    /// </summary>
    private static uint NextShapeId(ShapeTree shapeTree, int slideIndex)
    {
        // Covers all descendants, including shapes inside groups. An empty tree yields 0.
        uint maxId = shapeTree.Descendants<NonVisualDrawingProperties>()
            .Select(p => p.Id?.Value ?? 0u)
            .DefaultIfEmpty(0u)
            .Max();

        // The result is never below 900000 + slideIndex. For example, slide 2 whose highest id is
        // 5 gets 900002.
        return Math.Max(maxId + 1, (uint)(900000 + slideIndex));
    }

    /// <summary>
    /// Builds a rotated WordArt-style text shape at the given EMU offsets.
    /// Uses txBody with drawingML text run and rotation applied.
    /// </summary>
    private static Shape BuildWatermarkShape(uint id, long offsetX, long offsetY)
    {
        // Build raw OpenXML via inner XML string to avoid complex SDK nesting issues with
        // A.TextEffect / A.WordArtEffect which are spread across multiple SDK namespaces.
        string shapeXml =
            $"<p:sp xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" " +
            $"xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\">" +
            $"<p:nvSpPr>" +
            $"<p:cNvPr id=\"{id}\" name=\"SolneTorTrialWatermark\"/>" +
            $"<p:cNvSpPr txBox=\"1\"/>" +
            $"<p:nvPr/>" +
            $"</p:nvSpPr>" +
            $"<p:spPr>" +
            $"<a:xfrm>" +
            $"<a:off x=\"{offsetX}\" y=\"{offsetY}\"/>" +
            $"<a:ext cx=\"{ShapeWidthEmu}\" cy=\"{ShapeHeightEmu}\"/>" +
            $"</a:xfrm>" +
            $"<a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom>" +
            $"<a:noFill/>" +
            $"</p:spPr>" +
            $"<p:txBody>" +
            $"<a:bodyPr rot=\"-2700000\" anchor=\"ctr\"><a:normAutofit/></a:bodyPr>" +
            $"<a:lstStyle/>" +
            $"<a:p>" +
            $"<a:pPr algn=\"ctr\"/>" +
            $"<a:r>" +
            $"<a:rPr lang=\"en-US\" sz=\"5400\" b=\"1\">" +
            $"<a:solidFill><a:srgbClr val=\"CC0000\"/></a:solidFill>" +
            $"<a:effectLst>" +
            $"<a:glow rad=\"38100\"><a:srgbClr val=\"FFFFFF\"><a:alpha val=\"40000\"/></a:srgbClr></a:glow>" +
            $"</a:effectLst>" +
            $"</a:rPr>" +
            $"<a:t>{WatermarkText}</a:t>" +
            $"</a:r>" +
            $"</a:p>" +
            $"</p:txBody>" +
            $"</p:sp>";

        // In this XML, rot -2700000 is in 60000ths of a degree, giving -45°. sz 5400 is in
        // hundredths of a point, giving 54 pt. The glow rad 38100 EMU is 3 pt, and alpha 40000 is
        // 40%. WatermarkText is inserted unescaped, so it must stay free of XML markup characters.
        return new Shape(shapeXml);
    }
}
