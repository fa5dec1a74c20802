/*
 * Splits one PDF into several files according to PdfSplitOptions and runs the watermark policy on
 * each file separately. The files are returned as a JSON array under OutFiles. Meta reports the
 * file count, timing and edition, and the usage row sums the binary sizes of all outputs.
 */
using System;
using System.Linq;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Envelope;
using SolneTor.Core.Licensing;
using SolneTor.Core.Pdf;

namespace SolneTor.Plugins.CustomApis;

/// <summary>
/// Custom API "vdocs_PdfSplit" — split a PDF into multiple outputs per <c>PdfSplitOptions</c>.
/// </summary>
public sealed class PdfSplitPlugin : PluginBase
{
    /// <summary>
    /// Its property names become the JSON keys Name, Content and ContentType, and Content holds
    /// base64.
    /// </summary>
    private sealed record OutFileDto(string Name, string Content, string ContentType);

    protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var orgService = GetOrganizationService(serviceProvider, context);
        var utcNow = DateTime.UtcNow;
        var licenseKey = GetLicenseKey(orgService);
        var licenseContext = BuildLicenseContext(orgService, context, utcNow);

        var input = ParameterHelpers.GetSingleFileInput(context);
        var options = ParameterHelpers.GetOptions<PdfSplitOptions>(context);

        var results = PdfSplitOperation.Execute(input, options);
        var validation = LicenseValidator.Validate(licenseKey, licenseContext);

        // ToList fixes the watermarked bytes once. outFiles is read several times below, and a
        // deferred query would rerun the watermark policy on every read.
        var outFiles = results.Select(f => f with { Content = LicenseGate.ApplyPdfWatermarkPolicy(f.Content, licenseKey, licenseContext) }).ToList();
        var outPayload = outFiles
            .Select(o => new OutFileDto(o.FileName, Convert.ToBase64String(o.Content), o.ContentType))
            .ToList();

        context.OutputParameters["OutFiles"] = JsonSerializer.Serialize(outPayload);
        context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
        {
            count = outFiles.Count,
            durationMs = stopwatch.ElapsedMilliseconds,
            edition = validation.Entitlements.EditionLabel
        });

        stopwatch.Stop();

        // Sums decoded byte lengths, not base64 lengths: parts of 1,000 and 2,000 bytes log 3,000.
        // An empty split logs 0 and returns an empty array.
        var totalOutputBytes = outFiles.Sum(o => o.Content.Length);
        WriteUsageRow(orgService, "vdocs_PdfSplit",
            stopwatch.ElapsedMilliseconds, input.Content.Length, totalOutputBytes,
            validation.Entitlements.Edition, context.UserId, utcNow);
    }
}
