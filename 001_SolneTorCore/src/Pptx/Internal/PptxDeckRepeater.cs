using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;

using SolneTor.Core.Envelope;
using SolneTor.Core.Templating.Internal;

namespace SolneTor.Core.Pptx.Internal
{
    /// <summary>
    /// Repeats a slide or paired slide range once per element of a collection.
    /// <para>
    /// Block tokens sit in their own slides - the common shape of a real deck.
    /// The block markers are stripped before any slide is cloned, so no clone carries them.
    /// </para>
    /// </summary>
    internal static class PptxDeckRepeater
    {
        /// <summary>
        /// Expands every slide carrying tokens and renders what remains.
        /// </summary>
        /// <param name="presentationPart">The deck whose slides are rewritten.</param>
        /// <param name="data">The root data element; block paths resolve against it.</param>
        /// <param name="context">Markup policy and invariant culture, for rendering tokens.</param>
        /// <returns>How many slides the deck holds after expansion, for reporting.</returns>
        public static int ExpandAndRender(
            PresentationPart presentationPart,
            JsonElement data,
            TemplateContext context)
        {
            // Slides listed in the slide ID list come first, in list order; unlisted slide parts
            // follow, so block indices below refer to presentation order.
            var ordered = OrderedSlideParts(presentationPart);
            if (ordered.Count == 0)
            {
                throw new SolneTorException(
                    ErrorCodes.PptxNoSlides,
                    "A PowerPoint deck must contain at least one slide.");
            }

            // Only blocks whose open and close tokens sit on different slides are returned;
            // same-slide blocks are left for the per-slide render pass.
            var crossSlideBlocks = FindCrossSlideBlocks(ordered);
            if (crossSlideBlocks.Count == 0)
            {
                // The hot path for flat templates: no coordination needed.
                foreach (var part in ordered)
                {
                    RenderSlide(part, data, context);
                }

                return ordered.Count;
            }

            // Remove cross-slide block markers from parts ordered first to ensure cloned parts retain the same template markup as the source.
            foreach (var block in crossSlideBlocks)
            {
                // Markers are removed before cloning because a clone copies the source's saved
                // stream, and a marker left in would be rendered again in every copy.
                StripToken(block.OpenToken);
                StripToken(block.CloseToken);
            }

            foreach (var part in ordered)
            {
                // Saving writes the stripped DOM back to each part's stream; ClonePart reads that
                // stream, not the in-memory slide, so skipping this would clone the markers.
                part.Slide?.Save();
            }

            // Each slide part carries the root element the iteration that
            // renders it inherits. Body-slide repeats inside a clone then
            // resolve against the iteration item, not the deck root.
            var scopeBySlide = new Dictionary<SlidePart, JsonElement>();
            foreach (var part in ordered)
            {
                // Every slide starts scoped to the deck root; clones made by an each block replace
                // this with their item.
                scopeBySlide[part] = data;
            }

            var sequence = new List<SlidePart>(ordered);
            // Blocks are expanded from the last to the first, so a replaced range changes only the
            // indices after it and the indices of earlier blocks still hold.
            foreach (var block in crossSlideBlocks.OrderByDescending(block => block.FirstSlideIndex))
            {
                var range = sequence.GetRange(block.FirstSlideIndex, block.LastSlideIndex - block.FirstSlideIndex + 1);
                // The scope comes from the range's first slide, which is the deck root unless an
                // enclosing expansion rescoped it.
                var scope = scopeBySlide[range[0]];
                var expanded = ExpandBlock(presentationPart, block, range, scope, scopeBySlide, context);
                sequence.RemoveRange(block.FirstSlideIndex, range.Count);
                sequence.InsertRange(block.FirstSlideIndex, expanded);
            }

            foreach (var part in sequence)
            {
                // Rendering waits until every block is expanded, so each clone is filled only once
                // and with its own item.
                RenderSlide(part, scopeBySlide[part], context);
            }

            // The ID list is rebuilt from the final sequence because clones are new parts and
            // deleted sources must no longer be listed.
            RewriteSlideIdList(presentationPart, sequence);
            return sequence.Count;
        }

