/*
 * Adds the caller's watermark text to one DOCX and returns it base64-encoded under its original
 * name. After the utility license gate, the file and DocxWatermarkOptions are read and the core
 * operation applies the requested watermark. Its output then still passes through the license
 * watermark policy, so that policy acts on the already watermarked bytes.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.DocxUtils;
using SolneTor.Core.Licensing;

namespace SolneTor.Plugins.CustomApis;

// vdocs_DocxWatermark - adds caller-specified watermark text to a DOCX.
public sealed class DocxWatermarkPlugin : PluginBase
{
    protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
    {
        var sw = Stopwatch.StartNew();
        var service = GetOrganizationService(serviceProvider, context);
        var now = DateTime.UtcNow;

        var licenseKey = GetLicenseKey(service);
        var licenseContext = BuildLicenseContext(service, context, now);
        UtilityGate.RequireUtilityLicense(licenseKey, licenseContext);

        var file = ParameterHelpers.GetSingleFileInput(context);
        var opts = ParameterHelpers.GetOptions<DocxWatermarkOptions>(context);

        var result = DocxWatermarkOperation.Execute(file, opts);
        // The caller's watermark and the license policy are separate steps. Without this call,
        // result.Content would be returned untouched by the policy for every edition.
        var output = SolneTor.Core.Licensing.LicenseGate.ApplyDocxWatermarkPolicy(result.Content, licenseKey, licenseContext);

        var outValidation = LicenseValidator.Validate(licenseKey, licenseContext);
        context.OutputParameters["OutFileName"] = file.FileName;
        context.OutputParameters["OutFileContent"] = Convert.ToBase64String(output);
        context.OutputParameters["OutContentType"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
        context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
        {
            durationMs = sw.ElapsedMilliseconds,
            edition = outValidation.Entitlements.EditionLabel,
        });

        sw.Stop();
        WriteUsageRow(service, "vdocs_DocxWatermark", sw.ElapsedMilliseconds, file.Content.Length, output.Length,
            outValidation.Entitlements.Edition, context.UserId, now);
    }
}
