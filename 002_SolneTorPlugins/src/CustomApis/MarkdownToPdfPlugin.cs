/*
 * Turns an uploaded Markdown file into a PDF in two stages: the file bytes are read as UTF-8
 * Markdown and rendered to HTML, then the HTML is converted to PDF by the conversion helper, which
 * also reports the page count and the engine used. The license is validated after conversion, and
 * its entitlements decide whether a trial watermark is applied before the PDF is returned as
 * Base64 with a .pdf name, Meta and a usage row.
 */
using System;
using System.Security.Cryptography;
using SolneTor.Core.Conversion;
using SolneTor.Core.Envelope;
using SolneTor.Core.EmailMarkup;
using SolneTor.Core.Licensing;
using SolneTor.Core.Licensing.TrialWatermark;
using SolneTor.Plugins.Conversion;
using Microsoft.Xrm.Sdk;
using System.IO;
using System.Text;
using System.Text.Json;

namespace SolneTor.Plugins.CustomApis
{
    public sealed class MarkdownToPdfPlugin : PluginBase
    {
        protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
        {
            var timer = System.Diagnostics.Stopwatch.StartNew();
            var service = GetOrganizationService(serviceProvider, context);
            var utcNow = DateTime.UtcNow;
            var licenseKey = GetLicenseKey(service);
            // Key and context are built up front; unlike the other APIs shown, no UtilityGate call
            // follows, and the license only comes into play through the validation after
            // conversion.
            var licenseContext = BuildLicenseContext(service, context, utcNow);

            FileInput fileInput = ParameterHelpers.GetSingleFileInput(context);
            // The file bytes are taken as UTF-8 text; other encodings are not detected.
            string markdown = Encoding.UTF8.GetString(fileInput.Content);
            MarkdownToHtmlOptions options = ParameterHelpers.GetOptions<MarkdownToHtmlOptions>(context);
            MarkdownToHtmlResult htmlResult = MarkdownToHtmlOperation.Execute(markdown, options);
            // The HTML from the Markdown step is the only input here; the helper gets the service
            // provider and organization service as well.
            ConvertToPdfLadderResult result = PdfConversionHelper.ConvertHtmlToPdf(serviceProvider, service, htmlResult.Html);
            LicenseValidationResult validation = LicenseValidator.Validate(licenseKey, licenseContext);

            // When WatermarkRequired is set, the watermark is applied to the finished PDF using
            // the same utcNow; otherwise the converted bytes are returned unchanged.
            byte[] outputBytes = validation.Entitlements.WatermarkRequired
                ? PdfTrialWatermark.Apply(result.PdfBytes, utcNow)
                : result.PdfBytes;

            // Path.ChangeExtension swaps or adds the extension: notes.md becomes notes.pdf, and
            // README becomes README.pdf.
            context.OutputParameters["OutFileName"] = Path.ChangeExtension(fileInput.FileName, ".pdf");
            context.OutputParameters["OutFileContent"] = Convert.ToBase64String(outputBytes);
            context.OutputParameters["OutContentType"] = "application/pdf";
            // PdfPages and Engine come from the conversion result, so they describe the PDF before
            // any watermark was applied.
            context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
            {
                PdfPages = result.Pages,
                ElapsedMs = timer.ElapsedMilliseconds,
                Edition = validation.Entitlements.EditionLabel,
                Engine = result.Engine
            });
            timer.Stop();
            // Output size is that of outputBytes, so it includes any watermark, while input size
            // is the raw Markdown file length.
            WriteUsageRow(service, "vdocs_MarkdownToPdf",
                timer.ElapsedMilliseconds, fileInput.Content.Length, outputBytes.Length,
                validation.Entitlements.Edition, context.UserId, utcNow);
        }
    }
}
