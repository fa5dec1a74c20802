/*
 * Decodes base64 text into a string and returns it as {"text": ...} in Result, plus a Meta JSON
 * with timing and edition label. The utility license gate runs right after the license context is
 * built and before the Text input is read. The usage row records input and output sizes as UTF-8
 * byte counts.
 */
using System;
using System.Text;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Licensing;
using SolneTor.Core.TextUtils;

namespace SolneTor.Plugins.CustomApis;

/// <summary>
/// dorlaro_Base64Decode Custom API. Decodes the optional Text input and returns a JSON object with
/// the decoded text.
/// </summary>
public sealed class Base64DecodePlugin : PluginBase
{
    protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var svc = GetOrganizationService(serviceProvider, context);
        var nowUtc = DateTime.UtcNow;
        var licenseKey = GetLicenseKey(svc);
        var licenseCtx = BuildLicenseContext(svc, context, nowUtc);
        UtilityGate.RequireUtilityLicense(licenseKey, licenseCtx);

        // A missing Text falls back to an empty string, so the decode step always receives a
        // non-null value.
        var text = ParameterHelpers.GetOptionalString(context, "Text") ?? string.Empty;
        var result = Base64Operation.Decode(text);

        var entitlement = LicenseValidator.Validate(licenseKey, licenseCtx);
        var json = JsonSerializer.Serialize(new { text = result.Text });
        context.OutputParameters["Result"] = json;
        context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
        {
            durationMs = sw.ElapsedMilliseconds,
            edition = entitlement.Entitlements.EditionLabel
        });
        // durationMs in Meta was read while the stopwatch was still running, so it can be a little
        // lower than the elapsed time logged in the usage row.
        sw.Stop();
        WriteUsageRow(svc, "dorlaro_Base64Decode", sw.ElapsedMilliseconds,
            Encoding.UTF8.GetByteCount(text), Encoding.UTF8.GetByteCount(json),
            entitlement.Entitlements.Edition, context.UserId, nowUtc);
    }
}
