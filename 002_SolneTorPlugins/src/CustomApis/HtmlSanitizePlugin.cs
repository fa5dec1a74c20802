/*
 * Sanitizes the HTML in the optional Text parameter using the request's sanitize options and
 * returns the sanitized markup. The utility license gate is checked before the input is read;
 * license validation afterwards gives the edition for Meta and for the usage row, which records
 * the UTF-8 sizes of the input text and the sanitized HTML.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.EmailMarkup;
using SolneTor.Core.Licensing;

namespace SolneTor.Plugins.CustomApis
{
    /// <summary>
    /// <c>vdocs_HtmlSanitize</c> — Text Pack, shared
    /// declarative parameter convention.
    /// </summary>
    public sealed class HtmlSanitizePlugin : PluginBase
    {
        protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
        {
            var stopwatch = Stopwatch.StartNew();
            var organizationService = GetOrganizationService(serviceProvider, context);
            var nowUtc = DateTime.UtcNow;
            var licenseKey = GetLicenseKey(organizationService);
            var licenseContext = BuildLicenseContext(organizationService, context, nowUtc);
            UtilityGate.RequireUtilityLicense(licenseKey, licenseContext);

            // A missing Text becomes an empty string, so the sanitizer always receives a non-null
            // input.
            var text = ParameterHelpers.GetOptionalString(context, "Text") ?? string.Empty;
            var options = ParameterHelpers.GetOptions<HtmlSanitizeOptions>(context);
            var result = HtmlSanitizeOperation.Execute(text, options);

            var licenseResult = LicenseValidator.Validate(licenseKey, licenseContext);

            // Result holds the sanitized HTML string as is, not wrapped in a JSON object the way
            // the generate and hash results are.
            context.OutputParameters["Result"] = result.Html;
            context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
            {
                durationMs = stopwatch.ElapsedMilliseconds,
                edition = licenseResult.Entitlements.EditionLabel,
            });
            stopwatch.Stop();
            WriteUsageRow(organizationService, "vdocs_HtmlSanitize", stopwatch.ElapsedMilliseconds, Encoding.UTF8.GetByteCount(text), Encoding.UTF8.GetByteCount(result.Html), licenseResult.Entitlements.Edition, context.UserId, nowUtc);
        }
    }
}
