/*
 * Serves as the DOCX→PDF rung built on Syncfusion DocIO and DocToPDFConverter, and can optionally
 * request a PDF/A or PDF/X conformance level. Build captures the service and the conformance in a
 * closure that the ladder calls with the source bytes. TryConvert checks the force-failure
 * variable, registers the license and preprocesses the bytes through BulletGlyphPreprocessor. It
 * then loads them as DOCX, attaches font substitution, sets the conformance level when one was
 * asked for, converts and saves. Failures, including empty output and exceptions, come back as
 * Failed outcomes and never throw.
 */
using System;
using System.IO;
using Microsoft.Xrm.Sdk;
using Syncfusion.DocIO;
using Syncfusion.DocIO.DLS;
using Syncfusion.DocToPDFConverter;
using Syncfusion.Pdf;
using SolneTor.Core.Conversion;
using SolneTor.Plugins.Dataverse;
using SolneTor.Plugins.Fonts;
using SolneTor.Plugins.Licensing;

namespace SolneTor.Plugins.Conversion
{
    // First rung of the standard PDF ladder: Syncfusion DocIO +
    // DocToPDFConverter. Load DOCX bytes, convert to PDF, return bytes.
    internal static class SyncfusionRung
    {
        public const string Name = "Syncfusion";
        /// <summary>
        /// Matched case-insensitively against the shared force-failure variable; "syncfusionhtml"
        /// does not match, so the HTML rung stays enabled.
        /// </summary>
        private const string ForceFailureFlagValue = "syncfusion";

        /// <summary>
        /// Passing None leaves converter settings untouched, which is the standard three-rung
        /// ladder's case.
        /// </summary>
        public static ConversionRung Build(IOrganizationService service)
            => Build(service, PdfConformance.None);

        // Route requested PDF/A or PDF/X conformance through
        // DocToPDFConverterSettings.PdfConformanceLevel so the converter
        // emits a conformant PDF natively.
        public static ConversionRung Build(IOrganizationService service, PdfConformance conformance)
            => new ConversionRung(
                Name,
                enabled: true,
                sourceBytes => TryConvert(service, sourceBytes, conformance));

        /// <summary>
        /// Maps the project enum onto Syncfusion's levels; for example, PdfX1A becomes Pdf_X1A2001.
        /// Any member not listed, None included, maps to PdfConformanceLevel.None.
        /// </summary>
        private static PdfConformanceLevel ToSyncfusionLevel(PdfConformance conformance)
        {
            switch (conformance)
            {
                case PdfConformance.PdfA1B: return PdfConformanceLevel.Pdf_A1B;
                case PdfConformance.PdfA2B: return PdfConformanceLevel.Pdf_A2B;
                case PdfConformance.PdfA3B: return PdfConformanceLevel.Pdf_A3B;
                case PdfConformance.PdfX1A: return PdfConformanceLevel.Pdf_X1A2001;
                default: return PdfConformanceLevel.None;
            }
        }

        private static ConversionRungOutcome TryConvert(
            IOrganizationService service,
            byte[] sourceBytes,
            PdfConformance conformance)
        {
            // A null or different variable value lets the rung run.
            if (string.Equals(
                EnvironmentVariableHelper.GetValue(service, EnvironmentVariables.ForceSyncfusionFailure),
                ForceFailureFlagValue,
                StringComparison.OrdinalIgnoreCase))
            {
                return ConversionRungOutcome.Failed(
                    "Syncfusion rung disabled by vd_syncfusion_force_failure; ladder dispatch path.");
            }

            try
            {
                // Registration sits inside the try, so a registration error becomes a Failed
                // outcome and not an exception.
                SyncfusionLicenseRegistrar.EnsureRegistered();

                // DocIO loads the bytes returned by BulletGlyphPreprocessor.Apply, not the
                // caller's array directly. A null source throws here and is caught below.
                using (var sourceStream = new MemoryStream(BulletGlyphPreprocessor.Apply(sourceBytes)))
                using (var document = new WordDocument(sourceStream, FormatType.Docx))
                {
                    // Font substitution is attached to the loaded document before conversion.
                    SyncfusionFontSubstitution.Attach(document);

                    // Route to the general/base converter on purpose: the XPS
                    // overload needs PdfXpsViewer.dll and logs a
                    // FileNotFoundException on every success. The non-XPS
                    // overload works cleanly without the viewer.
                    using (var converter = new DocToPDFConverter())
                    {
                        // The setting is assigned only for a requested level, so the plain ladder
                        // keeps the converter's default.
                        if (conformance != PdfConformance.None)
                        {
                            // This must be set before ConvertToPDF runs, because the level applies
                            // when the PDF document is created.
                            converter.Settings.PdfConformanceLevel = ToSyncfusionLevel(conformance);
                        }

                        using (PdfDocument pdfDocument = converter.ConvertToPDF(document))
                        using (var pdfStream = new MemoryStream())
                        {
                            pdfDocument.Save(pdfStream);
                            byte[] pdfBytes = pdfStream.ToArray();
                            // A zero-length PDF is treated as a failure, which lets the ladder
                            // move on to its next rung.
                            return pdfBytes.Length == 0
                                ? ConversionRungOutcome.Failed("Syncfusion produced an empty PDF.")
                                : ConversionRungOutcome.Ok(pdfBytes);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message survives in the outcome text; the exception object
                // itself is dropped.
                return ConversionRungOutcome.Failed(
                    "Syncfusion rung threw: " + ex.Message);
            }
        }
    }
}
