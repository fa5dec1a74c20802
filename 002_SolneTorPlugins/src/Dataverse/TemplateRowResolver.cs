/*
 * Loads one vdocs_template row through whatever organization service the caller passes and
 * validates it into a TemplateRow. Retrieval failure, a missing name, an empty binding manifest or
 * an unsupported type each throw before a TemplateRow is built. The version and active flag get
 * defaults instead of failing.
 */
using System;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using SolneTor.Core;
using SolneTor.Core.Envelope;
using SolneTor.Core.Templating;

namespace SolneTor.Plugins.Dataverse;

/// <summary>
/// Resolves a <c>vdocs_template</c> row into a <see cref="TemplateRow"/> via the supplied
/// organization service. The caller decides the identity (user vs SYSTEM); file bytes are
/// fetched separately.
/// </summary>
internal static class TemplateRowResolver
{
    public static TemplateRow Resolve(IOrganizationService service, Guid templateId)
    {
        Entity row;
        try
        {
            // Any exception from Retrieve, not only a missing row, is reported as TemplateNotFound
            // with the original kept as the inner exception.
            row = service.Retrieve(
                "vdocs_template",
                templateId,
                new ColumnSet("vdocs_name", "vdocs_version", "vdocs_bindingmanifest", "vdocs_templatetype", "vdocs_boundtable", "statecode"));
        }
        catch (Exception ex)
        {
            throw new SolneTorException(
                ErrorCodes.TemplateNotFound,
                $"Template row {templateId} could not be retrieved from Dataverse.",
                ex);
        }

        string name = row.GetAttributeValue<string>("vdocs_name");
        if (string.IsNullOrWhiteSpace(name))
        {
            throw new SolneTorException(
                ErrorCodes.TemplateNotFound,
                $"Template row {templateId} has no vdocs_name.");
        }

        string fetchXml = row.GetAttributeValue<string>("vdocs_bindingmanifest");
        // The manifest is required here even though a caller may later override it with per-call
        // FetchXML.
        if (string.IsNullOrWhiteSpace(fetchXml))
        {
            throw new SolneTorException(
                ErrorCodes.InvalidInput,
                $"Template '{name}' has no binding manifest / FetchXML (vdocs_bindingmanifest is empty); export into a row cannot resolve a data context.");
        }

        // The type is normalised before the check: " DOCX " becomes "docx", and a null becomes "",
        // which fails and is shown as '' in the message.
        string templateType = (row.GetAttributeValue<string>("vdocs_templatetype") ?? string.Empty).Trim().ToLowerInvariant();
        if (templateType is not (SolneTorOoxmlTypes.DocxTemplateType or SolneTorOoxmlTypes.XlsxTemplateType or SolneTorOoxmlTypes.PptxTemplateType))
        {
            throw new SolneTorException(
                ErrorCodes.InvalidInput,
                $"Template '{name}' vdocs_templatetype must be 'docx', 'xlsx', or 'pptx'; got '{templateType}'.");
        }

        string version = row.GetAttributeValue<string>("vdocs_version");
        // A blank or missing version is recorded as "1.0.0".
        version = string.IsNullOrWhiteSpace(version) ? "1.0.0" : version;
        string? boundTable = row.GetAttributeValue<string>("vdocs_boundtable");
        // A statecode of 0 means active; a row returned without statecode is also treated as
        // active.
        bool isActive = (row.GetAttributeValue<OptionSetValue>("statecode")?.Value ?? 0) == 0;
        return new TemplateRow(templateId, name, version, boundTable, templateType, fetchXml, isActive);
    }
}
