/*
 * Runs the watermark policy on an input PDF, then secures the watermarked bytes with the caller's
 * PdfSecureOptions and returns the result as base64 under the original file name. Meta holds
 * timing and edition, and a usage row sets the original input size against the secured output
 * size.
 */
using System;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Envelope;
using SolneTor.Core.Licensing;
using SolneTor.Core.Pdf;

namespace SolneTor.Plugins.CustomApis;

/// <summary>
/// Custom API "vdocs_PdfSecure" — password-protect / restrict a PDF. Watermarked
/// first per watermark policy. Options = <see cref="PdfSecureOptions"/>.
/// </summary>
public sealed class PdfSecurePlugin : PluginBase
{
    protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var orgService = GetOrganizationService(serviceProvider, context);
        var utcNow = DateTime.UtcNow;
        var licenseKey = GetLicenseKey(orgService);
        var licenseContext = BuildLicenseContext(orgService, context, utcNow);

        var input = ParameterHelpers.GetSingleFileInput(context);
        var options = ParameterHelpers.GetOptions<PdfSecureOptions>(context);

        var watermarkedBytes = LicenseGate.ApplyPdfWatermarkPolicy(input.Content, licenseKey, licenseContext);
        // The record copy swaps in the watermarked bytes and keeps the other input fields. It
        // leaves input itself unchanged, so the usage row below still logs the pre-watermark
        // length.
        var securedResult = PdfSecureOperation.Execute(input with { Content = watermarkedBytes }, options);
        var validation = LicenseValidator.Validate(licenseKey, licenseContext);

        context.OutputParameters["OutFileName"] = input.FileName;
        context.OutputParameters["OutFileContent"] = Convert.ToBase64String(securedResult.Content);
        context.OutputParameters["OutContentType"] = "application/pdf";
        context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
        {
            durationMs = stopwatch.ElapsedMilliseconds,
            edition = validation.Entitlements.EditionLabel
        });

        // Stopped after Meta is built, so the usage row's duration also covers serialization that
        // Meta's durationMs leaves out.
        stopwatch.Stop();

        WriteUsageRow(orgService, "vdocs_PdfSecure",
            stopwatch.ElapsedMilliseconds, input.Content.Length, securedResult.Content.Length,
            validation.Entitlements.Edition, context.UserId, utcNow);
    }
}
