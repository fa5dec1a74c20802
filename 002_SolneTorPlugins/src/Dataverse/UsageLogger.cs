/*
 * Records one vdocs_usage row per call through the supplied organization service, deriving a short
 * action name from the Custom API message name. A null service silently skips logging. A Dataverse
 * fault during create becomes a SolneTorException with the UsageLogFailed code.
 */
using System;
using System.ServiceModel;

using SolneTor.Core;
using SolneTor.Core.Envelope;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace SolneTor.Plugins.Dataverse;

/// <summary>
/// Writes usage rows through the supplied organization service.
/// </summary>
internal static class UsageLogger
{
    public const string EntityLogicalName = "vdocs_usage";

    /// <summary>
    /// Trim the <c>vdocs_</c> prefix from a Custom API message name for the basic <c>vdocs_action</c>
    /// text column so filtering by action works without a table relationship.
    /// </summary>
    internal static string ShortActionName(string? apiName)
    {
        if (string.IsNullOrEmpty(apiName))
        {
            return string.Empty;
        }

        const string prefix = "vdocs_";
        // The prefix match ignores case: "vdocs_convert" and "VDOCS_convert" both become
        // "convert", while a name without the prefix is kept whole.
        return apiName!.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            ? apiName.Substring(prefix.Length)
            : apiName;
    }

    public static void WriteRow(
        IOrganizationService service,
        string apiName,
        long durationMs,
        int inputBytes,
        int outputBytes,
        string edition,
        Guid callerUserId,
        DateTime nowUtc)
    {
        // A null service means no usage row is written and no error is raised.
        if (service is null)
        {
            return;
        }

        try
        {
            string shortName = ShortActionName(apiName);
            // The name is the short action plus the time with a literal Z, and the duration is
            // clamped so it fits an int column: 3,000,000,000 ms is stored as 2,147,483,647.
            var usage = new Entity(EntityLogicalName)
            {
                ["vdocs_name"] = string.Format(
                    "{0} @ {1:yyyy-MM-ddTHH:mm:ssZ}",
                    shortName,
                    nowUtc),
                ["vdocs_action"] = shortName,
                ["vdocs_durationms"] = (int)Math.Min(durationMs, int.MaxValue),
                ["vdocs_inputbytes"] = inputBytes,
                ["vdocs_outputbytes"] = outputBytes,
                ["vdocs_edition"] = edition,
                ["vdocs_calleruserid"] = callerUserId.ToString()
            };

            service.Create(usage);
        }
        catch (FaultException<OrganizationServiceFault> fault)
        {
            // Only organization service faults are wrapped, preferring the fault detail's message;
            // any other exception from Create propagates unchanged.
            throw new SolneTorException(
                ErrorCodes.UsageLogFailed,
                "Failed to create usage row: " + (fault.Detail?.Message ?? fault.Message),
                fault);
        }
    }
}
