using System;
using System.Text.RegularExpressions;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.Telemetry;

/// <summary>The validated one-time telemetry registration, stamped with the executing org/tenant ids.</summary>
public sealed record RegistrationPayload(string OrgId, string TenantId, string CompanyName, string ContactEmail, DateTime TimestampUtc);

/// <summary>
/// Pure (no IO) construction/validation logic for the user's one-time telemetry opt-in registration. Kept as a static
/// class so the email validation and the stamping of the executing caller's own ids can be checked by constructing the
/// payload directly.
/// </summary>
public static class RegistrationOperation
{
    /// <summary>
    /// A deliberately low-fidelity "something@something.something" check — NOT full RFC 5322 validation — used as a
    /// minimum guard against an obviously-garbage opt-in value.
    /// </summary>
    private static readonly Regex PlausibleEmail = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Builds the registration payload this install would send: the trimmed <paramref name="companyName"/> and
    /// <paramref name="contactEmail"/> (which must look like an email address), stamped with the executing
    /// <paramref name="executingOrgId"/>/<paramref name="executingTenantId"/> (null becomes empty). Invalid arguments
    /// surface as a typed <see cref="SolneTorException"/> rather than an <see cref="ArgumentException"/>.
    /// </summary>
    public static RegistrationPayload Execute(string? companyName, string? contactEmail, string executingOrgId, string executingTenantId, DateTime nowUtc)
    {
        // Company name is checked first, so when both values are missing only its error code is
        // reported.
        if (string.IsNullOrWhiteSpace(companyName))
        {
            throw new SolneTorException(ErrorCodes.TelemetryCompanyNameRequired, "'CompanyName' is required.");
        }

        if (string.IsNullOrWhiteSpace(contactEmail))
        {
            throw new SolneTorException(ErrorCodes.TelemetryContactEmailRequired, "'ContactEmail' is required.");
        }

        // The null-forgiving operator holds because the whitespace check above returned false. The
        // email is trimmed before the match because the pattern rejects any whitespace, so padded
        // input would otherwise fail.
        var trimmedEmail = contactEmail!.Trim();
        if (!PlausibleEmail.IsMatch(trimmedEmail))
        {
            throw new SolneTorException(ErrorCodes.TelemetryContactEmailInvalid, "'ContactEmail' is not a valid email address.");
        }

        // The ids come from the executing caller, never from user input. Null becomes empty, so
        // the payload holds no null ids.
        return new RegistrationPayload(
            OrgId: executingOrgId ?? string.Empty,
            TenantId: executingTenantId ?? string.Empty,
            CompanyName: companyName!.Trim(),
            ContactEmail: trimmedEmail,
            TimestampUtc: nowUtc);
    }
}
