using System;
using System.Collections.Generic;
using System.Globalization;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.Pdf
{
    public static class PageRangeParser
    {
        /// <summary>
        /// Returns pages in the order written, keeping duplicates; for example "1,3-5,4" on a
        /// six-page document yields 1,3,4,5,4.
        /// </summary>
        public static IReadOnlyList<int> Parse(string spec, int pageCount)
        {
            if (string.IsNullOrWhiteSpace(spec))
            {
                throw new SolneTorException(
                    SolneTorErrorCodes.PdfInvalidInput,
                    "Expected a page range such as `1,3-5,10`.");
            }

            var pages = new List<int>();

            foreach (var rawItem in spec.Split(','))
            {
                var item = rawItem.Trim();
                if (item.Length == 0)
                {
                    throw new SolneTorException(
                        SolneTorErrorCodes.PdfInvalidInput,
                        $"`{spec}` is not a valid page range: it has an empty entry between commas.");
                }

                var dash = item.IndexOf('-');
                // A dash only counts as a range when it has digits on both sides; a leading or
                // trailing dash falls through and is rejected as not a whole number.
                if (dash > 0 && dash < item.Length - 1)
                {
                    var first = ParsePageNumber(item.Substring(0, dash), spec, pageCount);
                    var last = ParsePageNumber(item.Substring(dash + 1), spec, pageCount);

                    if (first <= last)
                    {
                        for (var page = first; page <= last; page++)
                        {
                            pages.Add(page);
                        }
                    }
                    else
                    {
                        // Descending ranges are allowed and expand in reverse, so "5-3" yields
                        // 5,4,3.
                        for (var page = first; page >= last; page--)
                        {
                            pages.Add(page);
                        }
                    }
                }
                else
                {
                    pages.Add(ParsePageNumber(item, spec, pageCount));
                }
            }

            return pages;
        }

        // For operations that require a complete permutation of the source pages:
        // exactly one entry per page, no repeats and no omissions.
        public static IReadOnlyList<int> ParsePermutation(string spec, int pageCount)
        {
            var pages = Parse(spec, pageCount);

            if (pages.Count != pageCount)
            {
                throw new SolneTorException(
                    SolneTorErrorCodes.PdfInvalidInput,
                    $"`{spec}` must list each of the document's {pageCount} pages exactly once, but it lists {pages.Count}.");
            }

            var seen = new HashSet<int>();
            foreach (var page in pages)
            {
                if (!seen.Add(page))
                {
                    throw new SolneTorException(
                        SolneTorErrorCodes.PdfInvalidInput,
                        $"`{spec}` lists page {page} more than once; each page must appear exactly once.");
                }
            }

            return pages;
        }

        private static int ParsePageNumber(string text, string originalSpec, int pageCount)
        {
            // NumberStyles.None rejects signs, spaces, separators and decimals, so "+2" and "1.0"
            // fail; values beyond int range also fail here.
            if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var page))
            {
                throw new SolneTorException(
                    SolneTorErrorCodes.PdfInvalidInput,
                    $"`{originalSpec}` is not a valid page range: `{text}` is not a whole number.");
            }

            // Page numbers are 1-based and must lie within the document.
            if (page < 1 || page > pageCount)
            {
                throw new SolneTorException(
                    SolneTorErrorCodes.PdfInvalidInput,
                    $"`{originalSpec}` references page {page}, but the document has {pageCount} pages.");
            }

            return page;
        }
    }
}
