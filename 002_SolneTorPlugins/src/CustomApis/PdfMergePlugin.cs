/*
 * Merges the PDFs in the request's file list into one document named merged.pdf and applies the
 * license watermark policy to the merged bytes. The result is returned as Base64. Meta reports the
 * merged page count, elapsed time and edition label. The usage row logs the summed input sizes
 * against the watermarked output size.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Pdf;

namespace SolneTor.Plugins.CustomApis;

public sealed class PdfMergePlugin : PluginBase
{
    protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
    {
        var sw = Stopwatch.StartNew();
        var orgService = GetOrganizationService(serviceProvider, context);
        var now = DateTime.UtcNow;
        var licenseKey = GetLicenseKey(orgService);
        var licenseContext = BuildLicenseContext(orgService, context, now);
        var files = ParameterHelpers.GetFiles(context);
        // This sum is taken before merging so the usage row counts every input, for example files
        // of 1,000 and 2,500 bytes give 3,500. An empty list sums to 0.
        var totalInBytes = files.Sum(f => f.Content.Length);

        var result = PdfMergeOperation.Execute(files);
        var watermarked = SolneTor.Core.Licensing.LicenseGate.ApplyPdfWatermarkPolicy(result.Content, licenseKey, licenseContext);
        var license = SolneTor.Core.Licensing.LicenseValidator.Validate(licenseKey, licenseContext);

        context.OutputParameters["OutFileName"] = "merged.pdf";
        context.OutputParameters["OutFileContent"] = Convert.ToBase64String(watermarked);
        context.OutputParameters["OutContentType"] = "application/pdf";
        context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
        {
            pageCount = result.PageCount,
            durationMs = sw.ElapsedMilliseconds,
            editionLabel = license.Entitlements.EditionLabel
        });

        sw.Stop();
        WriteUsageRow(orgService, "vdocs_PdfMerge", sw.ElapsedMilliseconds,
            totalInBytes, watermarked.Length, license.Entitlements.Edition, context.UserId, now);
    }
}
