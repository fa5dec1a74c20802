/*
 * Saves and reads the registered company name and contact email as two Environment Variable values
 * through EnvironmentVariableHelper. TryRead returns the pair only when both are non-blank, so a
 * half-saved registration reads as null.
 */
using Microsoft.Xrm.Sdk;
using SolneTor.Plugins.Dataverse;

namespace SolneTor.Plugins.Telemetry;

internal static class TelemetryEnvironmentStore
{
    // Registration details live on their own Environment Variable
    // Definitions. When either is absent or empty, TryRead returns null.
    private const string CompanyNameSchema = "vdocs_RegisteredCompanyName";
    private const string ContactEmailSchema = "vdocs_RegisteredContactEmail";

    public static void TrySave(
        IOrganizationService? service,
        string companyName,
        string contactEmail)
    {
        // The two writes run one after the other, so the first can be stored even if the second
        // call throws.
        EnvironmentVariableHelper.SetValue(service, CompanyNameSchema, companyName);
        EnvironmentVariableHelper.SetValue(service, ContactEmailSchema, contactEmail);
    }

    public static (string companyName, string contactEmail)? TryRead(IOrganizationService? service)
    {
        var companyName = EnvironmentVariableHelper.GetValue(service, CompanyNameSchema);
        var contactEmail = EnvironmentVariableHelper.GetValue(service, ContactEmailSchema);
        if (string.IsNullOrWhiteSpace(companyName) || string.IsNullOrWhiteSpace(contactEmail))
        {
            return null;
        }

        return (companyName, contactEmail);
    }
}
