/*
 * Converts JSON text to CSV: after the utility license gate it reads the required Text parameter
 * and the CSV options, runs the conversion, and returns the CSV string directly in Result with a
 * JSON Meta value. The usage row records input and output sizes as UTF-8 byte counts and reuses
 * utcNow from the license context.
 */
using System;
using System.Security.Cryptography;
using SolneTor.Core.DataShaping;
using SolneTor.Core.Licensing;
using Microsoft.Xrm.Sdk;
using System.Text;
using System.Text.Json;

namespace SolneTor.Plugins.CustomApis
{
    public sealed class JsonToCsvPlugin : PluginBase
    {
        protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
        {
            var timer = System.Diagnostics.Stopwatch.StartNew();
            var service = GetOrganizationService(serviceProvider, context);
            var utcNow = DateTime.UtcNow;
            var licenseKey = GetLicenseKey(service);
            var licenseContext = BuildLicenseContext(service, context, utcNow);
            // Runs before Text is read, so the JSON is only parsed after this check.
            UtilityGate.RequireUtilityLicense(licenseKey, licenseContext);

            // Text is required here, unlike the Markdown APIs that fall back to an empty string.
            string json = ParameterHelpers.GetRequiredString(context, "Text");
            CsvOptions options = ParameterHelpers.GetOptions<CsvOptions>(context);
            JsonToCsvResult result = CsvJsonOperation.JsonToCsv(json, options);
            // Second evaluation of the same license; only Entitlements is used below.
            var validation = LicenseValidator.Validate(licenseKey, licenseContext);

            // Result is the CSV text itself, not Base64, since no file is returned.
            context.OutputParameters["Result"] = result.Csv;
            context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
            {
                ElapsedMs = timer.ElapsedMilliseconds,
                Edition = validation.Entitlements.EditionLabel
            });
            timer.Stop();
            // Byte counts use UTF-8, not string length, so non-ASCII text counts more; the
            // 1-character string é counts as 2 bytes.
            int inputBytes = Encoding.UTF8.GetByteCount(json);
            int outputBytes = Encoding.UTF8.GetByteCount(result.Csv);
            WriteUsageRow(service, "vdocs_JsonToCsv",
                timer.ElapsedMilliseconds, inputBytes, outputBytes,
                validation.Entitlements.Edition, context.UserId, utcNow);
        }
    }
}
