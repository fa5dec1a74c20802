/*
 * Counts the minimum number of single-character insertions, deletions and substitutions that turn
 * one string into another, lowercasing each character with the invariant culture before comparing.
 * Two rolling rows replace the full table, so memory grows only with the second string's length.
 */
using System;

namespace SolneTor.Core.Templating.TokenValidation
{
    /// <summary>
    /// Two-row DP Levenshtein distance, compared case-insensitively (invariant culture).
    /// </summary>
    internal static class LevenshteinDistance
    {
        public static int Compute(string a, string b)
        {
            a ??= string.Empty;
            b ??= string.Empty;
            int m = a.Length, n = b.Length;
            // When either string is empty, the distance is simply the other string's length.
            if (m == 0) return n;
            if (n == 0) return m;

            var prev = new int[n + 1];
            var curr = new int[n + 1];

            for (int j = 0; j <= n; j++) prev[j] = j;

            for (int i = 1; i <= m; i++)
            {
                curr[0] = i;
                char ca = char.ToLowerInvariant(a[i - 1]);
                for (int j = 1; j <= n; j++)
                {
                    char cb = char.ToLowerInvariant(b[j - 1]);
                    int cost = ca == cb ? 0 : 1;
                    // The three candidates are insertion (left + 1), deletion (above + 1) and
                    // substitution or match (diagonal + cost). For example, "Kitten" against
                    // "sitting" gives 3.
                    curr[j] = Math.Min(Math.Min(curr[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
                }

                // The rows are swapped rather than copied. After the final swap, prev holds the
                // last computed row, which is why prev[n] is returned.
                var tmp = prev;
                prev = curr;
                curr = tmp;
            }

            return prev[n];
        }
    }
}
