using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.Templating.Internal;

// Renders one OpenXML region — a list of sibling elements such as a document
// region or a header/footer body — against a resolution scope: walks the
// parsed node tree, substituting field tokens and images, resolving {#each},
// {#if}, {#unless} blocks' element scopes against the scope element, and
// removing unmatched tokens. Aggregate tokens are substituted too, via
// AggregateHelper. The caller supplies the image-embedding callback (an
// AddImagePart for the document part).
internal static class TemplateRegionRenderer
{
    public static void RenderRegion(
        IReadOnlyList<OpenXmlElement> roots,
        JsonElement scope,
        TemplateContext context,
        AddImagePart addImagePart,
        ref int nextDrawingId)
    {
        // {#if}/{#unless} blocks that sit inline inside one paragraph and are
        // falsy are collected first: their whole span, tags and content, is
        // cut from the paragraph text, and they are left out of element-level
        // resolution.
        IReadOnlyList<TemplateNode> nodes = TemplateAstParser.Parse(roots);
        // Falsy inline blocks are decided before any text is rewritten, while the open and close
        // tag offsets still match the paragraph.
        var inlineFalsy = CollectInlineFalsyConditionals(nodes, scope, context);

        // Leaves and tags are rendered before blocks are resolved, so block elements are cloned or
        // removed with tag text already stripped.
        RenderLeavesAndStripTags(nodes, scope, context, addImagePart, inlineFalsy, ref nextDrawingId);

        foreach (var node in nodes)
        {
            // Inline falsy blocks were already cut as text; resolving them again would remove the
            // whole paragraph, including the surrounding text.
            if (node is BlockNode block && !inlineFalsy.Contains(block))
                ResolveBlock(block, scope, context, addImagePart, ref nextDrawingId);
        }
    }

    // Renders every top-level field/aggregate/image token and removes every
    // top-level block tag, grouped by the paragraph containing them, in
    // descending flat order so earlier tokens' flat indices stay valid while
    // later ones are rewritten. An inline falsy block is queued as a single
    // tag reaching from its open tag to the end of its close tag, so its
    // content is removed together with its tags.
    private static void RenderLeavesAndStripTags(
        IReadOnlyList<TemplateNode> nodes,
        JsonElement scope,
        TemplateContext context,
        AddImagePart addImagePart,
        ISet<BlockNode> inlineFalsy,
        ref int nextDrawingId)
    {
        var byParagraph = new Dictionary<Paragraph, List<TemplateToken>>();

        void AddPending(TemplateToken token)
        {
            List<TemplateToken> tokens;
            if (!byParagraph.TryGetValue(token.Paragraph, out tokens))
            {
                tokens = new List<TemplateToken>();
                byParagraph[token.Paragraph] = tokens;
            }
            tokens.Add(token);
        }

        foreach (var node in nodes)
        {
            switch (node)
            {
                case FieldLeafNode field:
                    AddPending(field.Token);
                    break;
                case ImageLeafNode image:
                    AddPending(image.Token);
                    break;
                case BlockNode falsyCandidate when inlineFalsy.Contains(falsyCandidate):
                    // Re-typed as a close tag so the default branch removes it with no
                    // substitution; FlatEnd widened to the close tag's end covers the whole span.
                    AddPending(falsyCandidate.OpenToken with { Kind = TemplateTokenKind.IfClose, FlatEnd = falsyCandidate.CloseToken.FlatEnd });
                    break;
                case BlockNode blockNode:
                    AddPending(blockNode.OpenToken);
                    AddPending(blockNode.CloseToken);
                    break;
            }
        }

        foreach (var entry in byParagraph)
        {
            Paragraph paragraph = entry.Key;
            // One map per paragraph, built before any edit; descending order keeps unprocessed
            // offsets valid against it.
            ParagraphCharMap map = ParagraphCharMap.Build(paragraph);
            var touchedRuns = new HashSet<Run>();

            // Descending start order: editing a later token never shifts an earlier token's
            // offsets. Example: tokens at 3 and 20; rewriting 20 first leaves 3 intact.
            foreach (var token in entry.Value.OrderByDescending(t => t.FlatStart).ToList())
            {
                switch (token.Kind)
                {
                    case TemplateTokenKind.Field:
                        JsonElement? fieldValue = PathExpression.Resolve(
                            scope, token.Path, context.OnMissingBlank);
                        string substituted = ValueFormatter.Render(fieldValue, token.Format, context.Culture);
                        ParagraphMutator.Consume(map, token, substituted, touchedRuns);
                        break;

                    case TemplateTokenKind.Aggregate:
                        double aggregate = AggregateHelper.Evaluate(
                            token.AggregateKind!.Value, token.Path, scope,
                            context.Culture, context.OnMissingBlank);
                        // The aggregate goes through a JSON number so it formats like any numeric
                        // field; "R" round-trips the double exactly, so no digits are lost before
                        // formatting.
                        string text;
                        using (var aggregateJson = JsonDocument.Parse(aggregate.ToString("R", CultureInfo.InvariantCulture)))
                        {
                            text = ValueFormatter.Render(aggregateJson.RootElement, token.Format, context.Culture);
                        }
                        ParagraphMutator.Consume(map, token, text, touchedRuns);
                        break;

                    case TemplateTokenKind.Image:
                        ImageTokenRenderer.Render(
                            map, token, context, scope, addImagePart, touchedRuns, ref nextDrawingId);
                        break;

                    default:
                        // Block tag: removed from the paragraph text only
                        // (element-level scope removal handles the rest).
                        ParagraphMutator.Consume(map, token, null, touchedRuns);
                        break;
                }
            }

            // Runs emptied by consumption are removed only after all tokens in the paragraph are
            // done, so no earlier token loses the run it maps to.
            ParagraphMutator.RemoveEmptyRuns(touchedRuns);
        }
    }

