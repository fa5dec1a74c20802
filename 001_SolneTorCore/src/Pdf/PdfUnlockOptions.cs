/*
 * Carries the single password used to unlock a PDF.
 */
namespace SolneTor.Core.Pdf;

public sealed record PdfUnlockOptions(string Password);
