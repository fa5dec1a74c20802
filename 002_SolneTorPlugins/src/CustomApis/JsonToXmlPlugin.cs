/*
 * Converts JSON text to XML: after the utility license gate it reads the required Text parameter
 * and the XML conversion options, converts, and returns the XML string in Result with a JSON Meta
 * value. A usage row logs UTF-8 byte counts of input and output, elapsed time, edition and user,
 * stamped with the same utcNow the license context used.
 */
using System;
using System.Security.Cryptography;
using SolneTor.Core.DataShaping;
using SolneTor.Core.Licensing;
using Microsoft.Xrm.Sdk;
using System.Text;
using System.Text.Json;

namespace SolneTor.Plugins.CustomApis
{
    public sealed class JsonToXmlPlugin : PluginBase
    {
        protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
        {
            var timer = System.Diagnostics.Stopwatch.StartNew();
            var service = GetOrganizationService(serviceProvider, context);
            var utcNow = DateTime.UtcNow;
            var licenseKey = GetLicenseKey(service);
            var licenseContext = BuildLicenseContext(service, context, utcNow);
            // The gate comes first, so the JSON is read and converted only after this check.
            UtilityGate.RequireUtilityLicense(licenseKey, licenseContext);

            string json = ParameterHelpers.GetRequiredString(context, "Text");
            XmlConversionOptions options = ParameterHelpers.GetOptions<XmlConversionOptions>(context);
            // The conversion result exposes the XML as a string, which is both returned and
            // measured for the usage row.
            JsonToXmlResult result = JsonXmlOperation.JsonToXml(json, options);
            var validation = LicenseValidator.Validate(licenseKey, licenseContext);

            // XML goes back as plain text in Result; no file name or content type outputs are set.
            context.OutputParameters["Result"] = result.Xml;
            context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
            {
                ElapsedMs = timer.ElapsedMilliseconds,
                Edition = validation.Entitlements.EditionLabel
            });
            timer.Stop();
            // Sizes are UTF-8 byte counts; a 10-character ASCII input is 10 bytes, while each é in
            // it adds one more byte.
            int inputBytes = Encoding.UTF8.GetByteCount(json);
            int outputBytes = Encoding.UTF8.GetByteCount(result.Xml);
            WriteUsageRow(service, "vdocs_JsonToXml",
                timer.ElapsedMilliseconds, inputBytes, outputBytes,
                validation.Entitlements.Edition, context.UserId, utcNow);
        }
    }
}
