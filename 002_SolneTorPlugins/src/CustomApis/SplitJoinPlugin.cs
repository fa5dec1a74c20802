using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Envelope;
using SolneTor.Core.Licensing;
using SolneTor.Core.TextUtils;

namespace SolneTor.Plugins.CustomApis
{
    /// <summary>
    /// vdocs_SplitJoin — split a string into chunks, or join parts back together.
    /// The mode is read from Options.Mode ("split" by default, or "join").
    /// Declared parameters: Text (used when splitting; single string), Parts
    /// (used when joining; JSON array string), Options (Optional string, JSON)
    /// — deserialized as SplitOptions/JoinOptions respectively.
    /// Outputs: Result (string — a JSON object, {"parts": [...]} for split or
    /// {"text": "..."} for join), Meta (string — JSON:
    /// Mode, DurationMs, EditionResolved).
    /// Pipeline: utility license check -> SplitJoinOperation -> outputs ->
    /// usage row with the resolved edition.
    /// </summary>
    public sealed class SplitJoinPlugin : PluginBase
    {
        /// <summary>
        /// Needs a utility license, checked before any input is read; the mode comes from Options
        /// and defaults to split.
        /// </summary>
        protected override void ExecuteOperation(IServiceProvider serviceProvider, IPluginExecutionContext context)
        {
            var stopwatch = Stopwatch.StartNew();
            IOrganizationService orgService = GetOrganizationService(serviceProvider, context);
            var nowUtc = DateTime.UtcNow;

            string? licenseKey = GetLicenseKey(orgService);
            LicenseContext licenseContext = BuildLicenseContext(orgService, context, nowUtc);
            // Fails the whole call before mode parsing when no utility license applies.
            UtilityGate.RequireUtilityLicense(licenseKey, licenseContext);

            var modeProbe = ParameterHelpers.GetOptions<ModeProbe>(context);
            // Any mode other than "join" (case-insensitive), including unknown values, falls
            // through to split.
            string mode = string.IsNullOrEmpty(modeProbe.Mode) ? "split" : modeProbe.Mode;

            LicenseValidationResult entitlements = LicenseValidator.Validate(licenseKey, licenseContext);

            string result;
            int inputBytes;

            if (string.Equals(mode, "join", StringComparison.OrdinalIgnoreCase))
            {
                string? partsJson = ParameterHelpers.GetOptionalString(context, "Parts");
                List<string> parts;
                // A missing Parts joins an empty list rather than failing.
                if (partsJson == null)
                {
                    parts = new List<string>();
                }
                else
                {
                    try
                    {
                        // The literal JSON null yields null here despite the suppression and is
                        // passed on to Join as is.
                        parts = JsonSerializer.Deserialize<List<string>>(partsJson)!;
                    }
                    catch (JsonException ex)
                    {
                        throw new SolneTorException("INVALID_INPUT",
                            "'Parts' is not valid JSON.", ex);
                    }
                }

                JoinOptions joinOptions = ParameterHelpers.GetOptions<JoinOptions>(context);
                JoinResult joinResult = SplitJoinOperation.Join(parts, joinOptions);
                result = JsonSerializer.Serialize(new { text = joinResult.Text });
                // Input bytes are the UTF-8 size of the raw Parts JSON, zero when Parts is absent.
                inputBytes = Encoding.UTF8.GetByteCount(partsJson ?? string.Empty);
            }
            else
            {
                string text = ParameterHelpers.GetRequiredString(context, "Text");
                SplitOptions splitOptions = ParameterHelpers.GetOptions<SplitOptions>(context);
                SplitResult splitResult = SplitJoinOperation.Split(text, splitOptions);
                result = JsonSerializer.Serialize(new { parts = splitResult.Parts });
                // Input bytes are the UTF-8 size of Text.
                inputBytes = Encoding.UTF8.GetByteCount(text);
            }

            context.OutputParameters["Result"] = result;
            context.OutputParameters["Meta"] = JsonSerializer.Serialize(new
            {
                Mode = mode,
                DurationMs = stopwatch.ElapsedMilliseconds,
                EditionResolved = entitlements.Entitlements.EditionLabel
            });

            // Output bytes count the serialized Result JSON, so quoting and escaping are included.
            stopwatch.Stop();
            int outputBytes = Encoding.UTF8.GetByteCount(result);
            WriteUsageRow(orgService, "vdocs_SplitJoin", stopwatch.ElapsedMilliseconds,
                inputBytes, outputBytes, entitlements.Entitlements.Edition, context.UserId, nowUtc);
        }

        /// <summary>
        /// Probes the Options.Mode selector before full deserialization; it also names the split
        /// and join keys so the strict unknown-key check lets the real options through.
        /// </summary>
        private sealed record ModeProbe(string Mode = "split", string? Delimiter = null, int? MaxSplits = null, bool RemoveEmptyEntries = false);
    }
}
