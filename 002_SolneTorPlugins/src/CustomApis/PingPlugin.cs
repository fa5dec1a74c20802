/*
 * Answers the vdocs_Ping Custom API with a JSON diagnostic snapshot. It reads every optional
 * input, decodes the base64 FileContent, and collects the assembly version, license key and
 * license context. It passes these with the elapsed time to PingOperation.Execute and serializes
 * the result into the Result output. Unlike the other wrappers, it writes no usage row.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Diagnostics;

namespace SolneTor.Plugins.CustomApis;

/// <summary>
/// Custom API endpoint implementing <c>vdocs_Ping</c>.
/// </summary>
public sealed class PingPlugin : PluginBase
{
    protected override void ExecuteOperation(
        IServiceProvider serviceProvider,
        IPluginExecutionContext context)
    {
        // The check runs before the stopwatch starts, so a null context fails without any
        // parameter or service access.
        if (context is null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        var stopwatch = Stopwatch.StartNew();

        // Touch optional inputs so the contract is exercised early.
        _ = ParameterHelpers.GetOptionalString(context, "FileName");
        // Only FileContent is kept. FileName, Data and Options are read and discarded.
        var contentBase64 = ParameterHelpers.GetOptionalString(context, "FileContent");
        _ = ParameterHelpers.GetOptionalString(context, "Data");
        _ = ParameterHelpers.GetOptionalString(context, "Options");

        // The parameter name is passed along with the value so DecodeBase64 can identify which
        // input it is handling.
        var bytes = ParameterHelpers.DecodeBase64(contentBase64, "FileContent");

        // Version can be null on an AssemblyName, and the string fallback keeps the field
        // populated.
        var assemblyVersion = typeof(PingPlugin).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
        var licenseService = GetOrganizationService(serviceProvider, context);
        var licenseKey = GetLicenseKey(licenseService);
        var nowUtc = DateTime.UtcNow;
        var licenseContext = BuildLicenseContext(licenseService, context, nowUtc);

        // The stopwatch is stopped before PingOperation runs. The reported duration therefore
        // covers parameter reads, decoding and the license lookups, but not the ping operation or
        // serialization.
        stopwatch.Stop();
        var result = PingOperation.Execute(
            bytes,
            stopwatch.ElapsedMilliseconds,
            assemblyVersion,
            nowUtc,
            licenseKey,
            licenseContext.ExecutingOrgId,
            licenseContext.ExecutingTenantId);

        // orgId and tenantId are taken from licenseContext directly, even though the same values
        // were passed into PingOperation. The nested license object copies the result's license
        // fields one by one.
        context.OutputParameters["Result"] = JsonSerializer.Serialize(new
        {
            receivedBytes = result.ReceivedBytes,
            durationMs = result.DurationMs,
            assemblyVersion = result.AssemblyVersion,
            timestampUtc = result.TimestampUtc,
            orgId = licenseContext.ExecutingOrgId,
            tenantId = licenseContext.ExecutingTenantId,
            license = new
            {
                isLicensed = result.License.IsLicensed,
                reason = result.License.Reason,
                edition = result.License.Edition,
                scope = result.License.Scope,
                scopeId = result.License.ScopeId,
                expiryUtc = result.License.ExpiryUtc,
                isPerpetual = result.License.IsPerpetual,
            },
        });
    }
}
