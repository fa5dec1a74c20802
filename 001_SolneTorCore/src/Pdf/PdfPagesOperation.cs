/*
 * Rebuilds a PDF page by page. Each public method opens the input through
 * PdfOpenHelper.OpenForImport and picks 1-based page numbers with PageRangeParser. It copies those
 * pages from the imported source into a new PdfDocument and passes that document to Save, which
 * returns the bytes together with the page count. Rotate copies every page, while Delete, Extract
 * and Reorder decide which pages appear and in what order.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Pdf;
using SolneTor.Core.Envelope;
using SolneTor.Core.Pdf.Internal;

namespace SolneTor.Core.Pdf;

/// <summary>
/// Page-level manipulation of a PDF: rotate / delete / extract / reorder pages. The input <c>.pdf</c> is opened with
/// <see cref="PdfOpenHelper.OpenForImport"/>, a fresh <see cref="PdfDocument"/> is built from the kept pages in their
/// new order, and saved with <c>PdfDocument.Save(Stream, closeStream: false)</c> into a memory stream.
/// </summary>
public static class PdfPagesOperation
{
    public static PdfPagesResult Rotate(FileInput input, string? pages, int degrees)
    {
        if (input is null)
        {
            throw new SolneTorException(ErrorCodes.InvalidInput, "An input PDF is required.");
        }

        // Negative multiples such as -90 pass this check too; NormalizeRotation later folds every
        // sum back into 0 to 359.
        if (degrees % 90 != 0)
        {
            throw new SolneTorException(ErrorCodes.InvalidInput, "Rotation must be a multiple of 90 degrees.");
        }

        var source = PdfOpenHelper.OpenForImport(input.Content);
        var pageCount = source.PageCount;
        // A null or blank selection means every page. Distinct keeps a page named twice, as in
        // "2,2", from being turned twice.
        var selected = string.IsNullOrWhiteSpace(pages)
            ? Enumerable.Range(1, pageCount).ToList()
            : PageRangeParser.Parse(pages, pageCount).Distinct().ToList();

        var output = new PdfDocument();
        // All pages are copied so unselected ones keep their place and rotation; only the selected
        // output pages get a new Rotate value.
        for (var i = 0; i < pageCount; i++)
        {
            output.AddPage(source.Pages[i]);
        }

        foreach (var page in selected)
        {
            // Page numbers are 1-based, so page 3 is index 2.
            var target = output.Pages[page - 1];
            target.Rotate = NormalizeRotation(target.Rotate + degrees);
        }

        return Save(output);
    }

    public static PdfPagesResult Delete(FileInput input, string? pages)
    {
        if (input is null)
        {
            throw new SolneTorException(ErrorCodes.InvalidInput, "An input PDF is required.");
        }

        var source = PdfOpenHelper.OpenForImport(input.Content);
        var pageCount = source.PageCount;
        // A set makes a page named more than once count once toward the all-pages check; for a
        // 4-page file, "1-4" gives Count 4 and is refused.
        var remove = new HashSet<int>(PageRangeParser.Parse(pages, pageCount));
        if (remove.Count == pageCount)
        {
            throw new SolneTorException(ErrorCodes.ConversionError, "Deleting every page would leave an empty PDF.");
        }

        var output = new PdfDocument();
        // Kept pages stay in source order whatever order the range string used.
        for (var p = 1; p <= pageCount; p++)
        {
            if (!remove.Contains(p))
            {
                output.AddPage(source.Pages[p - 1]);
            }
        }

        return Save(output);
    }

    public static PdfPagesResult Extract(FileInput input, string? pages)
    {
        if (input is null)
        {
            throw new SolneTorException(ErrorCodes.InvalidInput, "An input PDF is required.");
        }

        var source = PdfOpenHelper.OpenForImport(input.Content);
        var selected = PageRangeParser.Parse(pages, source.PageCount);

        var output = new PdfDocument();
        // Pages are added in the order Parse returns them, so the output follows that sequence
        // rather than source order.
        foreach (var page in selected)
        {
            output.AddPage(source.Pages[page - 1]);
        }

        return Save(output);
    }

    public static PdfPagesResult Reorder(FileInput input, string? newOrder)
    {
        if (input is null)
        {
            throw new SolneTorException(ErrorCodes.InvalidInput, "An input PDF is required.");
        }

        var source = PdfOpenHelper.OpenForImport(input.Content);
        // Output page k is source page order[k-1]; for an order of [3,1,2], source page 3 comes
        // first.
        var order = PageRangeParser.ParsePermutation(newOrder, source.PageCount);

        var output = new PdfDocument();
        foreach (var page in order)
        {
            output.AddPage(source.Pages[page - 1]);
        }

        return Save(output);
    }

    private static int NormalizeRotation(int degrees)
    {
        // C# % keeps the sign of the dividend, so -90 % 360 is -90 and adding 360 gives 270, while
        // 450 gives 90.
        var mod = degrees % 360;
        return mod < 0 ? mod + 360 : mod;
    }

    // Saves the rebuilt document into a fresh caller stream (closeStream: false) and hands back its bytes.
    private static PdfPagesResult Save(PdfDocument document)
    {
        // The count is read from the rebuilt document before saving and returned alongside the
        // bytes.
        var pageCount = document.PageCount;
        using var stream = new MemoryStream();
        document.Save(stream, closeStream: false);
        return new PdfPagesResult(stream.ToArray(), pageCount);
    }
}
