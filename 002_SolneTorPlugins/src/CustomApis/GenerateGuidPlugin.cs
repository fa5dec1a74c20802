/*
 * Generates GUIDs according to the request's options and returns them as a JSON object whose guids
 * array is placed in Result. The utility license gate runs first, then GenerateGuidOperation, then
 * license validation, whose entitlements supply the edition label in Meta and the edition recorded
 * by the usage row written last.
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
    /// <c>vdocs_GenerateGuid</c> — Text Pack, shared
    /// declarative parameter convention.
    /// </summary>
    public sealed class GenerateGuidPlugin : PluginBase
    {
        protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
        {
            var stopwatch = Stopwatch.StartNew();
            var organizationService = GetOrganizationService(serviceProvider, context);
            var nowUtc = DateTime.UtcNow;
            var licenseKey = GetLicenseKey(organizationService);
            var licenseContext = BuildLicenseContext(organizationService, context, nowUtc);
            // The gate is checked before any options are read, so no generation work happens ahead
            // of it.
            UtilityGate.RequireUtilityLicense(licenseKey, licenseContext);

            var options = ParameterHelpers.GetOptions<GenerateGuidOptions>(context);
            var result = GenerateGuidOperation.Execute(options);

            var licenseResult = LicenseValidator.Validate(licenseKey, licenseContext);

            var output = JsonSerializer.Serialize(new { guids = result.Guids });
            context.OutputParameters["Result"] = output;
            context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
            {
                durationMs = stopwatch.ElapsedMilliseconds,
                edition = licenseResult.Entitlements.EditionLabel,
            });
            stopwatch.Stop();
            // Input bytes are 0 because this API takes no text; output bytes are the UTF-8 length
            // of the serialized Result, and the duration is read after Stop, so it also covers
            // building Meta.
            WriteUsageRow(organizationService, "vdocs_GenerateGuid", stopwatch.ElapsedMilliseconds, 0, Encoding.UTF8.GetByteCount(output), licenseResult.Entitlements.Edition, context.UserId, nowUtc);
        }
    }
}
