/*
 * Opens an uploaded PDF for editing, flattens its AcroForm fields when the catalog holds a form,
 * and returns the re-saved bytes with the page count; PDFs without a form dictionary go straight
 * through the open-and-save path.
 */
using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using SolneTor.Core.Envelope;
using SolneTor.Core.Pdf.Internal;

namespace SolneTor.Core.Pdf
{
    public static class PdfFlattenOperation
    {
        public static PdfFlattenResult Execute(FileInput input)
        {
            if (input is null)
            {
                throw new SolneTorException(ErrorCodes.InternalError, "A file input is required.");
            }

            var document = PdfOpenHelper.OpenForModify(input.Content);

            // A formless PDF skips the form helper entirely, so it is saved back rather than
            // rejected.
            if (document.Internals.Catalog.Elements.ContainsKey("/AcroForm"))
            {
                var form = PdfFormHelper.GetSupportedAcroFormOrThrow(document);
                document.Flatten();
                form.Elements.SetBoolean(PdfAcroForm.Keys.NeedAppearances, true);
            }

            var pageCount = document.PageCount;

            using var output = new MemoryStream();
            document.Save(output, closeStream: false);

            return new PdfFlattenResult(output.ToArray(), pageCount);
        }
    }
}
