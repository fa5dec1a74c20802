using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace SolneTor.Plugins.Dataverse
{
    /// <summary>
    /// Pulls the calling user's full name + email. Failures are swallowed — a
    /// permission miss must not break a generation.
    /// </summary>
    internal static class CallingUserInfo
    {
        /// <summary>
        /// Returns (null, null) on any failure, including a missing user, so the caller must handle
        /// both names as absent.
        /// </summary>
        public static (string? FullName, string? Email) TryResolve(IOrganizationService userService, Guid userId)
        {
            try
            {
                var user = userService.Retrieve(
                    "systemuser",
                    userId,
                    new ColumnSet("fullname", "internalemailaddress"));
                return (
                    user.GetAttributeValue<string>("fullname"),
                    user.GetAttributeValue<string>("internalemailaddress"));
            }
            catch
            {
                return (null, null);
            }
        }
    }
}
