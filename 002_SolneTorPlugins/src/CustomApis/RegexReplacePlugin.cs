/*
 * Runs a regex replace over the Text input for callers holding any active license, after
 * UtilityGate.RequireUtilityLicense. The Result output holds the rewritten text and the
 * replacement count. Meta carries the duration and edition. A usage row then records the UTF-8
 * byte counts of the original text and of the result JSON, not of the replaced text alone.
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
/// Custom API wrapper for regex replace.
/// Utility tier — requires an active license.
/// Registered on <c>vdocs_RegexReplace</c>.
/// </summary>
public sealed class RegexReplacePlugin : PluginBase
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

        // A missing Text is replaced by an empty string before the replace runs.
        var text = ParameterHelpers.GetOptionalString(context, "Text") ?? string.Empty;
        var options = ParameterHelpers.GetOptions<RegexReplaceOptions>(context);

        var replaced = RegexOperations.Replace(text, options);
        var lic = Core.Licensing.LicenseValidator.Validate(licenseKey, licenseContext);

        // replacementCount comes from RegexOperations.Replace and is passed through unchanged.
        var resultJson = JsonSerializer.Serialize(new
        {
            text = replaced.Text,
            replacementCount = replaced.ReplacementCount
        });

        context.OutputParameters["Result"] = resultJson;
        context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
        {
            durationMs = sw.ElapsedMilliseconds,
            license = lic.Entitlements.EditionLabel
        });

        sw.Stop();
        // The input size is measured on the original text, taken before replacement.
        WriteUsageRow(service, "vdocs_RegexReplace", sw.ElapsedMilliseconds,
            Encoding.UTF8.GetByteCount(text),
            Encoding.UTF8.GetByteCount(resultJson),
            lic.Entitlements.Edition, context.UserId, nowUtc);
    }
}
