using System;
using System.Collections.Generic;

namespace SolneTor.Core.Telemetry;

/// <summary>
/// One record of a successful Core API call, later folded into <see cref="TelemetryUsageCount"/>.
/// </summary>
/// <param name="ApiName">The Core operation name.</param>
/// <param name="CreatedOnUtc">When the call was recorded (UTC).</param>
public sealed record UsageCallRecord(string ApiName, DateTime CreatedOnUtc);

/// <summary>One (apiName, month) pair's call count for a telemetry payload.</summary>
public sealed record TelemetryUsageCount(string ApiName, string Month, int Count);

/// <summary>
/// The optional registration the user chose to attach to a telemetry payload.
/// </summary>
public sealed record TelemetryRegistrationInfo(string CompanyName, string ContactEmail);

/// <summary>
/// The telemetry request body.
/// </summary>
/// <param name="OrgId">The organization id.</param>
/// <param name="TenantId">The tenant id.</param>
/// <param name="Edition">The licensed edition.</param>
/// <param name="LicenseReason">The license check result's name.</param>
/// <param name="IsLicensed">True for a valid license.</param>
/// <param name="TemplateCount">The number of templates in use.</param>
/// <param name="UsageByApiAndMonth">Call counts grouped by (apiName, month).</param>
/// <param name="Registration">The pending registration, or null when none is queued.</param>
/// <param name="TimestampUtc">When this payload was assembled.</param>
public sealed record TelemetryPayload(
    string OrgId,
    string TenantId,
    string Edition,
    string LicenseReason,
    bool IsLicensed,
    int TemplateCount,
    IReadOnlyList<TelemetryUsageCount> UsageByApiAndMonth,
    TelemetryRegistrationInfo? Registration,
    DateTime TimestampUtc);
