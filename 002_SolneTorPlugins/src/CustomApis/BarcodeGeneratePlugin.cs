using System;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Barcodes;
using SolneTor.Core.Envelope;
using SolneTor.Core.Licensing;

namespace SolneTor.Plugins.CustomApis;

/// <summary>
/// dorlaro_BarcodeGenerate Custom API. Builds a barcode image from the
/// Data.payload text using the given options; the output is a complete
/// PNG or SVG image file.
/// </summary>
public sealed class BarcodeGeneratePlugin : PluginBase
{
    /// <summary>
    /// Reads inputs, builds the image, then validates the licence; a bad payload throws before any
    /// licence check or usage row is written.
    /// </summary>
    protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var svc = GetOrganizationService(serviceProvider, context);
        var nowUtc = DateTime.UtcNow;
        var licenseKey = GetLicenseKey(svc);
        var licenseCtx = BuildLicenseContext(svc, context, nowUtc);

        var data = ParameterHelpers.GetRequiredString(context, "Data");
        BarcodeGenerateRequestData request;
        try
        {
            // Property names match case-insensitively, so "payload" and "Payload" both bind; the
            // null-forgiving operator only quiets the compiler, so the explicit null check follows.
            request = JsonSerializer.Deserialize<BarcodeGenerateRequestData>(data,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        }
        catch (JsonException ex)
        {
            throw new SolneTorException("INVALID_INPUT", "'Data' is not valid JSON.", ex);
        }

        // A JSON literal null deserializes to a null request, and an empty payload is rejected
        // here rather than inside the barcode operation.
        if (request == null || string.IsNullOrEmpty(request.Payload))
        {
            throw new SolneTorException("INVALID_INPUT", "'Data.payload' is required.");
        }

        var opts = ParameterHelpers.GetOptions<BarcodeGenerateOptions>(context);
        var result = BarcodeGenerateOperation.Execute(request.Payload, opts);

        // Extension reflects the actual image format — svg or png.
        var ext = result.ContentType == "image/svg+xml" ? "svg" : "png";

        var entitlement = LicenseValidator.Validate(licenseKey, licenseCtx);
        // The file name is fixed to "barcode", only the extension varies with the content type
        // returned.
        context.OutputParameters["OutFileName"] = $"barcode.{ext}";
        context.OutputParameters["OutFileContent"] = Convert.ToBase64String(result.Content);
        context.OutputParameters["OutContentType"] = result.ContentType;
        context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
        {
            durationMs = sw.ElapsedMilliseconds,
            edition = entitlement.Entitlements.EditionLabel
        });
        // durationMs in Meta is read before Stop, so it can be slightly lower than the figure
        // recorded in the usage row.
        sw.Stop();
        // Bytes in are counted as characters of the raw Data JSON, not the payload alone or its
        // UTF-8 byte size.
        WriteUsageRow(svc, "dorlaro_BarcodeGenerate", sw.ElapsedMilliseconds,
            data.Length, result.Content.Length,
            entitlement.Entitlements.Edition, context.UserId, nowUtc);
    }

    private sealed record BarcodeGenerateRequestData(string Payload);
}
