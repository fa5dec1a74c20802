/*
 * Converts one image to grayscale: after the utility license gate it reads a single file, runs the
 * grayscale operation with no options, and returns the result as Base64 under the input's name and
 * MIME type, plus a JSON Meta value and a usage row. The same utcNow value feeds both the license
 * context and the usage row.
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
    public sealed class ImageGrayscalePlugin : PluginBase
    {
        protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
        {
            var timer = System.Diagnostics.Stopwatch.StartNew();
            var service = GetOrganizationService(serviceProvider, context);
            var utcNow = DateTime.UtcNow;
            var licenseKey = GetLicenseKey(service);
            var licenseContext = BuildLicenseContext(service, context, utcNow);
            // Called before the file is read, so no image work starts until this gate has run.
            UtilityGate.RequireUtilityLicense(licenseKey, licenseContext);

            FileInput fileInput = ParameterHelpers.GetSingleFileInput(context);
            ImageGrayscaleResult result = ImageGrayscaleOperation.Execute(fileInput);
            // The second license evaluation; only its Entitlements are used, for the edition label
            // in Meta and the edition in the usage row.
            var validation = LicenseValidator.Validate(licenseKey, licenseContext);

            // Uses the input bytes, so the reported MIME type is that of the uploaded image; a
            // JPEG upload gives image/jpeg.
            string contentType = DetectContentType(fileInput.Content);

            context.OutputParameters["OutFileName"] = fileInput.FileName;
            context.OutputParameters["OutFileContent"] = Convert.ToBase64String(result.Content);
            context.OutputParameters["OutContentType"] = contentType;
            context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
            {
                ElapsedMs = timer.ElapsedMilliseconds,
                Edition = validation.Entitlements.EditionLabel
            });
            // Meta read the running stopwatch, so the value logged below is taken later and
            // includes building Meta.
            timer.Stop();
            WriteUsageRow(service, "vdocs_ImageGrayscale",
                timer.ElapsedMilliseconds, fileInput.Content.Length, result.Content.Length,
                validation.Entitlements.Edition, context.UserId, utcNow);
        }

        /// <summary>
        /// Only the detected format is returned; the loaded image exists just long enough to obtain
        /// it and is disposed by the using block.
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
