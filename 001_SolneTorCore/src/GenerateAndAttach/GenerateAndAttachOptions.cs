namespace SolneTor.Core.GenerateAndAttach
{
    /// <summary>Options describing what data to fetch and how to generate a document.</summary>
    public sealed record GenerateAndAttachOptions(
        string? Culture = null,
        string? OnMissing = "error",
        string? OutputFormat = null,
        string? FetchXml = null,
        bool IncludeProvenance = true,
        bool Attach = true,
        string? NoteSubject = null,
        string? NoteText = null,
        string? PdfConformance = null);
}
