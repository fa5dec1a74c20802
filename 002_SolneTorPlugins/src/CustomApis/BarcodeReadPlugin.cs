/*
 * Decodes a barcode from one input image and returns its text and format as JSON in Result, plus a
 * Meta JSON with timing and edition label. The license key and context are gathered first, then
 * the read runs, then the license is validated. The usage row reuses the same UTC timestamp that
 * built the license context.
 */
using System;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Barcodes;
using SolneTor.Core.Licensing;

namespace SolneTor.Plugins.CustomApis;

/// <summary>
/// dorlaro_BarcodeRead Custom API. Reads a barcode from a single image
/// file. Result is a JSON object with the decoded text and the barcode
/// format.
/// </summary>
public sealed class BarcodeReadPlugin : PluginBase
{
    protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var svc = GetOrganizationService(serviceProvider, context);
        var nowUtc = DateTime.UtcNow;
        var licenseKey = GetLicenseKey(svc);
        var licenseCtx = BuildLicenseContext(svc, context, nowUtc);

        var image = ParameterHelpers.GetSingleFileInput(context);
        var result = BarcodeReadOperation.Execute(image);

        var entitlement = LicenseValidator.Validate(licenseKey, licenseCtx);
        // The usage row below records this string's Length, which counts UTF-16 characters, not
        // UTF-8 bytes.
        var json = JsonSerializer.Serialize(new { text = result.Text, format = result.Format });
        context.OutputParameters["Result"] = json;
        context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
        {
            durationMs = sw.ElapsedMilliseconds,
            edition = entitlement.Entitlements.EditionLabel
        });
        sw.Stop();
        WriteUsageRow(svc, "dorlaro_BarcodeRead", sw.ElapsedMilliseconds,
            image.Content.Length, json.Length,
            entitlement.Entitlements.Edition, context.UserId, nowUtc);
    }
}
