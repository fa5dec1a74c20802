/*
 * Crops one image for a custom API call: it checks the utility license, reads a single file and
 * the crop options from the request, runs the crop, and returns the cropped bytes as Base64 with
 * the input's file name and MIME type, a JSON Meta value and a usage row. The timestamp utcNow is
 * taken once and shared by the license context and the usage row, so both record the same instant.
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
    public sealed class ImageCropPlugin : PluginBase
    {
        protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
        {
            // Started before any service or license call, so ElapsedMs also covers the license
            // work, not only the crop.
            var timer = System.Diagnostics.Stopwatch.StartNew();
            var service = GetOrganizationService(serviceProvider, context);
            var utcNow = DateTime.UtcNow;
            var licenseKey = GetLicenseKey(service);
            var licenseContext = BuildLicenseContext(service, context, utcNow);
            // Runs before any request parameter is read, so the file and options are only parsed
            // once this call returns.
            UtilityGate.RequireUtilityLicense(licenseKey, licenseContext);

            FileInput fileInput = ParameterHelpers.GetSingleFileInput(context);
            ImageCropOptions options = ParameterHelpers.GetOptions<ImageCropOptions>(context);
            ImageCropResult result = ImageCropOperation.Execute(fileInput, options);
            // The license is evaluated a second time with the same key and context; its
            // Entitlements supply EditionLabel for Meta and Edition for the usage row.
            var validation = LicenseValidator.Validate(licenseKey, licenseContext);

            // Decodes the original input, not the cropped bytes, so OutContentType names the
            // format the caller sent; a PNG upload gives image/png.
            string contentType = DetectContentType(fileInput.Content);

            context.OutputParameters["OutFileName"] = fileInput.FileName;
            context.OutputParameters["OutFileContent"] = Convert.ToBase64String(result.Content);
            context.OutputParameters["OutContentType"] = contentType;
            context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
            {
                ElapsedMs = timer.ElapsedMilliseconds,
                Edition = validation.Entitlements.EditionLabel
            });
            // Stopped only after Meta is built, so the usage row's elapsed time includes that
            // serialization and can be larger than the ElapsedMs in Meta.
            timer.Stop();
            WriteUsageRow(service, "vdocs_ImageCrop",
                timer.ElapsedMilliseconds, fileInput.Content.Length, result.Content.Length,
                validation.Entitlements.Edition, context.UserId, utcNow);
        }

        /// <summary>
        /// Decodes the bytes only to learn their format; the using block disposes the decoded image
        /// at once, and its pixels are never read.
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
