/*
 * Get reads the source's info dictionary, replaces null text values with empty strings, and adds
 * the dates and page count. Set copies the pages into a new document and carries over the source's
 * title, author, subject, keywords, creator and any stored creation date. It then writes each
 * non-null option over those values and returns the saved bytes.
 */
using System.IO;
using SolneTor.Core.Envelope;
using SolneTor.Core.Pdf.Internal;
using PdfSharp.Pdf;

namespace SolneTor.Core.Pdf;

/// <summary>
/// Reads and writes PDF document info dictionary metadata.
/// </summary>
public static class PdfMetadataOperation
{
    public static PdfMetadataGetResult Get(FileInput input)
    {
        if (input == null)
            throw new SolneTorException(ErrorCodes.InvalidInput, Strings.PdfMetadata.GetRequiresInput);

        var doc = PdfOpenHelper.OpenForImport(input.Content, null);
        PdfDocumentInformation info = doc.Info;

        // Callers never receive null for the five text fields. The dates are passed through
        // exactly as the library reports them.
        return new PdfMetadataGetResult(
            Title:            info.Title    ?? string.Empty,
            Author:           info.Author   ?? string.Empty,
            Subject:          info.Subject  ?? string.Empty,
            Keywords:         info.Keywords ?? string.Empty,
            Creator:          info.Creator  ?? string.Empty,
            CreationDate:     info.CreationDate,
            ModificationDate: info.ModificationDate,
            PageCount:        doc.PageCount
        );
    }

    public static PdfMetadataSetResult Set(FileInput input, PdfMetadataSetOptions options)
    {
        if (input == null)
            throw new SolneTorException(ErrorCodes.InvalidInput, Strings.PdfMetadata.SetRequiresInput);
        if (options == null)
            throw new SolneTorException(ErrorCodes.InvalidInput, Strings.PdfSecurity.OptionsRequired);

        var doc = PdfOpenHelper.OpenForImport(input.Content, null);

        // Copy all pages into a fresh document to rebuild the info dict cleanly.
        var dest = new PdfSharp.Pdf.PdfDocument();
        // Pages are added in source order, so the output keeps the original page sequence.
        foreach (PdfSharp.Pdf.PdfPage page in doc.Pages)
            dest.AddPage(page);

        // Echo back existing values for fields not in the patch.
        dest.Info.Title    = doc.Info.Title;
        dest.Info.Author   = doc.Info.Author;
        dest.Info.Subject  = doc.Info.Subject;
        dest.Info.Keywords = doc.Info.Keywords;
        // Set never overrides Creator, so the output always keeps the source's value.
        dest.Info.Creator  = doc.Info.Creator;
        // A source without a creation date keeps the new document's own rather than DateTime.MinValue.
        if (doc.Info.Elements.ContainsKey("/CreationDate"))
            dest.Info.CreationDate = doc.Info.CreationDate;

        // A null option keeps the carried-over value, while an empty string clears it. For
        // example, source Title "A" with options.Title null stays "A", but with "" it becomes
        // empty.
        if (options.Title    != null) dest.Info.Title    = options.Title;
        if (options.Author   != null) dest.Info.Author   = options.Author;
        if (options.Subject  != null) dest.Info.Subject  = options.Subject;
        if (options.Keywords != null) dest.Info.Keywords = options.Keywords;

        using var ms = new MemoryStream();
        // Only dest is saved, so the metadata written is exactly what was assembled above.
        dest.Save(ms, false);
        return new PdfMetadataSetResult(ms.ToArray());
    }
}
