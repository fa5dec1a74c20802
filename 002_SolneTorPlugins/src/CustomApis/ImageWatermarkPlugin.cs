/*
 * Places an overlay image on a base image: after the utility license gate it takes exactly two
 * files from Files, the base first and the overlay second, runs the watermark operation with the
 * request options, and returns the composited bytes under the base image's name and MIME type.
 * Meta and a usage row follow, with the usage row counting both inputs' bytes.
 */
using System;
using System.Security.Cryptography;
using SolneTor.Core.Envelope;
using SolneTor.Core.ImageUtils;
using SolneTor.Core.ImageUtils.Internal;
using SolneTor.Core.Licensing;
using Microsoft.Xrm.Sdk;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using System.Text.Json;

namespace SolneTor.Plugins.CustomApis
{
    public sealed class ImageWatermarkPlugin : PluginBase
    {
        protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
        {
            var timer = System.Diagnostics.Stopwatch.StartNew();
            var service = GetOrganizationService(serviceProvider, context);
            var utcNow = DateTime.UtcNow;
            var licenseKey = GetLicenseKey(service);
            var licenseContext = BuildLicenseContext(service, context, utcNow);
            UtilityGate.RequireUtilityLicense(licenseKey, licenseContext);

            var files = ParameterHelpers.GetFiles(context);
            // Exactly two files are accepted; one file or three both fail with INVALID_INPUT
            // before any image is decoded.
            if (files.Count != 2)
            {
                throw new SolneTorException("INVALID_INPUT", "'Files' requires exactly 2 entries: the base image, then the overlay image.");
            }
            // Order in Files decides roles: index 0 is the image kept, index 1 is drawn onto it,
            // so swapping them swaps the result.
            FileInput baseImage = files[0];
            FileInput overlay = files[1];
            ImageWatermarkOptions options = ParameterHelpers.GetOptions<ImageWatermarkOptions>(context);
            ImageWatermarkResult result = ImageWatermarkOperation.Execute(baseImage, overlay, options);
            // Evaluated after the composite is built; Entitlements supplies the edition values for
            // Meta and the usage row.
            var validation = LicenseValidator.Validate(licenseKey, licenseContext);

            // Only the base image's format is detected, so the overlay's format never affects
            // OutContentType.
            string contentType = DetectContentType(baseImage.Content);
            // Sums both uploads for the usage row; a 120000-byte base and an 8000-byte overlay are
            // logged as 128000.
            int totalInputBytes = baseImage.Content.Length + overlay.Content.Length;

            // The output keeps the base image's file name; the overlay's name is not used.
            context.OutputParameters["OutFileName"] = baseImage.FileName;
            context.OutputParameters["OutFileContent"] = Convert.ToBase64String(result.Content);
            context.OutputParameters["OutContentType"] = contentType;
            context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
            {
                ElapsedMs = timer.ElapsedMilliseconds,
                Edition = validation.Entitlements.EditionLabel
            });
            timer.Stop();
            WriteUsageRow(service, "vdocs_ImageWatermark",
                timer.ElapsedMilliseconds, totalInputBytes, result.Content.Length,
                validation.Entitlements.Edition, context.UserId, utcNow);
        }

        /// <summary>
        /// Decodes only for the format; the loaded image is disposed inside the using block.
        /// </summary>
        private static string DetectContentType(byte[] content)
        {
            using (var image = ImageDecodeHelper.Load(content, out IImageFormat format))
            {
                return format.DefaultMimeType;
            }
        }
    }
}
