using System;
using static System.Convert;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Envelope;

namespace SolneTor.Plugins.Dataverse
{
    /// <summary>
    /// Each generated PDF lands as an <c>annotation</c> row pointing back at
    /// the source row, so the resulting document shows up in the related
    /// Notes / Timeline grid on that record.
    /// </summary>
    internal static class AnnotationWriter
    {
        public const string EntityLogicalName = "annotation";

        /// <summary>
        /// Creates the note on the target row and returns the new annotation id.
        /// </summary>
        public static Guid Create(
            IOrganizationService userService,
            string targetEntityLogicalName,
            Guid targetId,
            string subject,
            string noteText,
            string fileName,
            string mimeType,
            byte[] content)
        {
            if (userService is null) throw new ArgumentNullException(nameof(userService));

            // isdocument marks the note as a file attachment; a null noteText is stored as an
            // empty string.
            var annotation = new Entity(EntityLogicalName)
            {
                ["objectid"] = new EntityReference(targetEntityLogicalName, targetId),
                ["subject"] = subject,
                ["notetext"] = noteText ?? string.Empty,
                ["filename"] = fileName,
                ["mimetype"] = mimeType,
                ["documentbody"] = ToBase64String(content),
                ["isdocument"] = true
            };

            // Any service failure, including permission errors, is rethrown as
            // AnnotationCreateFailed with the service message appended.
            try
            {
                return userService.Create(annotation);
            }
            catch (Exception ex)
            {
                throw new SolneTorException(
                    ErrorCodes.AnnotationCreateFailed,
                    "Could not save the generated PDF as a Note. " + ex.Message,
                    ex);
            }
        }
    }
}
