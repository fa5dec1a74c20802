/*
 * Rewrites a PDF's pages by one of four operations named in Options.operation, runs the watermark
 * policy on the result, and returns it as base64 under the input's file name. Options are checked
 * here only for presence: delete and extract need pages, reorder needs newOrder, and rotate passes
 * pages through even when it is null. Meta carries the page count, timing and edition, and a usage
 * row sets the input size against the watermarked output size.
 */
using System;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Envelope;
using SolneTor.Core.Licensing;
using SolneTor.Core.Pdf;

namespace SolneTor.Plugins.CustomApis;

/// <summary>
/// Custom API "vdocs_PdfPages" — reorder / delete / extract / rotate pages.
/// <c>{ operation: "rotate" | "delete" | "extract" | "reorder", pages?, degrees?, newOrder? }</c> → the rewritten PDF.
/// </summary>
public sealed class PdfPagesPlugin : PluginBase
{
    /// <summary>
    /// Degrees defaults to 0 when the caller omits it; Pages and NewOrder stay null unless
    /// supplied.
    /// </summary>
    private sealed record PdfPagesRequestOptions(
        string Operation,
        string? Pages = null,
        int Degrees = 0,
        string? NewOrder = null);

    protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var orgService = GetOrganizationService(serviceProvider, context);
        var utcNow = DateTime.UtcNow;
        var licenseKey = GetLicenseKey(orgService);
        var licenseContext = BuildLicenseContext(orgService, context, utcNow);

        var input = ParameterHelpers.GetSingleFileInput(context);
        var options = ParameterHelpers.GetOptions<PdfPagesRequestOptions>(context);

        if (string.IsNullOrWhiteSpace(options.Operation))
            throw new SolneTorException("INVALID_INPUT",
                "Options.operation is required (rotate, delete, extract, or reorder).");

        // Matching is case-insensitive, so "Rotate" or "DELETE" select the same branch as their
        // lowercase forms; any other value throws INVALID_INPUT.
        var result = options.Operation.ToLowerInvariant() switch
        {
            "rotate" => PdfPagesOperation.Rotate(input, options.Pages, options.Degrees),
            "delete" => PdfPagesOperation.Delete(input, RequirePages(options)),
            "extract" => PdfPagesOperation.Extract(input, RequirePages(options)),
            "reorder" => PdfPagesOperation.Reorder(input,
                options.NewOrder ?? throw new SolneTorException("INVALID_INPUT",
                    "Options.newOrder is required for the 'reorder' operation.")),
            _ => throw new SolneTorException("INVALID_INPUT",
                $"Unknown Options.operation '{options.Operation}'; expected rotate, delete, extract, or reorder.")
        };

        // Watermarking comes after the page edit, so the watermark covers the final page set;
        // pageCount in Meta still comes from the edit result.
        var outputBytes = LicenseGate.ApplyPdfWatermarkPolicy(result.Content, licenseKey, licenseContext);
        var validation = LicenseValidator.Validate(licenseKey, licenseContext);

        context.OutputParameters["OutFileName"] = input.FileName;
        context.OutputParameters["OutFileContent"] = Convert.ToBase64String(outputBytes);
        context.OutputParameters["OutContentType"] = "application/pdf";
        context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
        {
            pageCount = result.PageCount,
            durationMs = stopwatch.ElapsedMilliseconds,
            edition = validation.Entitlements.EditionLabel
        });

        stopwatch.Stop();

        WriteUsageRow(orgService, "vdocs_PdfPages",
            stopwatch.ElapsedMilliseconds, input.Content.Length, outputBytes.Length,
            validation.Entitlements.Edition, context.UserId, utcNow);
    }

    /// <summary>
    /// Shared by delete and extract; the error message names whichever operation asked.
    /// </summary>
    private static string RequirePages(PdfPagesRequestOptions options)
        => options.Pages ?? throw new SolneTorException("INVALID_INPUT",
            $"Options.pages is required for the '{options.Operation}' operation.");
}
