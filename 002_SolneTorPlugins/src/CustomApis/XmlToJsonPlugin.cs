/*
 * Converts the XML string from the "Text" input parameter to JSON, returning it in "Result" with
 * elapsed time and edition label in "Meta". The utility license is checked before the input is
 * read, so an unlicensed call fails before any conversion work. A usage row then records byte
 * counts in and out.
 */
using System.Text;
using SolneTor.Core.DataShaping;
using SolneTor.Core.Licensing;

namespace SolneTor.Plugins.CustomApis;

/// <summary>
/// Utility: XML → JSON. Input is the XML as a plain string
/// (not base64) since XML is always text. Response is the JSON
/// string.
/// </summary>
public sealed class XmlToJsonPlugin : PluginBase
{
    protected override void ExecuteOperation(System.IServiceProvider serviceProvider, Microsoft.Xrm.Sdk.IPluginExecutionContext context)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var service = GetOrganizationService(serviceProvider, context);
        var now = System.DateTime.UtcNow;

        var licenseKey = GetLicenseKey(service);
        var licenseContext = BuildLicenseContext(service, context, now);
        UtilityGate.RequireUtilityLicense(licenseKey, licenseContext);

        var text = ParameterHelpers.GetRequiredString(context, "Text");
        var result = JsonXmlOperation.XmlToJson(text);

        var licensed = Core.Licensing.LicenseValidator.Validate(licenseKey, licenseContext);

        context.OutputParameters["Result"] = result.Json;
        // elapsedMs is read while the stopwatch is still running, so the usage row's later figure
        // can be slightly larger.
        context.OutputParameters["Meta"] = System.Text.Json.JsonSerializer.Serialize(new { elapsedMs = stopwatch.ElapsedMilliseconds, edition = licensed.Entitlements.EditionLabel });

        stopwatch.Stop();
        // Sizes are UTF-8 byte counts, not string lengths, so a character such as "é" counts as
        // two bytes.
        var bytesIn = Encoding.UTF8.GetByteCount(text);
        var bytesOut = Encoding.UTF8.GetByteCount(result.Json);
        WriteUsageRow(service, "dorlaro_XmlToJson", stopwatch.ElapsedMilliseconds, bytesIn, bytesOut, licensed.Entitlements.Edition, context.UserId, now);
    }
}
