using System;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace SolneTor.Plugins.Dataverse;

/// <summary>
/// Resolves "right now, in the calling user's local time" — the built-in <c>now</c> token.
///
/// The zone comes from the user's <c>timezonecode</c>, converted with <c>LocalTimeFromUtcTime</c>,
/// which applies DST at the exact moment. Any failure falls back to the UTC value.
/// </summary>
internal static class UserTimeZoneResolver
{
    /// <summary>
    /// Plugin entry point: build a user-context service from the plugin context and
    /// delegate to the core overload.
    /// </summary>
    public static DateTime ResolveLocalAsOf(
        IServiceProvider serviceProvider,
        IPluginExecutionContext context,
        DateTime asOfUtc)
    {
        // Failures from creating the service are caught here as well, so this overload never
        // throws.
        try
        {
            IOrganizationService userService =
                UserContextOrganizationServiceFactory.CreateForCallingUser(serviceProvider, context);
            return ResolveLocalAsOf(userService, context.InitiatingUserId, asOfUtc);
        }
        catch
        {
            // Factory/service unavailability must never break a render: fall back to the UTC value.
            return DateTime.SpecifyKind(asOfUtc, DateTimeKind.Utc);
        }
    }

    /// <summary>
    /// Core resolution:
    /// <c>systemuser.timezonecode</c> → <c>LocalTimeFromUtcTime(timezonecode, asOfUtc)</c>.
    /// Degrades to the supplied UTC value (Kind=Utc) on any failure or unset zone code.
    /// </summary>
    public static DateTime ResolveLocalAsOf(
        IOrganizationService userService,
        Guid userId,
        DateTime asOfUtc)
    {
        DateTime fallbackUtc = DateTime.SpecifyKind(asOfUtc, DateTimeKind.Utc);
        try
        {
            var query = new QueryExpression("systemuser")
            {
                ColumnSet = new ColumnSet("timezonecode"),
                TopCount = 1
            };
            query.Criteria.AddCondition("systemuserid", ConditionOperator.Equal, userId);

            EntityCollection result = userService.RetrieveMultiple(query);
            if (result.Entities.Count == 0)
            {
                // A user row that is not visible or does not exist falls back to UTC.
                return fallbackUtc;
            }

            int? timezoneCode = result.Entities[0].GetAttributeValue<int?>("timezonecode");
            if (timezoneCode is null)
            {
                // Unset timezonecode: keep the UTC value.
                return fallbackUtc;
            }

            var request = new LocalTimeFromUtcTimeRequest
            {
                TimeZoneCode = timezoneCode.Value,
                UtcTime = fallbackUtc
            };
            var response = (LocalTimeFromUtcTimeResponse)userService.Execute(request);
            // The local time is returned with Kind Unspecified, so later formatting cannot convert
            // it again using the server's zone.
            return DateTime.SpecifyKind(response.LocalTime, DateTimeKind.Unspecified);
        }
        catch
        {
            // Same never-break-a-render contract as the factory overload.
            return fallbackUtc;
        }
    }
}
