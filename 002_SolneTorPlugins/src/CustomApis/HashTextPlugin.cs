/*
 * Hashes the optional Text parameter with settings from the request's options and returns the hex
 * digest in Result as a JSON object with a hash field. The utility license gate runs before any
 * input is read; after hashing, license validation supplies the edition for Meta and for the usage
 * row, which records the UTF-8 sizes of the input text and of the JSON output.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Licensing;
using SolneTor.Core.TextUtils;

namespace SolneTor.Plugins.CustomApis
{
    /// <summary>
    /// <c>vdocs_HashText</c> — Text Pack, shared declarative
    /// parameter convention.
    /// </summary>
    public sealed class HashTextPlugin : PluginBase
    {
        protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
        {
            var stopwatch = Stopwatch.StartNew();
            var organizationService = GetOrganizationService(serviceProvider, context);
            var nowUtc = DateTime.UtcNow;
            var licenseKey = GetLicenseKey(organizationService);
            var licenseContext = BuildLicenseContext(organizationService, context, nowUtc);
            UtilityGate.RequireUtilityLicense(licenseKey, licenseContext);

            // A missing Text parameter becomes an empty string, so the operation hashes empty
            // input rather than receiving null, and the input byte count is 0.
            var text = ParameterHelpers.GetOptionalString(context, "Text") ?? string.Empty;
            var options = ParameterHelpers.GetOptions<HashTextOptions>(context);
            var result = HashTextOperation.Execute(text, options);

            var licenseResult = LicenseValidator.Validate(licenseKey, licenseContext);

            var output = JsonSerializer.Serialize(new { hash = result.HexHash });
            context.OutputParameters["Result"] = output;
            context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
            {
                durationMs = stopwatch.ElapsedMilliseconds,
                edition = licenseResult.Entitlements.EditionLabel,
            });
            stopwatch.Stop();
            // The duration here is read after Stop and so includes Meta serialization, unlike
            // durationMs in Meta.
            WriteUsageRow(organizationService, "vdocs_HashText", stopwatch.ElapsedMilliseconds, Encoding.UTF8.GetByteCount(text), Encoding.UTF8.GetByteCount(output), licenseResult.Entitlements.Edition, context.UserId, nowUtc);
        }
    }
}
