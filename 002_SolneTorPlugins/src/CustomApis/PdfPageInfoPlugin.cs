/*
 * Returns the number, width, height and rotation of each page of a PDF as JSON, with no watermark
 * step. The utility-license gate runs before the file or options are read. The page list goes to
 * the Result output, and edition and timing go to Meta. A usage row then sets the input size
 * against the UTF-8 size of the Result JSON.
 */
using System;
using System.Linq;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Envelope;
using SolneTor.Core.Licensing;
using SolneTor.Core.PdfExtras;

namespace SolneTor.Plugins.CustomApis;

/// <summary>
/// Custom API "vdocs_PdfPageInfo" — read a PDF's per-page geometry (size, rotation). A read
/// operation (no watermark); utility-gated.
/// </summary>
public sealed class PdfPageInfoPlugin : PluginBase
{
    /// <summary>Optional options the caller supplies in the <c>Options</c> Custom API parameter.</summary>
    private sealed record ReadOptions(string? Password = null);

    protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var orgService = GetOrganizationService(serviceProvider, context);
        var utcNow = DateTime.UtcNow;
        var licenseKey = GetLicenseKey(orgService);
        var licenseContext = BuildLicenseContext(orgService, context, utcNow);

        // Runs before any input parsing or PDF work, so that work happens only after the gate call
        // returns.
        UtilityGate.RequireUtilityLicense(licenseKey, licenseContext);

        var input = ParameterHelpers.GetSingleFileInput(context);
        var options = ParameterHelpers.GetOptions<ReadOptions>(context);
        var validation = LicenseValidator.Validate(licenseKey, licenseContext);

        var info = PdfPageInfoOperation.Execute(input, options.Password);

        // Small structured read-back; no watermark layer.
        var pagesJson = JsonSerializer.Serialize(new
        {
            pages = info.Pages.Select(p => new { p.PageNumber, p.WidthPt, p.HeightPt, p.Rotation }).ToArray()
        });

        context.OutputParameters["Result"] = pagesJson;
        // durationMs is read while the stopwatch still runs, so it leaves out this serialization
        // and the usage write; the usage row gets the later, stopped reading.
        context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
        {
            durationMs = stopwatch.ElapsedMilliseconds,
            edition = validation.Entitlements.EditionLabel
        });

        stopwatch.Stop();

        // The output size logged for usage is the UTF-8 byte count of the Result string, not the
        // size of the source PDF.
        var outputByteCount = System.Text.Encoding.UTF8.GetByteCount(pagesJson);
        WriteUsageRow(orgService, "vdocs_PdfPageInfo",
            stopwatch.ElapsedMilliseconds, input.Content.Length, outputByteCount,
            validation.Entitlements.Edition, context.UserId, utcNow);
    }
}
