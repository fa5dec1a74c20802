/*
 * Runs a regex match over the Text input for callers holding any active license, behind
 * UtilityGate.RequireUtilityLicense. The match result is reshaped into lower-case JSON objects in
 * Result, and Meta carries the duration and edition label. The license is validated after matching
 * to get the edition, and the usage row is written last with UTF-8 byte counts of the input and of
 * the serialized result.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Licensing;
using SolneTor.Core.TextUtils;

namespace SolneTor.Plugins.CustomApis;

/// <summary>
/// Custom API wrapper for regex match.
/// Utility tier — requires an active license.
/// Registered on <c>vdocs_RegexMatch</c>.
/// </summary>
public sealed class RegexMatchPlugin : PluginBase
{
    protected override void ExecuteOperation(
        IServiceProvider serviceProvider,
        IPluginExecutionContext context)
    {
        var sw = Stopwatch.StartNew();
        var service = GetOrganizationService(serviceProvider, context);
        var nowUtc = DateTime.UtcNow;

        var licenseKey = GetLicenseKey(service);
        var licenseContext = BuildLicenseContext(service, context, nowUtc);
        // Utility tier: any active license is sufficient.
        UtilityGate.RequireUtilityLicense(licenseKey, licenseContext);

        // A null Text becomes an empty string rather than failing, so the match runs against "".
        var text = ParameterHelpers.GetOptionalString(context, "Text") ?? string.Empty;
        var options = ParameterHelpers.GetOptions<RegexMatchOptions>(context);

        var matched = RegexOperations.Match(text, options);
        var lic = Core.Licensing.LicenseValidator.Validate(licenseKey, licenseContext);

        // Each match is projected into an anonymous object so the JSON uses the names value,
        // index, groups and namedGroups. Groups and NamedGroups are serialized in whatever shape
        // RegexOperations returns them.
        var resultJson = JsonSerializer.Serialize(new
        {
            success = matched.Success,
            matches = matched.Matches.Select(m => new
            {
                value = m.Value,
                index = m.Index,
                groups = m.Groups,
                namedGroups = m.NamedGroups
            })
        });

        context.OutputParameters["Result"] = resultJson;
        // durationMs is captured before sw.Stop, so it can differ slightly from the usage row's
        // duration.
        context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
        {
            durationMs = sw.ElapsedMilliseconds,
            license = lic.Entitlements.EditionLabel
        });

        sw.Stop();
        // The output size is the byte count of resultJson, not of Meta.
        WriteUsageRow(service, "vdocs_RegexMatch", sw.ElapsedMilliseconds,
            Encoding.UTF8.GetByteCount(text),
            Encoding.UTF8.GetByteCount(resultJson),
            lic.Entitlements.Edition, context.UserId, nowUtc);
    }
}
