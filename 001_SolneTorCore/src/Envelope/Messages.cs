namespace SolneTor.Core.Envelope
{
    /// <summary>
    /// Messages of the DOCX redact and set-properties operations and of the template token grammar.
    /// DocxRegexTimeout takes the timeout in milliseconds as {0}.
    /// </summary>
    internal static class Messages
    {
        public const string DocxRedactPatternInputRequired = "A .docx input is required to redact.";
        public const string DocxRedactPatternOptionsRequired = "Redaction options are required.";
        public const string DocxRegexTimeout = "The redaction pattern timed out after {0} ms.";
        public const string DocxSetPropertiesInputRequired = "A .docx input is required to set properties.";
        public const string DocxSetPropertiesOptionsRequired = "Property options are required.";
        public const string TemplateElseDeferred = "`{{ else }}` is not supported yet; use a `{{ unless path }}` block for the other branch.";
    }
}
