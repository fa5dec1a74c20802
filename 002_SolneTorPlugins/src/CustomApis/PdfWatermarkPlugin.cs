/*
 * Adds a watermark to one input PDF and returns it through Custom API output parameters. It
 * follows the same order as the other PDF wrappers: it loads the license key and context, runs the
 * operation, passes the result through the watermark license policy, and validates the license for
 * the edition label. It then sets the outputs and writes a usage row. A single UTC timestamp is
 * shared by the license context, the usage row and, unless the caller sets one, the watermark's
 * Now option.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Pdf;

namespace SolneTor.Plugins.CustomApis;

/// <summary>
/// Custom API wrapper for PDF watermarking.
/// Registered on <c>vdocs_PdfWatermark</c>.
/// </summary>
public sealed class PdfWatermarkPlugin : PluginBase
{
    protected override void ExecuteOperation(
        System.IServiceProvider serviceProvider,
        Microsoft.Xrm.Sdk.IPluginExecutionContext context)
    {
        var sw = Stopwatch.StartNew();
        var service = GetOrganizationService(serviceProvider, context);
        var nowUtc = DateTime.UtcNow;

        var licenseKey = GetLicenseKey(service);
        var licenseContext = BuildLicenseContext(service, context, nowUtc);

        var input = ParameterHelpers.GetSingleFileInput(context);
        var options = ParameterHelpers.GetOptions<PdfWatermarkOptions>(context);
        // The record with-expression copies the options and fills Now only when the caller left it
        // null. For example, a null Now becomes nowUtc, so the watermark date matches the usage
        // row's timestamp.
        var effective = options with { Now = options.Now ?? nowUtc };

        var watermarked = PdfWatermarkOperation.Execute(input, effective);
        // The licensed-edition policy is applied after watermarking, so any policy change is made
        // on top of the caller's watermark.
        var gated = Core.Licensing.LicenseGate.ApplyPdfWatermarkPolicy(
            watermarked.Content, licenseKey, licenseContext);
        var lic = Core.Licensing.LicenseValidator.Validate(licenseKey, licenseContext);

        context.OutputParameters["OutFileName"] = input.FileName;
        context.OutputParameters["OutFileContent"] = Convert.ToBase64String(gated);
        context.OutputParameters["OutContentType"] = "application/pdf";
        // pageCount comes from the watermark operation's result, not from the gated bytes.
        context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
        {
            pageCount = watermarked.PageCount,
            durationMs = sw.ElapsedMilliseconds,
            license = lic.Entitlements.EditionLabel
        });

        sw.Stop();
        WriteUsageRow(service, "vdocs_PdfWatermark", sw.ElapsedMilliseconds,
            input.Content.Length, gated.Length,
            lic.Entitlements.Edition, context.UserId, nowUtc);
    }
}
