using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Envelope;
using SolneTor.DataverseHost;
using SolneTor.Plugins.CustomApis;
using SolneTor.Plugins.Dataverse;
using SolneTor.Plugins.Telemetry;

namespace SolneTor.Tests;

/// <summary>Runs stubs/TelemetryServer on a free loopback port for the class, logging to a temp file.</summary>
public sealed class TelemetryServerFixture : IDisposable
{
    private readonly Process _server;
    private readonly string _log = Path.GetTempFileName();

    public string Url { get; }

    public TelemetryServerFixture()
    {
        // Binding port 0 lets the OS pick a free port; the probe is stopped again so the server
        // can take that port.
        var port = FreePort();
        Url = $"http://127.0.0.1:{port}/";
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "SolneTor.sln"))) root = Path.GetDirectoryName(root)!;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        // --no-build expects the server project to be built already. Everything after "--" goes to
        // the server: the port first, then the log path.
        foreach (var arg in new[] { "run", "--no-build", "--project", Path.Combine(root, "stubs", "TelemetryServer"), "--", port.ToString(), _log })
            start.ArgumentList.Add(arg);
        var ready = new ManualResetEventSlim();
        _server = Process.Start(start)!;
        // The handler is attached before BeginOutputReadLine, so the "listening" line can't be
        // read before anyone is watching for it.
        _server.OutputDataReceived += (_, e) => { if (e.Data?.Contains("listening") == true) ready.Set(); };
        _server.BeginOutputReadLine();
        // The two minutes cover dotnet run start-up. On timeout the process is killed and the log
        // deleted here, so neither outlives the failed fixture.
        if (!ready.Wait(TimeSpan.FromMinutes(2)))
        {
            Dispose();
            throw new TimeoutException("The telemetry stand-in did not start.");
        }
    }

    public static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>The server log's (header line, JSON body) entries sent for <paramref name="orgId"/> that match.</summary>
    public List<(string Head, JsonElement Body)> Received(Guid orgId, Func<JsonElement, bool> match)
    {
        // The log holds pairs of lines: a header line, then a body line. The loop bound skips a
        // trailing half pair, and bodies that are not JSON objects are passed over.
        var lines = File.ReadAllLines(_log);
        var found = new List<(string, JsonElement)>();
        for (var i = 0; i + 1 < lines.Length; i += 2)
        {
            if (!lines[i + 1].StartsWith('{')) continue;
            var body = JsonDocument.Parse(lines[i + 1]).RootElement;
            // Every test shares this one server, so only the organization id tells one test's
            // entries from another's.
            if (body.GetProperty("orgId").GetString() == orgId.ToString() && match(body)) found.Add((lines[i], body));
        }

        return found;
    }

    public void Dispose()
    {
        // dotnet run starts the server as a child process. Killing only the dotnet process would
        // leave the server running.
        _server.Kill(entireProcessTree: true);
        _server.WaitForExit(10_000);
        File.Delete(_log);
    }
}

public class TelemetryTests(TelemetryServerFixture server) : IClassFixture<TelemetryServerFixture>
{
    /// <summary>A fresh Dataverse with its own organization id, pointed at the stand-in server.</summary>
    private InMemoryOrganizationService Service(bool endpoint = true)
    {
        var service = PluginRun.NewService();
        // A new id per service keeps each test's log entries apart in Received.
        service.Settings.OrganizationId = Guid.NewGuid();
        if (endpoint) EnvironmentVariableHelper.SetValue(service, "vdocs_TelemetryEndpoint", server.Url);
        return service;
    }

    /// <summary>
    /// Checks the kind first, so a non-string value returns false instead of making GetString
    /// throw.
    /// </summary>
    private static bool Is(JsonElement body, string key, string value)
        => body.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() == value;

    private static JsonElement Result(ParameterCollection output) => JsonDocument.Parse((string)output["Result"]).RootElement;

    [Fact]
    public void Register_stores_the_pair_and_forwards_the_signed_registration()
    {
        var service = Service();

        var result = Result(PluginRun.Run(new RegisterPlugin(), service, ("CompanyName", "Contoso"), ("ContactEmail", "a@b.example")));

        Assert.True(result.GetProperty("cloudForwarded").GetBoolean());
        Assert.Equal("Contoso", EnvironmentVariableHelper.GetValue(service, "vdocs_RegisteredCompanyName"));
        Assert.Equal("a@b.example", EnvironmentVariableHelper.GetValue(service, "vdocs_RegisteredContactEmail"));
        // Exactly one registration entry may reach the server for this org.
        var (head, body) = Assert.Single(server.Received(service.Settings.OrganizationId, b => Is(b, "type", "registration")));
        Assert.Contains("signature=valid", head);
        Assert.Equal("a@b.example", body.GetProperty("contactEmail").GetString());
    }

