/*
 * Renders one stored DOCX template against one row and returns the result as base64 with its name,
 * content type and a JSON Meta object. Template, row data and the template file are read through a
 * service bound to the calling user. The license service, built separately, is used for license
 * lookup, rendering and the usage row. Both ids are checked as GUIDs before any read. The row's
 * data context and the downloaded template bytes feed a single render call, which runs under a
 * wall-clock budget. After the render, entitlements are validated and the usage row is written.
 */
using System;
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Envelope;
using SolneTor.Core.Licensing;
using SolneTor.Core.TemplateFromRow;
using SolneTor.Core.Templating;
using SolneTor.Plugins.Conversion;
using SolneTor.Plugins.Dataverse;

namespace SolneTor.Plugins.CustomApis
{
    /// <summary>
    /// vdocs_TemplateFromRow — renders one uploaded DOCX template against a
    /// single row of its bound table.
    /// Input parameters: TemplateId (Required, string GUID), RowId (Required,
    /// string GUID), Options (Optional, JSON object: fetchXml, format, culture,
    /// onMissing, pdfConformance, includeProvenance).
    /// Outputs: OutFileName, OutFileContent (base64), OutContentType, Meta
    /// (JSON: PageCount, DurationMs, EditionResolved, engine, TemplateId,
    /// TemplateVersion).
    /// The row and template are read under the calling user's context.
    /// </summary>
    public sealed class TemplateFromRowPlugin : PluginBase
    {
        protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
        {
            var stopwatch = Stopwatch.StartNew();
            var nowUtc = DateTime.UtcNow;

            // Template, row and file reads go through this user-bound service so the caller's row
            // access applies, while licenseService handles license lookup, rendering support and
            // the usage row.
            var userService = UserContextOrganizationServiceFactory.CreateForCallingUser(serviceProvider, context);
            IOrganizationService licenseService = GetOrganizationService(serviceProvider, context);

            string licenseKey = GetLicenseKey(licenseService);
            LicenseContext licenseContext = BuildLicenseContext(licenseService, context, nowUtc);

            string templateIdRaw = ParameterHelpers.GetRequiredString(context, "TemplateId");
            string rowIdRaw = ParameterHelpers.GetRequiredString(context, "RowId");
            TemplateFromRowOptions options = ParameterHelpers.GetOptions<TemplateFromRowOptions>(context);

            // Both ids are read as required strings first; TryParse then turns any non-GUID text,
            // such as "abc", into INVALID_INPUT before anything is read from Dataverse.
            if (!Guid.TryParse(templateIdRaw, out Guid templateId))
            {
                throw new SolneTorException("INVALID_INPUT", "'TemplateId' is not a valid GUID.");
            }
            if (!Guid.TryParse(rowIdRaw, out Guid rowId))
            {
                throw new SolneTorException("INVALID_INPUT", "'RowId' is not a valid GUID.");
            }

            TemplateRow template = TemplateRowPipeline.ResolveActiveTemplate(userService, templateId);
            // The caller's Options.fetchXml is passed with the template, and
            // ResolveEffectiveFetchXml returns the query used to read the row, which may be null.
            string? effectiveFetchXml = TemplateRowPipeline.ResolveEffectiveFetchXml(template, options.FetchXml);

            var (userName, userEmail) = CallingUserInfo.TryResolve(
                userService, context.InitiatingUserId);
            var asOfLocal = UserTimeZoneResolver.ResolveLocalAsOf(
                userService, context.InitiatingUserId, nowUtc);

            // The user name, email and local as-of time resolved above go into the row's data
            // context, and no attribute metadata cache is passed.
            var dataContext = TemplateRowPipeline.ResolveRowDataContext(
                userService, template, rowId, effectiveFetchXml, asOfLocal, userName, userEmail, null);

            // The template file is read under the calling user, and its byte length is later
            // metered as bytes in.
            byte[] templateFileBytes = FileColumnDownloader.Download(userService, "vdocs_template", templateId, "vdocs_templatefile");

            bool wantsPdf = OutputFormatHelper.IsPdfRequested(options.OutputFormat);
            string assemblyVersion = typeof(TemplateFromRowPlugin).Assembly.GetName().Version?.ToString() ?? "0.0.0.0";

            // The null argument is the file name override, so the rendered name comes from the
            // pipeline; the budget measures elapsed time on the same stopwatch that started the
            // call.
            TemplateRowPipeline.RenderedRowDocument rendered = TemplateRowPipeline.RenderFromDataContext(
                serviceProvider,
                licenseService,
                template,
                templateFileBytes,
                dataContext,
                options.Culture,
                options.OnMissing,
                wantsPdf,
                options.PdfConformance,
                options.IncludeProvenance,
                licenseKey,
                licenseContext,
                context.InitiatingUserId,
                nowUtc,
                assemblyVersion,
                null,
                new RenderBudget(TemplateRenderLimits.TimeBudget, () => stopwatch.Elapsed));

            // Entitlements are validated only after the render succeeds and supply the edition
            // label in Meta and the edition on the usage row.
            LicenseValidationResult entitlements = LicenseValidator.Validate(licenseKey, licenseContext);

            var outputs = context.OutputParameters;
            outputs["OutFileName"] = rendered.FileName;
            outputs["OutFileContent"] = Convert.ToBase64String(rendered.Content);
            outputs["OutContentType"] = rendered.ContentType;
            outputs["Meta"] = JsonSerializer.Serialize(new
            {
                PageCount = rendered.Pages,
                DurationMs = stopwatch.ElapsedMilliseconds,
                EditionResolved = entitlements.Entitlements.EditionLabel,
                engine = rendered.Engine,
                TemplateId = templateId.ToString(),
                TemplateVersion = template.Version
            });

            // The stopwatch stops after Meta is built, so DurationMs does not include the
            // usage-row write, while the metered duration is read after the stop.
            stopwatch.Stop();
            WriteUsageRow(licenseService, "vdocs_TemplateFromRow", stopwatch.ElapsedMilliseconds,
                templateFileBytes.Length, rendered.Content.Length,
                entitlements.Entitlements.Edition, context.UserId, nowUtc);
        }
    }
}
