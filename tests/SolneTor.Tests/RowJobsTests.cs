using System.IO.Compression;
using System.Text.Json;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Xrm.Sdk;
using PdfSharp.Pdf.IO;
using SolneTor.Core.Envelope;
using SolneTor.Core.TemplateFromRow;
using SolneTor.DataverseHost;
using SolneTor.Plugins.CustomApis;

namespace SolneTor.Tests;

/// <summary>
/// Row-driven jobs run unlicensed (document jobs: trial mark) through their plug-ins on the
/// in-memory Dataverse: a vdocs_template row with a DOCX file bound to account, two accounts,
/// contacts linked to them.
/// </summary>
public class RowJobsTests
{
    /// <summary>
    /// Fixed ids let seed rows refer to each other and let tests name them.
    /// </summary>
    private const string TemplateId = "11111111-0000-4000-8000-000000000001";
    private const string InactiveTemplateId = "11111111-0000-4000-8000-000000000002";
    private const string Contoso = "22222222-0000-4000-8000-000000000001";
    private const string Fabrikam = "22222222-0000-4000-8000-000000000002";
    private const string Ada = "33333333-0000-4000-8000-000000000001";

    /// <summary>
    /// Binds the account name and its contacts, sorted by full name. The alias "contacts" is what
    /// the template reads as account.contacts.
    /// </summary>
    private const string Manifest = "<fetch><entity name='account'><attribute name='name'/>"
        + "<link-entity name='contact' from='parentcustomerid' to='accountid' alias='contacts'>"
        + "<attribute name='fullname'/><order attribute='fullname'/></link-entity></entity></fetch>";

    private static byte[] Docx(params string[] paragraphs)
    {
        using var ms = new MemoryStream();
        using (var doc = WordprocessingDocument.Create(ms, WordprocessingDocumentType.Document))
        {
            doc.AddMainDocumentPart().Document = new Document(new Body(paragraphs.Select(p =>
                new Paragraph(new DocumentFormat.OpenXml.Wordprocessing.Run(new Text(p) { Space = SpaceProcessingModeValues.Preserve })))));
        }
        return ms.ToArray();
    }

    private static string DocxText(byte[] docx)
    {
        using var doc = WordprocessingDocument.Open(new MemoryStream(docx), false);
        // Empty paragraphs are skipped, so lines left empty after rendering, such as the block
        // markers, do not appear in the compared text.
        return string.Join("\n", doc.MainDocumentPart!.Document!.Body!.Elements<Paragraph>()
            .Select(p => p.InnerText).Where(t => t.Length > 0));
    }

    /// <summary>
    /// State 0 is the active template; state 1 is the inactive one that gets refused.
    /// </summary>
    private static object Template(string id, int state) => new
    {
        id, vdocs_name = "Account Sheet", vdocs_version = "", vdocs_templatetype = "docx",
        vdocs_boundtable = "account", statecode = new { option = state }, vdocs_bindingmanifest = Manifest,
    };

    private static object Contact(string name, string account, string? id = null) => new
    {
        id = id ?? Guid.NewGuid().ToString(), fullname = name, parentcustomerid = new { @ref = "account", id = account },
    };

    private static string SeedJson()
    {
        // A header line, then a block over account.contacts that writes one line per contact.
        var file = Convert.ToBase64String(Docx(
            "Account: {{account.name}}", "{{#each account.contacts}}", "- {{fullname}}", "{{/each}}"));
        return JsonSerializer.Serialize(new
        {
            rows = new Dictionary<string, object[]>
            {
                ["vdocs_template"] = new[] { Template(TemplateId, 0), Template(InactiveTemplateId, 1) },
                ["account"] = new object[] { new { id = Contoso, name = "Contoso", primarycontactid = new { @ref = "contact", id = Ada } }, new { id = Fabrikam, name = "Fabrikam" } },
                ["contact"] = new[] { Contact("Ada Lovelace", Contoso, Ada), Contact("Charles Babbage", Contoso), Contact("Grace Hopper", Fabrikam) },
            },
            files = new[] { TemplateId, InactiveTemplateId }.Select(id => new
            {
                table = "vdocs_template", id, column = "vdocs_templatefile", base64 = file, fileName = "t.docx",
            }),
        });
    }

