/*
 * Holds the error codes as public string constants. General codes come first, followed by
 * template, PDF form, conversion, Office-format, barcode, ZIP, licensing, lookup, batch, text,
 * data, image, DOCX, email, scaffold and telemetry codes. Every value is upper-case and
 * underscore-separated, and no two members share a value, so each code maps back to exactly one
 * member. Because they are const, the strings are compiled into every assembly that references
 * them, and a changed value only reaches those callers once they are rebuilt.
 */
namespace SolneTor.Core.Envelope
{
    public static class ErrorCodes
    {
        /// <summary>
        /// These general codes carry no area prefix. Area-specific variants such as
        /// PDFEXTRAS_UNSUPPORTED_FILE_TYPE are separate values, so matching on
        /// UNSUPPORTED_FILE_TYPE does not catch the prefixed code.
        /// </summary>
        public const string InvalidInput = "INVALID_INPUT";
        public const string FileTooLarge = "FILE_TOO_LARGE";
        public const string UnsupportedFileType = "UNSUPPORTED_FILE_TYPE";
        public const string InternalError = "INTERNAL_ERROR";
        /// <summary>
        /// The TEMPLATE_ codes are not all in one place: TEMPLATE_RENDER_ABORTED, NOT_FOUND,
        /// INACTIVE, the batch codes and the scaffold codes appear further down. A check on the
        /// TEMPLATE_ prefix still covers all of them.
        /// </summary>
        public const string TemplateFieldMissing = "TEMPLATE_FIELD_MISSING";
        public const string TemplateUnclosedBlock = "TEMPLATE_UNCLOSED_BLOCK";
        public const string TemplateMismatchedBlock = "TEMPLATE_MISMATCHED_BLOCK";
        public const string TemplateStrayCloseTag = "TEMPLATE_STRAY_CLOSE_TAG";
        public const string TemplateSyntaxError = "TEMPLATE_SYNTAX_ERROR";
        public const string TemplateEachTargetNotArray = "TEMPLATE_EACH_TARGET_NOT_ARRAY";
        public const string TemplateImageMissing = "TEMPLATE_IMAGE_MISSING";
        public const string TemplateInvalidFormat = "TEMPLATE_INVALID_FORMAT";
        public const string UnsupportedXfaForm = "UNSUPPORTED_XFA_FORM";
        /// <summary>
        /// NO_ACROFORM writes AcroForm as one word, so the member name cannot be converted to the
        /// code by splitting at capitals; compare against the value itself.
        /// </summary>
        public const string NoAcroForm = "NO_ACROFORM";
        public const string InvalidPageRange = "INVALID_PAGE_RANGE";
        public const string WrongPassword = "WRONG_PASSWORD";
        public const string EncryptedPdfUnsupported = "ENCRYPTED_PDF_UNSUPPORTED";
        public const string ConversionNotConfigured = "CONVERSION_NOT_CONFIGURED";
        public const string ConversionError = "CONVERSION_ERROR";
        public const string UnsupportedFeature = "UNSUPPORTED_FEATURE";
        public const string HtmlToDocxConversionFailed = "HTML_TO_DOCX_CONVERSION_FAILED";
        /// <summary>
        /// Spreadsheet and slide codes use the XLSX_ and PPTX_ prefixes. DATA_XLSX_SHEET_NOT_FOUND
        /// further down starts with DATA_ instead.
        /// </summary>
        public const string XlsxRowsRangeMissing = "XLSX_ROWS_RANGE_MISSING";
        public const string XlsxInvalidRowsRange = "XLSX_INVALID_ROWS_RANGE";
        public const string PptxNoSlides = "PPTX_NO_SLIDES";
        public const string BarcodeUnsupportedType = "BARCODE_UNSUPPORTED_TYPE";
        public const string BarcodeUnsupportedFormat = "BARCODE_UNSUPPORTED_FORMAT";
        public const string BarcodeInvalidPayload = "BARCODE_INVALID_PAYLOAD";
        public const string BarcodeUnreadable = "BARCODE_UNREADABLE";
        public const string ZipInvalidArchive = "ZIP_INVALID_ARCHIVE";
        public const string EditionRequired = "EDITION_REQUIRED";
        public const string UtilityLicenseRequired = "UTILITY_LICENSE_REQUIRED";
        public const string TemplateRenderAborted = "TEMPLATE_RENDER_ABORTED";
        public const string UsageLogFailed = "USAGE_LOG_FAILED";
        public const string TemplateNotFound = "TEMPLATE_NOT_FOUND";
        public const string TemplateInactive = "TEMPLATE_INACTIVE";
        public const string RowNotFound = "ROW_NOT_FOUND";
        public const string MetadataUnavailable = "METADATA_UNAVAILABLE";
        /// <summary>
        /// The value is FETCHXML_INVALID, with no underscore inside FETCHXML, so splitting the
        /// member name at capitals would give a different string.
        /// </summary>
        public const string FetchXmlInvalid = "FETCHXML_INVALID";
        public const string BoundTableMismatch = "BOUND_TABLE_MISMATCH";
        public const string TemplateBatchTooLarge = "TEMPLATE_BATCH_TOO_LARGE";
        public const string TemplateBatchAborted = "TEMPLATE_BATCH_ABORTED";
        public const string AnnotationCreateFailed = "ANNOTATION_CREATE_FAILED";
        public const string FileDownloadFailed = "FILE_DOWNLOAD_FAILED";
        public const string TextRegexInvalidPattern = "TEXT_REGEX_INVALID_PATTERN";
        public const string TextRegexTimeout = "TEXT_REGEX_TIMEOUT";
        public const string TextUnsupportedCaseMode = "TEXT_UNSUPPORTED_CASE_MODE";
        public const string TextInvalidBase64 = "TEXT_INVALID_BASE64";
        public const string TextUnsupportedHashAlgorithm = "TEXT_UNSUPPORTED_HASH_ALGORITHM";
        public const string TextHmacKeyMissing = "TEXT_HMAC_KEY_MISSING";
        public const string TextInvalidGuidFormat = "TEXT_INVALID_GUID_FORMAT";
        public const string TextInvalidPasswordSpec = "TEXT_INVALID_PASSWORD_SPEC";
        public const string DataCsvMalformed = "DATA_CSV_MALFORMED";
        public const string DataJsonInvalid = "DATA_JSON_INVALID";
        public const string DataXmlInvalid = "DATA_XML_INVALID";
        public const string DataXlsxSheetNotFound = "DATA_XLSX_SHEET_NOT_FOUND";
        /// <summary>
        /// These IMAGE_ codes are distinct from TEMPLATE_IMAGE_MISSING, which sits in the template
        /// group even though it names an image.
        /// </summary>
        public const string ImageDecodeFailed = "IMAGE_DECODE_FAILED";
        public const string ImageUnsupportedFormat = "IMAGE_UNSUPPORTED_FORMAT";
        public const string ImageInvalidCropBounds = "IMAGE_INVALID_CROP_BOUNDS";
        public const string ImageInvalidWatermark = "IMAGE_INVALID_WATERMARK";
        public const string DocxInvalidPattern = "DOCX_INVALID_PATTERN";
        public const string DocxMergeTooFewDocuments = "DOCX_MERGE_TOO_FEW_DOCUMENTS";
        public const string DocxInvalidDocument = "DOCX_INVALID_DOCUMENT";
        public const string DocxWatermarkInvalidOptions = "DOCX_WATERMARK_INVALID_OPTIONS";
        /// <summary>
        /// The value writes PDFEXTRAS as one word, the same pattern as FETCHXML.
        /// </summary>
        public const string PdfExtrasUnsupportedFileType = "PDFEXTRAS_UNSUPPORTED_FILE_TYPE";
        public const string EmailInvalidEml = "EMAIL_INVALID_EML";
        public const string TemplateScaffoldInvalidStyle = "TEMPLATE_SCAFFOLD_INVALID_STYLE";
        public const string TemplateScaffoldBoundTableNotFound = "TEMPLATE_SCAFFOLD_BOUND_TABLE_NOT_FOUND";
        /// <summary>
        /// The four TELEMETRY_ codes close the class: three report a missing required field, and
        /// one reports an invalid contact email.
        /// </summary>
        public const string TelemetryCompanyNameRequired = "TELEMETRY_COMPANY_NAME_REQUIRED";
        public const string TelemetryContactEmailRequired = "TELEMETRY_CONTACT_EMAIL_REQUIRED";
        public const string TelemetryContactEmailInvalid = "TELEMETRY_CONTACT_EMAIL_INVALID";
        public const string TelemetryFeedbackMessageRequired = "TELEMETRY_FEEDBACK_MESSAGE_REQUIRED";
    }
}