        private static void RenderSlide(SlidePart part, JsonElement scope, TemplateContext context)
        {
            var slide = part.Slide;
            if (slide is null)
            {
                throw new SolneTorException(
                    ErrorCodes.PptxNoSlides,
                    "The deck contains a slide part with no slide markup.");
            }

            // The slide is saved after rendering so the part's stream holds the filled text.
            PptxSlideRenderer.Render(slide, scope, context);
            slide.Save();
        }

        private static List<SlidePart> ExpandBlock(
            PresentationPart presentationPart,
            CrossSlideBlock block, 
            List<SlidePart> range, 
            JsonElement scope,
            Dictionary<SlidePart, JsonElement> scopeBySlide,
            TemplateContext context)
        {
            var result = new List<SlidePart>();

            if (block.OpenKind == TemplateTokenKind.EachOpen)
            {
                // A missing path comes back as null and yields zero copies, so the block simply
                // disappears; any non-array value is an error.
                var items = PathExpression.Resolve(scope, block.Path, context.OnMissingBlank);
                List<JsonElement> elements;

                if (items is null)
                {
                    elements = new List<JsonElement>();
                }
                else if (items.Value.ValueKind != JsonValueKind.Array)
                {
                    throw new SolneTorException(
                        ErrorCodes.TemplateEachTargetNotArray,
                        $"The '{block.Path}' block expects an array, got {items.Value.ValueKind}.");
                }
                else
                {
                    elements = items.Value.EnumerateArray().ToList();
                }

                // Example: a two-slide range and a three-item array give six slides, in the order
                // A1 B1 A2 B2 A3 B3.
                foreach (var item in elements)
                {
                    // One independent copy of the whole range per item, each scoped
                    // to that item: the fields on it resolve to this item, and a
                    // nested block inside the range sees it as its parent scope.
                    foreach (var source in range)
                    {
                        var clone = ClonePart(presentationPart, source);
                        scopeBySlide[clone] = item;
                        result.Add(clone);
                    }
                }
            }
            else
            {
                // The same truthiness rule the body takes: absent, empty string,
                // zero and false all leave the block out. `unless` is
                // the mirror image - it keeps the block when the value is empty.
                var isTruthy = ValueFormatter.IsTruthy(
                    PathExpression.Resolve(scope, block.Path, context.OnMissingBlank));

                if (block.OpenKind == TemplateTokenKind.UnlessOpen)
                {
                    // Unless inverts the result, so it keeps the block only when the value is
                    // falsy.
                    isTruthy = !isTruthy;
                }

                // A kept block returns its own source parts untouched; only the each path and a
                // dropped if or unless reach the deletion below.
                if (isTruthy)
                {
                    // A kept block keeps its slides as they are.
                    return new List<SlidePart>(range);
                }
            }

            // The pristine source range is never rendered or saved itself - its job is
            // only to be cloned (one copy per item, with any original references intact).
            // Deleting it outright is what keeps an unexpanded range (a falsy `if`, or
            // an `each`) from lingering in the package and presentation as a spurious
            // empty slide.
            foreach (var source in range)
            {
                DeleteSlidePart(presentationPart, source);
                scopeBySlide.Remove(source);
            }

            return result;
        }

