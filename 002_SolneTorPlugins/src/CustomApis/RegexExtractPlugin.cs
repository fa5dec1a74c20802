/*
 * Runs regex extraction over the Text input for callers holding any active license.
 * UtilityGate.RequireUtilityLicense is called before any input is read, so an unlicensed call
 * never reaches the regex code. The extracted values are returned as JSON in Result, with timing
 * and edition in Meta. A usage row records the UTF-8 byte sizes of the input text and of the
 * result JSON.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Licensing;
using SolneTor.Core.TextUtils;

namespace SolneTor.Plugins.CustomApis;

/// <summary>
/// Custom API wrapper for regex extraction.
/// Utility tier — requires an active license.
/// Registered on <c>vdocs_RegexExtract</c>.
/// </summary>
public sealed class RegexExtractPlugin : PluginBase
{
    protected override void ExecuteOperation(
        IServiceProvider serviceProvider,
        IPluginExecutionContext context)
    {
        // Timing starts before the license gate, so time spent in the license lookups is included.
        var sw = Stopwatch.StartNew();
        var service = GetOrganizationService(serviceProvider, context);
        var nowUtc = DateTime.UtcNow;

        var licenseKey = GetLicenseKey(service);
        var licenseContext = BuildLicenseContext(service, context, nowUtc);
        // Utility tier: any active license is sufficient.
        UtilityGate.RequireUtilityLicense(licenseKey, licenseContext);

        // A missing Text parameter is treated as an empty string, so extraction still runs and
        // sizes are counted as 0 bytes.
        var text = ParameterHelpers.GetOptionalString(context, "Text") ?? string.Empty;
        var options = ParameterHelpers.GetOptions<RegexExtractOptions>(context);

        var extracted = RegexOperations.Extract(text, options);
        // The license is validated again after the gate, only to get the edition label and value
        // for Meta and the usage row.
        var lic = Core.Licensing.LicenseValidator.Validate(licenseKey, licenseContext);

        var resultJson = JsonSerializer.Serialize(new { values = extracted.Values });
        context.OutputParameters["Result"] = resultJson;
        context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
        {
            durationMs = sw.ElapsedMilliseconds,
            license = lic.Entitlements.EditionLabel
        });

        sw.Stop();
        // Sizes are UTF-8 byte counts, not character counts. For example, "é" counts as 2 bytes.
        WriteUsageRow(service, "vdocs_RegexExtract", sw.ElapsedMilliseconds,
            Encoding.UTF8.GetByteCount(text),
            Encoding.UTF8.GetByteCount(resultJson),
            lic.Entitlements.Edition, context.UserId, nowUtc);
    }
}
