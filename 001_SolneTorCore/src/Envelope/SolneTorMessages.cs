namespace SolneTor.Core.Envelope
{
    /// <summary>
    /// Messages of the ZIP and XLSX template operations. TemplateEmptyPlaceholder and
    /// TemplatePlaceholderSuffix enclose the token text; the Format entries take
    /// (count, range name), (range name, range count) and (range name, row count).
    /// </summary>
    internal static class SolneTorMessages
    {
        public const string ZipCreateFilesRequired = "At least one file is required to create a ZIP archive.";
        public const string ZipCreateFileNameRequired = "Every file needs a non-empty file name.";
        public const string ZipExtractInputRequired = "A ZIP archive input is required.";
        public const string ZipInvalid = "The input is not a readable ZIP archive.";
        public const string ZipNoFiles = "The ZIP archive contains no files.";
        public const string TemplateInputRequired = "A template file input is required.";
        public const string TemplateXlsxDataNotObject = "Template data must be a JSON object.";
        public const string TemplateEmptyPlaceholder = "Placeholder `{{";
        public const string TemplatePlaceholderSuffix = "}}` has an empty path.";
        public const string TemplateXlsxRowRangeAmbiguousFormat = "Found {0} definitions of the '{1}' range; exactly one is allowed.";
        public const string TemplateXlsxRowRangeNotOneRangeFormat = "The '{0}' range must be a single range, but it has {1}.";
        public const string TemplateXlsxRowRangeNotOneRowFormat = "The '{0}' range must span exactly one row, but it spans {1}.";
    }
}
