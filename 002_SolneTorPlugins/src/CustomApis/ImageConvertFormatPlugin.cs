/*
 * Converts a single uploaded image to the format named in the options and returns the converted
 * bytes with the content type reported by the operation. The utility license gate runs first. The
 * output file name is always "converted." plus the normalized format name, so the input file's
 * name is not reused. License validation supplies the edition for Meta and the usage row.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Envelope;
using SolneTor.Core.ImageUtils.Internal;
using SolneTor.Core.ImageUtils;
using SolneTor.Core.Licensing;

namespace SolneTor.Plugins.CustomApis
{
    /// <summary>
    /// <c>vdocs_ImageConvertFormat</c> — Utility Pack, shared
    /// declarative parameter convention.
    /// </summary>
    public sealed class ImageConvertFormatPlugin : PluginBase
    {
        protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
        {
            var stopwatch = Stopwatch.StartNew();
            var organizationService = GetOrganizationService(serviceProvider, context);
            var nowUtc = DateTime.UtcNow;
            var licenseKey = GetLicenseKey(organizationService);
            var licenseContext = BuildLicenseContext(organizationService, context, nowUtc);
            UtilityGate.RequireUtilityLicense(licenseKey, licenseContext);

            var fileInput = ParameterHelpers.GetSingleFileInput(context);
            var options = ParameterHelpers.GetOptions<ImageConvertFormatOptions>(context);
            var result = ImageConvertFormatOperation.Execute(fileInput, options);

            var licenseResult = LicenseValidator.Validate(licenseKey, licenseContext);
            // A null Format falls back to "png"; the value is trimmed and lower-cased, so " JPEG "
            // gives the file name "converted.jpeg".
            var format = (options.Format ?? "png").Trim().ToLowerInvariant();

            context.OutputParameters["OutFileName"] = "converted." + format;
            context.OutputParameters["OutFileContent"] = Convert.ToBase64String(result.Content);
            // The content type comes from the operation's result, not from the format string used
            // for the file name.
            context.OutputParameters["OutContentType"] = result.ContentType;
            context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
            {
                durationMs = stopwatch.ElapsedMilliseconds,
                edition = licenseResult.Entitlements.EditionLabel,
            });
            stopwatch.Stop();
            // The usage row records the uploaded and converted byte lengths; its duration is read
            // after Stop and includes Meta serialization.
            WriteUsageRow(organizationService, "vdocs_ImageConvertFormat", stopwatch.ElapsedMilliseconds, fileInput.Content.Length, result.Content.Length, licenseResult.Entitlements.Edition, context.UserId, nowUtc);
        }
    }
}
