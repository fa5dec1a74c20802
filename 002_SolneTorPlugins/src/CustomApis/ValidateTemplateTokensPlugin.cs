using System;
using System.Collections.Generic;
using System.Linq;
using SolneTor.Core.Licensing;
using SolneTor.Core.Templating.TokenValidation;

namespace SolneTor.Plugins.CustomApis;

/// <summary>
/// Diagnostic: the caller uploads a sample template, picks its
/// TemplateType (docx / xlsx / pptx), and gets back the tokens the
/// template references, cross-referenced against an optional
/// known-fields list.
///
/// Request options:
/// - `templateType` (required)  — "docx" | "xlsx" | "pptx"
/// - `knownFields`  (optional)  — the caller's list of field paths
///   like "order.customer.name".
///
/// Response shape:
///   {
///     "totalTokenCount":     7,
///     "distinctFieldCount":  5,
///     "unknownFieldCount":   1,
///     "imageNames": [ "logo", "qr" ],
///     "fields": [
///       { "normalizedFieldPath": "order.customer.name",
///         "isKnown":             true,
///         "suggestion":          null,
///         "occurrenceCount":     2,
///         "rawTokens":           ["{{order.customer.name}}", "{{order.customer.name}}"] }
///     ]
///   }
///
/// Usage row tagged `dorlaro_ValidateTemplateTokens`.
/// </summary>
public sealed class ValidateTemplateTokensPlugin : PluginBase
{
    /// <summary>
    /// Order matters here: the stopwatch starts first so elapsedMs and the usage row cover the
    /// license lookup, scanning and serialization, and "now" is captured once so the license
    /// context and usage row share one timestamp.
    /// </summary>
    protected override void ExecuteOperation(
        IServiceProvider serviceProvider,
        Microsoft.Xrm.Sdk.IPluginExecutionContext context)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var service = GetOrganizationService(serviceProvider, context);
        var now = System.DateTime.UtcNow;

        var licenseKey = GetLicenseKey(service);
        var licenseContext = BuildLicenseContext(service, context, now);

        var file = ParameterHelpers.GetSingleFileInput(context);
        var options = ParameterHelpers.GetOptions<ValidateTemplateTokensRequestOptions>(context);
        // This check runs before any scanning, so a blank or whitespace-only templateType fails
        // with INVALID_INPUT instead of reaching the scanner.
        if (string.IsNullOrWhiteSpace(options.TemplateType))
        {
            throw new Core.Envelope.SolneTorException(
                "INVALID_INPUT",
                "'Options.templateType' is required (docx, xlsx, or pptx).");
        }

        // Scan the template, then validate against the caller's
        // known-fields list (may be empty).
        var scanned = TemplateTokenScanner.Scan(file, options.TemplateType);
        // A missing knownFields becomes an empty sequence, so the validator never receives null.
        var report = TokenValidator.Validate(scanned, options.KnownFields ?? Enumerable.Empty<string>());

        // License echo so the response metadata can carry the
        // edition label alongside the report.
        var licensed = Core.Licensing.LicenseValidator.Validate(licenseKey, licenseContext);

        // Flatten to the response shape. `fields` is one row per
        // distinct field path, not one row per occurrence.
        var json = System.Text.Json.JsonSerializer.Serialize(new
        {
            totalTokenCount = report.TotalTokenCount,
            distinctFieldCount = report.DistinctFieldCount,
            unknownFieldCount = report.UnknownFieldCount,
            imageNames = report.ImageNames,
            fields = report.Fields.Select(f => new
            {
                normalizedFieldPath = f.NormalizedPath,
                isKnown = f.IsKnown,
                suggestion = f.Suggestion,
                occurrenceCount = f.OccurrenceCount,
                rawTokens = f.RawTokens,
            }),
        });

        // Meta's elapsedMs is read while the stopwatch is still running, so it can come out
        // slightly lower than the figure written to the usage row after Stop.
        context.OutputParameters["Result"] = json;
        context.OutputParameters["Meta"] = System.Text.Json.JsonSerializer.Serialize(new
        {
            elapsedMs = stopwatch.ElapsedMilliseconds,
            edition = licensed.Entitlements.EditionLabel,
        });

        stopwatch.Stop();
        // Bytes out is json.Length, the UTF-16 character count of the result, not a UTF-8 byte
        // count as in the other utilities.
        WriteUsageRow(
            service, "dorlaro_ValidateTemplateTokens", stopwatch.ElapsedMilliseconds,
            file.Content.Length, json.Length,
            licensed.Entitlements.Edition,
            context.UserId, now);
    }

    /// <summary>
    /// Wire shape for the request's Options string. `knownFields` is
    /// nullable so the caller can omit it.
    /// </summary>
    private sealed record ValidateTemplateTokensRequestOptions(
        string? TemplateType = null,
        System.Collections.Generic.List<string>? KnownFields = null);
}
