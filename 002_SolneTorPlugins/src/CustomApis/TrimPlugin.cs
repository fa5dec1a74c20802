/*
 * Trims whitespace from a required Text parameter through TrimOperation, with options chosen by
 * the caller, after a utility-license check. The trimmed text goes out as JSON in Result, and Meta
 * holds elapsed milliseconds and the edition label. A usage row then logs UTF-8 byte sizes of the
 * raw input and the serialized output.
 */
using System;
using System.Text;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Licensing;
using SolneTor.Core.TextUtils;

namespace SolneTor.Plugins.CustomApis
{
    /// <summary>
    /// Power Pages Custom API <c>vdocs_Trim</c> — trims whitespace from a string and returns the
    /// trimmed text.
    /// </summary>
    public sealed class TrimPlugin : PluginBase
    {
        protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var service = GetOrganizationService(serviceProvider, context);
            var now = DateTime.UtcNow;
            var licenseKey = GetLicenseKey(service);
            var licenseContext = BuildLicenseContext(service, context, now);
            // Checked before Text or options are read, so licensing is enforced ahead of all input
            // handling.
            UtilityGate.RequireUtilityLicense(licenseKey, licenseContext);

            var text = ParameterHelpers.GetRequiredString(context, "Text");
            var options = ParameterHelpers.GetOptions<TrimOptions>(context);

            // Which whitespace is removed is decided by TrimOperation from the caller's
            // TrimOptions.
            var result = TrimOperation.Execute(text, options);

            var licensed = LicenseValidator.Validate(licenseKey, licenseContext);
            // Wrapped as {"text":...}; outputBytes counts this JSON, including its quotes and key,
            // not just the trimmed text.
            var output = JsonSerializer.Serialize(new { text = result.Text });
            context.OutputParameters["Result"] = output;
            context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
            {
                elapsedMs = stopwatch.ElapsedMilliseconds,
                editionLabel = licensed.Entitlements.EditionLabel
            });

            // Meta's elapsedMs is read before this point, so it is smaller than the duration
            // passed to the usage row.
            stopwatch.Stop();

            // inputBytes is the untrimmed text, so the difference between input and output
            // reflects both trimming and the JSON wrapper.
            WriteUsageRow(
                service,
                apiName: "vdocs_Trim",
                durationMs: stopwatch.ElapsedMilliseconds,
                inputBytes: Encoding.UTF8.GetByteCount(text),
                outputBytes: Encoding.UTF8.GetByteCount(output),
                edition: licensed.Entitlements.Edition,
                callerUserId: context.UserId,
                nowUtc: now);
        }
    }
}
