/*
 * Converts HTML in the optional Text parameter to plain text and returns it directly in Result.
 * The utility license gate runs before the input is read, and this operation takes no options.
 * License validation afterwards supplies the edition for Meta and for the usage row, which records
 * the UTF-8 sizes of the input HTML and the output text.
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
    /// <c>vdocs_HtmlToText</c> — Text Pack, shared
    /// declarative parameter convention.
    /// </summary>
    public sealed class HtmlToTextPlugin : PluginBase
    {
        protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
        {
            var stopwatch = Stopwatch.StartNew();
            var organizationService = GetOrganizationService(serviceProvider, context);
            var nowUtc = DateTime.UtcNow;
            var licenseKey = GetLicenseKey(organizationService);
            var licenseContext = BuildLicenseContext(organizationService, context, nowUtc);
            UtilityGate.RequireUtilityLicense(licenseKey, licenseContext);

            // A missing Text becomes an empty string, which gives an input byte count of 0 on the
            // usage row.
            var text = ParameterHelpers.GetOptionalString(context, "Text") ?? string.Empty;
            var result = HtmlToTextOperation.Execute(text);

            var licenseResult = LicenseValidator.Validate(licenseKey, licenseContext);

            context.OutputParameters["Result"] = result.Text;
            context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
            {
                durationMs = stopwatch.ElapsedMilliseconds,
                edition = licenseResult.Entitlements.EditionLabel,
            });
            stopwatch.Stop();
            WriteUsageRow(organizationService, "vdocs_HtmlToText", stopwatch.ElapsedMilliseconds, Encoding.UTF8.GetByteCount(text), Encoding.UTF8.GetByteCount(result.Text), licenseResult.Entitlements.Edition, context.UserId, nowUtc);
        }
    }
}
