using System;
using Microsoft.Xrm.Sdk;

namespace SolneTor.Plugins.Dataverse;

/// <summary>
/// Builds an organization service running as the user who fired the current plugin event.
/// </summary>
internal static class UserContextOrganizationServiceFactory
{
    /// <summary>
    /// Creates a service that runs as InitiatingUserId rather than UserId, so the calling user's
    /// own permissions apply even when the plugin runs under another identity.
    /// </summary>
    public static IOrganizationService CreateForCallingUser(
        IServiceProvider serviceProvider,
        IPluginExecutionContext context)
    {
        if (serviceProvider is null)
        {
            throw new ArgumentNullException(nameof(serviceProvider));
        }

        if (context is null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        // This assumes the provider supplies the factory; if it does not, dereferencing the
        // factory throws a NullReferenceException.
        var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory))!;
        return factory.CreateOrganizationService(context.InitiatingUserId);
    }
}