    [Fact]
    public void Register_without_a_company_name_fails_with_its_envelope()
        => Assert.Equal(ErrorCodes.TelemetryCompanyNameRequired,
            PluginRun.ErrorCode(new RegisterPlugin(), ("CompanyName", ""), ("ContactEmail", "a@b.example")));

    [Fact]
    public void Feedback_is_delivered()
    {
        var service = Service();

        var result = Result(PluginRun.Run(new SubmitFeedbackPlugin(), service, ("Message", "Works well"), ("ContactEmail", "a@b.example")));

        Assert.Equal("Sent", result.GetProperty("delivery").GetString());
        var (_, body) = Assert.Single(server.Received(service.Settings.OrganizationId, b => Is(b, "kind", "feedback")));
        Assert.Equal("Works well", body.GetProperty("message").GetString());
    }

    [Fact]
    public void SendTelemetry_counts_templates_and_usage_rows_by_action_and_month()
    {
        var service = Service();
        service.SeedRow(new Entity("vdocs_template"));
        service.SeedRow(new Entity("vdocs_template"));
        // Seeds Render twice in January and once in February, and PdfMerge once in January.
        foreach (var (action, month, day) in new[] { ("Render", 1, 10), ("Render", 1, 20), ("Render", 2, 1), ("PdfMerge", 1, 15) })
        {
            service.SeedRow(new Entity(UsageLogger.EntityLogicalName)
            {
                ["vdocs_action"] = action,
                ["createdon"] = new DateTime(2025, month, day, 10, 0, 0, DateTimeKind.Utc),
            });
        }

        var result = Result(PluginRun.Run(new SendTelemetryPlugin(), service));

        Assert.True(result.GetProperty("sent").GetBoolean());
        var (_, body) = Assert.Single(server.Received(service.Settings.OrganizationId, b => Is(b, "type", "telemetry")));
        Assert.Equal(2, body.GetProperty("templateCount").GetInt32());
        // Rows are grouped by action and month and ordered by ApiName, then Month.
        Assert.Equal(
            """[{"ApiName":"PdfMerge","Month":"2025-01","Count":1},{"ApiName":"Render","Month":"2025-01","Count":2},{"ApiName":"Render","Month":"2025-02","Count":1}]""",
            body.GetProperty("usageByApiAndMonth").GetRawText());
    }

    [Fact]
    public void SendTelemetry_reports_the_opt_out()
    {
        var service = Service();
        EnvironmentVariableHelper.SetValue(service, "vdocs_TelemetryOptOut", "true");

        Assert.Equal("OptedOut", Result(PluginRun.Run(new SendTelemetryPlugin(), service)).GetProperty("reason").GetString());
        // Matches every body, so nothing at all may have been sent for this org.
        Assert.Empty(server.Received(service.Settings.OrganizationId, _ => true));
    }

    [Fact]
    public void SendTelemetry_without_an_endpoint_reports_NoEndpointConfigured()
        => Assert.Equal("NoEndpointConfigured",
            Result(PluginRun.Run(new SendTelemetryPlugin(), Service(endpoint: false))).GetProperty("reason").GetString());

    [Fact]
    public void Heartbeat_is_sent_once_then_held_back_within_the_backoff()
    {
        var service = Service();
        var context = HostPluginExecutionContext.For(service.Settings, "vdocs_Ping");
        var provider = new HostServiceProvider(context, service);
        // A year ahead, past the window any other plug-in run in this process has claimed.
        var at = DateTime.UtcNow.AddYears(1);

        TelemetryHeartbeat.TrySend(provider, context, at);
        // The second try is 30 minutes after the first, which falls inside the backoff, so only
        // the first one is sent.
        TelemetryHeartbeat.TrySend(provider, context, at.AddMinutes(30));

        // Heartbeats are the only bodies here that carry assemblyVersion.
        var (head, body) = Assert.Single(server.Received(service.Settings.OrganizationId, b => b.TryGetProperty("assemblyVersion", out _)));
        Assert.Contains("signature=valid", head);
        // No licence key is set on this service.
        Assert.Equal("NoKey", body.GetProperty("licenseReason").GetString());
    }

    [Fact]
    public void Reporter_reads_ok_false_as_rejected_and_an_unreachable_endpoint_as_failed()
    {
        // The server answers the non-JSON body with ok:false.
        Assert.Equal(TelemetrySendOutcome.RejectedByServer, TelemetryReporter.SendBestEffort(server.Url, "not json"));
        // A port just freed by FreePort has no listener, so the connection fails.
        Assert.Equal(TelemetrySendOutcome.SendFailed,
            TelemetryReporter.SendBestEffort($"http://127.0.0.1:{TelemetryServerFixture.FreePort()}/", "{}"));
    }
}
