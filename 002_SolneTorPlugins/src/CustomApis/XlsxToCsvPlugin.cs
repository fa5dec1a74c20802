using System.Text;
using SolneTor.Core.DataShaping;
using SolneTor.Core.Licensing;

namespace SolneTor.Plugins.CustomApis;

/// <summary>
/// Utility: single-sheet XLSX → CSV. Request options (all optional):
///   { "Delimiter": ",", "Quote": "\"", "HasHeader": true, "SheetName": "Sheet1" }
///   - Delimiter: default ','
///   - Quote: default '"'
///   - HasHeader: bool (default true)
///   - SheetName: selects the worksheet by name. Omit to get the
///     default sheet.
/// Response: CSV text.
/// </summary>
public sealed class XlsxToCsvPlugin : PluginBase
{
    protected override void ExecuteOperation(System.IServiceProvider serviceProvider, Microsoft.Xrm.Sdk.IPluginExecutionContext context)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var service = GetOrganizationService(serviceProvider, context);
        var now = System.DateTime.UtcNow;

        var licenseKey = GetLicenseKey(service);
        var licenseContext = BuildLicenseContext(service, context, now);
        // The utility license gate runs before the input is read, so an unlicensed call fails
        // without parsing the workbook.
        UtilityGate.RequireUtilityLicense(licenseKey, licenseContext);

        var file = ParameterHelpers.GetSingleFileInput(context);
        var options = ParameterHelpers.GetOptions<XlsxToCsvRequestOptions>(context);

        // Delimiter and Quote are single chars that default to ',' and '"' when the options omit
        // them, so the separator can never be more than one character.
        var csvOptions = new CsvOptions(options.Delimiter, options.Quote, options.HasHeader);
        // Forward the caller's sheet name verbatim.
        var xlsxOptions = new CsvXlsxOptions(options.SheetName);
        var result = CsvXlsxOperation.XlsxToCsv(file, csvOptions, xlsxOptions);

        var licensed = Core.Licensing.LicenseValidator.Validate(licenseKey, licenseContext);

        context.OutputParameters["Result"] = result.Csv;
        context.OutputParameters["Meta"] = System.Text.Json.JsonSerializer.Serialize(new { elapsedMs = stopwatch.ElapsedMilliseconds, edition = licensed.Entitlements.EditionLabel });

        stopwatch.Stop();
        // Bytes out is the UTF-8 size of the CSV text, so non-ASCII cells count more than one byte
        // each.
        var bytesOut = Encoding.UTF8.GetByteCount(result.Csv);
        WriteUsageRow(service, "dorlaro_XlsxToCsv", stopwatch.ElapsedMilliseconds, file.Content.Length, bytesOut, licensed.Entitlements.Edition, context.UserId, now);
    }

    private sealed record XlsxToCsvRequestOptions(char Delimiter = ',', char Quote = '"', bool HasHeader = true, string? SheetName = null);
}
