/*
 * Resizes one image: after the utility license gate it reads a single file and the resize options,
 * runs the resize, and returns the new bytes as Base64 under the input's file name and MIME type.
 * Meta adds the output dimensions, the elapsed time and the edition label, and a usage row records
 * sizes and timing with the same utcNow the license context used.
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
    public sealed class ImageResizePlugin : PluginBase
    {
        protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
        {
            var timer = System.Diagnostics.Stopwatch.StartNew();
            var service = GetOrganizationService(serviceProvider, context);
            var utcNow = DateTime.UtcNow;
            var licenseKey = GetLicenseKey(service);
            var licenseContext = BuildLicenseContext(service, context, utcNow);
            // Placed before parameter parsing, so the options are read only after this check.
            UtilityGate.RequireUtilityLicense(licenseKey, licenseContext);

            FileInput fileInput = ParameterHelpers.GetSingleFileInput(context);
            ImageResizeOptions options = ParameterHelpers.GetOptions<ImageResizeOptions>(context);
            ImageResizeResult result = ImageResizeOperation.Execute(fileInput, options);
            // Evaluated after the resize; Entitlements gives EditionLabel for Meta and Edition for
            // the usage row.
            var validation = LicenseValidator.Validate(licenseKey, licenseContext);

            // Detects the format from the input bytes, so OutContentType matches the uploaded
            // format rather than being read back from the resized output.
            string contentType = DetectContentType(fileInput.Content);

            context.OutputParameters["OutFileName"] = fileInput.FileName;
            context.OutputParameters["OutFileContent"] = Convert.ToBase64String(result.Content);
            context.OutputParameters["OutContentType"] = contentType;
            // Width and Height come from the resize result, so they describe the output image, not
            // the input.
            context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
            {
                Width = result.Width,
                Height = result.Height,
                ElapsedMs = timer.ElapsedMilliseconds,
                Edition = validation.Entitlements.EditionLabel
            });
            timer.Stop();
            // Sizes are raw byte lengths, not Base64 lengths; a 3000-byte result is logged as 3000
            // although OutFileContent holds 4000 Base64 characters.
            WriteUsageRow(service, "vdocs_ImageResize",
                timer.ElapsedMilliseconds, fileInput.Content.Length, result.Content.Length,
                validation.Entitlements.Edition, context.UserId, utcNow);
        }

        /// <summary>
        /// Loads the image only for its format; the decoded pixels are discarded when the using
        /// block ends.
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
