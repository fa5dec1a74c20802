/*
 * Converts required CSV text to JSON under caller-supplied CSV options and puts that JSON string
 * in Result, plus a Meta JSON of timing and edition label. The utility gate runs before Text is
 * read. Usage is recorded as UTF-8 byte counts of the CSV in and the JSON out.
 */
using System;
using System.Text;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.DataShaping;
using SolneTor.Core.Licensing;

namespace SolneTor.Plugins.CustomApis;

/// <summary>
/// dorlaro_CsvToJson Custom API. Converts required CSV text to JSON using the given CSV options
/// and returns the JSON as Result.
/// </summary>
public sealed class CsvToJsonPlugin : PluginBase
{
    protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var svc = GetOrganizationService(serviceProvider, context);
        var nowUtc = DateTime.UtcNow;
        var licenseKey = GetLicenseKey(svc);
        var licenseCtx = BuildLicenseContext(svc, context, nowUtc);
        UtilityGate.RequireUtilityLicense(licenseKey, licenseCtx);

        var text = ParameterHelpers.GetRequiredString(context, "Text");
        var options = ParameterHelpers.GetOptions<CsvOptions>(context);
        var result = CsvJsonOperation.CsvToJson(text, options);

        var entitlement = LicenseValidator.Validate(licenseKey, licenseCtx);
        // The JSON is assigned directly, without wrapping it in another object, so Result has
        // whatever shape CsvToJson produced.
        context.OutputParameters["Result"] = result.Json;
        context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
        {
            durationMs = sw.ElapsedMilliseconds,
            edition = entitlement.Entitlements.EditionLabel
        });
        // Meta's durationMs was taken before this Stop, so the elapsed time written to the usage
        // row is slightly later.
        sw.Stop();
        var bytesIn = Encoding.UTF8.GetByteCount(text);
        var bytesOut = Encoding.UTF8.GetByteCount(result.Json);
        WriteUsageRow(svc, "dorlaro_CsvToJson", sw.ElapsedMilliseconds,
            bytesIn, bytesOut, entitlement.Entitlements.Edition, context.UserId, nowUtc);
    }
}