        /// <summary>
        /// Creates an independent clone of a slide, carrying everything it references.
        /// </summary>
        private static SlidePart ClonePart(PresentationPart presentationPart, SlidePart source)
        {
            // The new part receives a new relationship ID from the presentation, which
            // RewriteSlideIdList later reads with GetIdOfPart.
            var clone = presentationPart.AddNewPart<SlidePart>();

            using (var stream = source.GetStream(FileMode.Open, FileAccess.Read))
            {
                clone.FeedData(stream);
            }

            // The clone's copied markup refers to the source's relationship IDs, so
            // every relationship is added again under the same ID.
            foreach (var relationship in source.Parts)
            {
                // A notes slide belongs to one slide and points back at it, so each clone gets its
                // own copy pointing at the clone.
                if (relationship.OpenXmlPart is NotesSlidePart notes)
                {
                    var notesClone = clone.AddNewPart<NotesSlidePart>(relationship.RelationshipId);
                    using (var notesStream = notes.GetStream(FileMode.Open, FileAccess.Read))
                    {
                        notesClone.FeedData(notesStream);
                    }

                    foreach (var notesRelationship in notes.Parts)
                    {
                        notesClone.AddPart(notesRelationship.OpenXmlPart is SlidePart ? clone : notesRelationship.OpenXmlPart, notesRelationship.RelationshipId);
                    }

                    continue;
                }

                // The same target part is shared rather than copied, so layouts and images are
                // referenced by both source and clone.
                clone.AddPart(relationship.OpenXmlPart, relationship.RelationshipId);
            }

            foreach (var relationship in source.ExternalRelationships)
            {
                clone.AddExternalRelationship(relationship.RelationshipType, relationship.Uri, relationship.Id);
            }

            foreach (var relationship in source.HyperlinkRelationships)
            {
                clone.AddHyperlinkRelationship(relationship.Uri, relationship.IsExternal, relationship.Id);
            }

            return clone;
        }

        private static void DeleteSlidePart(PresentationPart presentationPart, SlidePart part)
        {
            presentationPart.DeletePart(part);
        }

        private static void RewriteSlideIdList(PresentationPart presentationPart, List<SlidePart> ordered)
        {
            var presentation = presentationPart.Presentation;
            if (presentation is null)
            {
                throw new SolneTorException(ErrorCodes.PptxNoSlides, "Presentation part has no root element.");
            }

            var idList = presentation.SlideIdList ?? (presentation.SlideIdList = new SlideIdList());
            idList.RemoveAllChildren<SlideId>();

            // Slide IDs are numbered from 256 upward in the new order; 256 is the lowest value
            // PresentationML permits for a slide ID.
            var nextId = 256U;
            foreach (var part in ordered)
            {
                idList.Append(new SlideId
                {
                    Id = nextId++,
                    RelationshipId = presentationPart.GetIdOfPart(part)
                });
            }

            presentation.Save();        
        }

        /// <summary>
        /// Gets the deck's slides in presentation order.
        /// </summary>
        private static List<SlidePart> OrderedSlideParts(PresentationPart presentationPart)
        {
            var result = new List<SlidePart>();

            var idList = presentationPart.Presentation?.SlideIdList;
            if (idList != null)
            {
                foreach (var slideId in idList.Elements<SlideId>())
                {
                    var relationshipId = slideId.RelationshipId?.Value;
                    // An entry with no relationship ID cannot be resolved to a part and is
                    // skipped.
                    if (relationshipId is null)
                    {
                        continue;
                    }

                    if (presentationPart.GetPartById(relationshipId) is SlidePart part)
                    {
                        result.Add(part);
                    }
                }
            }

            // A slide part with no list entry is still part of the deck.
            foreach (var part in presentationPart.SlideParts)
            {
                // The lookup is linear, giving quadratic cost on the number of slides; it also
                // keeps a listed slide from being added twice.
                if (!result.Contains(part))
                {
                    result.Add(part);
                }
            }

            return result;
        }

