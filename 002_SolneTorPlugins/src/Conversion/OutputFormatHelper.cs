using System;

namespace SolneTor.Plugins.Conversion
{
    // Input discriminator for the conversion-engines surface. The default is
    // always .docx; .pdf opts the caller in to the PDF ladder.
    internal static class OutputFormatHelper
    {
        public const string Pdf = "pdf";

        /// <summary>
        /// Null, empty or any value other than "pdf" in any letter case returns false, so the DOCX
        /// default applies.
        /// </summary>
        public static bool IsPdfRequested(string outputFormat)
            => string.Equals(outputFormat, Pdf, StringComparison.OrdinalIgnoreCase);
    }
}
