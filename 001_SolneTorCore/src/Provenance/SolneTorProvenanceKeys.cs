namespace SolneTor.Core.Provenance
{
    /// <summary>
    /// Names of the six provenance keys: Pdf holds /Info dictionary names (with the leading
    /// slash), Ooxml the custom file property names.
    /// </summary>
    internal static class SolneTorProvenanceKeys
    {
        internal static class Pdf
        {
            public const string TemplateId = "/SolneTorTemplateId";
            public const string TemplateName = "/SolneTorTemplateName";
            public const string TemplateVersion = "/SolneTorTemplateVersion";
            public const string GeneratedByUserId = "/SolneTorGeneratedByUserId";
            public const string GeneratedUtc = "/SolneTorGeneratedUtc";
            public const string SolneTorVersion = "/SolneTorVersion";
        }

        internal static class Ooxml
        {
            public const string TemplateId = "SolneTorTemplateId";
            public const string TemplateName = "SolneTorTemplateName";
            public const string TemplateVersion = "SolneTorTemplateVersion";
            public const string GeneratedByUserId = "SolneTorGeneratedByUserId";
            public const string GeneratedUtc = "SolneTorGeneratedUtc";
            public const string SolneTorVersion = "SolneTorVersion";
        }
    }
}