    /// <summary>Runs a plug-in the way Dataverse does over the seed; returns its outputs and the service.</summary>
    private static (ParameterCollection Outputs, InMemoryOrganizationService Service) RunJob(IPlugin plugin, params (string Name, string Value)[] inputs)
    {
        var service = new InMemoryOrganizationService();
        // A unique temp name keeps parallel tests apart, and the finally block deletes the file
        // even if loading throws.
        var seed = Path.Combine(Path.GetTempPath(), $"rowjobs-{Guid.NewGuid():N}.json");
        File.WriteAllText(seed, SeedJson());
        try { Seed.Load(service, seed); }
        finally { File.Delete(seed); }
        return (PluginRun.Run(plugin, service, inputs), service);
    }

    private static string EnvelopeCode(Action act) => PluginRun.ErrorCode(act);

    private static byte[] Out(ParameterCollection outputs) => Convert.FromBase64String((string)outputs["OutFileContent"]);

    private static int PdfPages(byte[] pdf) => PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import).PageCount;

    // ---- one per job ----

    [Fact]
    public void TemplateFromRow_fills_the_template_from_the_row_and_its_linked_rows()
    {
        var (outputs, _) = RunJob(new TemplateFromRowPlugin(), ("TemplateId", TemplateId), ("RowId", Contoso));

        Assert.Equal("Account Sheet.docx", outputs["OutFileName"]);
        // Contacts come out sorted by full name, so Ada is listed before Charles.
        Assert.Equal("Account: Contoso\n- Ada Lovelace\n- Charles Babbage", DocxText(Out(outputs)));
    }

    [Fact]
    public void GenerateAndAttach_without_attach_returns_the_document_and_writes_no_note()
    {
        var (outputs, service) = RunJob(new GenerateAndAttachPlugin(),
            ("TemplateId", TemplateId), ("RowId", Fabrikam), ("options", """{"attach":false}"""));

        Assert.Equal("Account: Fabrikam\n- Grace Hopper", DocxText(Out(outputs)));
        // Without attach, AnnotationId is an empty string rather than missing.
        Assert.Equal(string.Empty, outputs["AnnotationId"]);
        Assert.Empty(service.Rows("annotation"));
    }

    [Fact]
    public void TemplateBatch_zips_one_document_per_row()
    {
        var (outputs, _) = RunJob(new TemplateBatchPlugin(),
            ("TemplateId", TemplateId), ("RowIds", $"[\"{Contoso}\",\"{Fabrikam}\"]"));

        Assert.Equal("application/zip", outputs["OutContentType"]);
        using var zip = new ZipArchive(new MemoryStream(Out(outputs)));
        // Entry names are the template name plus a 1-based number in row order.
        Assert.Equal(new[] { "Account Sheet 1.docx", "Account Sheet 2.docx" }, zip.Entries.Select(e => e.FullName));
        using var second = new MemoryStream();
        zip.Entries[1].Open().CopyTo(second);
        Assert.Equal("Account: Fabrikam\n- Grace Hopper", DocxText(second.ToArray()));
    }

    [Fact]
    public void TemplateScaffold_stops_at_the_hidden_strings_with_the_envelope()
    {
        Assert.Equal(ErrorCodes.InternalError, EnvelopeCode(() => RunJob(new TemplateScaffoldPlugin(),
            ("options", """{"boundTable":"account","style":"letter"}"""))));
    }

    // ---- rules, branches and error paths ----

    [Fact]
    public void TemplateFromRow_gives_a_pdf_when_asked()
    {
        var (outputs, _) = RunJob(new TemplateFromRowPlugin(),
            ("TemplateId", TemplateId), ("RowId", Contoso), ("options", """{"outputFormat":"pdf"}"""));

        Assert.Equal("Account Sheet.pdf", outputs["OutFileName"]);
        // The short template renders to a single PDF page.
        Assert.Equal(1, PdfPages(Out(outputs)));
    }

    [Fact]
    public void An_inactive_template_is_refused()
    {
        Assert.Equal(ErrorCodes.TemplateInactive, EnvelopeCode(() => RunJob(new TemplateFromRowPlugin(),
            ("TemplateId", InactiveTemplateId), ("RowId", Contoso))));
    }

    [Fact]
    public void A_fetchXml_override_on_another_table_is_a_bound_table_mismatch()
    {
        // An override fetchXml must query the template's bound table.
        Assert.Equal(ErrorCodes.BoundTableMismatch, EnvelopeCode(() => RunJob(new TemplateFromRowPlugin(),
            ("TemplateId", TemplateId), ("RowId", Contoso),
            ("options", """{"fetchXml":"<fetch><entity name='contact'/></fetch>"}"""))));
    }

    [Fact]
    public void A_link_through_a_lookup_column_the_fetchXml_does_not_list_is_still_followed()
    {
        // The link runs through primarycontactid to Ada only, not through parentcustomerid.
        // Keeping the alias "contacts" lets the same template render it.
        var (outputs, _) = RunJob(new TemplateFromRowPlugin(), ("TemplateId", TemplateId), ("RowId", Contoso),
            ("options", """{"fetchXml":"<fetch><entity name='account'><attribute name='name'/><link-entity name='contact' from='contactid' to='primarycontactid' alias='contacts'><attribute name='fullname'/></link-entity></entity></fetch>"}"""));

        Assert.Equal("Account: Contoso\n- Ada Lovelace", DocxText(Out(outputs)));
    }

    [Fact]
    public void GenerateAndAttach_attaches_to_the_bound_row_under_template_and_primary_name()
    {
        var (outputs, service) = RunJob(new GenerateAndAttachPlugin(), ("TemplateId", TemplateId), ("RowId", Contoso));

        var note = Assert.Single(service.Rows("annotation"));
        Assert.Equal(outputs["AnnotationId"], note.Id.ToString());
        Assert.Equal(new Guid(Contoso), note.GetAttributeValue<EntityReference>("objectid").Id);
        // The file name is the template name, "_", the row's primary name and the extension; the
        // subject is the same without the extension.
        Assert.Equal("Account Sheet_Contoso.docx", note["filename"]);
        Assert.Equal("Account Sheet_Contoso", note["subject"]);
    }

    [Fact]
    public void GenerateAndAttach_note_text_needs_the_hidden_token_pattern_and_ends_in_the_envelope()
    {
        Assert.Equal(ErrorCodes.InternalError, EnvelopeCode(() => RunJob(new GenerateAndAttachPlugin(),
            ("TemplateId", TemplateId), ("RowId", Contoso), ("options", """{"noteText":"For {{account.name}}"}"""))));
    }

    [Fact]
    public void TemplateBatch_pdf_merges_the_rows_pdfs_selected_by_fetchXml()
    {
        var (outputs, _) = RunJob(new TemplateBatchPlugin(), ("TemplateId", TemplateId),
            ("options", """{"batchOutput":"pdf","fileNameField":"account.name","fetchXml":"<fetch><entity name='account'/></fetch>"}"""));

        Assert.Equal("Account Sheet.pdf", outputs["OutFileName"]);
        // One page per account: two rows give two pages. fileNameField names each row's file after
        // its account name.
        Assert.Equal(2, PdfPages(Out(outputs)));
        Assert.Equal(new[] { "Contoso.pdf", "Fabrikam.pdf" },
            JsonDocument.Parse((string)outputs["Meta"]).RootElement.GetProperty("FileNames").EnumerateArray().Select(e => e.GetString()));
    }

    [Fact]
    public void Batch_stops_when_the_time_budget_is_spent_and_names_valid_outputs()
    {
        var rows = new[] { Guid.NewGuid() };
        // The render step returns a fixed document, so only the orchestrator's own checks decide
        // the outcome.
        TemplateBatchDocument Render(Guid id, int i) => new("a.docx", new byte[] { 1 }, "x");

        // The clock reports 91 seconds, already beyond the time budget.
        var late = Assert.Throws<SolneTorException>(() => TemplateBatchOrchestrator.Execute(
            rows, Render, () => TimeSpan.FromSeconds(91), TemplateBatchLimits.TimeBudget, 25, "zip", "T"));
        Assert.Equal("BATCH_TIME_BUDGET_EXCEEDED", late.Code);

        // With zero elapsed time the budget passes, so only the output check fails: "mergedPdf" is
        // not an accepted value.
        var bad = Assert.Throws<SolneTorException>(() => TemplateBatchOrchestrator.Execute(
            rows, Render, () => TimeSpan.Zero, TemplateBatchLimits.TimeBudget, 25, "mergedPdf", "T"));
        Assert.EndsWith("valid values are: zip, pdf.", bad.Message);
    }
}
