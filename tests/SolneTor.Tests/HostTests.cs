using System.Text.Json;
using SolneTor.Core.Envelope;
using SolneTor.Plugins.CustomApis;
using SolneTor.Plugins.Dataverse;

namespace SolneTor.Tests;

public class HostTests
{
    [Fact]
    public void Ping_reports_the_licence_key_status_and_the_tenant()
    {
        var service = PluginRun.NewService();
        service.Settings.TenantId = "tenant-42";
        EnvironmentVariableHelper.SetValue(service, "vdocs_LicenseKey", "VDLIC1.bm90.c2ln");

        // Four Base64 characters with no padding carry 3 bytes, hence receivedBytes 3.
        var result = JsonDocument.Parse((string)PluginRun.Run(new PingPlugin(), service, ("FileContent", "AAEC"))["Result"]).RootElement;

        Assert.Equal(3, result.GetProperty("receivedBytes").GetInt32());
        Assert.Equal("tenant-42", result.GetProperty("tenantId").GetString());
        // This key is reported as Malformed, yet Ping still succeeds and returns the reason.
        Assert.Equal("Malformed", result.GetProperty("license").GetProperty("reason").GetString());
        // Ping writes no usage row.
        Assert.Empty(service.Rows(UsageLogger.EntityLogicalName));
    }

    [Fact]
    public void A_job_writes_one_usage_row_under_its_short_action_name()
    {
        var service = PluginRun.NewService();
        var pdf = PdfTests.Pdf(1);
        var files = JsonSerializer.Serialize(new[] { new { name = "a.pdf", content = Convert.ToBase64String(pdf) }, new { name = "b.pdf", content = Convert.ToBase64String(pdf) } });

        PluginRun.Run(new PdfMergePlugin(), service, ("files", files));

        var row = Assert.Single(service.Rows(UsageLogger.EntityLogicalName));
        Assert.Equal("PdfMerge", row["vdocs_action"]);
        Assert.Equal("Standard", row["vdocs_edition"]);
        // The input size is the sum of both files, here twice the one PDF.
        Assert.Equal(pdf.Length * 2, row["vdocs_inputbytes"]);
    }

    [Fact]
    public void Input_errors_come_back_as_invalid_input_envelopes()
    {
        Assert.Equal(ErrorCodes.InvalidInput, PluginRun.ErrorCode(new PdfMergePlugin(), ("files", "not json")));
        // "%%" is not Base64, and that also comes back as InvalidInput.
        Assert.Equal(ErrorCodes.InvalidInput, PluginRun.ErrorCode(new PingPlugin(), ("FileContent", "%%")));
    }
}
