/*
 * Turns an email file into a PDF. The email is parsed to HTML, the HTML is rendered to PDF by
 * PdfConversionHelper, and a trial watermark is stamped when the license entitlements require it.
 * Unlike the DOCX utilities, no utility gate runs here; license validation only decides the
 * watermark and supplies the edition for Meta and usage. Meta also reports the page count and the
 * engine the conversion reports.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.EmailMarkup;
using SolneTor.Core.Licensing;
using SolneTor.Core.Licensing.TrialWatermark;
using SolneTor.Plugins.Conversion;

namespace SolneTor.Plugins.CustomApis;

// vdocs_EmailToPdf - parses an email into its HTML body via EmailToHtmlOperation, then converts that
// HTML to a PDF through the shared PdfConversionHelper. Editions that require it get a trial watermark.
public sealed class EmailToPdfPlugin : PluginBase
{
    protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
    {
        var sw = Stopwatch.StartNew();
        var service = GetOrganizationService(serviceProvider, context);
        var now = DateTime.UtcNow;

        var licenseKey = GetLicenseKey(service);
        var licenseContext = BuildLicenseContext(service, context, now);

        var file = ParameterHelpers.GetSingleFileInput(context);
        var parsed = EmailToHtmlOperation.Execute(file);
        var conversion = PdfConversionHelper.ConvertHtmlToPdf(serviceProvider, service, parsed.Html);

        var outValidation = LicenseValidator.Validate(licenseKey, licenseContext);
        // The stamp receives the same UTC time captured at the start, so the watermark and the
        // usage row share one timestamp.
        var output = outValidation.Entitlements.WatermarkRequired
            ? PdfTrialWatermark.Apply(conversion.PdfBytes, now)
            : conversion.PdfBytes;

        // Keeps the input name but swaps in a .pdf extension, so invoice.eml becomes invoice.pdf,
        // and a name with no extension simply gains .pdf.
        context.OutputParameters["OutFileName"] = Path.ChangeExtension(file.FileName, ".pdf");
        context.OutputParameters["OutFileContent"] = Convert.ToBase64String(output);
        context.OutputParameters["OutContentType"] = "application/pdf";
        context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
        {
            pages = conversion.Pages,
            durationMs = sw.ElapsedMilliseconds,
            edition = outValidation.Entitlements.EditionLabel,
            engine = conversion.Engine,
        });

        sw.Stop();
        WriteUsageRow(service, "vdocs_EmailToPdf", sw.ElapsedMilliseconds, file.Content.Length, output.Length,
            outValidation.Entitlements.Edition, context.UserId, now);
    }
}
