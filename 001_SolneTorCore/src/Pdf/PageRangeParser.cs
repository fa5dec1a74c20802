using System;
using System.Collections.Generic;
using System.Globalization;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.Pdf;

/// <summary>
/// Parses page-range strings (<c>"1-3,5,7-9"</c>) into ordered, de-duplicated page number lists against the
/// input document's page count. Shared by the pages-manipulation, extract and split operations.
/// </summary>
public static class PageRangeParser
{
    /// <summary>Parses an inclusive range spec into the 1-based page numbers it names, in spec order (duplicates removed).</summary>
    public static IReadOnlyList<int> Parse(string? spec, int pageCount)
    {
        // A non-positive page count is reported as a conversion error, not a validation error,
        // since no user range can be checked against it.
        if (pageCount <= 0)
        {
            throw new SolneTorException(ErrorCodes.ConversionError, "The PDF has no pages to select.");
        }

        if (string.IsNullOrWhiteSpace(spec))
        {
            throw new SolneTorException(ErrorCodes.InvalidPageRange, "A page range (e.g. \"1-3,5\") is required.");
        }

        var result = new List<int>();
        var seen = new HashSet<int>();
        // Tokens keep spec order and a page already produced is skipped, so "3,1-3" yields 3,1,2
        // rather than repeating page 3.
        foreach (var raw in spec.Split(','))
        {
            var part = raw.Trim();
            if (part.Length == 0)
            {
                throw new SolneTorException(ErrorCodes.InvalidPageRange, $"Invalid page range '{spec}'.");
            }

            int start;
            int end;
            // Only the first dash splits the token, so a negative number like "-2" gives an empty
            // start and is rejected by ParsePage.
            var dash = part.IndexOf('-');
            if (dash < 0)
            {
                start = end = ParsePage(part, spec, pageCount);
            }
            else
            {
                start = ParsePage(part[..dash], spec, pageCount);
                end = ParsePage(part[(dash + 1)..], spec, pageCount);
                // Reversed ranges such as "5-3" are rejected rather than read backwards;
                // reordering goes through ParsePermutation instead.
                if (start > end)
                {
                    throw new SolneTorException(ErrorCodes.InvalidPageRange, $"Invalid page range '{part}' (start is after end).");
                }
            }

            for (var p = start; p <= end; p++)
            {
                if (seen.Add(p))
                {
                    result.Add(p);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Parses a complete reorder permutation: every page exactly once, in the given order. Unlike <see cref="Parse"/>,
    /// this rejects duplicates and omissions with a "New page order must include each page exactly once." message.
    /// </summary>
    public static IReadOnlyList<int> ParsePermutation(string? spec, int pageCount)
    {
        var order = Parse(spec, pageCount);
        // Parse removes duplicates, so the entries are also counted as written: "3,1,2,3" on 3 pages
        // lists 4 and fails, as "1,1,2" (2 distinct pages) does.
        var listed = 0;
        foreach (var part in spec!.Split(','))
        {
            var dash = part.IndexOf('-');
            listed += dash < 0 ? 1 : ParsePage(part[(dash + 1)..], spec, pageCount) - ParsePage(part[..dash], spec, pageCount) + 1;
        }

        if (order.Count != pageCount || listed != pageCount)
        {
            throw new SolneTorException(ErrorCodes.InvalidPageRange, "New page order must include each page exactly once.");
        }

        return order;
    }

    private static int ParsePage(string text, string spec, int pageCount)
    {
        // Invariant culture keeps parsing stable whatever the thread culture; NumberStyles.Integer
        // allows surrounding whitespace and a leading sign, and zero or negative values are caught
        // by the range check.
        var ok = int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var page);
        if (!ok || page < 1 || page > pageCount)
        {
            throw new SolneTorException(ErrorCodes.InvalidPageRange, $"Invalid page range '{spec}'.");
        }

        return page;
    }
}
