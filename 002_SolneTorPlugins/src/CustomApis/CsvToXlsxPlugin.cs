/*
 * Converts CSV text to an XLSX workbook, returned as a base64 file named converted.xlsx. One
 * options object from the request is split into CSV parsing settings and workbook settings. The
 * workbook bytes then pass through the XLSX watermark policy, which uses the license key and
 * context. The bytes that policy returns are what is both sent back and counted in the usage row.
 */
using System;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.DataShaping;
using SolneTor.Core.Licensing;

namespace SolneTor.Plugins.CustomApis;

/// <summary>
/// dorlaro_CsvToXlsx Custom API. Converts the CSV text in Text to an XLSX
/// workbook, using the options delimiter, quote, hasHeader and sheetName.
/// </summary>
public sealed class CsvToXlsxPlugin : PluginBase
{
    protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var svc = GetOrganizationService(serviceProvider, context);
        var nowUtc = DateTime.UtcNow;
        var licenseKey = GetLicenseKey(svc);
        var licenseCtx = BuildLicenseContext(svc, context, nowUtc);
        UtilityGate.RequireUtilityLicense(licenseKey, licenseCtx);

        var text = ParameterHelpers.GetRequiredString(context, "Text");
        var opts = ParameterHelpers.GetOptions<CsvToXlsxRequestOptions>(context);
        // Delimiter, quote and header flag go to the CSV parser; only the sheet name goes to the
        // workbook options.
        var csvOptions = new CsvOptions(opts.Delimiter, opts.Quote, opts.HasHeader);
        var xlsxOptions = new CsvXlsxOptions(opts.SheetName);
        var result = CsvXlsxOperation.CsvToXlsx(text, csvOptions, xlsxOptions);

        var outBytes = LicenseGate.ApplyXlsxWatermarkPolicy(
            result.Content, licenseKey, licenseCtx);

        var entitlement = LicenseValidator.Validate(licenseKey, licenseCtx);
        context.OutputParameters["OutFileName"] = "converted.xlsx";
        context.OutputParameters["OutFileContent"] = Convert.ToBase64String(outBytes);
        context.OutputParameters["OutContentType"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
        context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
        {
            durationMs = sw.ElapsedMilliseconds,
            edition = entitlement.Entitlements.EditionLabel
        });
        sw.Stop();
        WriteUsageRow(svc, "dorlaro_CsvToXlsx", sw.ElapsedMilliseconds,
            System.Text.Encoding.UTF8.GetByteCount(text), outBytes.Length,
            entitlement.Entitlements.Edition, context.UserId, nowUtc);
    }

    /// <summary>
    /// The parameter defaults are a comma delimiter, double-quote quoting, a header row and no
    /// sheet name. A null SheetName is passed on unchanged to CsvXlsxOptions.
    /// </summary>
    private sealed record CsvToXlsxRequestOptions(
        char Delimiter = ',',
        char Quote = '"',
        bool HasHeader = true,
        string? SheetName = null);
}