        /// <summary>
        /// Finds cross slide token blocks in the presentation.
        /// </summary>
        private static List<CrossSlideBlock> FindCrossSlideBlocks(List<SlidePart> ordered)
        {
            var crossSlideBlocks = new List<CrossSlideBlock>();
            

            // A block may span slides, so the stack persists across them.
            var openStack = new Stack<(PptxTemplateToken Token, int Slide)>();

            for (var slideIndex = 0; slideIndex < ordered.Count; slideIndex++)
            {
                var slide = ordered[slideIndex].Slide;
                if (slide is null)
                {
                    continue;
                }

                foreach (var paragraph in slide.Descendants<DocumentFormat.OpenXml.Drawing.Paragraph>())
                {
                    foreach (var token in PptxTemplateLexer.FindTokens(paragraph))
                    {                        
                        switch (token.Kind)
                        {
                            // Tokens that open a block.
                            case TemplateTokenKind.EachOpen:
                            case TemplateTokenKind.IfOpen:
                            case TemplateTokenKind.UnlessOpen:
                                {
                                    // The slide index is saved with the token so the matching
                                    // close can tell whether the block stays on one slide.
                                    openStack.Push((token, slideIndex));
                                    break;
                                }

                            // Token closes the block.
                            case TemplateTokenKind.EachClose:
                            case TemplateTokenKind.IfClose:
                            case TemplateTokenKind.UnlessClose:
                                {
                                    if (openStack.Count == 0)
                                    {
                                        // Closing token without opening token.
                                        // Defer to the normal render pass, which reports it positioned.
                                        break;
                                    }

                                    var open = openStack.Pop();
                                    // Popping first, even for a same-slide block, keeps the stack
                                    // balanced for the tokens that come after.
                                    if (open.Slide == slideIndex)
                                    {
                                        // Same-slide block, handled in the normal render pass.
                                        break;
                                    }

                                    // A cross-slide block cannot nest another spanning block.
                                    if (openStack.Count > 0)
                                    {
                                        throw new SolneTorException(
                                            ErrorCodes.TemplateSyntaxError,
                                            $"A block spanning multiple slides cannot enclose another one: '{open.Token.RawToken}' nests inside it.");
                                    }

                                    // Two spanning blocks cannot share a slide: each would replace it.
                                    if (crossSlideBlocks.Count > 0 && crossSlideBlocks[crossSlideBlocks.Count - 1].LastSlideIndex >= open.Slide)
                                    {
                                        throw new SolneTorException(
                                            ErrorCodes.TemplateSyntaxError,
                                            $"A block spanning multiple slides cannot open on the slide where the previous one closes: '{open.Token.RawToken}'.");
                                    }

                                    crossSlideBlocks.Add(new CrossSlideBlock(
                                        open.Token.Kind,
                                        open.Token,
                                        token,
                                        open.Token.Path,
                                        open.Slide,
                                        slideIndex));
                                }
                                break;
                        }
                    }
                }
            }

            return crossSlideBlocks;
        }

        /// <summary>
        /// Strips a token character span from its run(s).
        /// <para>
        /// Uses the same char-map-and-mutator machinery the ordinary replacement
        /// pass uses, so the two render paths cannot diverge.
        /// </para>
        /// </summary>
        private static void StripToken(PptxTemplateToken token)
        {
            var map = PptxParagraphCharMap.Build(token.Paragraph);
            var touchedRuns = new System.Collections.Generic.HashSet<Run>();

            // An empty insert text deletes the whole span, including its pieces in following runs.
            PptxParagraphMutator.Consume(map,  token.FlatStart,  token.FlatEnd, string.Empty, touchedRuns);
            // Runs emptied by the deletion are removed so the marker leaves no empty run behind on
            // the slide.
            PptxParagraphMutator.RemoveEmptyRuns(touchedRuns);
        }

        /// <summary>
        /// One block's marker, resolved to where it lives on which slide.
        /// </summary>
        private sealed record CrossSlideBlock(
            TemplateTokenKind OpenKind,
            PptxTemplateToken OpenToken,
            PptxTemplateToken CloseToken,
            string Path,
            int FirstSlideIndex,
            int LastSlideIndex);
    }
}
