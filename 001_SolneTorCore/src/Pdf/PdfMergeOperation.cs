/*
 * Appends every page of each input PDF, in list order, to one new document and returns its bytes
 * with the total page count. For example, inputs of 3 and 2 pages give a 5-page result.
 */
using System.Collections.Generic;
using System.IO;
using SolneTor.Core.Envelope;
using SolneTor.Core.Pdf.Internal;

namespace SolneTor.Core.Pdf;

public static class PdfMergeOperation
{
    public static PdfMergeResult Execute(IReadOnlyList<FileInput> files)
    {
        if (files == null || files.Count == 0)
            throw new SolneTorException(ErrorCodes.InvalidInput, Strings.General.PdfMergeRequiresInput);

        var pdfSharpDest = new PdfSharp.Pdf.PdfDocument();

        foreach (FileInput file in files)
        {
            PdfSharp.Pdf.PdfDocument src = PdfOpenHelper.OpenForImport(file.Content, null);
            foreach (PdfSharp.Pdf.PdfPage page in src.Pages)
                pdfSharpDest.AddPage(page);
        }

        // The page count is read from the merged document before saving, so it counts the pages
        // actually added.
        int totalPages = pdfSharpDest.PageCount;
        using var ms = new MemoryStream();
        pdfSharpDest.Save(ms, false);

        return new PdfMergeResult(ms.ToArray(), totalPages);
    }
}
