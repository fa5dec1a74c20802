using System;
using System.Security.Cryptography;
using SolneTor.Core.Licensing;

namespace SolneTor.Core.Diagnostics
{
    /// <summary>
    /// Handler for the <c>ping</c> operation. Validates the license envelope against the
    /// embedded SolneTor public key (or a caller override) and returns a <see cref="PingResult"/>.
    /// </summary>
    public static class PingOperation
    {
        /// <param name="fileContent">Raw file content; only used to echo a byte length.</param>
        /// <param name="durationMs">Environment-supplied execution duration.</param>
        /// <param name="assemblyVersion">The running assembly version.</param>
        /// <param name="timestampUtc">Execution timestamp (must be UTC).</param>
        /// <param name="licenseKey">Raw license key string, or null for absent.</param>
        /// <param name="executingOrgId">Execution org ID.</param>
        /// <param name="executingTenantId">Execution tenant ID.</param>
        /// <param name="publicKeyOverride">
        /// Optional RSA public key override.
        /// </param>
        public static PingResult Execute(
            byte[] fileContent,
            long durationMs,
            string assemblyVersion,
            DateTime timestampUtc,
            string licenseKey = null,
            string executingOrgId = "",
            string executingTenantId = "",
            RSA publicKeyOverride = null)
        {
            // Only assemblyVersion is null-checked; a null fileContent reports a length of zero
            // and a null licenseKey is passed on as an absent key.
            if (assemblyVersion == null) throw new ArgumentNullException(nameof(assemblyVersion));
            // Kind must be exactly Utc, so both Local and Unspecified values are rejected before
            // license validation uses the timestamp.
            if (timestampUtc.Kind != DateTimeKind.Utc) throw new ArgumentException("timestampUtc must be UTC.", nameof(timestampUtc));

            // The org and tenant IDs default to empty strings, and those empty values reach the
            // license context unchanged.
            var context = new LicenseContext(executingOrgId, executingTenantId, timestampUtc);
            var validationResult = LicenseValidator.Validate(licenseKey, context, publicKeyOverride);

            return new PingResult(
                fileContent?.Length ?? 0,
                durationMs,
                assemblyVersion,
                timestampUtc,
                PingLicenseStatus.FromValidationResult(validationResult));
        }
    }
}
