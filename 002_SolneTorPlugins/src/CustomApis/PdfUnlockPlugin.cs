/*
 * Runs the PDF password-removal operation on one input file and returns the result as Custom API
 * output parameters. The license key and license context are read first, and the unlocked bytes go
 * through LicenseGate.ApplyPdfWatermarkPolicy before being returned. The edition is then validated
 * separately for the Meta label and the usage row. The usage row is written last, after every
 * output parameter has been set.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Pdf;

namespace SolneTor.Plugins.CustomApis;

/// <summary>
/// Custom API wrapper for PDF password removal.
/// Registered on <c>vdocs_PdfUnlock</c>.
/// </summary>
public sealed class PdfUnlockPlugin : PluginBase
{
    protected override void ExecuteOperation(
        System.IServiceProvider serviceProvider,
        Microsoft.Xrm.Sdk.IPluginExecutionContext context)
    {
        // The stopwatch is started before any service or license lookup, so the timings include
        // Dataverse reads as well as PDF work.
        var sw = Stopwatch.StartNew();
        var service = GetOrganizationService(serviceProvider, context);
        var nowUtc = DateTime.UtcNow;

        var licenseKey = GetLicenseKey(service);
        var licenseContext = BuildLicenseContext(service, context, nowUtc);

        var input = ParameterHelpers.GetSingleFileInput(context);
        var options = ParameterHelpers.GetOptions<PdfUnlockOptions>(context);
        var unlocked = PdfUnlockOperation.Execute(input, options);
        // The gated bytes, not the raw unlocked content, are both returned and counted as output
        // size in the usage row.
        var gated = Core.Licensing.LicenseGate.ApplyPdfWatermarkPolicy(
            unlocked.Content, licenseKey, licenseContext);
        var lic = Core.Licensing.LicenseValidator.Validate(licenseKey, licenseContext);

        context.OutputParameters["OutFileName"] = input.FileName;
        context.OutputParameters["OutFileContent"] = Convert.ToBase64String(gated);
        context.OutputParameters["OutContentType"] = "application/pdf";
        // durationMs is read while the stopwatch is still running, so it can be slightly lower
        // than the elapsed time logged in the usage row.
        context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
        {
            durationMs = sw.ElapsedMilliseconds,
            license = lic.Entitlements.EditionLabel
        });

        sw.Stop();
        WriteUsageRow(service, "vdocs_PdfUnlock", sw.ElapsedMilliseconds,
            input.Content.Length, gated.Length,
            lic.Entitlements.Edition, context.UserId, nowUtc);
    }
}
