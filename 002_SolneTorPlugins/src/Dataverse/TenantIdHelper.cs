/*
 * Looks up the current organization's tenant id, returning an empty string when the service is
 * null, the response has no detail or tenant id, or the request throws, so callers never see an
 * exception from it.
 */
using System;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;

namespace SolneTor.Plugins.Dataverse;

internal static class TenantIdHelper
{
    public static string GetTenantId(IOrganizationService? service)
    {
        if (service is null)
        {
            return string.Empty;
        }

        try
        {
            var req = new RetrieveCurrentOrganizationRequest
            {
                AccessType = Microsoft.Xrm.Sdk.Organization.EndpointAccessType.Default
            };

            var resp = (RetrieveCurrentOrganizationResponse)service.Execute(req);
            return resp.Detail?.TenantId ?? string.Empty;
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }
}
