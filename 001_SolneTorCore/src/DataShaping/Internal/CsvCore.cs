/*
 * Parses and writes delimited text with a configurable delimiter and quote character for the
 * CSV/XLSX conversions. Parse is a single-pass state machine that produces rows of string fields.
 * Write does the reverse, quoting only fields that contain the delimiter, the quote or a line
 * break.
 */
using System.Collections.Generic;
using System.Text;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.DataShaping.Internal
{
    internal static class CsvCore
    {
        /// <summary>
        /// For example, the text a,b then CRLF then "x,y",z gives two rows: ("a","b") and
        /// ("x,y","z").
        /// </summary>
        public static List<List<string>> Parse(string csv, char delimiter, char quote)
        {
            var result = new List<List<string>>();
            if (string.IsNullOrEmpty(csv))
                return result;

            var currentRow = new List<string>();
            var field = new StringBuilder();
            var inQuotes = false;
            var i = 0;
            var n = csv.Length;
            var rowHasContent = false;

            while (i < n)
            {
                var c = csv[i];
                if (inQuotes)
                {
                    // Inside quotes, a doubled quote is one literal quote and a single quote
                    // closes quoting. Delimiters and line breaks inside quotes are kept as text.
                    if (c == quote)
                    {
                        if (i + 1 < n && csv[i + 1] == quote)
                        {
                            field.Append(quote);
                            i += 2;
                        }
                        else
                        {
                            inQuotes = false;
                            i++;
                        }
                    }
                    else
                    {
                        field.Append(c);
                        i++;
                    }
                }
                else if (c == quote && field.Length == 0)
                {
                    inQuotes = true;
                    rowHasContent = true;
                    i++;
                }
                else if (c == delimiter)
                {
                    currentRow.Add(field.ToString());
                    field.Clear();
                    rowHasContent = true;
                    i++;
                }
                else if (c == '\r' || c == '\n')
                {
                    currentRow.Add(field.ToString());
                    field.Clear();
                    result.Add(currentRow);
                    currentRow = new List<string>();
                    rowHasContent = false;
                    i++;
                    if (c == '\r' && i < n && csv[i] == '\n')
                        i++;
                }
                else
                {
                    field.Append(c);
                    rowHasContent = true;
                    i++;
                }
            }

            // An open quote at the end of input is malformed, although a quoted field may
            // otherwise span lines.
            if (inQuotes)
                throw new SolneTorException(ErrorCodes.DataCsvMalformed, "Unterminated quoted field in CSV input.");

            // The last row is kept only if it has content, so a trailing line break adds no empty
            // row. A final row holding only "" still counts.
            if (field.Length > 0 || rowHasContent)
            {
                currentRow.Add(field.ToString());
                result.Add(currentRow);
            }

            return result;
        }

        /// <summary>
        /// No rows give an empty string. A row with no fields writes just CRLF, which Parse reads
        /// back as one empty field.
        /// </summary>
        public static string Write(IReadOnlyList<IReadOnlyList<string>> rows, char delimiter, char quote)
        {
            var sb = new StringBuilder();
            for (var r = 0; r < rows.Count; r++)
            {
                var row = rows[r];
                for (var c = 0; c < row.Count; c++)
                {
                    if (c > 0)
                        sb.Append(delimiter);
                    sb.Append(WriteField(row[c], delimiter, quote));
                }
                sb.Append("\r\n");
            }

            return sb.ToString();
        }

        private static string WriteField(string value, char delimiter, char quote)
        {
            if (value == null)
                value = string.Empty;

            var needsQuoting = value.IndexOf(delimiter) >= 0
                || value.IndexOf(quote) >= 0
                || value.IndexOf('\n') >= 0
                || value.IndexOf('\r') >= 0;

            if (!needsQuoting)
                return value;

            // Embedded quotes are doubled inside the wrapping quotes, so He said "hi" becomes "He
            // said ""hi""". Leading or trailing spaces alone do not trigger quoting.
            return quote + value.Replace(quote.ToString(), new string(quote, 2)) + quote;
        }
    }
}
