/*
 * Serves as a ladder rung that turns HTML bytes into PDF bytes and reports the result as a
 * ConversionRungOutcome instead of throwing. It first checks the shared force-failure variable. It
 * then registers the Syncfusion license, loads the HTML as a WordDocument, attaches font
 * substitution, converts with DocToPDFConverter and saves the PDF into memory. Empty output and
 * any exception both become Failed outcomes, so the ladder sees one shape for every result.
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
    // Syncfusion HTML→PDF rung: loads an HTML byte source into a Syncfusion
    // WordDocument (FormatType.Html), then converts to PDF and returns the
    // resulting bytes.
    internal static class SyncfusionHtmlRung
    {
        public const string Name = "SyncfusionHtml";
        /// <summary>
        /// Matched case-insensitively; only this exact value disables the HTML→PDF path.
        /// </summary>
        private const string ForceFailureFlagValue = "syncfusionhtml";

        /// <summary>
        /// The lambda captures service, so the ladder can invoke the rung with the source bytes
        /// alone.
        /// </summary>
        public static ConversionRung Build(IOrganizationService service)
            => new ConversionRung(
                Name,
                enabled: true,
                sourceBytes => TryConvert(service, sourceBytes));

        private static ConversionRungOutcome TryConvert(
            IOrganizationService service,
            byte[] sourceBytes)
        {
            // A null or different variable value lets the conversion run.
            if (string.Equals(
                EnvironmentVariableHelper.GetValue(service, EnvironmentVariables.ForceSyncfusionFailure),
                ForceFailureFlagValue,
                StringComparison.OrdinalIgnoreCase))
            {
                return ConversionRungOutcome.Failed(
                    "Syncfusion HTML→PDF disabled by vd_syncfusion_force_failure; ladder dispatch path.");
            }

            try
            {
                SyncfusionLicenseRegistrar.EnsureRegistered();

                // A null array makes the MemoryStream constructor throw, and the catch below turns
                // that into a Failed outcome.
                using (var sourceStream = new MemoryStream(sourceBytes))
                using (var document = new WordDocument(sourceStream, FormatType.Html))
                {
                    SyncfusionFontSubstitution.Attach(document);

                    // The converter, PDF document and buffer are disposed in reverse order, after
                    // the bytes have been copied out.
                    using (var converter = new DocToPDFConverter())
                    using (PdfDocument pdfDocument = converter.ConvertToPDF(document))
                    using (var buffer = new MemoryStream())
                    {
                        pdfDocument.Save(buffer);
                        byte[] pdfBytes = buffer.ToArray();
                        // A zero-length PDF is reported as a failure rather than returned as
                        // success.
                        return pdfBytes.Length == 0
                            ? ConversionRungOutcome.Failed("Syncfusion produced an empty PDF for the supplied HTML.")
                            : ConversionRungOutcome.Ok(pdfBytes);
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches everything, including license registration errors; only the message is
                // kept in the outcome text.
                return ConversionRungOutcome.Failed(
                    "Syncfusion HTML→PDF threw: " + ex.Message);
            }
        }
    }
}
