/*
 * Flattens one input PDF through PdfFlattenOperation and passes the result through the license
 * watermark policy. The policy's bytes are returned as Base64 under the input's file name, with a
 * PDF content type. Meta reports the page count, elapsed time and edition label. The usage row
 * records the input length against the watermarked output length.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Envelope;
using SolneTor.Core.Licensing;
using SolneTor.Core.Pdf;

namespace SolneTor.Plugins.CustomApis;

public sealed class PdfFlattenPlugin : PluginBase
{
    protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
    {
        var sw = Stopwatch.StartNew();
        var orgService = GetOrganizationService(serviceProvider, context);
        var now = DateTime.UtcNow;
        var licenseKey = GetLicenseKey(orgService);
        var licenseContext = BuildLicenseContext(orgService, context, now);
        var input = ParameterHelpers.GetSingleFileInput(context);

        var result = PdfFlattenOperation.Execute(input);
        // Everything after this line uses these bytes rather than result.Content, including the
        // Base64 output and the usage row's output size.
        var watermarked = SolneTor.Core.Licensing.LicenseGate.ApplyPdfWatermarkPolicy(result.Content, licenseKey, licenseContext);
        var license = SolneTor.Core.Licensing.LicenseValidator.Validate(licenseKey, licenseContext);

        context.OutputParameters["OutFileName"] = input.FileName;
        context.OutputParameters["OutFileContent"] = Convert.ToBase64String(watermarked);
        context.OutputParameters["OutContentType"] = "application/pdf";
        // durationMs is read while the stopwatch is still running. It is therefore slightly
        // smaller than the value later passed to WriteUsageRow.
        context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
        {
            pageCount = result.PageCount,
            durationMs = sw.ElapsedMilliseconds,
            editionLabel = license.Entitlements.EditionLabel
        });

        sw.Stop();
        WriteUsageRow(orgService, "vdocs_PdfFlatten", sw.ElapsedMilliseconds,
            input.Content.Length, watermarked.Length, license.Entitlements.Edition, context.UserId, now);
    }
}
