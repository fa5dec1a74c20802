namespace SolneTor.Core.Conversion
{
    /// <summary>
    /// What one rung reports: the PDF bytes when it succeeded, or why it failed, so the ladder can
    /// move on to the next rung without catching exceptions.
    /// </summary>
    public sealed class ConversionRungOutcome
    {
        private ConversionRungOutcome(bool succeeded, byte[]? pdfBytes, string? failureReason)
        {
            Succeeded = succeeded;
            PdfBytes = pdfBytes;
            FailureReason = failureReason;
        }

        public bool Succeeded { get; }

        /// <summary>
        /// Set only when Succeeded is true.
        /// </summary>
        public byte[]? PdfBytes { get; }

        /// <summary>
        /// Set only when Succeeded is false.
        /// </summary>
        public string? FailureReason { get; }

        public static ConversionRungOutcome Ok(byte[] pdfBytes) => new ConversionRungOutcome(true, pdfBytes, null);

        public static ConversionRungOutcome Failed(string reason) => new ConversionRungOutcome(false, null, reason);
    }
}
