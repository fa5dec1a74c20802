/*
 * Renders a whole slide against the root data, starting the shape-id counter above the slide's
 * highest existing id so cloned shapes get new ids.
 */
using System.Text.Json;
using DocumentFormat.OpenXml.Presentation;
using SolneTor.Core.Templating;
using SolneTor.Core.Templating.Internal;

namespace SolneTor.Core.Pptx.Internal;

/// <summary>
/// Slide-root renderer.
/// </summary>
internal static class PptxSlideRenderer
{
    public static void Render(Slide slide, JsonElement data, TemplateContext context)
    {
        uint nextShapeId = PptxRegionRenderer.NextFreeShapeId(slide);
        PptxRegionRenderer.RenderRegion(new[] { slide }, data, context, ref nextShapeId);
    }
}
