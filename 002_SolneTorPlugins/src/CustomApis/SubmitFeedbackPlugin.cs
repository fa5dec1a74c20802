using System;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Licensing;
using SolneTor.Core.Telemetry;
using SolneTor.Plugins.Dataverse;
using SolneTor.Plugins.Telemetry;

namespace SolneTor.Plugins.CustomApis
{
    /// <summary>
    /// vdocs_SubmitFeedback — forwards a user-composed message to the endpoint
    /// configured in the environment variable <c>vdocs_TelemetryEndpoint</c>.
    /// Declared parameters: Message (Optional string), ContactEmail (Optional
    /// string). Output: Result (string — a JSON object {sent, queued, delivery}).
    /// The send is best-effort; its outcome is reported in Result. Metering
    /// records the resolved edition with zero bytes in and out.
    /// </summary>
    public sealed class SubmitFeedbackPlugin : PluginBase
    {
        /// <summary>
        /// Forwards feedback to the configured endpoint; a failed send is reported in Result, not
        /// thrown.
        /// </summary>
        protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
        {
            var stopwatch = Stopwatch.StartNew();
            IOrganizationService orgService = GetOrganizationService(serviceProvider, context);
            var nowUtc = DateTime.UtcNow;

            string? licenseKey = GetLicenseKey(orgService);
            LicenseContext licenseContext = BuildLicenseContext(orgService, context, nowUtc);

            string? message = ParameterHelpers.GetOptionalString(context, "Message");
            string? contactEmail = ParameterHelpers.GetOptionalString(context, "ContactEmail");

            // Org and tenant ids come from the license context, not from caller input.
            FeedbackPayload payload = FeedbackOperation.Execute(
                message, contactEmail, licenseContext.ExecutingOrgId, licenseContext.ExecutingTenantId, nowUtc);

            // Null when the variable is unset; SendBestEffort gets it as is.
            string? endpoint = EnvironmentVariableHelper.GetValue(orgService, "vdocs_TelemetryEndpoint");
            string payloadJson = JsonSerializer.Serialize(new
            {
                kind = "feedback",
                orgId = payload.OrgId,
                tenantId = payload.TenantId,
                message = payload.Message,
                contactEmail = payload.ContactEmail,
                timestampUtc = payload.TimestampUtc
            });
            // Only the returned outcome is reported back to the caller.
            TelemetrySendOutcome outcome = TelemetryReporter.SendBestEffort(endpoint, payloadJson);

            // Validated only to tag the usage row with the edition; the outcome does not depend on
            // it.
            LicenseValidationResult entitlements = LicenseValidator.Validate(licenseKey, licenseContext);

            bool sent = outcome == TelemetrySendOutcome.Sent;
            // queued mirrors sent; both are true only for the Sent outcome.
            context.OutputParameters["Result"] = JsonSerializer.Serialize(new
            {
                sent,
                queued = sent,
                delivery = outcome.ToString()
            });

            stopwatch.Stop();
            // Metered with zero bytes in and out whatever the message size.
            WriteUsageRow(orgService, "vdocs_SubmitFeedback", stopwatch.ElapsedMilliseconds,
                0, 0, entitlements.Entitlements.Edition, context.UserId, nowUtc);
        }
    }
}
