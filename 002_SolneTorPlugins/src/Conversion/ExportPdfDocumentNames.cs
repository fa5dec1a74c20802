namespace SolneTor.Plugins.CustomApis;

/// <summary>
/// Names for the ExportPdfDocument rung: the environment variable that switches it on, the
/// documenttemplate row it stages the source in, and the platform message with its parameters.
/// </summary>
internal static class ExportPdfDocumentNames
{
    /// <summary>
    /// The rung runs only when this variable is "true" (any case) or "1".
    /// </summary>
    public const string DorlaroEnableExportPdfDocumentSchemaName = "dorlaro_EnableExportPdfDocument";
    public const string ExportPdfEnabledValue = "true";

    public const string DocumentTemplateLogicalName = "documenttemplate";
    public const string NameAttribute = "name";
    public const string DocumentTypeAttribute = "documenttype";
    public const string ContentAttribute = "content";

    /// <summary>
    /// {0} is a new Guid per call.
    /// </summary>
    public const string DorlaroExportPdfDocumentStagedDisplayNameFormat = "dorlaro ExportPdfDocument staging {0}";

    public const string ExportPdfDocumentMessageName = "ExportPdfDocument";
    public const string ExportPdfEntityTypeCodeParameter = "EntityTypeCode";
    public const string ExportPdfSourceParameter = "SelectedTemplate";
    public const string ExportPdfSelectedRecordsParameter = "SelectedRecords";
    public const string ExportPdfOutputFileContentResponse = "PdfFile";

    public const string DorlaroExportPdfDocumentEmptyResultMessage = "ExportPdfDocument returned no PDF bytes.";
    public const string DorlaroExportPdfDocumentFailedMessagePrefix = "ExportPdfDocument failed: ";
}
