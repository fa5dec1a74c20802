/*
 * Fills form fields in one input PDF from options in the request, then runs the filled bytes
 * through the license watermark policy. The result is returned as Base64 under the input's file
 * name. Meta holds only the elapsed time and edition label. The usage row logs the input length
 * and the watermarked length.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Envelope;
using SolneTor.Core.Pdf;

namespace SolneTor.Plugins.CustomApis;

public sealed class PdfFormFillPlugin : PluginBase
{
    protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
    {
        var sw = Stopwatch.StartNew();
        var orgService = GetOrganizationService(serviceProvider, context);
        var now = DateTime.UtcNow;
        var licenseKey = GetLicenseKey(orgService);
        var licenseContext = BuildLicenseContext(orgService, context, now);
        var input = ParameterHelpers.GetSingleFileInput(context);
        // ParameterHelpers.GetOptions parses these into PdfFormFillOptions, and they are passed
        // unchanged to the fill operation.
        var formOptions = ParameterHelpers.GetOptions<PdfFormFillOptions>(context);

        var result = PdfFormFillOperation.Execute(input, formOptions);
        // The watermark step follows filling, so any change it makes lands on the completed form
        // rather than the blank input.
        var watermarked = SolneTor.Core.Licensing.LicenseGate.ApplyPdfWatermarkPolicy(result.Content, licenseKey, licenseContext);
        var license = SolneTor.Core.Licensing.LicenseValidator.Validate(licenseKey, licenseContext);

        context.OutputParameters["OutFileName"] = input.FileName;
        context.OutputParameters["OutFileContent"] = Convert.ToBase64String(watermarked);
        context.OutputParameters["OutContentType"] = "application/pdf";
        context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
        {
            durationMs = sw.ElapsedMilliseconds,
            editionLabel = license.Entitlements.EditionLabel
        });

        sw.Stop();
        WriteUsageRow(orgService, "vdocs_PdfFormFill", sw.ElapsedMilliseconds,
            input.Content.Length, watermarked.Length, license.Entitlements.Edition, context.UserId, now);
    }
}
