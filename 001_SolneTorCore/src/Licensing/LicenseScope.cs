/*
 * License scopes with fixed numbers; Org is zero, so it is the default value.
 */
namespace SolneTor.Core.Licensing
{
    public enum LicenseScope
    {
        Org = 0,
        Tenant = 1,
    }
}
