/*
 * License check results with fixed numbers; Valid is zero, so it is the default value.
 */
namespace SolneTor.Core.Licensing
{
    public enum LicenseValidationReason
    {
        Valid = 0,
        NoKey = 1,
        Malformed = 2,
        SignatureInvalid = 3,
        ScopeMismatch = 4,
        Expired = 5,
    }
}
