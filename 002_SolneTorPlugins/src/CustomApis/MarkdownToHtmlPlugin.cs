/*
 * Renders Markdown text to HTML: after the utility license gate it reads the optional Text
 * parameter and the options, converts, and returns the HTML string in Result with a JSON Meta
 * value. The usage row logs the UTF-8 byte sizes of the Markdown and the HTML, with the same
 * utcNow as the license context.
 */
using System;
using System.Security.Cryptography;
using SolneTor.Core.EmailMarkup;
using SolneTor.Core.Licensing;
using Microsoft.Xrm.Sdk;
using System.Text;
using System.Text.Json;

namespace SolneTor.Plugins.CustomApis
{
    public sealed class MarkdownToHtmlPlugin : PluginBase
    {
        protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
        {
            var timer = System.Diagnostics.Stopwatch.StartNew();
            var service = GetOrganizationService(serviceProvider, context);
            var utcNow = DateTime.UtcNow;
            var licenseKey = GetLicenseKey(service);
            var licenseContext = BuildLicenseContext(service, context, utcNow);
            // Runs before Text is read, so input is only parsed after this check.
            UtilityGate.RequireUtilityLicense(licenseKey, licenseContext);

            // A missing Text becomes an empty string, so the conversion still runs and the usage
            // row logs 0 input bytes.
            string markdown = ParameterHelpers.GetOptionalString(context, "Text") ?? string.Empty;
            MarkdownToHtmlOptions options = ParameterHelpers.GetOptions<MarkdownToHtmlOptions>(context);
            MarkdownToHtmlResult result = MarkdownToHtmlOperation.Execute(markdown, options);
            // Evaluated after rendering; Entitlements supplies the edition label and edition
            // value.
            var validation = LicenseValidator.Validate(licenseKey, licenseContext);

            context.OutputParameters["Result"] = result.Html;
            context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
            {
                ElapsedMs = timer.ElapsedMilliseconds,
                Edition = validation.Entitlements.EditionLabel
            });
            timer.Stop();
            // Sizes are computed inline as UTF-8 byte counts of the Markdown and the produced
            // HTML.
            WriteUsageRow(service, "vdocs_MarkdownToHtml",
                timer.ElapsedMilliseconds, Encoding.UTF8.GetByteCount(markdown), Encoding.UTF8.GetByteCount(result.Html),
                validation.Entitlements.Edition, context.UserId, utcNow);
        }
    }
}
