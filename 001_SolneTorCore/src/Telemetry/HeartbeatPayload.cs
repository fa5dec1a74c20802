using System;

namespace SolneTor.Core.Telemetry;

/// <summary>
/// The heartbeat telemetry body — framework-agnostic DTO.
/// </summary>
public sealed record HeartbeatPayload(
    string OrgId,
    string TenantId,
    string AssemblyVersion,
    string Edition,
    string LicenseReason,
    bool IsLicensed,
    DateTime TimestampUtc);
