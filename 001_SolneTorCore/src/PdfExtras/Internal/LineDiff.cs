using System;
using System.Collections.Generic;

namespace SolneTor.Core.PdfExtras.Internal
{
    /// <summary>
    /// Line diff over the longest common subsequence of two line arrays, in reading order:
    /// <c>"="</c> for a line kept in both, <c>"-"</c> for one only in the first, <c>"+"</c> for one
    /// only in the second; where lines change, the removed ones come before the added ones.
    /// </summary>
    internal static class LineDiff
    {
        public static IReadOnlyList<(string Op, string Text)> Compute(string[] a, string[] b)
        {
            // lcs[i, j] is the length of the longest common subsequence of a[i..] and b[j..].
            var lcs = new int[a.Length + 1, b.Length + 1];
            for (int i = a.Length - 1; i >= 0; i--)
            {
                for (int j = b.Length - 1; j >= 0; j--)
                {
                    lcs[i, j] = a[i] == b[j] ? lcs[i + 1, j + 1] + 1 : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
                }
            }

            var diff = new List<(string Op, string Text)>();
            int x = 0, y = 0;
            while (x < a.Length && y < b.Length)
            {
                if (a[x] == b[y])
                {
                    diff.Add(("=", a[x++]));
                    y++;
                }
                else if (lcs[x + 1, y] >= lcs[x, y + 1])
                {
                    diff.Add(("-", a[x++]));
                }
                else
                {
                    diff.Add(("+", b[y++]));
                }
            }

            while (x < a.Length) diff.Add(("-", a[x++]));
            while (y < b.Length) diff.Add(("+", b[y++]));
            return diff;
        }
    }
}
