/*
 * Extracts text from one document, optionally using a password from the request options, and
 * returns per-page text plus the full text as JSON. No utility gate runs; license validation only
 * supplies the edition for Meta and usage. Meta's pageCount is the length of the per-page list.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Extract;
using SolneTor.Core.Licensing;

namespace SolneTor.Plugins.CustomApis;

// vdocs_ExtractText - text extraction from a document. Result is the JSON envelope
// {"pagesText":[],"fullText":""}.
public sealed class ExtractTextPlugin : PluginBase
{
    protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
    {
        var sw = Stopwatch.StartNew();
        var service = GetOrganizationService(serviceProvider, context);
        var now = DateTime.UtcNow;

        var licenseKey = GetLicenseKey(service);
        var licenseContext = BuildLicenseContext(service, context, now);

        var file = ParameterHelpers.GetSingleFileInput(context);
        var opts = ParameterHelpers.GetOptions<ExtractTextRequestOptions>(context);
        // Only the raw bytes and the password reach the extractor; the file name is not passed.
        var result = ExtractTextOperation.Execute(file.Content, opts.Password);

        var validation = LicenseValidator.Validate(licenseKey, licenseContext);
        var resultJson = JsonSerializer.Serialize(new { pagesText = result.PagesText, fullText = result.FullText });

        context.OutputParameters["Result"] = resultJson;
        context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
        {
            pageCount = result.PagesText.Count,
            durationMs = sw.ElapsedMilliseconds,
            edition = validation.Entitlements.EditionLabel,
        });

        sw.Stop();
        // The output size is the Result JSON's character count, not its UTF-8 byte count, and the
        // two differ once non-ASCII text appears.
        WriteUsageRow(service, "vdocs_ExtractText", sw.ElapsedMilliseconds, file.Content.Length, resultJson.Length,
            validation.Entitlements.Edition, context.UserId, now);
    }

    // Request JSON carrier for the optional Password.
    private sealed record ExtractTextRequestOptions(string Password = null);
}
