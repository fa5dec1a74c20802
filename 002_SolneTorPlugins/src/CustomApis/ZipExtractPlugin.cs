using System.Linq;
using SolneTor.Core.Envelope;
using SolneTor.Core.Licensing;
using SolneTor.Core.ZipUtil;

namespace SolneTor.Plugins.CustomApis;

/// <summary>
/// Utility: Extract every entry of an uploaded ZIP archive. Response
/// contains one (name, content-base64, contentType) triple per entry so
/// the caller can persist the extracted files as separate rows.
/// The list ships as JSON in the "OutFiles" output parameter.
/// </summary>
public sealed class ZipExtractPlugin : PluginBase
{
    protected override void ExecuteOperation(System.IServiceProvider serviceProvider, Microsoft.Xrm.Sdk.IPluginExecutionContext context)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var service = GetOrganizationService(serviceProvider, context);
        var now = System.DateTime.UtcNow;

        var licenseKey = GetLicenseKey(service);
        var licenseContext = BuildLicenseContext(service, context, now);
        UtilityGate.RequireUtilityLicense(licenseKey, licenseContext);

        var file = ParameterHelpers.GetSingleFileInput(context);
        var outputs = ZipExtractOperation.Execute(file);

        var licensed = Core.Licensing.LicenseValidator.Validate(licenseKey, licenseContext);

        // Every entry becomes a Base64 string inside one JSON array, so the serialized output runs
        // to roughly four thirds of the total extracted size.
        var outFiles = outputs.Select(o => new OutFileDto(o.FileName, System.Convert.ToBase64String(o.Content), o.ContentType)).ToList();
        context.OutputParameters["OutFiles"] = System.Text.Json.JsonSerializer.Serialize(outFiles);
        context.OutputParameters["Meta"] = System.Text.Json.JsonSerializer.Serialize(new {
            extractedCount = outputs.Count,
            elapsedMs = stopwatch.ElapsedMilliseconds,
            edition = licensed.Entitlements.EditionLabel,
        });

        stopwatch.Stop();
        // Bytes out is the sum of the decoded entry sizes, not the length of the JSON text.
        var bytesOut = outputs.Sum(o => o.Content.Length);
        WriteUsageRow(service, "dorlaro_ZipExtract", stopwatch.ElapsedMilliseconds, file.Content.Length, bytesOut, licensed.Entitlements.Edition, context.UserId, now);
    }

    /// <summary>
    /// The positional record's property names, Name, Content and ContentType, become the JSON keys
    /// of each OutFiles element.
    /// </summary>
    private sealed record OutFileDto(string Name, string Content, string ContentType);
}
