/*
 * Immutable records carry the settings and outputs for converting CSV to and from JSON and Excel
 * workbooks, with workbook output held as raw bytes.
 */
using ClosedXML.Excel;

namespace SolneTor.Core.DataShaping;

/// <summary>
/// Defaults read comma-delimited, double-quoted text whose first row is a header.
/// </summary>
public sealed record CsvOptions(
    char Delimiter = ',',
    char Quote = '"',
    bool HasHeader = true);

public sealed record CsvToJsonResult(string Json);
public sealed record JsonToCsvResult(string Csv);
public sealed record CsvXlsxOptions(string? SheetName = null);
public sealed record CsvToXlsxResult(byte[] Content);
public sealed record XlsxToCsvResult(string Csv);
