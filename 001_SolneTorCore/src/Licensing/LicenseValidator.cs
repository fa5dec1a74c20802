using System;
using System.Security.Cryptography;
using SolneTor.Core.Licensing.Internal;

namespace SolneTor.Core.Licensing
{
    /// <summary>
    /// Where and when a key is checked: the executing organisation and tenant ids, and the time.
    /// </summary>
    public sealed class LicenseContext
    {
        public LicenseContext(string organizationId, string tenantId, DateTime utcNow)
        {
            ExecutingOrgId = organizationId;
            ExecutingTenantId = tenantId;
            UtcNow = utcNow;
        }

        public string ExecutingOrgId { get; }

        public string ExecutingTenantId { get; }

        public DateTime UtcNow { get; }
    }

    /// <summary>
    /// The signed part of a key. No expiry means a perpetual licence.
    /// </summary>
    public sealed record LicensePayload(
        string Kid,
        LicenseScope Scope,
        string ScopeId,
        LicenseEdition Edition,
        DateTime IssuedUtc,
        DateTime? ExpiryUtc)
    {
        public bool IsPerpetual => ExpiryUtc == null;
    }

    /// <summary>
    /// What a result allows: unlicensed calls run as Standard, labelled "Unlicensed", with the
    /// trial watermark; a TrialPreview key also carries the watermark.
    /// </summary>
    public sealed record LicenseEntitlements(LicenseEdition Edition, string EditionLabel, bool WatermarkRequired);

    /// <summary>
    /// The payload is kept whenever the key could be read, even when validation failed.
    /// </summary>
    public sealed record LicenseValidationResult(LicenseValidationReason Reason, LicensePayload? Payload)
    {
        public bool IsLicensed => Reason == LicenseValidationReason.Valid;

        public LicenseEntitlements Entitlements => IsLicensed && Payload is not null
            ? new LicenseEntitlements(Payload.Edition, Payload.Edition.ToString(), Payload.Edition == LicenseEdition.TrialPreview)
            : new LicenseEntitlements(LicenseEdition.Standard, "Unlicensed", true);
    }

    /// <summary>
    /// Checks a key in the order of <see cref="LicenseValidationReason"/>: present, well formed,
    /// signed (RSA PKCS#1 v1.5 over SHA-256 of the payload bytes), in scope, not expired. No public
    /// key is embedded: without <c>publicKeyOverride</c> no signature verifies.
    /// </summary>
    public static class LicenseValidator
    {
        public static LicenseValidationResult Validate(string? key, LicenseContext context, RSA? publicKeyOverride = null)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return new LicenseValidationResult(LicenseValidationReason.NoKey, null);
            }

            if (!LicenseKeyCodec.TryDecode(key.Trim(), out var payloadBytes, out var signature))
            {
                return new LicenseValidationResult(LicenseValidationReason.Malformed, null);
            }

            var payload = LicenseKeyCodec.TryDeserializePayload(payloadBytes);
            if (payload is null)
            {
                return new LicenseValidationResult(LicenseValidationReason.Malformed, null);
            }

            if (publicKeyOverride is null ||
                !publicKeyOverride.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            {
                return new LicenseValidationResult(LicenseValidationReason.SignatureInvalid, payload);
            }

            var executingId = payload.Scope == LicenseScope.Tenant ? context.ExecutingTenantId : context.ExecutingOrgId;
            if (!string.Equals(payload.ScopeId, executingId, StringComparison.OrdinalIgnoreCase))
            {
                return new LicenseValidationResult(LicenseValidationReason.ScopeMismatch, payload);
            }

            if (payload.ExpiryUtc is { } expiry && expiry < context.UtcNow)
            {
                return new LicenseValidationResult(LicenseValidationReason.Expired, payload);
            }

            return new LicenseValidationResult(LicenseValidationReason.Valid, payload);
        }
    }
}
