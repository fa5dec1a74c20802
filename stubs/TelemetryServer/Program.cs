// Stand-in for the maker's telemetry ingest endpoint, which is not part of this project.
// Listens on http://127.0.0.1:<port>/ and accepts the plug-ins' JSON POSTs (point
// vdocs_TelemetryEndpoint at that URL). Each request's signature headers are checked with the
// plug-ins' scheme (HMAC-SHA256 of timestamp + "." + body, lower-case hex) when a key is
// configured; the body and that verdict are appended to a log file and printed. The answer is
// 200 {"ok":true} for a JSON body whose signature is valid (or unchecked), and {"ok":false}
// otherwise, so the plug-ins see a badly signed request rejected.
//
//   dotnet run --project stubs/TelemetryServer -- [port] [logFile]
//   port:    argument, else TELEMETRY_SERVER_PORT, else 5099
//   logFile: argument, else TELEMETRY_SERVER_LOG, else telemetry-received.log
//   key:     TELEMETRY_INGEST_KEY, else the plug-ins' built-in key; set it empty to skip the check
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

const string TimestampHeader = "X-SolneTor-Timestamp";
const string SignatureHeader = "X-SolneTor-Signature";

var port = int.Parse(args.ElementAtOrDefault(0)
    ?? Environment.GetEnvironmentVariable("TELEMETRY_SERVER_PORT") ?? "5099");
var logFile = args.ElementAtOrDefault(1)
    ?? Environment.GetEnvironmentVariable("TELEMETRY_SERVER_LOG") ?? "telemetry-received.log";
var key = Environment.GetEnvironmentVariable("TELEMETRY_INGEST_KEY") ?? "YOUR_TELEMETRY_INGEST_KEY";

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"Telemetry stand-in listening on http://127.0.0.1:{port}/, logging to {Path.GetFullPath(logFile)}");

while (true)
{
    var ctx = listener.GetContext();
    var request = ctx.Request;
    string body;
    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
    {
        body = reader.ReadToEnd();
    }

    bool isPost = request.HttpMethod == "POST";
    bool isJson = isPost && IsJson(body);
    var timestamp = request.Headers[TimestampHeader];
    var verdict = Verdict(timestamp, request.Headers[SignatureHeader], body);

    var entry = $"{DateTime.UtcNow:yyyy-MM-dd'T'HH:mm:ss'Z'} {request.HttpMethod} {request.Url?.AbsolutePath}"
        + $" timestamp={timestamp ?? "-"} signature={verdict} json={isJson}{Environment.NewLine}{body}{Environment.NewLine}";
    File.AppendAllText(logFile, entry);
    Console.Write(entry);

    ctx.Response.StatusCode = isPost ? 200 : 405;
    ctx.Response.ContentType = "application/json";
    bool accepted = isJson && verdict is "valid" or "unchecked";
    var reply = Encoding.UTF8.GetBytes(accepted ? "{\"ok\":true}" : "{\"ok\":false}");
    ctx.Response.OutputStream.Write(reply);
    ctx.Response.Close();
}

static bool IsJson(string body)
{
    try
    {
        using var _ = JsonDocument.Parse(body);
        return true;
    }
    catch (JsonException)
    {
        return false;
    }
}

string Verdict(string? timestamp, string? signature, string body)
{
    if (string.IsNullOrWhiteSpace(key)) return "unchecked";
    if (timestamp is null || signature is null) return "missing";
    var expected = Convert.ToHexStringLower(HMACSHA256.HashData(
        Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(timestamp + "." + body)));
    return CryptographicOperations.FixedTimeEquals(
        Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(signature)) ? "valid" : "invalid";
}
