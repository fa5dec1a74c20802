namespace SolneTor.Core.Envelope
{
    /// <summary>
    /// Messages of the text, regex, DOCX find/replace and markup operations. Entries ending in
    /// Template or Message take the regex timeout in milliseconds as {0}; RegexInvalidPattern is a
    /// prefix the parser's own message follows.
    /// </summary>
    internal static class ErrorMessages
    {
        public const string InputRequired = "A file input is required.";
        public const string FindRequired = "Find text is required.";
        public const string RegexTimedOutTemplate = "The regular expression timed out after {0} ms.";
        public const string PatternEmpty = "Pattern must not be empty.";
        public const string RegexInvalidPattern = "Invalid regex: ";
        public const string RegexTimeoutMessage = "Regex match timed out after {0} ms.";
        public const string RegexReplaceTimeoutMessage = "Regex replace timed out after {0} ms.";
        public const string RegexExtractTimeoutMessage = "Regex extract timed out after {0} ms.";
        public const string HtmlRequired = "HTML is required.";
        public const string MarkdownRequired = "Markdown is required.";
    }
}
