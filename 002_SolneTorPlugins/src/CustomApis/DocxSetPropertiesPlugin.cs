/*
 * Writes document properties into one DOCX, as given by the request options, and returns it under
 * the input file name. The order matches the other DOCX utilities: license gate, read file and
 * options, run the core operation, apply the license watermark policy, then fill OutFileName,
 * OutFileContent, OutContentType and Meta and record usage. Meta carries only duration and
 * edition.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.DocxUtils;
using SolneTor.Core.Licensing;

namespace SolneTor.Plugins.CustomApis;

// vdocs_DocxSetProperties - sets document properties on a DOCX.
public sealed class DocxSetPropertiesPlugin : PluginBase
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
        var opts = ParameterHelpers.GetOptions<DocxSetPropertiesOptions>(context);

        var result = DocxSetPropertiesOperation.Execute(file, opts);
        // The policy runs after the properties are set, so it acts on the already modified
        // document.
        var output = SolneTor.Core.Licensing.LicenseGate.ApplyDocxWatermarkPolicy(result.Content, licenseKey, licenseContext);

        var outValidation = LicenseValidator.Validate(licenseKey, licenseContext);
        context.OutputParameters["OutFileName"] = file.FileName;
        context.OutputParameters["OutFileContent"] = Convert.ToBase64String(output);
        context.OutputParameters["OutContentType"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
        // durationMs is read while the stopwatch is still running, so it leaves out building Meta
        // and writing the usage row.
        context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
        {
            durationMs = sw.ElapsedMilliseconds,
            edition = outValidation.Entitlements.EditionLabel,
        });

        sw.Stop();
        WriteUsageRow(service, "vdocs_DocxSetProperties", sw.ElapsedMilliseconds, file.Content.Length, output.Length,
            outValidation.Entitlements.Edition, context.UserId, now);
    }
}
