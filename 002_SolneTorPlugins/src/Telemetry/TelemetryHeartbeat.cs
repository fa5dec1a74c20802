/*
 * Tries to send a telemetry heartbeat after a successful plugin call, at most one attempt per
 * process per hour. TrySend passes a chain of gates: no transaction, the in-process backoff,
 * opt-out, a configured endpoint, and HeartbeatOperation.IsDue on the stored last-sent value. It
 * then resolves the license, builds the payload and posts it through TelemetryReporter. Every
 * exception is swallowed, so telemetry never fails the calling operation.
 */
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Licensing;
using SolneTor.Core.Telemetry;
using SolneTor.Plugins.Dataverse;

namespace SolneTor.Plugins.Telemetry;

internal static class TelemetryHeartbeat
{
    private const string EndpointSchema = "vdocs_TelemetryEndpoint";
    private const string OptOutSchema = "vdocs_TelemetryOptOut";
    private const string LastSentSchema = "vdocs_TelemetryLastSeen";
    private const string LicenseKeySchema = "vdocs_LicenseKey";

    // In-memory backoff: once an attempt has started, wait this long before
    // even considering the next one, rather than trying on every single plugin
    // invocation. Process-static (not an Environment Variable), so it does
    // not persist across a plugin recycle.
    private static readonly TimeSpan InProcessBackoff = TimeSpan.FromHours(1);
    /// <summary>
    /// Starts at MinValue, so the first call in a process passes the backoff gate; reads and writes
    /// happen under s_gate.
    /// </summary>
    private static DateTime s_nextAttemptUtc = DateTime.MinValue;
    private static readonly object s_gate = new();

    public static void TrySend(IServiceProvider serviceProvider, IPluginExecutionContext context, DateTime nowUtc)
    {
        try
        {
            // Never send from inside a transaction.
            if (context.IsInTransaction) return;

            // In-process backoff check first: cheapest gate, avoids any
            // Dataverse round-trip while still inside the backoff window.
            lock (s_gate)
            {
                if (nowUtc < s_nextAttemptUtc) return;
                // The window is reserved before any Dataverse work, so an attempt that later
                // returns early or throws still blocks the next hour. For example, an attempt at
                // 10:00 moves the next allowed time to 11:00.
                s_nextAttemptUtc = nowUtc + InProcessBackoff;
            }

            var service = GetService(serviceProvider, context);
            // A missing organization service factory yields null and ends the attempt quietly.
            if (service is null || IsOptedOut(service)) return;

            var endpoint = EnvironmentVariableHelper.GetValue(service, EndpointSchema);
            if (string.IsNullOrWhiteSpace(endpoint)) return;

            var lastSent = EnvironmentVariableHelper.GetValue(service, LastSentSchema);
            // The stored last-sent value feeds both IsDue here and Build below.
            if (!HeartbeatOperation.IsDue(lastSent, nowUtc))
            {
                return;
            }

            var (edition, reason, isLicensed) = ResolveLicense(service, context, nowUtc);

            var payload = HeartbeatOperation.Build(
                lastSentUtcIso: lastSent,
                orgId: context.OrganizationId.ToString(),
                tenantId: TenantIdHelper.GetTenantId(service),
                assemblyVersion: typeof(TelemetryHeartbeat).Assembly.GetName().Version?.ToString() ?? string.Empty,
                edition: edition,
                licenseReason: reason,
                isLicensed: isLicensed,
                nowUtc: nowUtc);

            // Build may return null, and then nothing is sent.
            if (payload is null) return;

            var json = JsonSerializer.Serialize(new
            {
                companyName = "",
                orgId = payload.OrgId,
                tenantId = payload.TenantId,
                assemblyVersion = payload.AssemblyVersion,
                edition = payload.Edition,
                licenseReason = payload.LicenseReason,
                isLicensed = payload.IsLicensed,
                timestampUtc = payload.TimestampUtc,
            });

            // The send outcome is discarded; TelemetryReporter reports expected failures as an
            // outcome value instead of throwing.
            TelemetryReporter.SendBestEffort(endpoint, json);
        }
        catch (Exception)
        {
            // Best effort: telemetry never fails the calling operation.
        }
    }

    private static IOrganizationService? GetService(IServiceProvider serviceProvider, IPluginExecutionContext context)
    {
        var factory = (IOrganizationServiceFactory?)serviceProvider.GetService(
            typeof(IOrganizationServiceFactory));
        // Uses the calling user's id like PluginBase.GetOrganizationService, but returns null when
        // the factory is missing.
        return factory?.CreateOrganizationService(context.UserId);
    }

    private static (string edition, string reason, bool isLicensed) ResolveLicense(
        IOrganizationService service, IPluginExecutionContext context, DateTime nowUtc)
    {
        try
        {
            var licenseKey = EnvironmentVariableHelper.GetValue(service, LicenseKeySchema);
            var licenseContext = new LicenseContext(
                context.OrganizationId.ToString(),
                TenantIdHelper.GetTenantId(service),
                nowUtc);
            var result = LicenseValidator.Validate(licenseKey, licenseContext);
            // Any failure during validation falls back to an unlicensed triple, so the heartbeat
            // is still built.
            return (result.Entitlements.EditionLabel, result.Reason.ToString(), result.IsLicensed);
        }
        catch (Exception)
        {
            return ("Unlicensed", "Unlicensed", false);
        }
    }

    private static bool IsOptedOut(IOrganizationService service)
    {
        var value = EnvironmentVariableHelper.GetValue(service, OptOutSchema);
        if (string.IsNullOrWhiteSpace(value)) return false;
        var trimmed = value.Trim();
        // Opt-out applies only to "true" in any letter case or to "1" after trimming; blank or any
        // other value keeps telemetry on.
        return trimmed.Equals("true", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("1", StringComparison.OrdinalIgnoreCase)
            || trimmed == "1";
    }
}
