/*
 * Fills a Word template with JSON data and returns the rendered package bytes. It checks the
 * inputs, copies the template into a growable memory stream, and renders the body, then every
 * header and then every footer through TemplateRegionRenderer. All of these renders share one
 * TemplateContext and one tableDepth counter, so state left by the body render carries into the
 * header and footer renders. Each part gets its own image-adding callback, whose cache embeds
 * identical image bytes only once within that part. The bytes are read only after the
 * WordprocessingDocument is disposed, because disposal is what writes the edited package back into
 * the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SolneTor.Core.Envelope;
using SolneTor.Core.Files;
using SolneTor.Core.Templating.Internal;

namespace SolneTor.Core.Templating
{
    public static class TemplateDocxOperation
    {
        public static TemplateDocxResult Execute(FileInput input, JsonElement data,
            TemplateDocxOptions? options = null, RenderBudget? budget = null)
        {
            if (input == null) throw new SolneTorException("input_required", "Template is not set");
            if (data.ValueKind != JsonValueKind.Object)
                throw new SolneTorException("input_required", "Data must be a JSON object");
            // The file signature is checked before anything is copied or parsed, so a file of the
            // wrong kind is rejected before the Open XML SDK sees it.
            FileSignature.RequireOoxml(input.Content, input.FileName, "docx");

            options ??= new TemplateDocxOptions();
            var ctx = new TemplateContext(options, budget);
            // The template is written into a parameterless MemoryStream rather than wrapping the
            // array, because an editable package must be able to grow and a stream over a fixed
            // array cannot.
            using (var stream = new MemoryStream())
            {
                stream.Write(input.Content, 0, input.Content.Length);
                // The write leaves the position at the end, so it is rewound or Open would find no
                // package to read.
                stream.Position = 0;

                // The counter is passed by ref and never reset, so a depth left by one part is
                // where the next part starts.
                int tableDepth = 0;
                using (var doc = WordprocessingDocument.Open(stream, true))
                {
                    var main = doc.MainDocumentPart
                               ?? throw new SolneTorException("docx_invalid", "DOCX has no main document part");
                    var document = main.Document
                                   ?? throw new SolneTorException("docx_invalid", "DOCX main document is empty");
                    var body = document.Body
                               ?? throw new SolneTorException("docx_invalid", "DOCX body is empty");

                    var mainAdd = MakeAdder(main);
                    TemplateRegionRenderer.RenderRegion(new OpenXmlElement[] { body }, data, ctx, mainAdd, ref tableDepth);
                    // The body is saved before the header loop so its changes are committed before
                    // other parts are rendered.
                    document.Save();

                    foreach (var hdr in main.HeaderParts)
                    {
                        var header = hdr.Header
                                     ?? throw new SolneTorException("docx_invalid", "Header part is empty");
                        TemplateRegionRenderer.RenderRegion(new OpenXmlElement[] { header }, data, ctx,
                            MakeAdder(hdr), ref tableDepth);
                        header.Save();
                    }

                    foreach (var ftr in main.FooterParts)
                    {
                        var footer = ftr.Footer
                                     ?? throw new SolneTorException("docx_invalid", "Footer part is empty");
                        TemplateRegionRenderer.RenderRegion(new OpenXmlElement[] { footer }, data, ctx,
                            MakeAdder(ftr), ref tableDepth);
                        footer.Save();
                    }
                }

                // This runs after the document's using block has closed, so the array holds every
                // saved part.
                var bytes = stream.ToArray();
                return new TemplateDocxResult(bytes);
            }
        }

        /// <summary>
        /// Relationship ids are scoped to the part that owns them, so each part gets its own adder
        /// and its own cache. An id issued for a header would not resolve from the body.
        /// </summary>
        private static AddImagePart MakeAdder(MainDocumentPart part)
        {
            var cache = new Dictionary<string, string>(StringComparer.Ordinal);
            return (bytes, type) => Cached(cache, bytes, () => AddImage(part, bytes, type));
        }

        private static AddImagePart MakeAdder(HeaderPart part)
        {
            var cache = new Dictionary<string, string>(StringComparer.Ordinal);
            return (bytes, type) => Cached(cache, bytes, () => AddImage(part, bytes, type));
        }

        private static AddImagePart MakeAdder(FooterPart part)
        {
            var cache = new Dictionary<string, string>(StringComparer.Ordinal);
            return (bytes, type) => Cached(cache, bytes, () => AddImage(part, bytes, type));
        }

        /// <summary>
        /// The key is the Base64 SHA-256 of the bytes only, and the part type is not part of it. If
        /// the same logo bytes are added twice, the first call creates a part and stores its
        /// relationship id, and the second call returns that id without adding a part.
        /// </summary>
        private static string Cached(Dictionary<string, string> cache, byte[] bytes, Func<string> add)
        {
            using (var sha = SHA256.Create())
            {
                string hash = Convert.ToBase64String(sha.ComputeHash(bytes));
                if (cache.TryGetValue(hash, out string? existing)) return existing;
                string relId = add();
                cache[hash] = relId;
                return relId;
            }
        }

        /// <summary>
        /// Adds a new image part of the given content type under the main part, fills it with the
        /// bytes, and returns the id that drawing markup uses to point at it.
        /// </summary>
        private static string AddImage(MainDocumentPart part, byte[] bytes, PartTypeInfo type)
        {
            var imagePart = part.AddImagePart(type);
            FeedImage(imagePart, bytes);
            return part.GetIdOfPart(imagePart);
        }

        private static string AddImage(HeaderPart part, byte[] bytes, PartTypeInfo type)
        {
            var imagePart = part.AddImagePart(type);
            FeedImage(imagePart, bytes);
            return part.GetIdOfPart(imagePart);
        }

        private static string AddImage(FooterPart part, byte[] bytes, PartTypeInfo type)
        {
            var imagePart = part.AddImagePart(type);
            FeedImage(imagePart, bytes);
            return part.GetIdOfPart(imagePart);
        }

        private static void FeedImage(ImagePart imagePart, byte[] bytes)
        {
            // FeedData copies the whole stream into the part, and the temporary stream is disposed
            // straight after.
            using (var img = new MemoryStream(bytes)) imagePart.FeedData(img);
        }
    }
}
