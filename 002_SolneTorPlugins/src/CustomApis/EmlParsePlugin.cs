/*
 * Parses one .eml message into a JSON Result holding subject, sender, recipients, date, both body
 * forms, headers and attachment names. Each attachment's bytes are returned separately in
 * OutFiles. A utility license check runs before parsing. The same parsed attachment list feeds the
 * Result names, the OutFiles payloads and the metered output size, so the three stay consistent.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.EmailMarkup;
using SolneTor.Core.Licensing;

namespace SolneTor.Plugins.CustomApis;

// vdocs_EmlParse - parses a single .eml message: sender, To/Cc, subject, date, plain/HTML body,
// headers, and attachments (returned in OutFiles).
public sealed class EmlParsePlugin : PluginBase
{
    protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
    {
        var sw = Stopwatch.StartNew();
        var service = GetOrganizationService(serviceProvider, context);
        var now = DateTime.UtcNow;

        var licenseKey = GetLicenseKey(service);
        var licenseContext = BuildLicenseContext(service, context, now);
        UtilityGate.RequireUtilityLicense(licenseKey, licenseContext);

        var file = ParameterHelpers.GetSingleFileInput(context);
        var parsed = EmlParseOperation.Execute(file);

        var validation = LicenseValidator.Validate(licenseKey, licenseContext);
        // The date is written with the round-trip "o" format, an ISO 8601 string that keeps
        // fractional seconds and offset or kind information.
        context.OutputParameters["Result"] = JsonSerializer.Serialize(new
        {
            subject = parsed.Subject,
            from = parsed.From,
            to = parsed.To,
            cc = parsed.Cc,
            date = parsed.Date.ToString("o"),
            bodyText = parsed.BodyText,
            bodyHtml = parsed.BodyHtml,
            attachmentCount = parsed.Attachments.Count,
            attachments = parsed.Attachments.Select(a => a.FileName),
            headers = parsed.Headers,
        });

        // Each attachment becomes a Name/Content/ContentType object with base64 content,
        // serialized as a JSON array. A message without attachments yields [].
        var outFiles = parsed.Attachments
            .Select(a => new OutFileDto(a.FileName, Convert.ToBase64String(a.Content), a.ContentType))
            .ToList();
        context.OutputParameters["OutFiles"] = JsonSerializer.Serialize(outFiles);
        context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
        {
            durationMs = sw.ElapsedMilliseconds,
            edition = validation.Entitlements.EditionLabel,
        });

        sw.Stop();
        // The metered output size is the raw attachment bytes, not the JSON length, so a message
        // with no attachments records 0.
        var attachmentBytes = parsed.Attachments.Sum(a => a.Content.Length);
        WriteUsageRow(service, "vdocs_EmlParse", sw.ElapsedMilliseconds, file.Content.Length, attachmentBytes,
            validation.Entitlements.Edition, context.UserId, now);
    }

    // Wire DTO for one attachment in OutFiles.
    private sealed record OutFileDto(string Name, string Content, string ContentType);
}
