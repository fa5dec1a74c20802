/*
 * Reports image metadata and produces no file: after the utility license gate it reads one file,
 * has the info operation measure it, and returns width, height, format, MIME type, bit depth and
 * the alpha flag as one JSON string in Result, then writes a usage row.
 */
using System;
using System.Security.Cryptography;
using SolneTor.Core.Envelope;
using SolneTor.Core.ImageUtils;
using SolneTor.Core.Licensing;
using Microsoft.Xrm.Sdk;
using System.Text.Json;

namespace SolneTor.Plugins.CustomApis
{
    public sealed class ImageInfoPlugin : PluginBase
    {
        protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
        {
            var timer = System.Diagnostics.Stopwatch.StartNew();
            var service = GetOrganizationService(serviceProvider, context);
            var utcNow = DateTime.UtcNow;
            var licenseKey = GetLicenseKey(service);
            var licenseContext = BuildLicenseContext(service, context, utcNow);
            // Runs before the file is read, so an unlicensed call never touches the image.
            UtilityGate.RequireUtilityLicense(licenseKey, licenseContext);

            FileInput fileInput = ParameterHelpers.GetSingleFileInput(context);
            ImageInfoResult result = ImageInfoOperation.Execute(fileInput);
            var validation = LicenseValidator.Validate(licenseKey, licenseContext);

            // All metadata goes into the single Result string; this API sets no Meta, file name or
            // file content outputs.
            context.OutputParameters["Result"] = JsonSerializer.Serialize(new
            {
                Width = result.Width,
                Height = result.Height,
                Format = result.Format,
                ContentType = result.ContentType,
                BitsPerPixel = result.BitsPerPixel,
                HasAlpha = result.HasAlpha
            });
            timer.Stop();
            // Output bytes are logged as 0 because no file is returned; input bytes are the raw
            // file length.
            WriteUsageRow(service, "vdocs_ImageInfo",
                timer.ElapsedMilliseconds, fileInput.Content.Length, 0,
                validation.Entitlements.Edition, context.UserId, utcNow);
        }
    }
}
