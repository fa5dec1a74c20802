/*
 * Gates utility features on a license. RequireUtilityLicense validates the key through
 * LicenseValidator and throws UtilityLicenseRequired unless the result is Valid, carries a
 * payload, and that payload's edition is Pro or TrialPreview. Any other edition is refused.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SolneTor.Core.Licensing;

public static class UtilityGate
{
    public static void RequireUtilityLicense(string licenseKey, LicenseContext context, RSA? publicKeyOverride = null)
    {
        var validated = LicenseValidator.Validate(licenseKey, context, publicKeyOverride);
        if (!IsAllowed(validated))
        {
            throw new Envelope.SolneTorException(Envelope.ErrorCodes.UtilityLicenseRequired, "Upgrade required");
        }
    }

    private static bool IsAllowed(LicenseValidationResult validated)
    {
        if (validated.Reason != LicenseValidationReason.Valid || validated.Payload is null)
        {
            return false;
        }

        return validated.Payload.Edition == LicenseEdition.Pro ||
               validated.Payload.Edition == LicenseEdition.TrialPreview;
    }
}
