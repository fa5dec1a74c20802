/*
 * Runs a find-and-replace on one DOCX for a licensed caller and returns the edited file as base64
 * under its original name. The flow checks the utility license, reads the file and options from
 * the request, runs the core operation, passes the bytes through the license watermark policy,
 * then writes the outputs and a usage row. The replacement count from the operation goes into
 * Meta.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.DocxUtils;
using SolneTor.Core.Licensing;

namespace SolneTor.Plugins.CustomApis;

// vdocs_DocxFindReplace - find/replace in a DOCX. Reports the replacement count in Meta.
public sealed class DocxFindReplacePlugin : PluginBase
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
        var opts = ParameterHelpers.GetOptions<DocxFindReplaceOptions>(context);

        var result = DocxFindReplaceOperation.Execute(file, opts);
        // The returned bytes come from this policy step rather than straight from result.Content,
        // so what the caller receives can depend on the license.
        var output = SolneTor.Core.Licensing.LicenseGate.ApplyDocxWatermarkPolicy(result.Content, licenseKey, licenseContext);

        var outValidation = LicenseValidator.Validate(licenseKey, licenseContext);
        context.OutputParameters["OutFileName"] = file.FileName;
        context.OutputParameters["OutFileContent"] = Convert.ToBase64String(output);
        context.OutputParameters["OutContentType"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
        context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
        {
            replacementCount = result.ReplacementCount,
            durationMs = sw.ElapsedMilliseconds,
            edition = outValidation.Entitlements.EditionLabel,
        });

        // Stopped only after Meta is built, so the usage row's duration can be slightly larger
        // than the durationMs reported in Meta.
        sw.Stop();
        WriteUsageRow(service, "vdocs_DocxFindReplace", sw.ElapsedMilliseconds, file.Content.Length, output.Length,
            outValidation.Entitlements.Edition, context.UserId, now);
    }
}
