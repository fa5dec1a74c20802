/*
 * Fills template tags in an OpenXML presentation tree from JSON data, recursing once per block.
 * RenderRegion parses a region into nodes, first replaces every field and strips every block open
 * and close tag at this level, and only then resolves each block. An each-block clones its scope
 * unit once per array item and renders each clone against that item, while an if or unless block
 * either re-renders its unit in the same scope or deletes it. One shape-id counter is passed by
 * reference through every recursion, so each cloned shape gets a fresh id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Presentation;
using SolneTor.Core.Envelope;
using SolneTor.Core.Templating;
using SolneTor.Core.Templating.Internal;
using Table = DocumentFormat.OpenXml.Drawing.Table;
using NonVisualDrawingProperties = DocumentFormat.OpenXml.Presentation.NonVisualDrawingProperties;

namespace SolneTor.Core.Pptx.Internal;

/// <summary>
/// Renders a region of an OpenXML tree against an explicit <see cref="JsonElement"/> scope.
/// </summary>
internal static class PptxRegionRenderer
{
    /// <summary>
    /// Renders roots recursively against an explicit scope element.
    /// Scope is an explicit parameter, not the root data object.
    /// </summary>
    public static void RenderRegion(
        IReadOnlyList<OpenXmlElement> roots,
        JsonElement scope,
        TemplateContext context,
        ref uint nextShapeId)
    {
        IReadOnlyList<PptxTemplateNode> nodes = PptxAstParser.Parse(roots);
        // Tags are stripped before any block is resolved, so the clones made in ResolveEach and
        // the region re-parsed in ResolveIf no longer carry this block's own open and close
        // markers.
        RenderLeavesAndStripTags(nodes, scope, context);
        // Only blocks at this level are resolved here; their inner content is handled when
        // RenderRegion recurses on the block's unit.
        foreach (PptxTemplateNode node in nodes)
        {
            if (node is PptxBlockNode block)
            {
                ResolveBlock(block, scope, context, ref nextShapeId);
            }
        }
    }

    private static void RenderLeavesAndStripTags(
        IReadOnlyList<PptxTemplateNode> nodes,
        JsonElement scope,
        TemplateContext context)
    {
        // Tokens are grouped by paragraph so that each paragraph's char map is built once and all
        // of its edits go through that one map.
        Dictionary<Paragraph, List<PptxTemplateToken>> byParagraph = new();
        void AddPending(PptxTemplateToken token)
        {
            if (!byParagraph.TryGetValue(token.Paragraph, out List<PptxTemplateToken>? values))
            {
                values = new List<PptxTemplateToken>();
                byParagraph[token.Paragraph] = values;
            }

            values.Add(token);
        }

        foreach (PptxTemplateNode node in nodes)
        {
            if (node is PptxFieldLeafNode field)
            {
                AddPending(field.Token);
                continue;
            }

            if (node is PptxImageLeafNode image)
            {
                // Image leaves are not rendered on this path; meeting one aborts the render with
                // an unreachable-state error.
                throw new SolneTorException(TemplateErrorCatalog.UnreachableState, "A missed image leaf reached Slice 02 field rendering: " + image.Token.RawToken + ". Slice 03 owns the picture-insertion seam.");
            }

            if (node is PptxBlockNode block)
            {
                AddPending(block.OpenToken);
                AddPending(block.CloseToken);
            }
        }

        foreach (KeyValuePair<Paragraph, List<PptxTemplateToken>> item in byParagraph)
        {
            PptxParagraphCharMap map = PptxParagraphCharMap.Build(item.Key);
            HashSet<DocumentFormat.OpenXml.Drawing.Run> touched = new();
            // Edits go from the last token to the first so that replacing text never shifts the
            // offsets of tokens still waiting: with tokens at 2–8 and 15–20, replacing 15–20 first
            // leaves 2–8 where it was.
            foreach (PptxTemplateToken token in item.Value.OrderByDescending(t => t.FlatStart).ToList())
            {
                if (token.Kind == TemplateTokenKind.Field)
                {
                    // The path is resolved against the current scope rather than the root data, so
                    // inside an each-block it reads from the current item.
                    JsonElement? value = PathExpression.Resolve(scope, token.Path, context.OnMissingBlank);
                    string rendered = ValueFormatter.Render(value, token.Format, context.Culture);
                    PptxParagraphMutator.Consume(map, token.FlatStart, token.FlatEnd, rendered, touched);
                    continue;
                }

                // Block open and close tags are replaced with nothing; the block's body is dealt
                // with later in ResolveBlock.
                PptxParagraphMutator.Consume(map, token.FlatStart, token.FlatEnd, string.Empty, touched);
            }

            // Empty runs are cleared once per paragraph, after every edit made through the shared
            // map.
            PptxParagraphMutator.RemoveEmptyRuns(touched);
        }
    }

    private static void ResolveBlock(
        PptxBlockNode block,
        JsonElement scope,
        TemplateContext context,
        ref uint nextShapeId)
    {
        // The scope unit is fixed from the tag positions before branching; any open kind other
        // than each, including unless, goes to ResolveIf.
        ScopeUnit unit = PptxScopeResolver.DetermineScope(block.OpenToken, block.CloseToken);
        if (block.OpenKind == TemplateTokenKind.EachOpen)
        {
            ResolveEach(block, unit, scope, context, ref nextShapeId);
            return;
        }

        ResolveIf(block, unit, scope, context, ref nextShapeId);
    }

    private static void ResolveEach(
        PptxBlockNode block,
        ScopeUnit unit,
        JsonElement scope,
        TemplateContext context,
        ref uint nextShapeId)
    {
        JsonElement? resolved = PathExpression.Resolve(scope, block.OpenToken.Path, context.OnMissingBlank);
        List<JsonElement> items;
        // A path that resolves to nothing yields zero items, so the template unit is simply
        // removed; a present value that is not an array is an error naming the path and its JSON
        // kind.
        if (!resolved.HasValue)
        {
            items = new List<JsonElement>();
        }
        else if (resolved.Value.ValueKind != JsonValueKind.Array)
        {
            throw new SolneTorException(TemplateErrorCatalog.EachTargetNotArray, string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                TemplateErrorCatalog.EachTargetNotArray.MessageTemplate,
                block.OpenToken.Path,
                block.OpenToken.Path,
                resolved.Value.ValueKind));
        }
        else
        {
            items = resolved.Value.EnumerateArray().ToList();
        }

        // Clones are inserted before the first template element in item order, so output follows
        // array order and sits where the template was; with three items the unit appears three
        // times ahead of the template, which is then removed.
        OpenXmlElement anchor = unit.Elements[0];
        foreach (JsonElement item in items)
        {
            List<OpenXmlElement> clone = unit.Elements
                .Select(e => e.CloneNode(true))
                .ToList();
            foreach (OpenXmlElement element in clone)
            {
                anchor.InsertBeforeSelf(element);
                // Ids are reassigned after insertion and before the clone is rendered, so nested
                // clones made during rendering draw from a counter already past these ids.
                ReassignShapeIds(element, ref nextShapeId);
            }

            // Each clone is rendered with its own array item as scope.
            RenderRegion(clone, item, context, ref nextShapeId);
        }

        // The template elements are removed last because they served as the insertion anchor.
        foreach (OpenXmlElement element in unit.Elements)
        {
            element.Remove();
        }
    }

    private static void ResolveIf(
        PptxBlockNode block,
        ScopeUnit unit,
        JsonElement scope,
        TemplateContext context,
        ref uint nextShapeId)
    {
        // The condition is read in the outer scope, and unless just inverts it.
        bool condition = ValueFormatter.IsTruthy(PathExpression.Resolve(scope, block.OpenToken.Path, context.OnMissingBlank));
        if (block.OpenKind == TemplateTokenKind.UnlessOpen)
        {
            condition = !condition;
        }

        if (condition)
        {
            // A true condition keeps the unit in place and re-parses it in the same scope; a false
            // one deletes it without rendering.
            RenderRegion(unit.Elements, scope, context, ref nextShapeId);
            return;
        }

        foreach (OpenXmlElement element in unit.Elements)
        {
            element.Remove();
        }
    }

    private static void ReassignShapeIds(OpenXmlElement clone, ref uint nextShapeId)
    {
        // Ids come from the clone's descendants and from the clone itself when it is one; each
        // takes the next counter value, so with the counter at 7 and two matches they become 7 and
        // 8 and the counter ends at 9.
        List<NonVisualDrawingProperties> ids = clone.Descendants<NonVisualDrawingProperties>().ToList();
        if (clone is NonVisualDrawingProperties direct)
        {
            ids.Insert(0, direct);
        }

        foreach (NonVisualDrawingProperties property in ids)
        {
            property.Id = nextShapeId++;
        }
    }

    public static uint NextFreeShapeId(Slide slide)
    {
        // Starting at 1 means a slide with no ids gives 2, while ids 1, 4 and 3 give 5; properties
        // without an Id are skipped.
        uint max = 1;
        foreach (NonVisualDrawingProperties properties in slide.Descendants<NonVisualDrawingProperties>())
        {
            if (properties.Id is not null && properties.Id.Value > max)
            {
                max = properties.Id.Value;
            }
        }

        return max + 1;
    }
}
