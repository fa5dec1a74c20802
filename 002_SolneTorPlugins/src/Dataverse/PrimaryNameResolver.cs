using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;

namespace SolneTor.Plugins.Dataverse
{
    /// <summary>
    /// Resolves the primary display-name attribute for any entity at runtime
    /// via <see cref="RetrieveEntityRequest"/>. Avoids hardcoded `name` /
    /// `incidentnumber` lookups — Account uses <c>name</c>, Incident uses
    /// <c>title</c>, Contact uses <c>fullname</c>, and any custom entity is
    /// chosen by the customer when defining it.
    /// </summary>
    internal static class PrimaryNameResolver
    {
        /// <summary>
        /// Returns null when metadata cannot be read, so callers need a fallback for the display
        /// name.
        /// </summary>
        public static string? Resolve(IOrganizationService service, string entityLogicalName)
        {
            try
            {
                var request = new RetrieveEntityRequest
                {
                    LogicalName = entityLogicalName,
                    EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.Entity
                };

                var response = (RetrieveEntityResponse)service.Execute(request);
                return response.EntityMetadata.PrimaryNameAttribute;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
