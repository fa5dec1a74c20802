/*
 * Extracts the images from one input PDF, after a utility license check, using an optional
 * password from the options. It returns them in OutFiles as a JSON array of name, Base64 content
 * and content type. A Meta JSON carries the image count, elapsed time and edition label. A usage
 * row is written last, recording the input length and the summed raw image bytes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Envelope;
using SolneTor.Core.Pdf;
using SolneTor.Core.PdfExtras;

namespace SolneTor.Plugins.CustomApis;

public sealed class PdfExtractImagesPlugin : PluginBase
{
    protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
    {
        var sw = Stopwatch.StartNew();
        var orgService = GetOrganizationService(serviceProvider, context);
        var now = DateTime.UtcNow;
        var licenseKey = GetLicenseKey(orgService);
        var licenseContext = BuildLicenseContext(orgService, context, now);
        // This gate runs before any input is read. If it throws, no file is parsed and no output
        // or usage row is written.
        SolneTor.Core.Licensing.UtilityGate.RequireUtilityLicense(licenseKey, licenseContext);
        var input = ParameterHelpers.GetSingleFileInput(context);
        var opts = ParameterHelpers.GetOptions<ReadOptions>(context);
        var license = SolneTor.Core.Licensing.LicenseValidator.Validate(licenseKey, licenseContext);

        var result = PdfExtractImagesOperation.Execute(input, opts.Password);

        // Base64 grows each image by about a third, so a 300-byte image becomes 400 characters in
        // OutFiles. The usage row still sums the raw Content lengths.
        var outFiles = result.Images.Select(o => new OutFileDto(
            o.FileName,
            Convert.ToBase64String(o.Content),
            o.ContentType)).ToList();

        context.OutputParameters["OutFiles"] = JsonSerializer.Serialize(outFiles);
        context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
        {
            imageCount = result.Images.Count,
            durationMs = sw.ElapsedMilliseconds,
            editionLabel = license.Entitlements.EditionLabel
        });

        sw.Stop();
        var totalOutBytes = result.Images.Sum(o => o.Content.Length);
        WriteUsageRow(orgService, "vdocs_PdfExtractImages", sw.ElapsedMilliseconds,
            input.Content.Length, totalOutBytes, license.Entitlements.Edition, context.UserId, now);
    }

    private sealed record ReadOptions(string? Password = null);
    private sealed record OutFileDto(string Name, string Content, string ContentType);
}
