using System;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Envelope;
using SolneTor.Core.Licensing;
using SolneTor.Core.Pdf;
using SolneTor.Plugins.Signing;

namespace SolneTor.Plugins.CustomApis;

/// <summary>
/// Custom API "vdocs_PdfSign" — a PDF signature, utility-gated. The signing certificate rides in
/// the <c>Data</c> parameter as <c>{ "pfx": "&lt;base64 .pfx>", "password": "..." }</c> (a credential
/// — never persisted). The optional <see cref="PdfSignOptions"/> ride in <c>Options</c>.
/// </summary>
public sealed class PdfSignPlugin : PluginBase
{
    /// <summary>
    /// Utility-gated like page info, and rejected before the certificate in Data is read.
    /// </summary>
    protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var orgService = GetOrganizationService(serviceProvider, context);
        var utcNow = DateTime.UtcNow;
        var licenseKey = GetLicenseKey(orgService);
        var licenseContext = BuildLicenseContext(orgService, context, utcNow);

        UtilityGate.RequireUtilityLicense(licenseKey, licenseContext);

        var input = ParameterHelpers.GetSingleFileInput(context);
        // Options may deserialise to null, so defaults are substituted for the signer and for the
        // field name reported in Meta.
        var options = ParameterHelpers.GetOptions<PdfSignOptions>(context) ?? new PdfSignOptions();
        var (pfxBytes, pfxPassword) = ReadCertificate(context);

        // The certificate bytes and password are used only in this call and are not written to
        // outputs or the usage row.
        var signedBytes = PdfSigner.Sign(input.Content, pfxBytes, pfxPassword, options);

        // No LicenseGate.ApplyPdfWatermarkPolicy: changing the PDF after signing would invalidate
        // the signature this operation just produced.
        var validation = LicenseValidator.Validate(licenseKey, licenseContext);

        context.OutputParameters["OutFileName"] = input.FileName;
        context.OutputParameters["OutFileContent"] = Convert.ToBase64String(signedBytes);
        context.OutputParameters["OutContentType"] = "application/pdf";
        context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
        {
            durationMs = stopwatch.ElapsedMilliseconds,
            edition = validation.Entitlements.EditionLabel,
            signatureFieldName = PdfSignValidator.ResolveFieldName(options),
        });

        stopwatch.Stop();

        WriteUsageRow(orgService, "vdocs_PdfSign",
            stopwatch.ElapsedMilliseconds, input.Content.Length, signedBytes.Length,
            validation.Entitlements.Edition, context.UserId, utcNow);
    }

    /// <summary>
    /// Returns the decoded PFX bytes and an optional password; a missing "password" property yields
    /// null rather than an error.
    /// </summary>
    private static (byte[] PfxBytes, string? Password) ReadCertificate(IPluginExecutionContext context)
    {
        var dataParam = context.InputParameters.Contains("Data")
            ? context.InputParameters["Data"] as string
            : null;

        // An absent parameter and a non-string value both become null here and get the same error.
        if (string.IsNullOrWhiteSpace(dataParam))
            throw new SolneTorException("INVALID_INPUT",
                "PdfSign requires Data as {\"pfx\":\"<base64 of a .pfx/.p12 file>\",\"password\":\"...\"}.");

        string? pfxBase64;
        string? password;
        try
        {
            using var doc = JsonDocument.Parse(dataParam);
            var root = doc.RootElement;
            // GetString throws InvalidOperationException, not JsonException, if "pfx" or
            // "password" is not a JSON string, and TryGetProperty does on a root that is not an
            // object; the catch below takes both.
            pfxBase64 = root.TryGetProperty("pfx", out var pfxElement) ? pfxElement.GetString() : null;
            password = root.TryGetProperty("password", out var passwordElement) ? passwordElement.GetString() : null;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException)
        {
            // The parser's message is dropped, so the caller never sees an echo of the credential
            // content.
            throw new SolneTorException("INVALID_INPUT", "PdfSign's Data is not valid JSON.");
        }

        if (string.IsNullOrWhiteSpace(pfxBase64))
            throw new SolneTorException("INVALID_INPUT",
                "PdfSign's Data is missing \"pfx\" (the base64 of a .pfx/.p12 file).");

        try
        {
            return (Convert.FromBase64String(pfxBase64), password);
        }
        catch (FormatException)
        {
            // Convert.FromBase64String reports bad input as FormatException; it is translated here
            // to INVALID_INPUT.
            throw new SolneTorException("INVALID_INPUT", "PdfSign's Data.pfx is not valid base64.");
        }
    }
}