    // The {#if}/{#unless} blocks whose open and close tags share one
    // paragraph, whose condition is falsy against the current scope, and
    // whose paragraph still holds text outside the block's span: these are
    // removed as a span of text rather than as whole elements.
    private static ISet<BlockNode> CollectInlineFalsyConditionals(
        IReadOnlyList<TemplateNode> nodes, JsonElement scope, TemplateContext context)
    {
        var set = new HashSet<BlockNode>();
        foreach (var node in nodes)
        {
            if (!(node is BlockNode block)) continue;
            if (block.OpenKind != TemplateTokenKind.IfOpen && block.OpenKind != TemplateTokenKind.UnlessOpen) continue;
            // Blocks spanning paragraphs are always handled at element level.
            if (!ReferenceEquals(block.OpenToken.Paragraph, block.CloseToken.Paragraph)) continue;

            bool truthy = ValueFormatter.IsTruthy(
                PathExpression.Resolve(scope, block.OpenToken.Path, context.OnMissingBlank));
            if (block.OpenKind == TemplateTokenKind.UnlessOpen) truthy = !truthy;
            if (truthy) continue;

            // The block is inline only when some non-blank text of the
            // paragraph lies outside the span from its open tag to its close
            // tag.
            string flattened = ParagraphCharMap.Build(block.OpenToken.Paragraph).Flattened;
            int start = block.OpenToken.FlatStart;
            int end = block.CloseToken.FlatEnd;
            // Guards against offsets outside the flattened text; whitespace alone outside the span
            // does not count, so a paragraph holding only the block is dropped as a whole element.
            bool inline = start >= 0 && end <= flattened.Length && end >= start
                && (flattened.Substring(0, start) + flattened.Substring(end)).Trim().Length > 0;
            if (inline) set.Add(block);
        }
        return set;
    }

    // Resolves one {#each}/{#if}/{#unless} block after its inner tokens have
    // been rendered: determines the governed element unit, then either
    // repeats/empties it (each) or keeps/drops it (if/unless).
    private static void ResolveBlock(
        BlockNode block,
        JsonElement scope,
        TemplateContext context,
        AddImagePart addImagePart,
        ref int nextDrawingId)
    {
        ScopeUnit unit = EachIfScopeResolver.DetermineScope(block.OpenToken, block.CloseToken);

        if (block.OpenKind == TemplateTokenKind.EachOpen)
            ResolveEach(block, unit, scope, context, addImagePart, ref nextDrawingId);
        else
            ResolveIf(block, unit, scope, context, addImagePart, ref nextDrawingId);
    }

    private static void ResolveEach(
        BlockNode block,
        ScopeUnit unit,
        JsonElement scope,
        TemplateContext context,
        AddImagePart addImagePart,
        ref int nextDrawingId)
    {
        JsonElement? resolved = PathExpression.Resolve(scope, block.OpenToken.Path, context.OnMissingBlank);

        List<JsonElement> items;
        if (!resolved.HasValue)
        {
            items = new List<JsonElement>();
        }
        else
        {
            if (resolved.Value.ValueKind != JsonValueKind.Array)
                throw new SolneTorException(
                    ErrorCodes.TemplateEachTargetNotArray,
                    "{#each " + block.OpenToken.Path + "} expects an array, but '" + block.OpenToken.Path
                        + "' resolved to a " + resolved.Value.ValueKind + ".");
            items = resolved.Value.EnumerateArray().ToList();
        }

        // Clones go before the first original element, in order, so each item's copy lands ahead
        // of the originals and the items keep list order.
        OpenXmlElement anchor = unit.Elements[0];
        int rowIndex = 0;
        foreach (var item in items)
        {
            // Checked before each item, with the count of items already rendered.
            context.ThrowIfOutOfTime(rowIndex);
            rowIndex++;

            var clones = unit.Elements.Select(e => (OpenXmlElement)e.CloneNode(true)).ToList();
            foreach (var clone in clones)
                anchor.InsertBeforeSelf(clone);
            // Each copy is rendered with the item as its scope, so fields inside resolve against
            // the item, not the outer data.
            RenderRegion(clones, item, context, addImagePart, ref nextDrawingId);
        }

        // The originals are removed after all copies, leaving nothing for an empty or missing
        // list.
        foreach (var element in unit.Elements)
            element.Remove();
    }

    private static void ResolveIf(
        BlockNode block,
        ScopeUnit unit,
        JsonElement scope,
        TemplateContext context,
        AddImagePart addImagePart,
        ref int nextDrawingId)
    {
        JsonElement? resolved = PathExpression.Resolve(scope, block.OpenToken.Path, context.OnMissingBlank);
        bool truthy = ValueFormatter.IsTruthy(resolved);
        if (block.OpenKind == TemplateTokenKind.UnlessOpen) truthy = !truthy;

        if (truthy)
        {
            // Only a truthy block's content is rendered, so nested tokens in a dropped block are
            // never resolved and cannot raise missing-value errors.
            RenderRegion(unit.Elements, scope, context, addImagePart, ref nextDrawingId);
        }
        else
        {
            foreach (var element in unit.Elements)
                element.Remove();
        }
    }
}
