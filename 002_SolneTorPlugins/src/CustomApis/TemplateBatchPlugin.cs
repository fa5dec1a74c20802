using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Envelope;
using SolneTor.Core.Licensing;
using SolneTor.Core.TemplateFromRow;
using SolneTor.Plugins.Conversion;
using SolneTor.Plugins.Dataverse;

namespace SolneTor.Plugins.CustomApis
{
    /// <summary>
    /// vdocs_TemplateBatch — renders one uploaded DOCX template once per
    /// selected row of its bound table and returns the combined output.
    ///
    /// Input parameters:
    /// - <c>TemplateId</c> (Required, string) — the <c>vdocs_template</c> row GUID.
    /// - <c>RowIds</c> (Optional, string) — a JSON array of GUID strings,
    ///   e.g. ["id1","id2"].
    /// - Options (Optional, string) — a JSON object. "fetchXml" selects the
    ///   target rows via <c>FetchXmlBatchRowResolver</c> when no RowIds are
    ///   given; "fileNameField" names the per-row artifact base name;
    ///   "batchOutput" is "zip" (default) or "pdf". Other members: culture,
    ///   onMissing, pdfConformance, includeProvenance.
    /// - Outputs: OutFileName, OutFileContent (base64), OutContentType, Meta
    ///   (JSON: DocumentCount, FileNames, PageCount, Mode, DurationMs,
    ///   EditionResolved, TemplateId, TemplateVersion).
    /// Rows are resolved under the calling user's context; the template file is
    /// downloaded once and reused for every row. Metering records the template
    /// file size as bytes in and the batch output size as bytes out.
    /// </summary>
    public sealed class TemplateBatchPlugin : PluginBase
    {
        /// <summary>
        /// Runs the whole batch under one stopwatch; the same elapsed clock feeds the
        /// orchestrator's time budget, the Meta DurationMs and the usage row.
        /// </summary>
        protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
        {
            var stopwatch = Stopwatch.StartNew();
            // Captured once so every row, the provenance stamp and the usage row share one
            // timestamp.
            var nowUtc = DateTime.UtcNow;

            // Security: every row resolution runs under the CALLING USER so
            // row-level sharing applies.
            var userService = UserContextOrganizationServiceFactory.CreateForCallingUser(serviceProvider, context);
            // License reads and metering go through the plugin's organization service, not the
            // calling user's, so they do not depend on the caller's row access.
            IOrganizationService licenseService = GetOrganizationService(serviceProvider, context);

            string licenseKey = GetLicenseKey(licenseService);
            LicenseContext licenseContext = BuildLicenseContext(licenseService, context, nowUtc);

            // Checked before any data is read, so a malformed id fails with INVALID_INPUT without
            // touching Dataverse.
            if (!Guid.TryParse(ParameterHelpers.GetRequiredString(context, "TemplateId"), out Guid templateId))
            {
                throw new SolneTorException("INVALID_INPUT", "'TemplateId' is not a valid GUID.");
            }
            TemplateBatchOptions options = ParameterHelpers.GetOptions<TemplateBatchOptions>(context);
            string? rowIdsRaw = ParameterHelpers.GetOptionalString(context, "RowIds");

            TemplateRow template = TemplateRowPipeline.ResolveActiveTemplate(userService, templateId);
            // No override is passed here; Options.fetchXml only selects rows and never replaces
            // the template's own per-row query.
            string? effectiveFetchXml = TemplateRowPipeline.ResolveEffectiveFetchXml(template, optionsFetchXml: null);

            // Explicit RowIds win over Options.fetchXml when both are supplied.
            IReadOnlyList<Guid> rowIds = ResolveRowIds(userService, template, rowIdsRaw, options.FetchXml);
            // The cap of 25 is enforced before the template download, so an oversized batch costs
            // no file transfer.
            TemplateBatchOrchestrator.ValidateBatchSize(rowIds.Count, TemplateBatchLimits.MaxBatchSize);

            // Downloaded ONCE, reused for every row.
            byte[] templateFileBytes = FileColumnDownloader.Download(userService, "vdocs_template", templateId, "vdocs_templatefile");

            // Only an exact "pdf" (trimmed, any case) renders PDFs per row; null, blank or any
            // other value renders DOCX.
            bool wantsPdfPerRow = string.Equals(
                options.BatchOutput?.Trim(), "pdf", StringComparison.OrdinalIgnoreCase);
            string assemblyVersion = typeof(TemplateBatchPlugin).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

            // Resolved ONCE per batch, before the orchestrator loop, and
            // threaded into every row's render.
            var (userName, userEmail) = CallingUserInfo.TryResolve(
                userService, context.InitiatingUserId);
            var asOfLocal = UserTimeZoneResolver.ResolveLocalAsOf(
                userService, context.InitiatingUserId, nowUtc);
            // Shared across rows so attribute metadata for a table is fetched once per batch; keys
            // ignore case.
            var attributeMetadataCache =
                new Dictionary<string, IReadOnlyCollection<string>>(
                    StringComparer.OrdinalIgnoreCase);

            // Null when provenance is off, so the orchestrator skips stamping the merged output.
            Func<byte[], byte[]>? provenanceStamper = options.IncludeProvenance
                ? mergedBytes => SolneTor.Core.Provenance.PdfProvenanceStamper.Stamp(
                    mergedBytes,
                    new SolneTor.Core.Provenance.ProvenanceInfo(
                        template.Id.ToString(), template.Name, template.Version,
                        context.InitiatingUserId.ToString(), null,
                        nowUtc, assemblyVersion))
                : null;

            TemplateBatchResult result = TemplateBatchOrchestrator.Execute(
                rowIds,
                renderRow: (rowId, index) =>
                {
                    // Each row's data is read under the calling user, so a row the caller cannot
                    // see fails that row's render.
                    var dataContext = TemplateRowPipeline.ResolveRowDataContext(
                        userService, template, rowId,
                        effectiveFetchXml: effectiveFetchXml,
                        asOfLocal: asOfLocal,
                        userName: userName,
                        userEmail: userEmail,
                        attributeMetadataCache: attributeMetadataCache);
                    // Resolved from the row's data context, which feeds the naming field.
                    string? baseName = TemplateBatchFileNaming.ResolveBaseName(
                        dataContext, options.FileNameField, template.Name, index);
                    // No per-row budget is passed; the batch-wide time budget given to the
                    // orchestrator bounds the run instead.
                    TemplateRowPipeline.RenderedRowDocument rendered = TemplateRowPipeline.RenderFromDataContext(
                        serviceProvider,
                        licenseService,
                        template,
                        templateFileBytes,
                        dataContext,
                        options.Culture,
                        options.OnMissing,
                        wantsPdfPerRow,
                        options.PdfConformance,
                        options.IncludeProvenance,
                        licenseKey,
                        licenseContext,
                        generatedByUserId: context.InitiatingUserId,
                        nowUtc: nowUtc,
                        generatingAssemblyVersion: assemblyVersion,
                        renderBudget: null,
                        fileNameOverride: baseName);
                    return new TemplateBatchDocument(rendered.FileName, rendered.Content, rendered.ContentType);
                },
                elapsedSince: () => stopwatch.Elapsed,
                timeBudget: TemplateBatchLimits.TimeBudget,
                TemplateBatchLimits.MaxBatchSize,
                batchOutput: options.BatchOutput ?? "zip",
                templateName: template.Name,
                stampMergedPdf: provenanceStamper);

            // Validated after rendering, only to label Meta and the usage row with the resolved
            // edition.
            LicenseValidationResult entitlements = LicenseValidator.Validate(licenseKey, licenseContext);

            var outputs = context.OutputParameters;
            outputs["OutFileName"] = result.OutFileName;
            outputs["OutFileContent"] = Convert.ToBase64String(result.Content);
            outputs["OutContentType"] = result.ContentType;
            // Meta reports the same default as the render: a blank or missing batchOutput shows as
            // "zip".
            outputs["Meta"] = JsonSerializer.Serialize(new
            {
                DocumentCount = result.DocumentCount,
                FileNames = result.FileNames,
                PageCount = result.PageCount,
                Mode = string.IsNullOrWhiteSpace(options.BatchOutput) ? "zip" : options.BatchOutput,
                DurationMs = stopwatch.ElapsedMilliseconds,
                EditionResolved = entitlements.Entitlements.EditionLabel,
                TemplateId = templateId.ToString(),
                TemplateVersion = template.Version
            });

            // Stopped after Meta is built, so the usage row's duration is slightly longer than
            // Meta's DurationMs.
            stopwatch.Stop();
            WriteUsageRow(licenseService, "vdocs_TemplateBatch", stopwatch.ElapsedMilliseconds,
                templateFileBytes.Length, result.Content.Length,
                entitlements.Entitlements.Edition, context.UserId, nowUtc);
        }

