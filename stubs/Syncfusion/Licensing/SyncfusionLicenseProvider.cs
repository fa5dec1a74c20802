// Stand-in for Syncfusion's licence registration (Syncfusion.Licensing). There is no licence to
// check in this replacement: RegisterLicense accepts any key, ignores it and never throws.
namespace Syncfusion.Licensing;

public static class SyncfusionLicenseProvider
{
    public static void RegisterLicense(string licenseKey)
    {
        // Intentionally empty.
    }
}
