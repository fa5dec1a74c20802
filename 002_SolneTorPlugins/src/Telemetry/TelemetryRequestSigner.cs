using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace SolneTor.Plugins.Telemetry;

// Signs a telemetry request: HMAC-SHA256 over timestamp + "." + body with the
// ingest key, as lower-case hex. The timestamp and signature travel in the
// two headers below.
internal static class TelemetryRequestSigner
{
    public const string TimestampHeader = "X-SolneTor-Timestamp";
    public const string SignatureHeader = "X-SolneTor-Signature";

    // ISO 8601 UTC to the second, e.g. 2025-01-31T09:15:00Z. A Local time is
    // converted; any other kind is taken as UTC already.
    public static string FormatTimestamp(DateTime utcNow)
    {
        var utc = utcNow.Kind == DateTimeKind.Local ? utcNow.ToUniversalTime() : utcNow;
        return utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
    }

    // Null only when the key is blank: there is nothing to sign with.
    public static string? Sign(string? key, string timestamp, string json)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return null;
        }

        var mac = HMACSHA256.HashData(
            Encoding.UTF8.GetBytes(key),
            Encoding.UTF8.GetBytes(timestamp + "." + json));
        return Convert.ToHexStringLower(mac);
    }
}
