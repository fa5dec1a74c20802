/*
 * Splits one PDF into several PDF files, each holding one group of 1-based page numbers. Execute
 * requires exactly one of a range series or a chunk size N and opens the input once. It builds the
 * page groups with ParseRangeGroups or ParseEveryNGroups, then copies each group's pages into its
 * own new PdfDocument and saves it. Files are named from the input name plus a 1-based group
 * index, such as report-1.pdf and report-2.pdf.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PdfSharp.Pdf;
using SolneTor.Core.Envelope;
using SolneTor.Core.Pdf.Internal;

namespace SolneTor.Core.Pdf;

/// <summary>
/// Splits a PDF into <see cref="FileOutput"/> files: one per comma-separated range (e.g. <c>"1-3,4-6,7-9"</c>), or one
/// per contiguous N-page group, reusing the same save pattern as <see cref="PdfPagesOperation.Extract"/>.
/// </summary>
public static class PdfSplitOperation
{
    public static IReadOnlyList<FileOutput> Execute(FileInput input, PdfSplitOptions options)
    {
        if (input is null)
        {
            throw new SolneTorException(ErrorCodes.InvalidInput, "An input PDF is required.");
        }

        if (options is null || (string.IsNullOrWhiteSpace(options.Ranges) && !options.EveryN.HasValue))
        {
            throw new SolneTorException(ErrorCodes.InvalidInput, "Either a page range series or a page chunk size (N) is required.");
        }

        // A blank Ranges string counts as absent, so a blank Ranges together with an EveryN of 2
        // is accepted here.
        if (!string.IsNullOrWhiteSpace(options.Ranges) && options.EveryN.HasValue)
        {
            throw new SolneTorException(ErrorCodes.InvalidInput, "Provide a page range series or a page chunk size, not both.");
        }

        var source = PdfOpenHelper.OpenForImport(input.Content);
        var pageCount = source.PageCount;
        var groups = !string.IsNullOrWhiteSpace(options.Ranges)
            ? ParseRangeGroups(options.Ranges!, pageCount)
            : ParseEveryNGroups(options.EveryN!.Value, pageCount);

        // When the input name has no usable stem, the fallback makes the outputs document-1.pdf,
        // document-2.pdf and so on.
        var baseName = Path.GetFileNameWithoutExtension(input.FileName);
        if (string.IsNullOrWhiteSpace(baseName))
        {
            baseName = "document";
        }

        var outputs = new List<FileOutput>(groups.Count);
        var index = 1;
        foreach (var group in groups)
        {
            var output = new PdfDocument();
            foreach (var page in group)
            {
                output.AddPage(source.Pages[page - 1]);
            }

            // A new stream is made for each group and disposed at the end of its iteration.
            using var stream = new MemoryStream();
            output.Save(stream, closeStream: false);
            outputs.Add(new FileOutput($"{baseName}-{index}.pdf", stream.ToArray(), SolneTorFormats.PdfMediaType));
            index++;
        }

        return outputs;
    }

    // Each comma-separated token is its own group, parsed (and validated) independently via PageRangeParser.Parse.
    private static List<IReadOnlyList<int>> ParseRangeGroups(string ranges, int pageCount)
    {
        var groups = new List<IReadOnlyList<int>>();
        foreach (var raw in ranges.Split(','))
        {
            // Tokens are trimmed, so "1-3, 4-6" yields two groups. Nothing stops groups from
            // overlapping, so a page can land in more than one file.
            var token = raw.Trim();
            // An empty token, as in "1-3,,4" or a trailing comma, rejects the whole series.
            if (token.Length == 0)
            {
                throw new SolneTorException(ErrorCodes.ConversionError, $"Invalid page range '{ranges}'.");
            }

            groups.Add(PageRangeParser.Parse(token, pageCount));
        }

        return groups;
    }

    // 1..n, ceil(pageCount / n) consecutive chunks — the last chunk may be shorter, and never empty.
    private static List<IReadOnlyList<int>> ParseEveryNGroups(int everyN, int pageCount)
    {
        // With N of 0 the loop step Min(0, pageCount) would be 0 and start would never advance, so
        // N below 1 is refused.
        if (everyN < 1)
        {
            throw new SolneTorException(ErrorCodes.InvalidInput, "The page chunk size (N) must be at least 1.");
        }

        var groups = new List<IReadOnlyList<int>>();
        // Any step larger than pageCount ends the loop after one chunk, so this steps exactly like
        // everyN. For 7 pages and N=3 the starts are 1, 4 and 7, giving groups 1-3, 4-6 and 7;
        // N=10 gives one group 1-7. With 0 pages no groups are made.
        for (var start = 1; start <= pageCount; start += Math.Min(everyN, pageCount))
        {
            var end = Math.Min(start + everyN - 1, pageCount);
            var group = new List<int>(end - start + 1);
            for (var p = start; p <= end; p++)
            {
                group.Add(p);
            }

            groups.Add(group);
        }

        return groups;
    }
}