        /// <summary>
        /// Resolves the batch's target rows: the explicit RowIds list when the
        /// parameter is supplied (non-empty), otherwise the caller's FetchXml
        /// via <c>FetchXmlBatchRowResolver</c>. Empty both ways → INVALID_INPUT.
        /// </summary>
        private static IReadOnlyList<Guid> ResolveRowIds(
            IOrganizationService userService, TemplateRow template, string? rowIdsRaw, string? fetchXml)
        {
            // A whitespace-only RowIds counts as absent and falls through to fetchXml.
            if (!string.IsNullOrWhiteSpace(rowIdsRaw))
            {
                List<string>? rowIdStrings;
                try
                {
                    rowIdStrings = JsonSerializer.Deserialize<List<string>>(rowIdsRaw);
                }
                catch (JsonException ex)
                {
                    throw new SolneTorException("INVALID_INPUT",
                        "'RowIds' is not a valid JSON array of GUID strings.", ex);
                }
                // The JSON literal null deserializes to null and is rejected together with an
                // empty array.
                if (rowIdStrings == null || rowIdStrings.Count == 0)
                {
                    throw new SolneTorException("INVALID_INPUT",
                        "'RowIds' must contain at least one row id.");
                }
                // Order and duplicates are kept as given; each entry is rendered as listed.
                var rowIds = new List<Guid>(rowIdStrings.Count);
                foreach (string raw in rowIdStrings)
                {
                    if (!Guid.TryParse(raw, out Guid rowId))
                    {
                        throw new SolneTorException("INVALID_INPUT",
                            $"'RowIds' contains '{raw}', which is not a valid GUID.");
                    }
                    rowIds.Add(rowId);
                }
                return rowIds;
            }

            if (!string.IsNullOrWhiteSpace(fetchXml))
            {
                // Asks for 26 rows, one over the cap of 25, so an oversized query result is caught
                // by ValidateBatchSize rather than silently cut to 25.
                return FetchXmlBatchRowResolver.ResolveRowIds(
                    userService, template.BoundTable, fetchXml, TemplateBatchLimits.MaxBatchSize + 1);
            }

            throw new SolneTorException("INVALID_INPUT",
                "Either 'RowIds' or 'Options.fetchXml' must be supplied to select the batch's target rows.");
        }
    }
}
