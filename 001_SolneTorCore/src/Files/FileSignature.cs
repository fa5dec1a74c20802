using SolneTor.Core.Envelope;

namespace SolneTor.Core.Files
{
    public static class FileSignature
    {
        // The leading magic bytes of the two container families this Core reads. A Word/Excel workbook
        // (.docx/.xlsx/.docm/.xlsm and their templates) is an OPC package, i.e. a ZIP archive, so all of
        // these start with the same four bytes. An empty archive (only an end-of-central-directory record)
        // cannot take any entry, but it is still a structurally valid container and must not be rejected
        // at the gate.
        private static readonly byte[] Pdf = new byte[] { 0x25, 0x50, 0x44, 0x46, 0x2D }; // %PDF-
        private static readonly byte[] Zip = new byte[] { 0x50, 0x4B, 0x03, 0x04 };       // PK\x03\x04
        private static readonly byte[] EmptyZip = new byte[] { 0x50, 0x4B, 0x05, 0x06 }; // PK\x05\x06

        // The CFB/OLE magic. Named here so the rejection message can explain what a BIFF (.xls), .doc or .ppt
        // file actually is: an OLE compound binding, not a ZIP package.
        private static readonly byte[] LegacyOle = new byte[] { 0xD0, 0xCF, 0x11, 0xE0 }; // D0 CF 11 E0

        /// <summary>
        /// Requires <paramref name="content"/> to be a PDF: its bytes must begin with the <c>%PDF-</c>
        /// signature. Throws <see cref="SolneTorException"/> (transaction code <c>UNSUPPORTED_FILE_TYPE</c>)
        /// naming the supplied <paramref name="fileName"/> and the actual format otherwise. An empty or
        /// null buffer reports as "empty (no bytes)" rather than blaming an unreadable format.
        /// </summary>
        public static void RequirePdf(byte[] content, string fileName)
        {
            if (StartsWith(content, Pdf))
            {
                return;
            }

            throw new SolneTorException(
                ErrorCodes.UnsupportedFileType,
                Describe(fileName) + " must be a PDF, but its contents are " + Identify(content));
        }

        /// <summary>
        /// Requires <paramref name="content"/> to be an OOXML package: a ZIP archive (<c>PK\x03\x04</c>, or
        /// the empty-archive <c>PK\x05\x06</c>). <paramref name="expected"/> is the human-readable
        /// extension + purpose (e.g. "<c>.xlsx</c> workbook") quoted into the message. Throws
        /// <see cref="SolneTorException"/> (<c>UNSUPPORTED_FILE_TYPE</c>) naming the supplied file otherwise.
        /// </summary>
        public static void RequireOoxml(byte[] content, string fileName, string expected)
        {
            if (StartsWith(content, Zip) || StartsWith(content, EmptyZip))
            {
                return;
            }

            // A genuine OLE compound binding (the unmistakable magic of a legacy .xls/.doc/.ppt) gets an
            // additional why-this-fails explanation.
            string legacyHint = StartsWith(content, LegacyOle)
                ? " (this is the legacy binary BIFF/OLE format, which is not a zip-based OOXML package and cannot be read by this API)"
                : string.Empty;

            throw new SolneTorException(
                ErrorCodes.UnsupportedFileType,
                Describe(fileName) + " must be an OOXML " + expected + " (a zip-based " + expected + " package), but its contents are " + Identify(content) + legacyHint);
        }

        /// <summary>Describes what a (possibly empty) byte buffer actually is, by its leading magic.</summary>
        private static string Identify(byte[] content)
        {
            if (content == null || content.Length == 0)
            {
                return "empty (no bytes)";
            }

            if (StartsWith(content, Pdf))
            {
                return "a PDF (it begins with the PDF signature)";
            }

            if (StartsWith(content, Zip) || StartsWith(content, EmptyZip))
            {
                return "zip/OOXML-family content that is not "
                    + "this specific OOXML kind (a workbook vs a document vs presentation vs macro-enabled "
                    + "variant - e.g. an .xlsx handed to a word endpoint, or a .docx handed to a workbook "
                    + "endpoint, or an .xlsx handed to a presentation endpoint)";
            }

            if (StartsWith(content, LegacyOle))
            {
                return "the legacy binary (.xls/.doc/.ppt) format, but it is not a zip-based OOXML package, so it cannot be read by this API";
            }

            return string.Format("not a recognised PDF or OOXML project format ({0} byte(s) of unrecognised content)", content.Length);
        }

        /// <summary>Quotes the supplied file name for the message, or states it was not supplied.</summary>
        private static string Describe(string fileName)
        {
            return string.IsNullOrWhiteSpace(fileName) ? "<unnamed>" : "'" + fileName + "'";
        }

        /// <summary>True when <paramref name="signature"/> is a prefix of <paramref name="content"/>.</summary>
        private static bool StartsWith(byte[] content, byte[] signature)
        {
            if (content == null || content.Length < signature.Length)
            {
                return false;
            }

            for (int i = 0; i < signature.Length; i++)
            {
                if (content[i] != signature[i])
                {
                    return false;
                }
            }

            return true;
        }
    }
}
