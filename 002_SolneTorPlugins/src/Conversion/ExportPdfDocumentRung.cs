using System;
using Csa=SolneTor.Plugins.CustomApis;
using SolneTor.Core.Conversion;
using SolneTor.Plugins.Dataverse;
using Microsoft.Xrm.Sdk;

namespace SolneTor.Plugins.Conversion;

/// <summary>
/// Optional conversion rung backed by the platform's built-in
/// <c>ExportPdfDocument</c> message.
///
/// Mechanism: stage the source bytes as a row in the native
/// <c>documenttemplate</c> table (binary content via Base64 on the Create), then
/// execute the built-in message with the new template as the source parameter
/// and read the PDF bytes from the response. Regardless of outcome we delete
/// the staged row.
///
/// Enablement is read from an environment variable.
/// </summary>
internal static class ExportPdfDocumentRung
{
    public const string Name = "ExportPdfDocument";

    /// <summary>
    /// Enablement is read once, here when the rung is built; later TryConvert calls do not re-read
    /// the environment variable.
    /// </summary>
    public static ConversionRung Build(IOrganizationService service)
    {
        return new ConversionRung(
            Name,
            IsEnabled(service),
            sourceBytes => TryConvert(service, sourceBytes));
    }

    private static bool IsEnabled(IOrganizationService service)
    {
        var value = EnvironmentVariableHelper.GetValue(
            service,
            Csa.ExportPdfDocumentNames.DorlaroEnableExportPdfDocumentSchemaName);
        // The variable turns the rung on only when it matches the enabled value ignoring case or
        // is exactly "1"; an unset value or anything else leaves it off.
        return string.Equals(value, Csa.ExportPdfDocumentNames.ExportPdfEnabledValue, StringComparison.OrdinalIgnoreCase)
            || value == "1";
    }

    private static ConversionRungOutcome TryConvert(IOrganizationService service, byte[] sourceBytes)
    {
        // This stays null until Create succeeds, so the finally block deletes only a row that
        // really exists.
        Guid? stagedId = null;
        try
        {
            // Stage the source as a documenttemplate row. The display name
            // carries a per-call uniquifier.
            var staged = new Entity(Csa.ExportPdfDocumentNames.DocumentTemplateLogicalName)
            {
                [Csa.ExportPdfDocumentNames.NameAttribute] = string.Format(
                    Csa.ExportPdfDocumentNames.DorlaroExportPdfDocumentStagedDisplayNameFormat,
                    Guid.NewGuid()),
                [Csa.ExportPdfDocumentNames.DocumentTypeAttribute] = new OptionSetValue(2),
                [Csa.ExportPdfDocumentNames.ContentAttribute] = Convert.ToBase64String(sourceBytes),
            };
            // A Guid in the display name keeps concurrent calls from clashing on the staged row's
            // name.
            stagedId = service.Create(staged);

            // Invoke the built-in message through a late-bound
            // OrganizationRequest.
            var request = new OrganizationRequest(Csa.ExportPdfDocumentNames.ExportPdfDocumentMessageName)
            {
                [Csa.ExportPdfDocumentNames.ExportPdfEntityTypeCodeParameter] = 0,
                [Csa.ExportPdfDocumentNames.ExportPdfSourceParameter] =
                    new EntityReference(Csa.ExportPdfDocumentNames.DocumentTemplateLogicalName, stagedId.Value),
                [Csa.ExportPdfDocumentNames.ExportPdfSelectedRecordsParameter] = "[]",
            };
            // Any exception from Create or Execute is turned into a Failed outcome below rather
            // than rethrown, so the caller can move on to another rung.
            var response = service.Execute(request);

            // A missing key, a value that is not a byte array, and an empty array are all treated
            // as failure, so Ok always carries at least one byte.
            if (response.Results.TryGetValue(Csa.ExportPdfDocumentNames.ExportPdfOutputFileContentResponse, out var bytesObj)
                && bytesObj is byte[] bytes
                && bytes.Length > 0)
            {
                return ConversionRungOutcome.Ok(bytes);
            }

            return ConversionRungOutcome.Failed(
                Csa.ExportPdfDocumentNames.DorlaroExportPdfDocumentEmptyResultMessage);
        }
        catch (System.Exception ex)
        {
            return ConversionRungOutcome.Failed(Csa.ExportPdfDocumentNames.DorlaroExportPdfDocumentFailedMessagePrefix + ex.Message);
        }
        finally
        {
            // Cleanup runs on every path, including success and exceptions, so staged template
            // rows are not left behind.
            if (stagedId.HasValue)
            {
                try
                {
                    service.Delete(Csa.ExportPdfDocumentNames.DocumentTemplateLogicalName, stagedId.Value);
                }
                catch
                {
                    // Best-effort cleanup; a failed delete must not mask
                    // the outcome above.
                }
            }
        }
    }
}
