namespace SolneTor.Core.Pdf;

/// <summary>
/// Messages of the PDF operations. FormFill.FieldPrefix, the field name and one of the FormFill
/// suffixes make one message.
/// </summary>
internal static class Strings
{
    internal static class General
    {
        public const string MissingInput = "A file input is required.";
        public const string PdfMergeRequiresInput = "At least one PDF is required to merge.";
    }

    internal static class FormFill
    {
        /// <summary>
        /// Stands alone as a full message; it takes neither FieldPrefix nor a suffix.
        /// </summary>
        public const string NoFieldsSpecified = "No form fields were specified.";
        /// <summary>
        /// FieldPrefix opens the quote and each suffix below closes it, so a message reads
        /// correctly only as prefix, field name, suffix, in that order.
        /// </summary>
        public const string FieldPrefix = "Field '";
        public const string NotTextField = "' is not a text field.";
        public const string NotCheckboxField = "' is not a checkbox field.";
        public const string WasNotFound = "' was not found.";
    }

    internal static class PdfMetadata
    {
        public const string GetRequiresInput = "A PDF input is required to read metadata.";
        public const string SetRequiresInput = "A PDF input is required to set metadata.";
    }

    internal static class PdfSecurity
    {
        public const string OptionsRequired = "Options are required.";
    }
}
