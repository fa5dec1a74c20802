using System.Threading;
using Syncfusion.Licensing;

namespace SolneTor.Plugins.Licensing
{
    /// <summary>
    /// One-time registration of the Syncfusion license key on first access.
    /// An empty key skips registration.
    /// </summary>
    internal static class SyncfusionLicenseRegistrar
    {
        /// <summary>
        /// Zero until the first call to EnsureRegistered; the exchange sets it to one once, and it
        /// stays one.
        /// </summary>
        private static int _registered;

        public static void EnsureRegistered()
        {
            // The atomic exchange lets only the first caller, across threads, register; every
            // later call returns at once.
            if (Interlocked.Exchange(ref _registered, 1) != 0)
                return;

            var key = SyncfusionLicenseKeyConstant.Value;
            if (!string.IsNullOrWhiteSpace(key))
                SyncfusionLicenseProvider.RegisterLicense(key);
        }
    }
}
