/*
 * License editions with fixed numbers; Standard is zero, so it is the default value.
 */
namespace SolneTor.Core.Licensing
{
    public enum LicenseEdition
    {
        Standard = 0,
        Pro = 1,
        TrialPreview = 2,
    }
}
