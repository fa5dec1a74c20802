using System.IO;
using System.Linq;
using System.Text.Json;

namespace SolneTor.Core.TemplateFromRow
{
    /// <summary>Per-output file naming + collision avoidance for the batch flow.</summary>
    public static class TemplateBatchFileNaming
    {
        /// <summary>
        /// Resolves the row's base name: the value at <paramref name="fileNameField"/> (a dot path into
        /// the data context, eg. "Contact.FullName"), sanitised; or, when blank or unresolvable,
        /// "&lt;TemplateName&gt; &lt;n&gt;" where n is the 0-based <paramref name="rowIndex"/> plus one.
        /// </summary>
        public static string ResolveBaseName(JsonElement dataContext, string? fileNameField, string templateName, int rowIndex)
        {
            // A configured field that resolves to blank, or to an object, array or null, falls
            // through to the template-name default.
            if (!string.IsNullOrWhiteSpace(fileNameField))
            {
                var value = TryResolveFieldValue(dataContext, fileNameField!);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return Sanitize(value!);
                }
            }

            // Example: template "Invoice" at rowIndex 0 gives "Invoice 1".
            return Sanitize($"{templateName} {rowIndex + 1}");
        }

        /// <summary>
        /// Disambiguates names that collide case-insensitively,
        /// appending " (2)", " (3)", … to the base name. Order preserved.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<string> Deduplicate(System.Collections.Generic.IReadOnlyList<string> fileNames)
        {
            var seen = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var result = new System.Collections.Generic.List<string>(fileNames.Count);
            foreach (var name in fileNames)
            {
                // The first occurrence keeps its name unchanged; only later collisions get a
                // suffix.
                if (seen.Add(name))
                {
                    result.Add(name);
                    continue;
                }

                var extension = Path.GetExtension(name);
                // The suffix goes before the extension: "a.docx", "A.docx" becomes "a.docx", "A
                // (2).docx".
                var baseName = name.Substring(0, name.Length - extension.Length);
                var suffix = 2;
                string candidate;
                do
                {
                    candidate = $"{baseName} ({suffix}){extension}";
                    suffix++;
                } while (!seen.Add(candidate));

                result.Add(candidate);
            }

            return result;
        }

        /// <summary>Replaces characters file names can't carry; trims surrounding whitespace.</summary>
        public static string Sanitize(string name)
        {
            var invalid = Path.GetInvalidFileNameChars();
            // The invalid set comes from the running platform, so results can differ between
            // operating systems.
            var cleaned = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
            // Never returns empty; all-whitespace input yields "Document".
            return string.IsNullOrEmpty(cleaned) ? "Document" : cleaned;
        }

        /// <summary>Walks a dot path (eg. "Contact.FullName") into data context root; null when any segment is missing or non-object.</summary>
        public static string? TryResolveFieldValue(JsonElement root, string path)
        {
            var current = root;
            foreach (var segment in path.Split('.'))
            {
                // Property lookup is case-sensitive; a non-object midway, including an array, ends
                // the walk with null.
                if (current.ValueKind != JsonValueKind.Object || !current.TryGetProperty(segment, out var next))
                {
                    return null;
                }

                current = next;
            }

            return current.ValueKind switch
            {
                JsonValueKind.String => current.GetString(),
                JsonValueKind.Number => current.GetRawText(),
                JsonValueKind.True => bool.TrueString,
                JsonValueKind.False => bool.FalseString,
                _ => null
            };
        }
    }
}
