/*
 * Reads or writes the document info of one input PDF, choosing by the Mode option. In set mode it
 * writes title, author, subject and keywords, runs the result through the license watermark policy
 * and returns the PDF as Base64. In any other mode it reads the metadata and page count and
 * returns them as JSON in Result. Both paths fill outBytes, which feeds the usage row, and Meta
 * echoes the mode requested.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Envelope;
using SolneTor.Core.Pdf;

namespace SolneTor.Plugins.CustomApis;

public sealed class PdfMetadataPlugin : PluginBase
{
    protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
    {
        var sw = Stopwatch.StartNew();
        var orgService = GetOrganizationService(serviceProvider, context);
        var now = DateTime.UtcNow;
        var licenseKey = GetLicenseKey(orgService);
        var licenseContext = BuildLicenseContext(orgService, context, now);
        var input = ParameterHelpers.GetSingleFileInput(context);
        var opts = ParameterHelpers.GetOptions<PdfMetadataRequestOptions>(context);

        string mode = opts.Mode;
        var license = SolneTor.Core.Licensing.LicenseValidator.Validate(licenseKey, licenseContext);
        int outBytes;

        // The comparison ignores case, so "set", "SET" and "Set" all write. "get", an empty
        // string, a misspelling such as "sett" and a null Mode all fall to the read branch.
        if (string.Equals(mode, "set", StringComparison.OrdinalIgnoreCase))
        {
            var setResult = PdfMetadataOperation.Set(input, new PdfMetadataSetOptions(
                opts.Title, opts.Author, opts.Subject, opts.Keywords));
            var watermarked = SolneTor.Core.Licensing.LicenseGate.ApplyPdfWatermarkPolicy(setResult.Content, licenseKey, licenseContext);
            context.OutputParameters["OutFileName"] = input.FileName;
            context.OutputParameters["OutFileContent"] = Convert.ToBase64String(watermarked);
            context.OutputParameters["OutContentType"] = "application/pdf";
            outBytes = watermarked.Length;
        }
        else
        {
            var getResult = PdfMetadataOperation.Get(input);
            var resultJson = JsonSerializer.Serialize(new
            {
                title = getResult.Title,
                author = getResult.Author,
                subject = getResult.Subject,
                keywords = getResult.Keywords,
                creator = getResult.Creator,
                creationDate = getResult.CreationDate,
                modificationDate = getResult.ModificationDate,
                pageCount = getResult.PageCount
            });
            context.OutputParameters["Result"] = resultJson;
            // This counts the JSON's UTF-16 characters, not its bytes, the same way the form
            // extract output is sized.
            outBytes = resultJson.Length;
        }

        context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
        {
            mode,
            durationMs = sw.ElapsedMilliseconds,
            editionLabel = license.Entitlements.EditionLabel
        });

        sw.Stop();
        WriteUsageRow(orgService, "vdocs_PdfMetadata", sw.ElapsedMilliseconds,
            input.Content.Length, outBytes, license.Entitlements.Edition, context.UserId, now);
    }

    /// <summary>
    /// Mode defaults to "get", so a request with no mode reads metadata. The four text fields are
    /// used only in set mode and default to null.
    /// </summary>
    private sealed record PdfMetadataRequestOptions(
        string Mode = "get",
        string? Title = null,
        string? Author = null,
        string? Subject = null,
        string? Keywords = null);
}
