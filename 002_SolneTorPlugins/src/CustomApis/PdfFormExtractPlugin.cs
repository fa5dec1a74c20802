/*
 * Reads the form fields of one input PDF and returns the text and checkbox fields together as one
 * JSON string in Result. A Meta JSON holds the elapsed time and edition label. No PDF is returned
 * here, so nothing goes through the watermark policy.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Envelope;
using SolneTor.Core.Pdf;

namespace SolneTor.Plugins.CustomApis;

public sealed class PdfFormExtractPlugin : PluginBase
{
    protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
    {
        var sw = Stopwatch.StartNew();
        var orgService = GetOrganizationService(serviceProvider, context);
        var now = DateTime.UtcNow;
        var licenseKey = GetLicenseKey(orgService);
        var licenseContext = BuildLicenseContext(orgService, context, now);
        var input = ParameterHelpers.GetSingleFileInput(context);

        var result = PdfFormExtractOperation.Execute(input);
        var license = SolneTor.Core.Licensing.LicenseValidator.Validate(licenseKey, licenseContext);

        string resultJson = JsonSerializer.Serialize(new
        {
            textFields = result.TextFields,
            checkboxFields = result.CheckboxFields
        });

        context.OutputParameters["Result"] = resultJson;
        context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
        {
            durationMs = sw.ElapsedMilliseconds,
            editionLabel = license.Entitlements.EditionLabel
        });

        sw.Stop();
        // The output size here is resultJson.Length, a count of UTF-16 characters rather than
        // encoded bytes. A field value with non-ASCII text therefore counts for less than its
        // UTF-8 byte size.
        WriteUsageRow(orgService, "vdocs_PdfFormExtract", sw.ElapsedMilliseconds,
            input.Content.Length, resultJson.Length, license.Entitlements.Edition, context.UserId, now);
    }
}
