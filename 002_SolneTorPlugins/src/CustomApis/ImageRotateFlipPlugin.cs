/*
 * Rotates and flips one image: after the utility license gate it reads one file and the
 * rotate/flip options, runs the operation, and returns the output as Base64 with the input's file
 * name and detected MIME type. Meta carries the result's width and height, the elapsed time and
 * the edition label, and the usage row is written last with the utcNow shared with the license
 * context.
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
    public sealed class ImageRotateFlipPlugin : PluginBase
    {
        protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
        {
            var timer = System.Diagnostics.Stopwatch.StartNew();
            var service = GetOrganizationService(serviceProvider, context);
            var utcNow = DateTime.UtcNow;
            var licenseKey = GetLicenseKey(service);
            var licenseContext = BuildLicenseContext(service, context, utcNow);
            // Comes before the options are parsed, so nothing from the request is read until this
            // has run.
            UtilityGate.RequireUtilityLicense(licenseKey, licenseContext);

            FileInput fileInput = ParameterHelpers.GetSingleFileInput(context);
            ImageRotateFlipOptions options = ParameterHelpers.GetOptions<ImageRotateFlipOptions>(context);
            ImageRotateFlipResult result = ImageRotateFlipOperation.Execute(fileInput, options);
            // License evaluated again with the same inputs; its Entitlements feed the Meta label
            // and the usage-row edition.
            var validation = LicenseValidator.Validate(licenseKey, licenseContext);

            // Reads the format of the original upload, so the returned content type follows the
            // input file.
            string contentType = DetectContentType(fileInput.Content);

            context.OutputParameters["OutFileName"] = fileInput.FileName;
            context.OutputParameters["OutFileContent"] = Convert.ToBase64String(result.Content);
            context.OutputParameters["OutContentType"] = contentType;
            // Width and Height are taken from the operation result, so they describe the rotated
            // or flipped output, not the input.
            context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
            {
                Width = result.Width,
                Height = result.Height,
                ElapsedMs = timer.ElapsedMilliseconds,
                Edition = validation.Entitlements.EditionLabel
            });
            // ElapsedMs in Meta was read before this stop, so the logged time is the later and
            // larger of the two.
            timer.Stop();
            // Logs raw input and output byte counts, not the Base64 length of OutFileContent.
            WriteUsageRow(service, "vdocs_ImageRotateFlip",
                timer.ElapsedMilliseconds, fileInput.Content.Length, result.Content.Length,
                validation.Entitlements.Edition, context.UserId, utcNow);
        }

        /// <summary>
        /// Decodes only to get the format's default MIME type; the image is disposed as soon as the
        /// value is read.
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
