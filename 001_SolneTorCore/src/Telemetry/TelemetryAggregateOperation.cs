/*
 * Builds a telemetry payload by counting usage records per API name and calendar month, then
 * combining those counts with the license, tenant and registration details the caller supplies.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SolneTor.Core.Telemetry
{
    public static class TelemetryAggregateOperation
    {
        public static TelemetryPayload Execute(
            IReadOnlyList<UsageCallRecord> usageRecords,
            int templateCount,
            string edition,
            string licenseReason,
            bool isLicensed,
            string executingOrgId,
            string executingTenantId,
            TelemetryRegistrationInfo registration,
            DateTime nowUtc)
        {
            if (usageRecords == null) throw new ArgumentNullException(nameof(usageRecords));
            // Zero templates is allowed, and an empty usageRecords list gives an empty count list
            // rather than an error.
            if (templateCount < 0) throw new ArgumentOutOfRangeException(nameof(templateCount), "templateCount cannot be negative.");

            // Invariant culture keeps month keys in yyyy-MM form under any locale, so ordinal
            // sorting orders them by date; two records for one API in the same month become a
            // single entry with count 2.
            var grouped = usageRecords
                .GroupBy(r => new { r.ApiName, Month = r.CreatedOnUtc.ToString("yyyy-MM", CultureInfo.InvariantCulture) })
                .Select(g => new TelemetryUsageCount(g.Key.ApiName, g.Key.Month, g.Count()))
                .OrderBy(c => c.Month, StringComparer.Ordinal)
                .ThenBy(c => c.ApiName, StringComparer.Ordinal)
                .ToList();

            // Null text arguments become empty strings, while registration passes through
            // unchanged, even when null.
            return new TelemetryPayload(
                executingOrgId ?? string.Empty,
                executingTenantId ?? string.Empty,
                edition ?? string.Empty,
                licenseReason ?? string.Empty,
                isLicensed,
                templateCount,
                grouped,
                registration,
                nowUtc);
        }
    }
}
