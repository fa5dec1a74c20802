/*
 * Encodes the Text input as base64 and returns {"base64": ...} in Result, plus a Meta JSON of
 * timing and edition label. The steps run in a fixed order: license context, utility gate, input,
 * encoding, license validation, outputs, then the usage row.
 */
using System;
using System.Text;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Licensing;
using SolneTor.Core.TextUtils;

namespace SolneTor.Plugins.CustomApis;

/// <summary>
/// dorlaro_Base64Encode Custom API. Encodes the optional Text input and returns a JSON object with
/// the base64 string.
/// </summary>
public sealed class Base64EncodePlugin : PluginBase
{
    protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var svc = GetOrganizationService(serviceProvider, context);
        var nowUtc = DateTime.UtcNow;
        var licenseKey = GetLicenseKey(svc);
        var licenseCtx = BuildLicenseContext(svc, context, nowUtc);
        UtilityGate.RequireUtilityLicense(licenseKey, licenseCtx);

        var text = ParameterHelpers.GetOptionalString(context, "Text") ?? string.Empty;
        var result = Base64Operation.Encode(text);

        var entitlement = LicenseValidator.Validate(licenseKey, licenseCtx);
        var json = JsonSerializer.Serialize(new { base64 = result.Base64 });
        context.OutputParameters["Result"] = json;
        context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
        {
            durationMs = sw.ElapsedMilliseconds,
            edition = entitlement.Entitlements.EditionLabel
        });
        sw.Stop();
        // Sizes are UTF-8 byte counts. An input of "é" is one character but counts as 2 bytes in,
        // and the output is measured on the serialized JSON.
        WriteUsageRow(svc, "dorlaro_Base64Encode", sw.ElapsedMilliseconds,
            Encoding.UTF8.GetByteCount(text), Encoding.UTF8.GetByteCount(json),
            entitlement.Entitlements.Edition, context.UserId, nowUtc);
    }
}
