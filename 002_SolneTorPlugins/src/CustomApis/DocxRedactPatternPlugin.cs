/*
 * Redacts text matching caller-given patterns in one DOCX and returns the redacted file under the
 * input's file name. A utility license check comes first. Then the file and options are read, the
 * core operation runs, and its bytes go through the license watermark policy. Meta reports how
 * many matches were redacted, and the usage row records input and output sizes.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.DocxUtils;
using SolneTor.Core.Licensing;

namespace SolneTor.Plugins.CustomApis;

// vdocs_DocxRedactPattern - pattern-based DOCX redaction. Reports the number of matches redacted in Meta.
public sealed class DocxRedactPatternPlugin : PluginBase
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
        var opts = ParameterHelpers.GetOptions<DocxRedactPatternOptions>(context);

        var result = DocxRedactPatternOperation.Execute(file, opts);
        var output = SolneTor.Core.Licensing.LicenseGate.ApplyDocxWatermarkPolicy(result.Content, licenseKey, licenseContext);

        // Validated again after processing to get the edition label for Meta and the edition for
        // the usage row. It uses the same key and context as the gate above.
        var outValidation = LicenseValidator.Validate(licenseKey, licenseContext);
        context.OutputParameters["OutFileName"] = file.FileName;
        context.OutputParameters["OutFileContent"] = Convert.ToBase64String(output);
        context.OutputParameters["OutContentType"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
        context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
        {
            redactionCount = result.RedactionCount,
            durationMs = sw.ElapsedMilliseconds,
            edition = outValidation.Entitlements.EditionLabel,
        });

        sw.Stop();
        WriteUsageRow(service, "vdocs_DocxRedactPattern", sw.ElapsedMilliseconds, file.Content.Length, output.Length,
            outValidation.Entitlements.Edition, context.UserId, now);
    }
}
