using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SolneTor.Plugins.Telemetry;

internal static class TelemetryReporter
{
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(10);

    // Convenience overload using the embedded ingest key and the current time.
    public static TelemetrySendOutcome SendBestEffort(string? endpoint, string jsonPayload)
        => SendBestEffort(endpoint, jsonPayload, TelemetryIngestKeyConstant.Value, DateTime.UtcNow);

    // Every request carries an HMAC signature (see TelemetryRequestSigner).
    // Without a usable signing key nothing is sent and NoSigningKey is
    // reported instead of an unsigned request.
    internal static TelemetrySendOutcome SendBestEffort(
        string? endpoint,
        string jsonPayload,
        string? ingestKey,
        DateTime utcNow)
    {
        // An empty endpoint returns before signing, so no key is needed just to report that the
        // endpoint is unconfigured.
        if (string.IsNullOrWhiteSpace(endpoint))
        {
            return TelemetrySendOutcome.NoEndpointConfigured;
        }

        var timestamp = TelemetryRequestSigner.FormatTimestamp(utcNow);
        var signature = TelemetryRequestSigner.Sign(ingestKey, timestamp, jsonPayload);
        if (signature is null)
        {
            return TelemetrySendOutcome.NoSigningKey;
        }

        try
        {
            // A fresh client per call, with a 10 second timeout, bounds how long the calling
            // plugin can block.
            using var client = new HttpClient { Timeout = RequestTimeout };
            client.DefaultRequestHeaders.Add(TelemetryRequestSigner.TimestampHeader, timestamp);
            client.DefaultRequestHeaders.Add(TelemetryRequestSigner.SignatureHeader, signature);
            using var content = new StringContent(jsonPayload, Encoding.UTF8, "application/json");
            // The synchronous wait matches the synchronous IPlugin model; any timeout or network
            // error lands in the catch as SendFailed.
            using var response = client.PostAsync(endpoint, content).GetAwaiter().GetResult();
            if (!response.IsSuccessStatusCode)
            {
                return TelemetrySendOutcome.SendFailed;
            }

            var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            return WasAccepted(body)
                ? TelemetrySendOutcome.Sent
                : TelemetrySendOutcome.RejectedByServer;
        }
        catch (Exception)
        {
            return TelemetrySendOutcome.SendFailed;
        }
    }

    // An HTTP-success response is not proof of acceptance: an explicit
    // "ok": false in a JSON object body overrides the status code. An empty,
    // non-JSON or otherwise inconclusive body still counts as accepted.
    internal static bool WasAccepted(string? replyBody)
    {
        var body = replyBody ?? string.Empty;
        if (string.IsNullOrWhiteSpace(body))
        {
            return true;
        }

        try
        {
            using var json = JsonDocument.Parse(body);
            if (json.RootElement.ValueKind == JsonValueKind.Object
                && json.RootElement.TryGetProperty("ok", out var ok))
            {
                // Only a literal false rejects, so "ok": 0 or "ok": "no" still counts as accepted.
                return ok.ValueKind != JsonValueKind.False;
            }
        }
        catch (Exception)
        {
            // Not JSON -- don't let a malformed body change the verdict away
            // from the HTTP-success the caller already established.
        }

        return true;
    }
}

/// <summary>
/// The HMAC ingest key used to sign telemetry requests.
/// </summary>
internal static class TelemetryIngestKeyConstant
{
    internal static readonly string Value = "YOUR_TELEMETRY_INGEST_KEY";
}
