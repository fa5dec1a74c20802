namespace SolneTor.Core.ZipUtil;

/// <summary>
/// Result of creating a ZIP archive from multiple documents.
/// </summary>
public sealed record ZipCreateResult(
    /// <summary>
    /// The created ZIP archive as binary content.
    /// </summary>
    byte[] Content,
    /// <summary>
    /// The number of files included in the archive.
    /// </summary>
    int FileCount
);
