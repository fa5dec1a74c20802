/*
 * Packs the uploaded files into one ZIP archive and returns it as base64 content under a fixed
 * name and content type. "Meta" carries the file count, elapsed time and edition label. The
 * utility license is checked before any file is read, and a usage row then records total input
 * bytes against the archive's size.
 */
using System.Linq;
using SolneTor.Core.Licensing;
using SolneTor.Core.ZipUtil;

namespace SolneTor.Plugins.CustomApis;

/// <summary>
/// Utility: Create a ZIP from 1..N uploaded files. Returns the archive
/// as a (name, content-base64, contentType) triple so callers can
/// persist it as a single file. The name is always "archive.zip".
/// </summary>
public sealed class ZipCreatePlugin : PluginBase
{
    protected override void ExecuteOperation(System.IServiceProvider serviceProvider, Microsoft.Xrm.Sdk.IPluginExecutionContext context)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var service = GetOrganizationService(serviceProvider, context);
        var now = System.DateTime.UtcNow;

        var licenseKey = GetLicenseKey(service);
        var licenseContext = BuildLicenseContext(service, context, now);
        UtilityGate.RequireUtilityLicense(licenseKey, licenseContext);

        var files = ParameterHelpers.GetFiles(context);
        // Input size is the sum of raw content lengths, so files of 100 and 250 bytes give 350;
        // LINQ's int Sum throws OverflowException if the total passes int.MaxValue.
        int totalIn = files.Sum(f => f.Content.Length);

        var result = ZipCreateOperation.Execute(files);

        var licensed = Core.Licensing.LicenseValidator.Validate(licenseKey, licenseContext);

        context.OutputParameters["OutFileName"] = "archive.zip";
        // Base64 grows the payload by about a third, while the usage row records the raw archive
        // length rather than this string's length.
        context.OutputParameters["OutFileContent"] = System.Convert.ToBase64String(result.Content);
        context.OutputParameters["OutContentType"] = "application/zip";
        context.OutputParameters["Meta"] = System.Text.Json.JsonSerializer.Serialize(new {
            fileCount = result.FileCount,
            elapsedMs = stopwatch.ElapsedMilliseconds,
            edition = licensed.Entitlements.EditionLabel,
        });

        stopwatch.Stop();
        WriteUsageRow(service, "dorlaro_ZipCreate", stopwatch.ElapsedMilliseconds, totalIn, result.Content.Length, licensed.Entitlements.Edition, context.UserId, now);
    }
}
