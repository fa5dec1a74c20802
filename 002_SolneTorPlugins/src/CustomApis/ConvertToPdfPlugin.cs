using System;
using System.IO;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Conversion;
using SolneTor.Core.Envelope;
using SolneTor.Core.Licensing;
using SolneTor.Core.Licensing.TrialWatermark;
using SolneTor.Plugins.Conversion;

namespace SolneTor.Plugins.CustomApis;

/// <summary>
/// dorlaro_ConvertToPdf Custom API. Takes a single document and converts
/// it to a complete PDF file through the conversion helper.
///
/// RESPONSE : OutFileName / OutFileContent (base64) / OutContentType,
///            plus Meta (pages, durationMs, edition, engine).
/// </summary>
public sealed class ConvertToPdfPlugin : PluginBase
{
    protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var svc = GetOrganizationService(serviceProvider, context);
        var nowUtc = DateTime.UtcNow;
        var licenseKey = GetLicenseKey(svc);
        var licenseCtx = BuildLicenseContext(svc, context, nowUtc);

        var doc = ParameterHelpers.GetSingleFileInput(context);

        // Conversion runs before the licence check, so a failed conversion records no usage.
        var result = PdfConversionHelper.ConvertToPdf(serviceProvider, svc, doc.Content);

        var entitlement = LicenseValidator.Validate(licenseKey, licenseCtx);
        // Apply the trial watermark to the converted PDF when the
        // entitlement requires it.
        var outBytes = entitlement.Entitlements.WatermarkRequired
            ? PdfTrialWatermark.Apply(result.PdfBytes, nowUtc)
            : result.PdfBytes;

        // The output name keeps the input base name with a .pdf extension, e.g. "report.docx"
        // becomes "report.pdf".
        context.OutputParameters["OutFileName"] = Path.ChangeExtension(doc.FileName, ".pdf");
        context.OutputParameters["OutFileContent"] = Convert.ToBase64String(outBytes);
        context.OutputParameters["OutContentType"] = "application/pdf";
        context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
        {
            pages = result.Pages,
            durationMs = sw.ElapsedMilliseconds,
            edition = entitlement.Entitlements.EditionLabel,
            engine = result.Engine
        });
        sw.Stop();
        // Bytes out is the final size, including any watermark.
        WriteUsageRow(svc, "dorlaro_ConvertToPdf", sw.ElapsedMilliseconds,
            doc.Content.Length, outBytes.Length,
            entitlement.Entitlements.Edition, context.UserId, nowUtc);
    }
}
