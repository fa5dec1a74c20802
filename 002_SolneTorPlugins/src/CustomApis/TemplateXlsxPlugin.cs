using System;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Licensing;
using SolneTor.Core.Xlsx;
using SolneTor.Plugins.Conversion;
using SolneTor.Plugins.Dataverse;

namespace SolneTor.Plugins.CustomApis
{
    /// <summary>
    /// Power Pages Custom API <c>vdocs_TemplateXlsx</c> — replaces <c>{{TOKEN}}</c>
    /// placeholders in Excel <c>.xlsx</c> templates and emits the resulting workbook.
    /// Output shape: explicit file name + content + content type.
    ///
    /// <para>Inputs: <c>files</c> (one workbook), <c>data</c> (token JSON),
    /// <c>options</c> (JSON <c>TemplateXlsxOptions</c>).</para>
    /// <para>Outputs: <c>OutFileName</c>, <c>OutFileContent</c> (base64), <c>OutContentType</c>.</para>
    /// </summary>
    public sealed class TemplateXlsxPlugin : PluginBase
    {
        /// <summary>
        /// Same flow as the pptx plugin: fill, reject PDF, watermark, write outputs, record usage.
        /// </summary>
        protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var service = GetOrganizationService(serviceProvider, context);
            var now = DateTime.UtcNow;
            var licenseKey = GetLicenseKey(service);
            var licenseContext = BuildLicenseContext(service, context, now);

            var input = ParameterHelpers.GetSingleFileInput(context);
            var data = ParameterHelpers.GetDataElement(context);
            var options = ParameterHelpers.GetOptions<TemplateXlsxOptions>(context);

            // Resolve the user's local "as of" instant and merge the built-in tokens into the data.
            var asOf = UserTimeZoneResolver.ResolveLocalAsOf(serviceProvider, context, now);
            data = Core.Templating.BuiltInTokens.Merge(data, new Core.Templating.BuiltInTokenContext(asOf));

            // The workbook is rendered before the PDF check, so a rejected PDF request still runs
            // the full fill.
            var result = TemplateXlsxOperation.Execute(input, data, options);

            var licensed = LicenseValidator.Validate(licenseKey, licenseContext);

            // xlsx is native-only: a PDF request is rejected as unsupported.
            if (OutputFormatHelper.IsPdfRequested(options.OutputFormat))
            {
                throw new Core.Envelope.SolneTorException(
                    "UNSUPPORTED_FILE_TYPE",
                    $"Options.outputFormat 'pdf' is only supported for docx-based templates; '{input.FileName}' is xlsx. Convert the rendered file separately if you need a PDF.");
            }

            var watermarked = LicenseGate.ApplyXlsxWatermarkPolicy(result.Content, licenseKey, licenseContext);

            var contentType = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";

            context.OutputParameters["OutFileName"] = input.FileName;
            context.OutputParameters["OutFileContent"] = Convert.ToBase64String(watermarked);
            context.OutputParameters["OutContentType"] = contentType;
            // sheetCount and conversionWarning are always null here; they are kept so Meta matches
            // the pptx plugin's shape.
            context.OutputParameters["Meta"] = System.Text.Json.JsonSerializer.Serialize(new
            {
                sheetCount = (int?)null,
                elapsedMs = stopwatch.ElapsedMilliseconds,
                editionLabel = licensed.Entitlements.EditionLabel,
                conversionWarning = (string?) null
            });

            stopwatch.Stop();

            WriteUsageRow(
                service,
                apiName: "vdocs_TemplateXlsx",
                durationMs: stopwatch.ElapsedMilliseconds,
                inputBytes: input.Content.Length,
                outputBytes: watermarked.Length,
                edition: licensed.Entitlements.Edition,
                callerUserId: context.UserId,
                nowUtc: now);
        }
    }
}
