/*
 * Copies a license validation result into a record of plain values, turning the reason and scope
 * into strings; without a payload, the payload fields are null and IsPerpetual is false.
 */
using System;
using SolneTor.Core.Licensing;

namespace SolneTor.Core.Diagnostics;

public sealed record PingLicenseStatus(
    bool IsLicensed,
    string? Reason,
    string? Edition,
    string? Scope,
    string? ScopeId,
    DateTime? ExpiryUtc,
    bool IsPerpetual)
{
    /// <summary>
    /// Reason is read without a null check, so a result with a null Reason would throw here.
    /// </summary>
    internal static PingLicenseStatus FromValidationResult(LicenseValidationResult result) =>
        new(
            result.IsLicensed,
            result.Reason.ToString(),
            result.Entitlements.EditionLabel,
            result.Payload?.Scope.ToString(),
            result.Payload?.ScopeId,
            result.Payload?.ExpiryUtc,
            result.Payload?.IsPerpetual ?? false);
}
