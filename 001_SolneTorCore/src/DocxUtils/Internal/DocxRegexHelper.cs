/*
 * Builds a Regex from a caller pattern with an optional ignore-case flag and a match timeout. An
 * empty or rejected pattern is reported as a DocxInvalidPattern SolneTorException.
 */
using System;
using System.Text.RegularExpressions;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.DocxUtils.Internal
{
    internal static class DocxRegexHelper
    {
        public static Regex Build(string pattern, bool ignoreCase, int timeoutMs)
        {
            // A null pattern is rejected here as well.
            if (string.IsNullOrEmpty(pattern))
            {
                throw new SolneTorException(ErrorCodes.DocxInvalidPattern, "Pattern must not be empty.");
            }

            // A zero or negative timeout falls back to 1000 ms, so 0 or -5 both give one second
            // per match call.
            int effectiveTimeout = timeoutMs > 0 ? timeoutMs : 1000;
            RegexOptions options = RegexOptions.None;
            if (ignoreCase)
            {
                options |= RegexOptions.IgnoreCase;
            }

            try
            {
                // A pattern that the Regex constructor rejects raises ArgumentException, which is
                // turned into DocxInvalidPattern.
                return new Regex(pattern, options, TimeSpan.FromMilliseconds(effectiveTimeout));
            }
            catch (ArgumentException ex)
            {
                throw new SolneTorException(ErrorCodes.DocxInvalidPattern, "Invalid regex: " + ex.Message, ex);
            }
        }
    }
}
