/*
 * Converts HTML bytes to DOCX bytes with Syncfusion DocIO. It rejects empty input and then honours
 * a force-failure environment variable. Next it registers the Syncfusion license, loads the HTML
 * into a WordDocument, attaches font substitution and saves the result as DOCX into memory. Unlike
 * the PDF rungs, which return a failed outcome, every failure here ends as a SolneTorException.
 */
using System;
using System.IO;
using Microsoft.Xrm.Sdk;
using Syncfusion.DocIO;
using Syncfusion.DocIO.DLS;
using SolneTor.Core.Envelope;
using SolneTor.Plugins.Dataverse;
using SolneTor.Plugins.Fonts;
using SolneTor.Plugins.Licensing;

namespace SolneTor.Plugins.Conversion
{
    // Converts an HTML byte stream to DOCX using Syncfusion Document.
    internal static class HtmlToDocxConverter
    {
        public const string EngineName = "Syncfusion";

        /// <summary>
        /// Compared case-insensitively with the shared force-failure variable. The rungs use
        /// "syncfusion" and "syncfusionhtml", so each setting of that variable disables just one
        /// path.
        /// </summary>
        private const string ForceFailureFlagValue = "htmltodocx";

        /// <summary>
        /// Throws SolneTorException on every failure rather than returning an outcome, so callers
        /// get one error code whichever step broke.
        /// </summary>
        public static byte[] Convert(IOrganizationService service, byte[] htmlBytes)
        {
            // Null and zero-length input both fail with InvalidInput before any environment lookup
            // or Syncfusion work.
            if (htmlBytes == null || htmlBytes.Length == 0)
            {
                throw new SolneTorException(
                    ErrorCodes.InvalidInput,
                    "HTML bytes must be non-empty to convert.");
            }

            // string.Equals returns false when either side is null, so an unset variable lets
            // conversion proceed.
            if (string.Equals(
                EnvironmentVariableHelper.GetValue(service, EnvironmentVariables.ForceSyncfusionFailure),
                ForceFailureFlagValue,
                StringComparison.OrdinalIgnoreCase))
            {
                throw new SolneTorException(
                    ErrorCodes.HtmlToDocxConversionFailed,
                    "Syncfusion HTML→DOCX disabled by vd_syncfusion_force_failure; ladder dispatch path.");
            }

            try
            {
                // Registration runs before any DocIO object is constructed, inside the try so its
                // failures get wrapped too.
                SyncfusionLicenseRegistrar.EnsureRegistered();

                using (var htmlStream = new MemoryStream(htmlBytes))
                using (var document = new WordDocument(htmlStream, FormatType.Html))
                {
                    // Font substitution is attached to the loaded document before Save.
                    SyncfusionFontSubstitution.Attach(document);

                    using (var output = new MemoryStream())
                    {
                        document.Save(output, FormatType.Docx);
                        // ToArray copies the buffer, so the returned array stays valid after the
                        // stream is disposed.
                        var bytes = output.ToArray();
                        // A zero-length save counts as a failure, so a successful return is never
                        // empty.
                        if (bytes.Length == 0)
                        {
                            throw new SolneTorException(
                                ErrorCodes.HtmlToDocxConversionFailed,
                                "Syncfusion produced an empty DOCX for the supplied HTML.");
                        }
                        return bytes;
                    }
                }
            }
            catch (SolneTorException)
            {
                // Rethrows SolneTorExceptions unchanged, such as the empty-DOCX one above, so
                // their code is not rewrapped by the general catch.
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception becomes HtmlToDocxConversionFailed, with only the original
                // message kept.
                throw new SolneTorException(
                    ErrorCodes.HtmlToDocxConversionFailed,
                    "Syncfusion HTML→DOCX conversion failed: " + ex.Message);
            }
        }
    }
}
