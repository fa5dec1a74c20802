/*
 * Converts an uploaded HTML file into a Word document. The file bytes are decoded as UTF-8,
 * sanitized with the default attribute list plus the style, width and height attributes,
 * re-encoded, and passed to the converter. The license's watermark policy is then applied to the
 * document bytes. There is no utility license gate here; licensing affects the output only through
 * that policy, and validation afterwards supplies the edition for Meta and the usage row.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.EmailMarkup;
using SolneTor.Core.Envelope;
using SolneTor.Core.Licensing;
using SolneTor.Plugins.Conversion;

namespace SolneTor.Plugins.CustomApis
{
    /// <summary>
    /// <c>vdocs_HtmlToDocx</c> — Text Pack. Sanitizes an HTML
    /// body and converts it to a Word <c>.docx</c>, applying the license's
    /// watermark policy to the result.
    /// </summary>
    public sealed class HtmlToDocxPlugin : PluginBase
    {
        /// <summary>
        /// Added to the sanitizer's default attribute list so that inline styling and element sizes
        /// survive sanitizing and can reach the converter.
        /// </summary>
        private static readonly string[] ExtraAllowedAttributes = { "style", "width", "height" };

        protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
        {
            var stopwatch = Stopwatch.StartNew();
            var organizationService = GetOrganizationService(serviceProvider, context);
            var nowUtc = DateTime.UtcNow;
            var licenseKey = GetLicenseKey(organizationService);
            var licenseContext = BuildLicenseContext(organizationService, context, nowUtc);

            var fileInput = ParameterHelpers.GetSingleFileInput(context);
            // The file content is read as UTF-8; the sanitized result is encoded back to UTF-8
            // bytes before conversion.
            var html = Encoding.UTF8.GetString(fileInput.Content);

            // AllowedTags null leaves the tag list to the sanitizer; style and class stay on so
            // the converter keeps the formatting.
            var sanitizeOptions = new HtmlSanitizeOptions(
                AllowedTags: null,
                AllowedAttributes: HtmlSanitizeOperation.DefaultAllowedAttributes.Concat(ExtraAllowedAttributes).ToArray());
            var sanitized = HtmlSanitizeOperation.Execute(html, sanitizeOptions);

            var docxBytes = HtmlToDocxConverter.Convert(organizationService, Encoding.UTF8.GetBytes(sanitized.Html));
            // The watermark policy runs on the converted bytes, so the returned file and the
            // output byte count in the usage row both reflect the policy.
            docxBytes = LicenseGate.ApplyDocxWatermarkPolicy(
                docxBytes, licenseKey, licenseContext);

            var licenseResult = LicenseValidator.Validate(licenseKey, licenseContext);

            // The input name's extension is swapped, so "report.html" gives "report.docx" and a
            // name with no extension such as "notes" gives "notes.docx"; an empty or whitespace
            // name gives "converted.docx".
            context.OutputParameters["OutFileName"] = string.IsNullOrWhiteSpace(fileInput.FileName)
                ? "converted.docx"
                : Path.ChangeExtension(fileInput.FileName, ".docx");
            context.OutputParameters["OutFileContent"] = Convert.ToBase64String(docxBytes);
            context.OutputParameters["OutContentType"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
            context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
            {
                durationMs = stopwatch.ElapsedMilliseconds,
                edition = licenseResult.Entitlements.EditionLabel,
                engine = "Syncfusion",
            });
            stopwatch.Stop();
            // Input bytes are the raw uploaded HTML size, not the size after sanitizing.
            WriteUsageRow(organizationService, "vdocs_HtmlToDocx", stopwatch.ElapsedMilliseconds, fileInput.Content.Length, docxBytes.Length, licenseResult.Entitlements.Edition, context.UserId, nowUtc);
        }
    }
}
