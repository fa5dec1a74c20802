using System;
using System.Globalization;

namespace SolneTor.Core.Telemetry;

/// <summary>
/// Pure (no IO) decision + construction logic for the daily liveness heartbeat. Kept as a static class so the
/// 24h-throttle decision and the built <see cref="HeartbeatPayload"/> can be checked by passing a fixed "now".
/// </summary>
public static class HeartbeatOperation
{
    /// <summary>How long a previously sent heartbeat suppresses the next one.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromHours(24);

    /// <summary>
    /// True when a heartbeat is due: <paramref name="lastSentUtcIso"/> is empty, unparseable, later than
    /// <paramref name="nowUtc"/>, or at least <see cref="Interval"/> older than <paramref name="nowUtc"/>.
    /// </summary>
    public static bool IsDue(string? lastSentUtcIso, DateTime nowUtc) => !IsWithinInterval(lastSentUtcIso, nowUtc);

    /// <summary>
    /// Builds the <see cref="HeartbeatPayload"/> that would be sent right now, or <see langword="null"/> when not due
    /// (<paramref name="lastSentUtcIso"/> is within <see cref="Interval"/> of <paramref name="nowUtc"/>). Null string
    /// arguments become empty strings and <paramref name="nowUtc"/> is used as the send time.
    /// </summary>
    public static HeartbeatPayload? Build(
        string? lastSentUtcIso,
        string orgId,
        string tenantId,
        string assemblyVersion,
        string edition,
        string licenseReason,
        bool isLicensed,
        DateTime nowUtc)
    {
        if (IsWithinInterval(lastSentUtcIso, nowUtc)) return null;
        return new HeartbeatPayload(
            OrgId: orgId ?? string.Empty,
            TenantId: tenantId ?? string.Empty,
            AssemblyVersion: assemblyVersion ?? string.Empty,
            Edition: edition ?? string.Empty,
            LicenseReason: licenseReason ?? string.Empty,
            IsLicensed: isLicensed,
            TimestampUtc: nowUtc);
    }

    /// <summary>True when <paramref name="lastSentUtcIso"/> parses to a timestamp within <see cref="Interval"/> (exclusive) of <paramref name="nowUtc"/> and not in the future.</summary>
    private static bool IsWithinInterval(string? lastSentUtcIso, DateTime nowUtc)
    {
        // A missing or unparseable marker means due, so a lost value causes a send.
        if (string.IsNullOrWhiteSpace(lastSentUtcIso)) return false;
        if (!DateTime.TryParse(
                lastSentUtcIso,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var lastSentUtc))
        {
            return false;
        }

        // RoundtripKind keeps the stored zone: "Z" parses as UTC, an offset as local time, and no
        // zone as unspecified, which ToUniversalTime treats as local. nowUtc is used as given, so
        // it must already be UTC.
        var elapsed = nowUtc - lastSentUtc.ToUniversalTime();
        // A stored time in the future, such as after a clock change, counts as due instead of
        // suppressing heartbeats until then.
        if (elapsed < TimeSpan.Zero) return false;
        // Exclusive bound: if the last send was 10:00Z, a check at 09:59Z the next day (23h59m) is
        // not due, but one at 10:00Z (exactly 24h) is.
        return elapsed < Interval;
    }

    /// <summary>Formats a timestamp as UTC in ISO 8601 "o" format with the invariant culture, the form <see cref="IsDue"/> parses back.</summary>
    public static string FormatSentAt(DateTime nowUtc) => nowUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
}
