using System.Security.Cryptography;
using SolneTor.Core.Licensing.TrialWatermark;

namespace SolneTor.Core.Licensing
{
    /// <summary>
    /// The trial watermark policy of the document jobs: the key is validated, and the output gets
    /// its document kind's trial mark when the entitlements require it; otherwise the bytes come
    /// back unchanged.
    /// </summary>
    public static class LicenseGate
    {
        public static byte[] ApplyPdfWatermarkPolicy(byte[] content, string? key, LicenseContext context, RSA? publicKeyOverride = null) =>
            WatermarkRequired(key, context, publicKeyOverride) ? PdfTrialWatermark.Apply(content, context.UtcNow) : content;

        public static byte[] ApplyDocxWatermarkPolicy(byte[] content, string? key, LicenseContext context, RSA? publicKeyOverride = null) =>
            WatermarkRequired(key, context, publicKeyOverride) ? DocxTrialWatermark.Apply(content) : content;

        public static byte[] ApplyXlsxWatermarkPolicy(byte[] content, string? key, LicenseContext context, RSA? publicKeyOverride = null) =>
            WatermarkRequired(key, context, publicKeyOverride) ? XlsxTrialWatermark.Apply(content) : content;

        public static byte[] ApplyPptxWatermarkPolicy(byte[] content, string? key, LicenseContext context, RSA? publicKeyOverride = null) =>
            WatermarkRequired(key, context, publicKeyOverride) ? PptxTrialWatermark.Apply(content) : content;

        private static bool WatermarkRequired(string? key, LicenseContext context, RSA? publicKeyOverride) =>
            LicenseValidator.Validate(key, context, publicKeyOverride).Entitlements.WatermarkRequired;
    }
}
