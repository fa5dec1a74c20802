using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Envelope;
using SolneTor.Core.GenerateAndAttach;
using SolneTor.Core.Licensing;
using SolneTor.Core.Templating;
using SolneTor.Core.TemplateFromRow;
using SolneTor.Plugins.Conversion;
using SolneTor.Plugins.Dataverse;

namespace SolneTor.Plugins.CustomApis
{
    /// <summary>
    /// <c>vdocs_GenerateAndAttach</c> — the top-level "one shot" verb:
    /// render a Template row against one live row's fetched data (the same
    /// substrate as <c>vdocs_TemplateFromRow</c>) and, when
    /// requested, attach the rendered file to that row as a standard
    /// Dataverse <c>annotation</c> so it shows on the record's Notes
    /// timeline.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The render leg composes the shared row pipeline:
    /// <see cref="TemplateRowPipeline.ResolveRowDataContext"/> for the fetch,
    /// <see cref="FileColumnDownloader.Download"/> for the template file and
    /// <see cref="TemplateRowPipeline.RenderFromDataContext"/> for the render
    /// itself. All three happen before any annotation is written.
    /// </para>
    /// <para>
    /// When <c>Attach</c> is true the rendered file is attached under the
    /// source row via <see cref="AnnotationWriter"/>. The attached file's
    /// base name is built from the Template name and the row's primary-name
    /// value (resolved through <see cref="PrimaryNameResolver"/> and
    /// <see cref="TemplateBatchFileNaming.TryResolveFieldValue"/>), keeping
    /// the rendered file's extension.
    /// </para>
    /// <para>
    /// <c>NoteSubject</c>/<c>NoteText</c> are each rendered through the same
    /// fetched data (<see cref="NoteTextRenderer.Render"/>); an empty subject
    /// falls back to the attached file's base name.
    /// </para>
    /// </remarks>
    public sealed class GenerateAndAttachPlugin : PluginBase
    {
        /// <summary>
        /// Runs as the calling user for template, row and annotation access, while license lookup
        /// and the usage row go through the plugin's own organization service.
        /// </summary>
        protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
        {
            // Started before any work so the render budget and the reported duration both cover
            // parameter parsing and the data fetch.
            var stopwatch = Stopwatch.StartNew();
            // Captured once so the license check, the render and the usage row all share the same
            // instant.
            var nowUtc = DateTime.UtcNow;
            var userService = UserContextOrganizationServiceFactory.CreateForCallingUser(serviceProvider, context);
            var systemService = GetOrganizationService(serviceProvider, context);
            var licenseKey = GetLicenseKey(systemService);
            var licenseContext = BuildLicenseContext(systemService, context, nowUtc);

            var templateIdRaw = ParameterHelpers.GetRequiredString(context, "TemplateId");
            var rowIdRaw = ParameterHelpers.GetRequiredString(context, "RowId");
            var options = ParameterHelpers.GetOptions<GenerateAndAttachOptions>(context);

            // Both IDs are checked before any Dataverse call, so a malformed GUID fails fast with
            // INVALID_INPUT and nothing is read or written.
            if (!Guid.TryParse(templateIdRaw, out var templateId))
            {
                throw new SolneTorException("INVALID_INPUT", "'TemplateId' is not a valid GUID.");
            }

            if (!Guid.TryParse(rowIdRaw, out var rowId))
            {
                throw new SolneTorException("INVALID_INPUT", "'RowId' is not a valid GUID.");
            }

            var template = TemplateRowPipeline.ResolveActiveTemplate(userService, templateId);
            // The FetchXml option is passed through with the template so the pipeline can choose
            // which query to run for this call.
            var fetchXml = TemplateRowPipeline.ResolveEffectiveFetchXml(template, options.FetchXml);
            var (userFullName, userEmail) = CallingUserInfo.TryResolve(userService, context.InitiatingUserId);
            var asOfLocal = UserTimeZoneResolver.ResolveLocalAsOf(
                userService,
                context.InitiatingUserId,
                nowUtc);
            var dataContext = TemplateRowPipeline.ResolveRowDataContext(
                userService,
                template,
                rowId,
                fetchXml,
                asOfLocal,
                userFullName,
                userEmail);

            // The template file is downloaded only after the row data resolves, so a missing row
            // fails before the file transfer.
            var templateBytes = FileColumnDownloader.Download(userService, "vdocs_template", templateId, "vdocs_templatefile");

            // The output format only toggles whether the PDF path is included; everything else in
            // the render is format-independent.
            var includePdfPath = OutputFormatHelper.IsPdfRequested(options.OutputFormat);
            var rendered = TemplateRowPipeline.RenderFromDataContext(
                serviceProvider,
                systemService,
                template,
                templateBytes,
                dataContext,
                options.Culture,
                options.OnMissing,
                includePdfPath,
                options.PdfConformance,
                options.IncludeProvenance,
                licenseKey,
                licenseContext,
                context.InitiatingUserId,
                nowUtc,
                typeof(GenerateAndAttachPlugin).Assembly.GetName().Version?.ToString() ?? "0.0.0.0",
                renderBudget: new RenderBudget(
                    TemplateRenderLimits.TimeBudget,
                    () => stopwatch.Elapsed));

            // Validated again after the render purely to read the edition for Meta and the usage
            // row.
            var licenseResult = LicenseValidator.Validate(licenseKey, licenseContext);

            var annotationId = Guid.Empty;
            var attached = false;
            var outFileName = rendered.FileName;

            // The annotation is written only after a successful render, so a render failure never
            // leaves an empty note behind.
            if (options.Attach)
            {
                var baseName = BuildAttachedBaseName(userService, template, dataContext);
                // Keeps the rendered extension: a base name "Quote - Acme" with "out.pdf" gives
                // "Quote - Acme.pdf".
                var attachedFileName = baseName + Path.GetExtension(rendered.FileName);
                var attachedSubject = NoteTextRenderer.Render(options.NoteSubject, dataContext);
                // A blank or whitespace-only rendered subject falls back to the base name, so the
                // note always has a subject.
                attachedSubject = string.IsNullOrWhiteSpace(attachedSubject) ? baseName : attachedSubject;
                var attachedNote = NoteTextRenderer.Render(options.NoteText, dataContext);

                annotationId = AnnotationWriter.Create(
                    userService,
                    template.BoundTable,
                    rowId,
                    attachedSubject,
                    attachedNote,
                    attachedFileName,
                    rendered.ContentType,
                    rendered.Content);
                attached = true;
                // When attached, the returned name matches the note's file name rather than the
                // rendered default.
                outFileName = attachedFileName;
            }

            context.OutputParameters["OutFileName"] = outFileName;
            context.OutputParameters["OutFileContent"] = Convert.ToBase64String(rendered.Content);
            context.OutputParameters["OutContentType"] = rendered.ContentType;
            // Guid.Empty marks "not attached" and is returned as an empty string instead of a zero
            // GUID.
            context.OutputParameters["AnnotationId"] = annotationId == Guid.Empty ? string.Empty : annotationId.ToString();
            context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
            {
                attached,
                pages = rendered.Pages,
                durationMs = stopwatch.ElapsedMilliseconds,
                edition = licenseResult.Entitlements.EditionLabel,
                engine = rendered.Engine,
                templateId = templateId.ToString(),
                templateVersion = template.Version,
            });

