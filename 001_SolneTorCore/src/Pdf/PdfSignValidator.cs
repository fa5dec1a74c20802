using System;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.Pdf;

/// <summary>
/// Input validator for PDF signing. Throws <see cref="SolneTorException"/> on missing options or
/// certificate bytes, and resolves the signature field name.
/// </summary>
public static class PdfSignValidator
{
    public const string DefaultFieldName = "SolneTorSignature";

    /// <summary>
    /// Only presence is checked; the certificate bytes are not parsed here.
    /// </summary>
    public static void Validate(byte[] certificate, PdfSignOptions options)
    {
        if (options is null)
        {
            throw new SolneTorException(ErrorCodes.InvalidInput, "Sign options are required.");
        }

        if (certificate is null || certificate.Length == 0)
        {
            throw new SolneTorException(ErrorCodes.InvalidInput, "A signing certificate is required.");
        }
    }

    public static string ResolveFieldName(PdfSignOptions options)
    {
        var fieldName = options?.FieldName;
        // A blank or missing name, including null options, falls back to DefaultFieldName; other
        // names are trimmed.
        return string.IsNullOrWhiteSpace(fieldName) ? DefaultFieldName : fieldName.Trim();
    }
}
