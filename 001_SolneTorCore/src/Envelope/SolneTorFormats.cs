namespace SolneTor.Core.Envelope
{
    /// <summary>
    /// File extensions (with the leading dot, as Path.GetExtension returns them) and the media
    /// types reported for them.
    /// </summary>
    internal static class SolneTorFormats
    {
        /// <summary>
        /// Path.GetExtension keeps the file name's own case, so ".PDF" equals these only under a
        /// case-insensitive comparison.
        /// </summary>
        public const string PdfExtension = ".pdf";
        public const string DocxExtension = ".docx";
        public const string XlsxExtension = ".xlsx";
        public const string XlsmExtension = ".xlsm";
        public const string CsvExtension = ".csv";
        public const string TxtExtension = ".txt";
        public const string JsonExtension = ".json";
        public const string XmlExtension = ".xml";
        public const string HtmlExtension = ".html";
        public const string HtmExtension = ".htm";

        public const string PdfMediaType = "application/pdf";
        public const string DocxMediaType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
        public const string XlsxMediaType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
        /// <summary>
        /// A macro-enabled workbook has its own media type, distinct from XlsxMediaType.
        /// </summary>
        public const string XlsmMediaType = "application/vnd.ms-excel.sheet.macroEnabled.12";
        public const string CsvMediaType = "text/csv";
        public const string TextMediaType = "text/plain";
        public const string JsonMediaType = "application/json";
        public const string XmlMediaType = "application/xml";
        public const string HtmlMediaType = "text/html";
        public const string ZipMediaType = "application/zip";
        public const string OctetStreamMediaType = "application/octet-stream";
    }
}