            // Stopped after Meta is built, so durationMs in Meta can be slightly smaller than the
            // time recorded in the usage row.
            stopwatch.Stop();

            WriteUsageRow(
                systemService,
                apiName: "vdocs_GenerateAndAttach",
                durationMs: stopwatch.ElapsedMilliseconds,
                inputBytes: templateBytes.Length,
                outputBytes: rendered.Content.Length,
                edition: licenseResult.Entitlements.Edition,
                callerUserId: context.UserId,
                nowUtc: nowUtc);
        }

        /// <summary>
        /// Builds the attached file's base name from the Template name and,
        /// when the row's primary-name attribute can be resolved, its value
        /// in the fetched data context.
        /// </summary>
        private static string BuildAttachedBaseName(
            IOrganizationService userService,
            TemplateRow template,
            JsonElement dataContext)
        {
            // When the table's primary-name attribute cannot be resolved, the lookup is skipped
            // and the base name is built from the Template name alone.
            var primaryNameAttribute = PrimaryNameResolver.Resolve(userService, template.BoundTable);
            var primaryValue = primaryNameAttribute is null
                ? null
                : TemplateBatchFileNaming.TryResolveFieldValue(dataContext, template.BoundTable + "." + primaryNameAttribute);

            return AttachedFileNaming.BuildBaseName(template.Name, primaryValue);
        }
    }
}
