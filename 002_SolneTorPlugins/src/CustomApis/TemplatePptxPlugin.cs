using System;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Licensing;
using SolneTor.Core.Pptx;
using SolneTor.Plugins.Conversion;
using SolneTor.Plugins.Dataverse;

namespace SolneTor.Plugins.CustomApis
{
    /// <summary>
    /// Power Pages Custom API <c>vdocs_TemplatePptx</c> — replaces <c>{{TOKEN}}</c>
    /// placeholders in PowerPoint <c>.pptx</c> templates and emits the resulting file.
    /// Output mirrors the docx/xlsx sibling Custom APIs (<c>FileInput</c>/<c>FileOutput</c>
    /// with explicit file name + content + content type).
    ///
    /// <list type="bullet">
    ///   <item>Inputs: <c>files</c> (one <c>.pptx</c> template), <c>data</c> (JSON token
    ///         map), <c>options</c> (JSON <c>TemplatePptxOptions</c>).</item>
    ///   <item>Outputs: <c>OutFileName</c>, <c>OutFileContent</c> (base64),
    ///         <c>OutContentType</c>.</item>
    ///   <item>Meta JSON: <c>{ slideCount, elapsedMs, editionLabel, conversionWarning }</c>.</item>
    /// </list>
    ///
    /// <para>PDF output is only supported for docx-based templates; a pptx PDF request is
    /// rejected.</para>
    /// </summary>
    public sealed class TemplatePptxPlugin : PluginBase
    {
        /// <summary>
        /// Runs the pptx fill, rejects a PDF request, applies the watermark policy, then writes the
        /// outputs and one usage row; any exception before the outputs are set leaves no usage row.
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
            var options = ParameterHelpers.GetOptions<TemplatePptxOptions>(context);

            // Resolve the user's local "as of" instant and merge the built-in tokens into the data.
            var asOf = UserTimeZoneResolver.ResolveLocalAsOf(serviceProvider, context, now);
            // Built-in tokens are merged before the operation runs so templates can use them next
            // to caller data; the merge is based on the user's local instant, not UTC.
            data = Core.Templating.BuiltInTokens.Merge(data, new Core.Templating.BuiltInTokenContext(asOf));

            // The template is filled before the PDF check, so a PDF request still pays for a full
            // render before it is rejected.
            var result = TemplatePptxOperation.Execute(input, data, options);

            var licensed = LicenseValidator.Validate(licenseKey, licenseContext);

            // pptx is native-only: a PDF request is rejected as unsupported.
            string? conversionWarning = null; // retained for META/consumer compatibility; never set.
            // This check must stay ahead of the watermark and output steps so a rejected request
            // sets no outputs and records no usage.
            if (OutputFormatHelper.IsPdfRequested(options.OutputFormat))
            {
                throw new Core.Envelope.SolneTorException(
                    "UNSUPPORTED_FILE_TYPE",
                    $"Options.outputFormat 'pdf' is only supported for docx-based templates; '{input.FileName}' is pptx. Convert the rendered file separately if you need a PDF.");
            }

            // The watermarked bytes are what is returned and what is counted as output bytes; the
            // unwatermarked result is not used after this.
            var watermarked = LicenseGate.ApplyPptxWatermarkPolicy(result.Content, licenseKey, licenseContext);

            var contentType = "application/vnd.openxmlformats-officedocument.presentationml.presentation";

            context.OutputParameters["OutFileName"] = input.FileName;
            context.OutputParameters["OutFileContent"] = Convert.ToBase64String(watermarked);
            context.OutputParameters["OutContentType"] = contentType;
            // Elapsed time is read before the stopwatch stops, so Meta reports a smaller figure
            // than the usage row, which also covers serialization.
            context.OutputParameters["Meta"] = System.Text.Json.JsonSerializer.Serialize(new
            {
                slideCount = result.SlideCount,
                elapsedMs = stopwatch.ElapsedMilliseconds,
                editionLabel = licensed.Entitlements.EditionLabel,
                conversionWarning
            });

            stopwatch.Stop();

            // Usage semantics: OutputBytes mirrors the watermark-policy-applied payload
            // we actually hand back to the caller.
            WriteUsageRow(
                service,
                apiName: "vdocs_TemplatePptx",
                durationMs: stopwatch.ElapsedMilliseconds,
                inputBytes: input.Content.Length,
                outputBytes: watermarked.Length,
                edition: licensed.Entitlements.Edition,
                callerUserId: context.UserId,
                nowUtc: now);
        }
    }
}
