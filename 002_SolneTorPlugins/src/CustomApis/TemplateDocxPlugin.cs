using System;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Conversion;
using SolneTor.Core.Envelope;
using SolneTor.Core.Licensing;
using SolneTor.Core.Templating;
using SolneTor.Plugins.Conversion;
using SolneTor.Plugins.Dataverse;

namespace SolneTor.Plugins.CustomApis
{
    /// <summary>
    /// vdocs_TemplateDocx — fill a DOCX template's merge fields with caller
    /// data. Declared input parameters: File (the template), Data (arbitrary
    /// nested JSON, merged with the built-in tokens), Options
    /// (TemplateDocxOptions). Declared outputs: OutFileName (string),
    /// OutFileContent (string, base64 of the output), OutContentType (string,
    /// DOCX or PDF), Meta (string — JSON: PageCount, DurationMs,
    /// EditionResolved, engine).
    /// Pipeline: license -> TemplateDocxOperation.Execute under a wall-clock
    /// render budget -> PDF conversion when a PDF format is requested
    /// (watermarked when the edition requires it), otherwise the DOCX watermark
    /// policy -> outputs -> usage row with the resolved edition.
    /// </summary>
    public sealed class TemplateDocxPlugin : PluginBase
    {
        protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
        {
            var stopwatch = Stopwatch.StartNew();
            IOrganizationService orgService = GetOrganizationService(serviceProvider, context);
            var nowUtc = DateTime.UtcNow;

            string? licenseKey = GetLicenseKey(orgService);
            LicenseContext licenseContext = BuildLicenseContext(orgService, context, nowUtc);

            FileInput file = ParameterHelpers.GetSingleFileInput(context);
            JsonElement data = ParameterHelpers.GetDataElement(context);
            TemplateDocxOptions options = ParameterHelpers.GetOptions<TemplateDocxOptions>(context);

            // Built-in tokens carry no user name or email here, only the caller's local time.
            var asOfLocal = UserTimeZoneResolver.ResolveLocalAsOf(serviceProvider, context, nowUtc);
            // Merged into the caller's data before the render.
            data = BuiltInTokens.Merge(data, new BuiltInTokenContext(asOfLocal, UserName: null, UserEmail: null));

            // Wall-clock budget for the template fill.
            var budget = new RenderBudget(TemplateRenderLimits.TimeBudget, () => stopwatch.Elapsed);

            // Runs before the license is validated, so a render failure surfaces ahead of any
            // edition check.
            TemplateDocxResult templateResult = TemplateDocxOperation.Execute(file, data, options, budget);
            LicenseValidationResult entitlements = LicenseValidator.Validate(licenseKey, licenseContext);

            string outFileName;
            byte[] outputBytes;
            string outputContentType;
            string? engine = null;
            int? mergedPageCount = null;

            if (OutputFormatHelper.IsPdfRequested(options.OutputFormat))
            {
                // Resolved before conversion.
                PdfConformance conformance = PdfConformanceGate.Resolve(
                    options.PdfConformance, entitlements);
                ConvertToPdfLadderResult conversion = PdfConversionHelper.ConvertToPdf(
                    serviceProvider, orgService, templateResult.Content,
                    conformance);
                // Trial watermark is stamped on the PDF when the edition requires it.
                outputBytes = entitlements.Entitlements.WatermarkRequired
                    ? SolneTor.Core.Licensing.TrialWatermark.PdfTrialWatermark.Apply(conversion.PdfBytes, nowUtc)
                    : conversion.PdfBytes;
                outputContentType = "application/pdf";
                // Keeps the uploaded file's base name and swaps the extension, e.g. "offer.docx"
                // becomes "offer.pdf".
                outFileName = System.IO.Path.ChangeExtension(file.FileName, ".pdf");
                engine = conversion.Engine;
                mergedPageCount = conversion.Pages;
            }
            else
            {
                // The DOCX path leaves PageCount and engine null in Meta.
                outputBytes = LicenseGate.ApplyDocxWatermarkPolicy(
                    templateResult.Content, licenseKey, licenseContext);
                outputContentType = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
                outFileName = file.FileName;
            }

            var outputs = context.OutputParameters;
            outputs["OutFileName"] = outFileName;
            outputs["OutFileContent"] = Convert.ToBase64String(outputBytes);
            outputs["OutContentType"] = outputContentType;
            outputs["Meta"] = JsonSerializer.Serialize(new
            {
                PageCount = mergedPageCount,
                DurationMs = stopwatch.ElapsedMilliseconds,
                EditionResolved = entitlements.Entitlements.EditionLabel,
                engine
            });

            stopwatch.Stop();
            // Bytes in are the uploaded template's size, not the Data payload.
            WriteUsageRow(orgService, "vdocs_TemplateDocx", stopwatch.ElapsedMilliseconds,
                file.Content.Length, outputBytes.Length, entitlements.Entitlements.Edition, context.UserId, nowUtc);
        }
    }
}
