/*
 * Reads an uploaded PDF's AcroForm and sorts field values into text and checkbox dictionaries
 * keyed by field name. The document is opened through the import path and never saved, and the
 * form helper must accept the form before any field is read.
 */
using System.Collections.Generic;
using PdfSharp.Pdf.AcroForms;
using SolneTor.Core.Envelope;
using SolneTor.Core.Pdf.Internal;

namespace SolneTor.Core.Pdf
{
    public static class PdfFormExtractOperation
    {
        public static PdfFormExtractResult Execute(FileInput input)
        {
            if (input is null)
            {
                throw new SolneTorException(ErrorCodes.InternalError, "A file input is required.");
            }

            var document = PdfOpenHelper.OpenForImport(input.Content);
            var form = PdfFormHelper.GetSupportedAcroFormOrThrow(document);

            var textValues = new Dictionary<string, string>();
            var checkboxValues = new Dictionary<string, bool>();

            foreach (var name in form.Fields.Names)
            {
                // Fields of any other type fall through the switch and appear in neither
                // dictionary, so a form with no text or checkbox fields yields two empty maps.
                switch (form.Fields[name])
                {
                    case PdfTextField textField:
                        textValues[name] = textField.Text;
                        break;
                    case PdfCheckBoxField checkBox:
                        checkboxValues[name] = checkBox.Checked;
                        break;
                }
            }

            return new PdfFormExtractResult(textValues, checkboxValues);
        }
    }
}
