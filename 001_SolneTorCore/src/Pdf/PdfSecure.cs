/*
 * Holds the passwords and permission flags for securing a PDF, and the secured bytes as the
 * result.
 */
namespace SolneTor.Core.Pdf;

/// <summary>
/// Only OwnerPassword is required; UserPassword may be null.
/// </summary>
public sealed record PdfSecureOptions(
    string OwnerPassword,
    string? UserPassword = null,
    bool PermitPrint = true,
    bool PermitModifyDocument = false,
    bool PermitExtractContent = false,
    bool PermitAnnotations = true,
    bool PermitFormsFill = true,
    bool PermitAssembleDocument = false,
    bool PermitFullQualityPrint = true
);

public sealed record PdfSecureResult(byte[] Content);
