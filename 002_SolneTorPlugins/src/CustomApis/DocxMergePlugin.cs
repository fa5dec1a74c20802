/*
 * Merges the DOCX files supplied in Files into one document named merged.docx, after a utility
 * license check. The file count is checked before options are read or any merge work runs. The
 * total input size is taken before merging, so the usage row meters what the caller sent rather
 * than the merged result. The merged bytes pass through the license watermark policy before being
 * returned as base64.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.DocxUtils;
using SolneTor.Core.Envelope;
using SolneTor.Core.Licensing;

namespace SolneTor.Plugins.CustomApis;

// vdocs_DocxMerge - merges two or more DOCX files, in input order, into one DOCX. Usage is metered
// on the total size of all inputs.
public sealed class DocxMergePlugin : PluginBase
{
    protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
    {
        var sw = Stopwatch.StartNew();
        var service = GetOrganizationService(serviceProvider, context);
        var now = DateTime.UtcNow;

        var licenseKey = GetLicenseKey(service);
        var licenseContext = BuildLicenseContext(service, context, now);
        UtilityGate.RequireUtilityLicense(licenseKey, licenseContext);

        var files = ParameterHelpers.GetFiles(context);
        // Fewer than two files, including none, is rejected with the INVALID_INPUT code instead of
        // being handed to the merge.
        if (files.Count < 2)
        {
            throw new SolneTorException("INVALID_INPUT", "'Files' requires at least 2 documents to merge.");
        }

        // Summed as int, so inputs of 10,000 and 25,000 bytes record 35,000. Enumerable.Sum on
        // ints throws OverflowException if the total passes int.MaxValue.
        var totalInputBytes = files.Sum(f => f.Content.Length);
        var opts = ParameterHelpers.GetOptions<DocxMergeOptions>(context);

        var result = DocxMergeOperation.Execute(files, opts);
        var output = SolneTor.Core.Licensing.LicenseGate.ApplyDocxWatermarkPolicy(result.Content, licenseKey, licenseContext);

        var outValidation = LicenseValidator.Validate(licenseKey, licenseContext);
        context.OutputParameters["OutFileName"] = "merged.docx";
        context.OutputParameters["OutFileContent"] = Convert.ToBase64String(output);
        context.OutputParameters["OutContentType"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
        context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
        {
            durationMs = sw.ElapsedMilliseconds,
            edition = outValidation.Entitlements.EditionLabel,
        });

        sw.Stop();
        WriteUsageRow(service, "vdocs_DocxMerge", sw.ElapsedMilliseconds, totalInputBytes, output.Length,
            outValidation.Entitlements.Edition, context.UserId, now);
    }
}
