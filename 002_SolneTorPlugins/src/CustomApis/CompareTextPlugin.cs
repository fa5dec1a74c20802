/*
 * Compares the text of two input files and returns {"areEqual": ..., "diff": [...]} in Result,
 * plus a Meta JSON. The file count is checked before options are read and before the license is
 * validated, so a wrong count stops before the comparison runs. On the way out, each diff entry's
 * Op and Text become status and text.
 */
using System;
using System.Linq;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Envelope;
using SolneTor.Core.Licensing;
using SolneTor.Core.PdfExtras;

namespace SolneTor.Plugins.CustomApis;

/// <summary>
/// dorlaro_CompareText Custom API. Compares the text of exactly two files and returns areEqual
/// plus a list of diff entries with status and text.
/// </summary>
public sealed class CompareTextPlugin : PluginBase
{
    protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var svc = GetOrganizationService(serviceProvider, context);
        var nowUtc = DateTime.UtcNow;
        var licenseKey = GetLicenseKey(svc);
        var licenseCtx = BuildLicenseContext(svc, context, nowUtc);
        UtilityGate.RequireUtilityLicense(licenseKey, licenseCtx);

        var files = ParameterHelpers.GetFiles(context);
        // Only a count of exactly two passes; zero, one or three files all raise INVALID_INPUT.
        // files[0] and files[1] are passed to the comparison in that order.
        if (files.Count != 2)
        {
            throw new SolneTorException("INVALID_INPUT", "'Files' requires exactly 2 entries to compare.");
        }

        var options = ParameterHelpers.GetOptions<CompareTextOptions>(context);
        var entitlement = LicenseValidator.Validate(licenseKey, licenseCtx);
        var cmp = CompareTextOperation.Execute(files[0], files[1], options);

        // Select is lazy: this projection runs only when JsonSerializer enumerates diff during
        // serialization below.
        var diff = cmp.Diff.Select(d => new
        {
            status = d.Op,
            text = d.Text
        });
        var json = JsonSerializer.Serialize(new
        {
            areEqual = cmp.Identical,
            diff
        });
        context.OutputParameters["Result"] = json;

        context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
        {
            durationMs = sw.ElapsedMilliseconds,
            edition = entitlement.Entitlements.EditionLabel
        });
        sw.Stop();
        // Input size is the sum of both files' content lengths.
        var bytesIn = files.Sum(f => f.Content.Length);
        var bytesOut = System.Text.Encoding.UTF8.GetByteCount(json);
        WriteUsageRow(svc, "dorlaro_CompareText", sw.ElapsedMilliseconds,
            bytesIn, bytesOut, entitlement.Entitlements.Edition, context.UserId, nowUtc);
    }
}
