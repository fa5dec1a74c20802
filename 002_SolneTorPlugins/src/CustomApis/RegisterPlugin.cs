/*
 * Handles vdocs_Register by building a registration record from the optional CompanyName and
 * ContactEmail inputs and the org and tenant IDs. It saves the record through
 * TelemetryEnvironmentStore.TrySave so that SendTelemetryPlugin can reuse it later. It then posts
 * a registration JSON payload to the vdocs_TelemetryEndpoint value through
 * TelemetryReporter.SendBestEffort. The response reports the send outcome, and a usage row with
 * zero byte counts is written last.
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
/// Custom API wrapper for registration submission.
/// Always succeeds locally; best-effort forwards metadata to the configured telemetry endpoint.
/// Registered on <c>vdocs_Register</c>.
/// </summary>
public sealed class RegisterPlugin : PluginBase
{
    protected override void ExecuteOperation(
        IServiceProvider serviceProvider,
        IPluginExecutionContext context)
    {
        var sw = Stopwatch.StartNew();
        var service = GetOrganizationService(serviceProvider, context);
        var nowUtc = DateTime.UtcNow;

        var licenseKey = GetLicenseKey(service);
        var licenseContext = BuildLicenseContext(service, context, nowUtc);

        // Both inputs are optional and may be null. They are passed as-is to
        // RegistrationOperation, and the response echoes the values it returns.
        var companyName = ParameterHelpers.GetOptionalString(context, "CompanyName");
        var contactEmail = ParameterHelpers.GetOptionalString(context, "ContactEmail");
        var result = RegistrationOperation.Execute(
            companyName, contactEmail,
            licenseContext.ExecutingOrgId, licenseContext.ExecutingTenantId, nowUtc);
        // Persist the registration for later telemetry sends. Best-effort: a write
        // failure here must not fail the registration response.
        TelemetryEnvironmentStore.TrySave(service, result.CompanyName, result.ContactEmail);

        // Best-effort forward; the registration already succeeded locally above.
        var endpoint = EnvironmentVariableHelper.GetValue(service, "vdocs_TelemetryEndpoint");
        // The payload fields come from the operation result rather than the raw inputs.
        var cloudPayload = JsonSerializer.Serialize(new
        {
            type = "registration",
            orgId = result.OrgId,
            tenantId = result.TenantId,
            companyName = result.CompanyName,
            contactEmail = result.ContactEmail,
            timestampUtc = result.TimestampUtc,
        });
        // The send outcome is only reported back, not acted on. A failed send still leads to an
        // acknowledged response.
        var cloudOutcome = TelemetryReporter.SendBestEffort(endpoint, cloudPayload);

        // The license is validated only to record the edition in the usage row. It does not gate
        // registration.
        var lic = Core.Licensing.LicenseValidator.Validate(licenseKey, licenseContext);
        // cloudForwarded is true only when the outcome is Sent. cloudOutcome gives the enum name
        // for every other case.
        context.OutputParameters["Result"] = JsonSerializer.Serialize(new
        {
            acknowledged = true,
            companyName = result.CompanyName,
            contactEmail = result.ContactEmail,
            cloudForwarded = cloudOutcome == TelemetrySendOutcome.Sent,
            cloudOutcome = cloudOutcome.ToString(),
        });

        sw.Stop();
        // Registration carries no file, so both byte counts are 0.
        WriteUsageRow(service, "vdocs_Register", sw.ElapsedMilliseconds, 0, 0,
            lic.Entitlements.Edition, context.UserId, nowUtc);
    }
}
