using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.Pdf.Internal
{
    /// <summary>
    /// Helpers for the PDF form operations: one-time AcroForm inspection so the
    /// fill / insert paths fail LOUDLY when the PDF has no usable form (no Catalog
    /// /AcroForm at all, or an /AcroForm that also carries an /XFA entry). PdfSharp's
    /// CreateAcroForm is intentionally NOT used.
    /// </summary>
    internal static class PdfFormHelper
    {
        /// <summary>
        /// Returns the document's AcroForm only when the catalog already declares one and it has no
        /// /XFA entry; both refusals throw SolneTorException instead of creating or repairing a
        /// form.
        /// </summary>
        public static PdfAcroForm GetSupportedAcroFormOrThrow(PdfDocument document)
        {
            // Checked on the catalog directly so a PDF without a form is refused here rather than
            // reaching document.AcroForm.
            if (!document.Internals.Catalog.Elements.ContainsKey("/AcroForm"))
            {
                throw new SolneTorException(
                    "PdfSharp.AcroFormNotSupported",
                    "This PDF has no AcroForm (no form fields at all). Creating a form from " +
                    "scratch with PdfSharp would not yield a form any viewer will render, so it " +
                    "is refused — the stock tools in this category only operate on PDFs that " +
                    "already contain a form.");
            }

            var form = document.AcroForm;
            // A form carrying /XFA alongside its AcroForm fields is refused outright, even though
            // the AcroForm part could be read.
            if (form.Elements.ContainsKey("/XFA"))
            {
                throw new SolneTorException(
                    "PdfSharp.AcroFormXfaOnly",
                    "This PDF declares both the classic /AcroForm and an /XFA entry. " +
                    "PdfSharp 1.50 (the pinned version, which has no production XFA mode) " +
                    "must use only the AcroForm portion, silently ignoring the XFA " +
                    "stream — and the filled PDF it produces specifies the now-deprecated " +
                    "aHFv (2008) signature package. To avoid that, the tool refuses " +
                    "rather than risk shipping a PDF whose viewers will show a blank " +
                    "form.");
            }
            // Callers can rely on a non-null form with no /XFA entry.
            return form;
        }
    }
}
