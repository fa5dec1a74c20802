/*
 * Builds a file base name from a template name and an optional row name, joining their sanitized
 * forms with an underscore and capping the result at MaxBaseNameLength characters.
 */
using System;

namespace SolneTor.Core.GenerateAndAttach
{
    public static class AttachedFileNaming
    {
        public const int MaxBaseNameLength = 150;

        public static string BuildBaseName(string templateName, string primaryName)
        {
            string template = SolneTor.Core.TemplateFromRow.TemplateBatchFileNaming.Sanitize(templateName);
            string row = (primaryName ?? string.Empty).Trim();

            // The row name is trimmed before the empty check, so a null or whitespace-only name
            // yields the sanitized template alone.
            string combined = row.Length == 0 ? template : template + "_" + SolneTor.Core.TemplateFromRow.TemplateBatchFileNaming.Sanitize(row);
            if (combined.Length <= MaxBaseNameLength)
            {
                return combined;
            }

            // Truncation can leave trailing spaces, which TrimEnd drops.
            return combined.Substring(0, MaxBaseNameLength).TrimEnd();
        }
    }
}
