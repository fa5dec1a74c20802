/*
 * Handles vdocs_SendTelemetry by gathering template and usage counts, the license state and
 * registration details into one aggregate payload. It posts that payload to the configured
 * endpoint through TelemetryReporter.SendBestEffort. Two early exits come before any Dataverse
 * query or HTTP call: opting out, and having no endpoint. Both exits go through
 * WriteResultAndUsage, so every path returns a sent/reason Result and writes a usage row.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Telemetry;
using SolneTor.Plugins.Dataverse;
using SolneTor.Plugins.Telemetry;

namespace SolneTor.Plugins.CustomApis;

/// <summary>
/// Custom API wrapper for the Send Telemetry Now button ribbon command.
/// Honors the <c>vdocs_TelemetryOptOut</c> environment variable: when opted out, returns
/// without making any HTTP call. Registered on <c>vdocs_SendTelemetry</c>.
/// </summary>
public sealed class SendTelemetryPlugin : PluginBase
{
    protected override void ExecuteOperation(
        IServiceProvider serviceProvider,
        IPluginExecutionContext context)
    {
        var sw = Stopwatch.StartNew();
        var service = GetOrganizationService(serviceProvider, context);
        var nowUtc = DateTime.UtcNow;

        // The license context is built first because both early exits need it for the usage row.
        var licenseContext = BuildLicenseContext(service, context, nowUtc);

        var optOutRaw = EnvironmentVariableHelper.GetValue(service, "vdocs_TelemetryOptOut");
        // The opt-out check comes before the endpoint is read, so an opted-out environment never
        // has its endpoint looked up.
        if (TelemetryOptOut.IsOptedOut(optOutRaw))
        {
            WriteResultAndUsage(context, service, licenseContext, nowUtc, sw, sent: false, reason: "OptedOut");
            return;
        }

        var endpoint = EnvironmentVariableHelper.GetValue(service, "vdocs_TelemetryEndpoint");
        // A null, empty or whitespace-only endpoint counts as not configured.
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            WriteResultAndUsage(context, service, licenseContext, nowUtc, sw, sent: false, reason: "NoEndpointConfigured");
            return;
        }

        // The license key is read only after both early-exit checks. The early paths read it
        // themselves inside WriteResultAndUsage.
        var licenseKey = GetLicenseKey(service);
        var validatedLicense = Core.Licensing.LicenseValidator.Validate(licenseKey, licenseContext);

        var templateCount = TelemetryDataverseQueries.GetTemplateCount(service);
        var usageRecords = TelemetryDataverseQueries.GetUsageRecords(service);

        // Caller-supplied values take precedence; otherwise fall back to the values
        // persisted by a prior vdocs_Register call.
        var companyName = ParameterHelpers.GetOptionalString(context, "CompanyName");
        var contactEmail = ParameterHelpers.GetOptionalString(context, "ContactEmail");
        TelemetryRegistrationInfo? registration = null;
        // Stored values are used unless both inputs are non-blank. For example, a CompanyName of
        // "X" with a blank ContactEmail falls back to the stored pair and drops "X". If nothing is
        // stored either, registration stays null.
        if (!string.IsNullOrWhiteSpace(companyName) && !string.IsNullOrWhiteSpace(contactEmail))
        {
            registration = new TelemetryRegistrationInfo(companyName!, contactEmail!);
        }
        else
        {
            var stored = TelemetryEnvironmentStore.TryRead(service);
            if (stored.HasValue)
            {
                // Item1 and Item2 are passed in the same company-then-email order that
                // RegisterPlugin gives to TrySave.
                registration = new TelemetryRegistrationInfo(stored.Value.Item1, stored.Value.Item2);
            }
        }

        // Edition and license reason are passed as enum names through ToString.
        var payload = TelemetryAggregateOperation.Execute(
            usageRecords,
            templateCount,
            validatedLicense.Entitlements.Edition.ToString(),
            validatedLicense.Reason.ToString(),
            validatedLicense.IsLicensed,
            licenseContext.ExecutingOrgId,
            licenseContext.ExecutingTenantId,
            registration,
            nowUtc);

        var cloudPayload = JsonSerializer.Serialize(new
        {
            type = "telemetry",
            orgId = payload.OrgId,
            tenantId = payload.TenantId,
            edition = payload.Edition,
            licenseReason = payload.LicenseReason,
            isLicensed = payload.IsLicensed,
            templateCount = payload.TemplateCount,
            usageByApiAndMonth = payload.UsageByApiAndMonth,
            registration = payload.Registration,
            timestampUtc = payload.TimestampUtc,
        });
        // On the full path, reason is the send outcome's enum name rather than one of the fixed
        // early-exit strings.
        var cloudOutcome = TelemetryReporter.SendBestEffort(endpoint, cloudPayload);

        // The whole aggregate payload is echoed back, so the caller sees exactly what was sent.
        context.OutputParameters["Result"] = JsonSerializer.Serialize(new
        {
            sent = cloudOutcome == TelemetrySendOutcome.Sent,
            reason = cloudOutcome.ToString(),
            payload,
        });

        sw.Stop();
        WriteUsageRow(service, "vdocs_SendTelemetry", sw.ElapsedMilliseconds, 0, 0,
            validatedLicense.Entitlements.Edition, context.UserId, nowUtc);
    }

    /// <summary>
    /// Shared tail for both early exits. It validates the license only to get the edition for the
    /// usage row, writes a Result holding just sent and reason, then stops the caller's stopwatch
    /// and logs a usage row with zero byte counts.
    /// </summary>
    private static void WriteResultAndUsage(
        IPluginExecutionContext context,
        IOrganizationService service,
        Core.Licensing.LicenseContext licenseContext,
        DateTime nowUtc,
        Stopwatch stopwatch,
        bool sent,
        string reason)
    {
        var licenseKey = GetLicenseKey(service);
        var validatedLicense = Core.Licensing.LicenseValidator.Validate(licenseKey, licenseContext);

        context.OutputParameters["Result"] = JsonSerializer.Serialize(new
        {
            sent,
            reason,
        });
        stopwatch.Stop();
        WriteUsageRow(service, "vdocs_SendTelemetry", stopwatch.ElapsedMilliseconds, 0, 0,
            validatedLicense.Entitlements.Edition, context.UserId, nowUtc);
    }
}
