/*
 * Turns a template row plus a bound data row into a finished document, in stages where each takes
 * the previous stage's output. ResolveActiveTemplate loads the template and rejects a disabled
 * one. ResolveEffectiveFetchXml picks the row-lookup query, and ResolveRowDataContext uses it to
 * fetch the row and build a JSON data context. RenderFromDataContext renders docx, xlsx or pptx
 * from caller-supplied template bytes, then optionally stamps provenance. It then either converts
 * to PDF or applies the per-format watermark policy for the license. The class holds no state, so
 * every input, including the clock and the calling user, arrives as a parameter.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using SolneTor.Core;
using SolneTor.Core.Conversion;
using SolneTor.Core.Envelope;
using SolneTor.Core.Templating;
using SolneTor.Core.TemplateFromRow;
using SolneTor.Core.Licensing;
using SolneTor.Core.Provenance;
using SolneTor.Core.Pptx;
using SolneTor.Core.Xlsx;
using SolneTor.Plugins.Conversion;

using Microsoft.Xrm.Sdk;

namespace SolneTor.Plugins.Dataverse;

/// <summary>
/// Shared row → data-context → render → stamp → license → convert pipeline.
///
/// Stages:
/// <list type="number">
///   <item>Template row resolve + <see cref="TemplateRow.IsActive"/> gate.</item>
///   <item>Effective fetch XML + bound row fetch + canonical data context (+ built-in <c>now</c> /
///         <c>user.name</c> / <c>user.email</c> tokens).</item>
///   <item>Render via the shared templating operations.</item>
///   <item>Provenance stamp (optional) + license gate + optional PDF conversion + watermark policy.</item>
/// </list>
/// The template file bytes are supplied by the caller, so this pipeline is pure bytes-in / bytes-out.
/// </summary>
internal static class TemplateRowPipeline
{
    /// <summary>
    /// Engine and Pages are filled only on the PDF path, from the conversion result; OOXML outputs
    /// leave both null.
    /// </summary>
    public sealed record RenderedRowDocument(
        string FileName,
        byte[] Content,
        string ContentType,
        string? Engine = null,
        int? Pages = null);

    /// <summary>Resolve and <see cref="TemplateRow.IsActive"/>-gate the bound template.</summary>
    public static TemplateRow ResolveActiveTemplate(IOrganizationService userService, Guid templateId)
    {
        // Resolve throws TemplateNotFound or InvalidInput on an unreadable or malformed row, so
        // the active check below only ever sees a fully loaded template.
        TemplateRow template = TemplateRowResolver.Resolve(userService, templateId);
        // A deactivated template never renders, whoever the caller is.
        if (!template.IsActive)
        {
            // A separate TemplateInactive code lets callers tell a disabled template apart from a
            // missing one.
            throw new SolneTorException(
                ErrorCodes.TemplateInactive,
                $"Template '{template.Name}' ({templateId}) is disabled. " +
                $"Enable it in SolneTor to use this action.");
        }
        return template;
    }

    /// <summary>
    /// Resolve the effective row-lookup FetchXML: an explicit per-call <c>options.rowFetchXml</c>
    /// wins over the template's authored manifest. Fail fast when neither is present.
    /// </summary>
    public static string ResolveEffectiveFetchXml(TemplateRow template, string? optionsFetchXml)
    {
        // Whitespace-only counts as absent: an options value of "  " falls back to the template's
        // manifest rather than being used as FetchXML.
        string fetchXml = !string.IsNullOrWhiteSpace(optionsFetchXml)
            ? optionsFetchXml
            : template.BindingManifestFetchXml;

        // Fails before any row fetch, so a query that can't run never reaches Dataverse.
        if (string.IsNullOrWhiteSpace(fetchXml))
        {
            throw new SolneTorException(
                ErrorCodes.InvalidInput,
                $"Template '{template.Name}' has no bound row-lookup FetchXML (vdocs_bindingmanifest " +
                $"is empty); row-driven merge cannot resolve a data context. Re-extract the template " +
                $"against a row, or pass an explicit rowFetchXml with the call.");
        }

        return fetchXml;
    }

    /// <summary>
    /// Retrieve the bound row and build the canonical data context (+ built-in tokens) as a
    /// JSON element.
    /// </summary>
    public static JsonElement ResolveRowDataContext(
        IOrganizationService userService,
        TemplateRow template,
        Guid rowId,
        string effectiveFetchXml,
        DateTime asOfLocal,
        string userName,
        string userEmail,
        Dictionary<string, IReadOnlyCollection<string>>? attributeMetadataCache = null)
    {
        // The metadata cache dictionary is passed through unchanged; the same instance can be
        // handed in across calls.
        DataverseRow row = FetchXmlRowResolver.Resolve(
            userService, template.BoundTable, rowId, effectiveFetchXml, attributeMetadataCache);
        var merged = DataContextBuilder.Build(template.BoundTable, row);
        // The built-in now, user.name and user.email tokens are merged into the row context last;
        // asOfLocal is the already-converted local time, not UTC.
        return BuiltInTokens.Merge(merged, new BuiltInTokenContext(asOfLocal, userName, userEmail));
    }

    /// <summary>
    /// Render + stamp + license + (optionally) convert, given an already-resolved template,
    /// downloaded template bytes, and a data-context element.
    /// </summary>
    public static RenderedRowDocument RenderFromDataContext(
        IServiceProvider serviceProvider,
        IOrganizationService licenseService,
        TemplateRow template,
        byte[] templateFileBytes,
        JsonElement dataContext,
        string culture,
        string onMissing,
        bool wantsPdf,
        string? pdfConformance,
        bool includeProvenance,
        string licenseKey,
        LicenseContext licenseContext,
        Guid generatedByUserId,
        DateTime nowUtc,
        string generatingAssemblyVersion,
        string? fileNameOverride = null,
        RenderBudget? renderBudget = null)
    {
        // Checked before rendering, so a PDF request on an xlsx or pptx template fails fast with
        // InvalidInput instead of wasting a render.
        if (wantsPdf && template.TemplateType != SolneTorOoxmlTypes.DocxTemplateType)
        {
            throw new SolneTorException(
                ErrorCodes.InvalidInput,
                $"PDF export requires a docx template; template '{template.Name}' is {template.TemplateType}.");
        }

        // The file name carries the type as extension, e.g. name "Invoice" and type "docx" give
        // "Invoice.docx", which the operations receive with the bytes.
        var templateFile = new FileInput(template.Name + "." + template.TemplateType, templateFileBytes);
        byte[] rendered = Render(template.TemplateType, templateFile, dataContext, culture, onMissing, renderBudget);

        string contentType = ContentTypeFor(template.TemplateType);
        // An override replaces only the base name; the extension is still appended below, so
        // override "Q3" with PDF yields "Q3.pdf".
        string destinationFileName = fileNameOverride ?? template.Name;
        // Built once for either branch but used only when includeProvenance is true.
        ProvenanceInfo provenance = new(
            TemplateId: template.Id.ToString(),
            TemplateName: template.Name,
            TemplateVersion: template.Version,
            GeneratedByUserId: generatedByUserId.ToString(),
            GeneratedByUserName: null,
            GeneratedUtc: nowUtc,
            SolneTorVersion: generatingAssemblyVersion);

        byte[] finalBytes;
        string finalContentType;
        string finalFileName;
        string? engine = null;
        int? pages = null;

        if (wantsPdf)
        {
            // The license is validated here only to decide which PDF conformance level may be
            // used; watermarking is applied separately below.
            LicenseValidationResult premiumCheck = LicenseValidator.Validate(licenseKey, licenseContext);
            PdfConformance conformance = PdfConformanceGate.Resolve(pdfConformance, premiumCheck);
            ConvertToPdfLadderResult ladder = PdfConversionHelper.ConvertToPdf(serviceProvider, licenseService, rendered, conformance);
            byte[] pdf = ladder.PdfBytes;
            // Stamping comes before the watermark policy, so the watermark step works on the
            // already stamped PDF.
            if (includeProvenance)
            {
                pdf = PdfProvenanceStamper.Stamp(pdf, provenance);
            }
            // The watermark policy runs whether or not provenance was stamped.
            finalBytes = LicenseGate.ApplyPdfWatermarkPolicy(pdf, licenseKey, licenseContext);
            finalContentType = "application/pdf";
            finalFileName = destinationFileName + ".pdf";
            engine = ladder.Engine;
            pages = ladder.Pages;
        }
        else
        {
            // The OOXML stamper needs the template type to know which package format it is
            // editing.
            byte[] stamped = includeProvenance
                ? OoxmlProvenanceStamper.Stamp(rendered, template.TemplateType, provenance)
                : rendered;
            finalBytes = template.TemplateType switch
            {
                SolneTorOoxmlTypes.DocxTemplateType => LicenseGate.ApplyDocxWatermarkPolicy(stamped, licenseKey, licenseContext),
                SolneTorOoxmlTypes.XlsxTemplateType => LicenseGate.ApplyXlsxWatermarkPolicy(stamped, licenseKey, licenseContext),
                SolneTorOoxmlTypes.PptxTemplateType => LicenseGate.ApplyPptxWatermarkPolicy(stamped, licenseKey, licenseContext),
                _ => stamped
            };
            // The OOXML content type comes from the template type; the PDF branch sets its own
            // fixed type instead.
            finalContentType = contentType;
            finalFileName = destinationFileName + "." + template.TemplateType;
        }

        return new RenderedRowDocument(finalFileName, finalBytes, finalContentType, engine, pages);
    }

    /// <summary>
    /// Dispatches on the lower-case type set by TemplateRowResolver; only the docx operation
    /// receives the render budget, and it gets no images. Any other type throws InvalidInput.
    /// </summary>
    private static byte[] Render(string templateType, FileInput templateFile, JsonElement dataContext, string culture, string onMissing, RenderBudget? renderBudget)
    {
        return templateType switch
        {
            SolneTorOoxmlTypes.DocxTemplateType => TemplateDocxOperation.Execute(
                templateFile,
                dataContext,
                new TemplateDocxOptions(
                    Culture: culture,
                    OnMissing: onMissing,
                    Images: null),
                renderBudget).Content,
            SolneTorOoxmlTypes.XlsxTemplateType => TemplateXlsxOperation.Execute(templateFile, dataContext, new TemplateXlsxOptions(culture, onMissing)).Content,
            SolneTorOoxmlTypes.PptxTemplateType => TemplatePptxOperation.Execute(templateFile, dataContext, new TemplatePptxOptions(culture, onMissing)).Content,
            _ => throw new SolneTorException(
                ErrorCodes.InvalidInput,
                $"Unsupported template type '{templateType}'.")
        };
    }

    /// <summary>
    /// Maps each supported type to its OOXML MIME type, with application/octet-stream for anything
    /// else.
    /// </summary>
    private static string ContentTypeFor(string templateType)
    {
        return templateType switch
        {
            SolneTorOoxmlTypes.DocxTemplateType => "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
            SolneTorOoxmlTypes.XlsxTemplateType => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            SolneTorOoxmlTypes.PptxTemplateType => "application/vnd.openxmlformats-officedocument.presentationml.presentation",
            _ => "application/octet-stream"
        };
    }
}
