/*
 * Reads telemetry inputs from Dataverse: the number of template rows and the list of logged usage
 * calls. Both methods return an empty result (0 or an empty list) when the service is null or the
 * query throws, so callers never see an exception from them.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using SolneTor.Core.Telemetry;
using SolneTor.Plugins.Dataverse;

namespace SolneTor.Plugins.Telemetry;

internal static class TelemetryDataverseQueries
{
    public static int GetTemplateCount(IOrganizationService? service)
    {
        if (service is null) return 0;
        try
        {
            // The aggregate FetchXML counts vdocs_template rows on the server, and the single
            // result row carries that count as an AliasedValue under the alias "count".
            var query = new FetchExpression(
                "<fetch version=\"1.0\" mapping=\"logical\" aggregate=\"true\">" +
                "<entity name=\"vdocs_template\">" +
                "<attribute name=\"vdocs_templateid\" alias=\"count\" aggregate=\"count\" />" +
                "</entity></fetch>");

            var result = service.RetrieveMultiple(query);
            if (result.Entities.Count == 0) return 0;
            
            var countValue = result.Entities[0].GetAttributeValue<AliasedValue>("count")?.Value;
            // A missing attribute or a value that is not an int yields 0.
            return countValue is int count ? count : 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    public static IReadOnlyList<UsageCallRecord> GetUsageRecords(IOrganizationService? service)
    {
        if (service is null) return Array.Empty<UsageCallRecord>();
        try
        {
            // No filter is set, so every returned usage row is read, and only the action and
            // creation time are fetched.
            var query = new QueryExpression(UsageLogger.EntityLogicalName)
            {
                ColumnSet = new ColumnSet("vdocs_action", "createdon")
            };

            var result = service.RetrieveMultiple(query);
            var list = new List<UsageCallRecord>();
            
            foreach (var entity in result.Entities)
            {
                var api = entity.GetAttributeValue<string>("vdocs_action");
                var createdOn = entity.GetAttributeValue<DateTime?>("createdon");
                
                // Rows missing either the action or the timestamp are skipped rather than
                // recorded with defaults.
                if (!string.IsNullOrEmpty(api) && createdOn.HasValue)
                {
                    // SpecifyKind labels the timestamp as UTC without shifting its value.
                    list.Add(new UsageCallRecord(api, DateTime.SpecifyKind(createdOn.Value, DateTimeKind.Utc)));
                }
            }
            
            return list;
        }
        catch (Exception)
        {
            return Array.Empty<UsageCallRecord>();
        }
    }
}
