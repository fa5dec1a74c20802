namespace SolneTor.Core
{
    /// <summary>
    /// Template types as callers compare them: the trimmed, lower-cased vdocs_templatetype value.
    /// </summary>
    public static class SolneTorOoxmlTypes
    {
        public const string DocxTemplateType = "docx";
        public const string XlsxTemplateType = "xlsx";
        public const string PptxTemplateType = "pptx";
    }
}
