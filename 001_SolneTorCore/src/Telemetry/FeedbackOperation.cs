using System;

namespace SolneTor.Core.Telemetry;

/// <summary>
/// The feedback telemetry body — framework-agnostic DTO.
/// </summary>
public sealed record FeedbackPayload(
    string OrgId,
    string TenantId,
    string Message,
    string? ContactEmail,
    DateTime TimestampUtc);

/// <summary>
/// Builds a <see cref="FeedbackPayload"/> from a user-submitted message. Validates that the
/// message is non-empty.
/// </summary>
public static class FeedbackOperation
{
    public static FeedbackPayload Execute(
        string message,
        string? contactEmail,
        string executingOrgId,
        string executingTenantId,
        DateTime nowUtc)
    {
        // Whitespace-only messages count as empty; the message is trimmed only after this check.
        if (string.IsNullOrWhiteSpace(message))
        {
            throw new Envelope.SolneTorException(
                Envelope.ErrorCodes.TelemetryFeedbackMessageRequired,
                "'Message' is required.");
        }

        // A blank contact email becomes null, never an empty string.
        var email = string.IsNullOrWhiteSpace(contactEmail) ? null : contactEmail.Trim();

        return new FeedbackPayload(
            OrgId: executingOrgId ?? string.Empty,
            TenantId: executingTenantId ?? string.Empty,
            Message: message.Trim(),
            ContactEmail: email,
            TimestampUtc: nowUtc);
    }
}
