/*
 * Compresses a single uploaded image using options from the request and returns the compressed
 * bytes under the input's file name. After the utility license gate, the operation reports
 * original and compressed sizes, which go into Meta along with the duration and edition label. The
 * content type comes from a separate decode of the uploaded bytes. The usage row records the input
 * and compressed byte lengths.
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
    /// <c>vdocs_ImageCompress</c> — Utility Pack, shared
    /// declarative parameter convention.
    /// </summary>
    public sealed class ImageCompressPlugin : PluginBase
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
            var options = ParameterHelpers.GetOptions<ImageCompressOptions>(context);
            var result = ImageCompressOperation.Execute(fileInput, options);

            var licenseResult = LicenseValidator.Validate(licenseKey, licenseContext);
            // The content type is taken from the format detected when the uploaded file's bytes
            // are decoded.
            var contentType = DetectContentType(fileInput.Content);

            // The output keeps the uploaded file name unchanged.
            context.OutputParameters["OutFileName"] = fileInput.FileName;
            context.OutputParameters["OutFileContent"] = Convert.ToBase64String(result.Content);
            context.OutputParameters["OutContentType"] = contentType;
            context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
            {
                originalSize = result.OriginalSize,
                compressedSize = result.CompressedSize,
                durationMs = stopwatch.ElapsedMilliseconds,
                edition = licenseResult.Entitlements.EditionLabel,
            });
            stopwatch.Stop();
            WriteUsageRow(organizationService, "vdocs_ImageCompress", stopwatch.ElapsedMilliseconds, fileInput.Content.Length, result.Content.Length, licenseResult.Entitlements.Edition, context.UserId, nowUtc);
        }

        /// <summary>
        /// Decodes the bytes with ImageDecodeHelper only to learn the detected format, and returns
        /// that format's default MIME type. The decoded image is disposed as soon as the method
        /// returns.
        /// </summary>
        private static string DetectContentType(byte[] content)
        {
            using var image = ImageDecodeHelper.Load(content, out var format);
            return format.DefaultMimeType;
        }
    }
}
