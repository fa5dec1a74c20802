/*
 * Converts between CSV text and JSON in both directions. CsvToJson splits the CSV into string rows
 * with CsvCore.Parse and streams them through a Utf8JsonWriter, either as objects keyed by the
 * first row or as plain string arrays. JsonToCsv parses the whole input into a JsonDocument,
 * requires an array root and picks object-row or array-row mode from the kind of the first
 * element. In both modes it builds string rows with ScalarToString and hands them to
 * CsvCore.Write. When options are null, both directions use a comma delimiter and a double-quote
 * quote character.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using SolneTor.Core.DataShaping.Internal;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.DataShaping
{
    /// <summary>
    /// Handlers for the <c>csv_to_json</c> and <c>json_to_csv</c> operations, built on
    /// System.Text.Json.
    /// </summary>
    public static class CsvJsonOperation
    {
        public static CsvToJsonResult CsvToJson(string csv, CsvOptions options)
        {
            options ??= new CsvOptions(',', '"', true);
            var rows = CsvCore.Parse(csv, options.Delimiter, options.Quote);

            using var buffer = new MemoryStream();
            using (var writer = new Utf8JsonWriter(buffer))
            {
                writer.WriteStartArray();
                if (options.HasHeader)
                {
                    // The first parsed row is the key list and is never written as data. With no
                    // rows at all, the header is empty, the loop writes nothing and the result is
                    // "[]".
                    var headers = rows.Count > 0 ? rows[0] : new List<string>();
                    for (int i = 1; i < rows.Count; i++)
                    {
                        var row = rows[i];
                        writer.WriteStartObject();
                        // Cells pair with keys by position and the loop stops at the shorter list.
                        // Under a two-column header, a three-cell row drops its third cell and a
                        // one-cell row writes only the first key.
                        for (int c = 0; c < headers.Count && c < row.Count; c++)
                            writer.WriteString(headers[c], row[c]);
                        writer.WriteEndObject();
                    }
                }
                else
                {
                    // Every row, including the first, becomes an inner array of strings, and rows
                    // keep their own lengths.
                    foreach (var row in rows)
                    {
                        writer.WriteStartArray();
                        foreach (var value in row)
                            writer.WriteStringValue(value);
                        writer.WriteEndArray();
                    }
                }
                writer.WriteEndArray();
            }

            // The writer's using block has already ended at this point, so the writer has been
            // disposed and its output is in the buffer before ToArray reads it.
            return new CsvToJsonResult(Encoding.UTF8.GetString(buffer.ToArray()));
        }

        public static JsonToCsvResult JsonToCsv(string json, CsvOptions options)
        {
            // HasHeader is not consulted here. Object rows always produce a header line and array
            // rows never do.
            options ??= new CsvOptions(',', '"', true);

            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(json);
            }
            catch (JsonException ex)
            {
                // Parse failures are rethrown as a SolneTorException that wraps the original
                // exception, so callers get one error type.
                throw new SolneTorException(ErrorCodes.DataJsonInvalid, "Input is not valid JSON: " + ex.Message, ex);
            }

            // Disposal covers every exit, including the exceptions thrown below.
            using (document)
            {
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Array)
                    throw new SolneTorException(ErrorCodes.DataJsonInvalid, "Input JSON must be an array of row objects.");

                // An empty array gives empty CSV text with no header line.
                if (root.GetArrayLength() == 0)
                    return new JsonToCsvResult(string.Empty);

                var first = root[0];
                var rows = new List<List<string>>();

                if (first.ValueKind == JsonValueKind.Object)
                {
                    // Array-of-objects: derive header from the union of keys in first-seen
                    // order across all rows. Missing key -> empty cell; extra keys appended.
                    var header = new List<string>();
                    // The set keeps keys unique while the list keeps their first-seen order. For
                    // example, rows {"a":1,"b":2} and {"c":3,"a":4} give the header a,b,c.
                    var seen = new HashSet<string>();
                    foreach (var row in root.EnumerateArray())
                    {
                        if (row.ValueKind != JsonValueKind.Object)
                            throw new SolneTorException(ErrorCodes.DataJsonInvalid, "All rows must be objects when the first row is an object.");
                        foreach (var prop in row.EnumerateObject())
                        {
                            if (seen.Add(prop.Name))
                                header.Add(prop.Name);
                        }
                    }
                    rows.Add(header);

                    // This second pass fills cells against the finished header. Continuing the
                    // example, {"c":3,"a":4} becomes 4, empty, 3.
                    foreach (var row in root.EnumerateArray())
                    {
                        var cells = new List<string>(header.Count);
                        foreach (var key in header)
                        {
                            cells.Add(row.TryGetProperty(key, out var value) ? ScalarToString(value) : string.Empty);
                        }
                        rows.Add(cells);
                    }
                }
                else if (first.ValueKind == JsonValueKind.Array)
                {
                    // Array-of-arrays: emit as given.
                    foreach (var row in root.EnumerateArray())
                    {
                        // Rows are not padded, so array rows of different lengths reach
                        // CsvCore.Write as ragged rows.
                        if (row.ValueKind != JsonValueKind.Array)
                            throw new SolneTorException(ErrorCodes.DataJsonInvalid, "All rows must be arrays when the first row is an array.");
                        var cells = new List<string>();
                        foreach (var cell in row.EnumerateArray())
                            cells.Add(ScalarToString(cell));
                        rows.Add(cells);
                    }
                }
                else
                {
                    throw new SolneTorException(ErrorCodes.DataJsonInvalid, "Input JSON must be an array of row objects or an array of row arrays.");
                }

                return new JsonToCsvResult(CsvCore.Write(rows, options.Delimiter, options.Quote));
            }
        }

        /// <summary>Flattens a JSON value to its CSV cell text.</summary>
        private static string ScalarToString(JsonElement element)
        {
            switch (element.ValueKind)
            {
                case JsonValueKind.String:
                    return element.GetString() ?? string.Empty;
                case JsonValueKind.Null:
                case JsonValueKind.Undefined:
                    return string.Empty;
                case JsonValueKind.True:
                    return "true";
                case JsonValueKind.False:
                    return "false";
                case JsonValueKind.Number:
                    // Raw text preserves the source numeral (e.g. "1.10") without
                    // round-tripping through double.
                    return element.GetRawText();
                // Objects and arrays fall through to this case and come out as their raw JSON
                // text, so a nested {"x":1} becomes a single cell holding that text.
                default:
                    return element.GetRawText();
            }
        }
    }
}
