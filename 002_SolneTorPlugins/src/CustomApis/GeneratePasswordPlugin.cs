/*
 * Generates passwords from the request's options and returns them in Result as a JSON object with
 * a passwords array. The flow is the same as the other Text Pack utilities: utility license gate,
 * option parsing, the operation itself, license validation for the edition fields, then Meta, and
 * finally a usage row.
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
    /// <c>vdocs_GeneratePassword</c> — Text Pack, shared
    /// declarative parameter convention.
    /// </summary>
    public sealed class GeneratePasswordPlugin : PluginBase
    {
        protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
        {
            var stopwatch = Stopwatch.StartNew();
            var organizationService = GetOrganizationService(serviceProvider, context);
            var nowUtc = DateTime.UtcNow;
            var licenseKey = GetLicenseKey(organizationService);
            var licenseContext = BuildLicenseContext(organizationService, context, nowUtc);
            UtilityGate.RequireUtilityLicense(licenseKey, licenseContext);

            var options = ParameterHelpers.GetOptions<GeneratePasswordOptions>(context);
            var result = GeneratePasswordOperation.Execute(options);

            // Validation runs after the operation and is used only for the edition label in Meta
            // and the edition on the usage row.
            var licenseResult = LicenseValidator.Validate(licenseKey, licenseContext);

            var output = JsonSerializer.Serialize(new { passwords = result.Passwords });
            context.OutputParameters["Result"] = output;
            context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
            {
                durationMs = stopwatch.ElapsedMilliseconds,
                edition = licenseResult.Entitlements.EditionLabel,
            });
            stopwatch.Stop();
            // No text is sent in, so input bytes are 0; output bytes count the UTF-8 encoding of
            // the JSON Result, not the raw passwords.
            WriteUsageRow(organizationService, "vdocs_GeneratePassword", stopwatch.ElapsedMilliseconds, 0, Encoding.UTF8.GetByteCount(output), licenseResult.Entitlements.Edition, context.UserId, nowUtc);
        }
    }
}
