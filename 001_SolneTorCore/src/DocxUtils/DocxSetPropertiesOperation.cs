/*
 * Overwrites chosen core properties of a Word document and returns the rewritten package bytes.
 * The input is copied into a memory stream and opened for editing. The output is read only after
 * the document is disposed, so the property changes are saved into the stream first.
 */
using System.IO;
using DocumentFormat.OpenXml.Packaging;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.DocxUtils
{
    public static class DocxSetPropertiesOperation
    {
        public static DocxSetPropertiesResult Execute(FileInput input, DocxSetPropertiesOptions options)
        {
            if (input == null) throw new SolneTorException(ErrorCodes.InvalidInput, Messages.DocxSetPropertiesInputRequired);
            if (options == null) throw new SolneTorException(ErrorCodes.InvalidInput, Messages.DocxSetPropertiesOptionsRequired);

            using (var stream = new MemoryStream())
            {
                stream.Write(input.Content, 0, input.Content.Length);
                stream.Position = 0L;

                using (var document = WordprocessingDocument.Open(stream, isEditable: true))
                {
                    var props = document.PackageProperties;
                    // Only non-null options are written: null keeps the existing value, while an
                    // empty string replaces it. Author maps to Creator and Comments maps to
                    // Description.
                    if (options.Title != null) props.Title = options.Title;
                    if (options.Author != null) props.Creator = options.Author;
                    if (options.Subject != null) props.Subject = options.Subject;
                    if (options.Keywords != null) props.Keywords = options.Keywords;
                    if (options.Category != null) props.Category = options.Category;
                    if (options.Comments != null) props.Description = options.Comments;
                }

                // Reading here, after the using block has disposed the document, captures the
                // saved property changes rather than the original bytes.
                byte[] output = stream.ToArray();
                return new DocxSetPropertiesResult(output);
            }
        }
    }
}
