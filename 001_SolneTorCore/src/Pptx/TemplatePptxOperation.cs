/*
 * Fills a PowerPoint template with a JSON object and returns the rebuilt deck bytes with its slide
 * count. Execute checks the input and file signature, then copies the template into a writable
 * memory stream. PptxDeckRepeater then expands and renders slides on the presentation part.
 * Finally the saved bytes are reopened read-only to count slides, and an empty result is rejected.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using SolneTor.Core.Envelope;
using SolneTor.Core.Files;
using SolneTor.Core.Pptx.Internal;
using SolneTor.Core.Templating;
using SolneTor.Core.Templating.Internal;

namespace SolneTor.Core.Pptx
{
    /// <summary>
    /// template_pptx operation.
    /// Fills a .pptx deck with JSON data; substitution and slide repetition are
    /// performed by the deck repeater on the presentation part.
    /// </summary>
    public static class TemplatePptxOperation
    {
        public static TemplatePptxResult Execute(
            FileInput input,
            JsonElement data,
            TemplatePptxOptions? options = null)
        {
            if (input == null)
                throw new SolneTorException(ErrorCodes.InvalidInput, "input (template file) is required");
            if (data.ValueKind != JsonValueKind.Object)
                throw new SolneTorException(ErrorCodes.InvalidInput, "data must be a JSON object");

            // The file is checked against the pptx template type before the package is ever
            // opened.
            FileSignature.RequireOoxml(input.Content, input.FileName, SolneTorOoxmlTypes.PptxTemplateType);

            options = options ?? new TemplatePptxOptions();

            // Reuse TemplateContext so locale and missing-value handling match template_docx semantics.
            var context = new TemplateContext(new TemplateDocxOptions(
                Culture: options.Culture,
                OnMissing: options.OnMissing), null);

            // Editing needs a resizable stream, and copying into a fresh MemoryStream also leaves
            // input.Content untouched by the edits.
            using var staging = new MemoryStream();
            staging.Write(input.Content, 0, input.Content.Length);
            staging.Position = 0;

            byte[] resultBytes;
            // This using block must close before ToArray below, because disposing the document
            // writes the changed parts back into staging.
            using (var doc = PresentationDocument.Open(staging, isEditable: true))
            {
                var presentationPart = doc.PresentationPart;
                if (presentationPart == null)
                    throw new SolneTorException(ErrorCodes.UnsupportedFileType, "Presentation missing");
                if (!presentationPart.SlideParts.Any())
                    throw new SolneTorException(ErrorCodes.PptxNoSlides, "Presentation has no slides");

                PptxDeckRepeater.ExpandAndRender(presentationPart, data, context);
            }

            resultBytes = staging.ToArray();

            // Reopen the rebuilt bytes to count the generated slides.
            using (var reopened = PresentationDocument.Open(new MemoryStream(resultBytes, writable: false), false))
            {
                var presentationPart = reopened.PresentationPart;
                // A missing presentation part counts as zero slides and is rejected like an empty
                // deck.
                int slideCount = presentationPart?.SlideParts.Count() ?? 0;
                if (slideCount == 0)
                    throw new SolneTorException(ErrorCodes.PptxNoSlides, "template_pptx produced an empty deck");
                return new TemplatePptxResult(resultBytes, slideCount);
            }
        }
    }
}
