/*
 * Builds a fillable DOCX scaffold for a Dataverse table. It reads the table's attribute metadata
 * as the calling user and filters it down to usable columns, optionally doing the same for a
 * line-items child table. TemplateScaffoldOperation turns those fields into HTML and a file name.
 * The HTML is converted to docx and the watermark policy is applied. Separately, the unwatermarked
 * docx is scanned for tokens that match no known path. The results are the file, its content type,
 * the editor HTML and a Meta JSON that lists unresolved paths, and a usage row is written last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using SolneTor.Core.Envelope;
using SolneTor.Core.Licensing;
using SolneTor.Core.Scaffolding;
using SolneTor.Core.Templating;
using SolneTor.Core.Templating.TokenValidation;
using SolneTor.Plugins.Conversion;
using SolneTor.Plugins.Dataverse;

namespace SolneTor.Plugins.CustomApis
{
    /// <summary>
    /// Power Pages Custom API <c>vdocs_TemplateScaffold</c> — generates a fillable
    /// DOCX template from Dataverse <c>{table}.{field}</c> paths, and returns the same scaffold as
    /// ready-to-load editor HTML. The tokens are derived from Dataverse metadata, not from user data.
    /// </summary>
    public sealed class TemplateScaffoldPlugin : PluginBase
    {
        /// <summary>
        /// System-bookkeeping attributes excluded even when present in metadata under the caller's
        /// permissions.
        /// </summary>
        private static readonly HashSet<string> SystemFieldNames = new(StringComparer.OrdinalIgnoreCase)
        {
            "createdon", "createdby", "createdonbehalfby",
            "modifiedon", "modifiedby", "modifiedonbehalfby",
            "ownerid", "owninguser", "owningteam", "owningbusinessunit",
            "statecode", "statuscode", "versionnumber", "importsequencenumber",
            "overriddencreatedon", "timezoneruleversionnumber", "utcconversiontimezonecode",
            "entityimage", "entityimage_url", "entityimageid", "entityimage_timestamp"
        };

        protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
        {
            // Started before license lookup and metadata calls, so elapsedMs covers the whole
            // request rather than just scaffold generation.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            // This service serves license lookup, HTML conversion and usage logging; metadata
            // reads use the separate calling-user service created below.
            var service = GetOrganizationService(serviceProvider, context);
            var now = DateTime.UtcNow;
            var licenseKey = GetLicenseKey(service);
            var licenseContext = BuildLicenseContext(service, context, now);

            var options = ParameterHelpers.GetOptions<TemplateScaffoldRequestOptions>(context);
            // Whitespace-only counts as missing; the null-forgiving uses of BoundTable further
            // down rely on this check having passed.
            if (string.IsNullOrWhiteSpace(options.BoundTable))
            {
                throw new SolneTorException("INVALID_INPUT", "'Options.boundTable' is required.");
            }

            // Metadata enumeration runs as the calling user so table discoverability
            // mirrors the caller's role/privileges.
            var userService = UserContextOrganizationServiceFactory.CreateForCallingUser(serviceProvider, context);
            // A missing or inaccessible table surfaces as TEMPLATE_SCAFFOLD_BOUND_TABLE_NOT_FOUND
            // with "Bound table" in its message.
            var boundFields = ResolveFields(userService, options.BoundTable!, "Bound table");

            IReadOnlyList<ScaffoldField>? lineItemFields = null;
            // Line items are optional; when no child table is named, lineItemFields stays null and
            // is passed on as null.
            if (!string.IsNullOrWhiteSpace(options.LineItemsChildEntity))
            {
                lineItemFields = ResolveFields(userService, options.LineItemsChildEntity!, "Line-items child table");
            }

            // A null style becomes an empty string here; Meta reports the same style trimmed and
            // lowercased.
            var scaffoldOptions = new TemplateScaffoldOptions(options.Style ?? string.Empty, options.Title);
            var scaffold = TemplateScaffoldOperation.Execute(options.BoundTable, scaffoldOptions, boundFields, lineItemFields);

            // HTML -> docx conversion of the scaffold HTML the editor renders.
            var docxBytes = HtmlToDocxConverter.Convert(service, Encoding.UTF8.GetBytes(scaffold.Html));

            // The watermark is applied only to the bytes returned to the caller; token scanning
            // below uses the original docxBytes.
            var watermarkedDocx = LicenseGate.ApplyDocxWatermarkPolicy(docxBytes, licenseKey, licenseContext);

            // Validated separately from the watermark call to obtain the edition label for Meta
            // and the edition for the usage row.
            var licensed = LicenseValidator.Validate(licenseKey, licenseContext);

            // Unresolved tokens are checked on the converted (pre-watermark) docx and reported in
            // Meta as warnings.
            var unresolved = FindUnresolvedTokens(docxBytes, options.BoundTable!, boundFields, scaffold.LineItemsKnownTokenPaths);

            // The file name comes from the scaffold result, since this API takes no input file.
            context.OutputParameters["OutFileName"] = scaffold.FileName;
            context.OutputParameters["OutFileContent"] = Convert.ToBase64String(watermarkedDocx);
            context.OutputParameters["OutContentType"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document";
            context.OutputParameters["OutEditorHtml"] = scaffold.Html;
            context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
            {
                elapsedMs = stopwatch.ElapsedMilliseconds,
                editionLabel = licensed.Entitlements.EditionLabel,
                template = (options.Style ?? string.Empty).Trim().ToLowerInvariant(),
                boundTable = options.BoundTable,
                fieldCount = boundFields.Count,
                lineItemsChildEntity = options.LineItemsChildEntity,
                unresolvedTokens = unresolved
            });

            // Stopped after Meta is serialized, so the usage duration can exceed the elapsedMs
            // already reported in Meta.
            stopwatch.Stop();

            // inputBytes is zero because the request carries only options, with no file or data
            // payload.
            WriteUsageRow(
                service,
                apiName: "vdocs_TemplateScaffold",
                durationMs: stopwatch.ElapsedMilliseconds,
                inputBytes: 0,
                outputBytes: watermarkedDocx.Length,
                edition: licensed.Entitlements.Edition,
                callerUserId: context.UserId,
                nowUtc: now);
        }

        /// <summary>
        /// Token-validation seam: scans the converted docx and returns the token paths that do not
        /// resolve against the bound table's fields, the built-in tokens and the line-item tokens.
        /// </summary>
        internal static IReadOnlyList<string> FindUnresolvedTokens(
            byte[] docxBytes,
            string boundTable,
            IReadOnlyList<ScaffoldField> fields,
            IReadOnlyList<string>? lineItemsKnownTokenPaths = null)
        {
            // A null list is treated as having no line-item tokens.
            var lineItemTokens = lineItemsKnownTokenPaths ?? Array.Empty<string>();

            // Relative line-item tokens (no dot) are scoped under the loop target (the first dotted
            // path); without a dotted path they stay as they are.
            var loopTarget = lineItemTokens.FirstOrDefault(p => p.IndexOf('.') >= 0);
            // Dotted paths pass unchanged, and relative ones are prefixed with loopTarget; for
            // example, ["a.b", "c"] becomes ["a.b", "a.b.c"], while ["c", "d"] stays as is because
            // no loop target exists.
            var scopedLineItemTokens = lineItemTokens
                .Select(p => p.IndexOf('.') >= 0 || loopTarget == null ? p : loopTarget + "." + p)
                .ToList();

            // Bound paths use boundTable exactly as passed, unlike the trimmed, lowercased name
            // sent to the metadata request; for example, boundTable "account" and field "name"
            // give "account.name".
            var knownPaths = fields.Select(f => $"{boundTable}.{f.LogicalName}")
                .Concat(BuiltInTokens.KnownTokenPaths)
                .Concat(scopedLineItemTokens)
                .ToList();
            // The fixed name "scaffold.docx" and type "docx" describe bytes that always come from
            // the HTML-to-docx converter.
            var scan = TemplateTokenScanner.Scan(new FileInput("scaffold.docx", docxBytes), "docx");
            var validation = TokenValidator.Validate(scan, knownPaths);

            // Only fields the validator marks unknown are returned, as normalized paths; an empty
            // list means every token resolved.
            return validation.Fields
                .Where(f => !f.IsKnown)
                .Select(f => f.NormalizedPath)
                .ToList();
        }

        /// <summary>
        /// roleForErrors appears only in the not-found message, so callers can tell a bound-table
        /// failure from a child-table failure.
        /// </summary>
        private static IReadOnlyList<ScaffoldField> ResolveFields(IOrganizationService service, string tableLogicalName, string roleForErrors)
        {
            RetrieveEntityResponse response;
            try
            {
                // The name is trimmed and lowercased for the lookup, and the Attributes filter
                // makes the response include column metadata.
                var request = new RetrieveEntityRequest
                {
                    LogicalName = tableLogicalName.Trim().ToLowerInvariant(),
                    EntityFilters = Microsoft.Xrm.Sdk.Metadata.EntityFilters.Attributes
                };
                response = (RetrieveEntityResponse)service.Execute(request);
            }
            catch (Exception ex)
            {
                // Any failure of the metadata call, whether the table is missing or access is
                // denied, is wrapped with the original exception kept as inner.
                throw new SolneTorException(
                    "TEMPLATE_SCAFFOLD_BOUND_TABLE_NOT_FOUND",
                    $"{roleForErrors} '{tableLogicalName}' was not found or is not accessible.",
                    ex);
            }

            var metadata = response.EntityMetadata;
            var primaryName = metadata.PrimaryNameAttribute;
            var primaryId = metadata.PrimaryIdAttribute;

            var fields = new List<ScaffoldField>();
            // A null Attributes collection yields an empty field list rather than an exception.
            foreach (var attribute in metadata.Attributes ?? Array.Empty<Microsoft.Xrm.Sdk.Metadata.AttributeMetadata>())
            {
                if (!IsScaffoldable(attribute, primaryId))
                {
                    continue;
                }

                // Falls back to the logical name when there is no user-localized label or it is
                // blank.
                var displayName = attribute.DisplayName?.UserLocalizedLabel?.Label;
                if (string.IsNullOrWhiteSpace(displayName))
                {
                    displayName = attribute.LogicalName;
                }

                // Case-insensitive, so a primary name column is flagged even if its casing differs
                // from the metadata's PrimaryNameAttribute.
                var isPrimaryName = string.Equals(attribute.LogicalName, primaryName, StringComparison.OrdinalIgnoreCase);
                fields.Add(new ScaffoldField(attribute.LogicalName, displayName!, isPrimaryName));
            }

            // Field order follows the order of attributes in the metadata response.
            return fields;
        }

        private static bool IsScaffoldable(Microsoft.Xrm.Sdk.Metadata.AttributeMetadata attribute, string primaryIdAttribute)
        {
            // Without a logical name a column cannot form a token path.
            if (attribute.LogicalName == null)
            {
                return false;
            }

            // Derived/formatted siblings; AttributeOf marks them.
            if (attribute.AttributeOf != null)
            {
                return false;
            }

            // Not readable by the caller.
            if (attribute.IsValidForRead == false)
            {
                // IsValidForRead is nullable; only an explicit false excludes the column, so null
                // is kept.
                return false;
            }

            // Both comparisons ignore case, and the primary ID column is dropped even though it is
            // not in SystemFieldNames.
            if (SystemFieldNames.Contains(attribute.LogicalName)
                || string.Equals(attribute.LogicalName, primaryIdAttribute, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Drop party-list, calendar-rule, virtual, managed-property and entity-name columns,
            // which serve no tokenisation purpose.
            var excludedTypes = attribute.AttributeType is
                Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.PartyList
                or Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.CalendarRules
                or Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.Virtual
                or Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.ManagedProperty
                or Microsoft.Xrm.Sdk.Metadata.AttributeTypeCode.EntityName;

            return !excludedTypes;
        }

        /// <summary>
        /// Every property defaults to null, so omitted options stay null; BoundTable is the only
        /// one the code requires.
        /// </summary>
        private sealed record TemplateScaffoldRequestOptions(
            string? Style = null,
            string? BoundTable = null,
            string? Title = null,
            string? LineItemsChildEntity = null);
    }
}
