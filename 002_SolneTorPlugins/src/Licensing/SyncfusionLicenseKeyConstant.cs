/*
 * Holds the Syncfusion license key string read once by SyncfusionLicenseRegistrar.
 */
namespace SolneTor.Plugins.Licensing
{
    internal static class SyncfusionLicenseKeyConstant
    {
        internal static readonly string Value = default!;
    }
}
