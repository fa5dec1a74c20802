using System.Text.Json;
using Microsoft.Xrm.Sdk;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.IO;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SolneTor.Core.Envelope;
using SolneTor.Core.Pdf;
using SolneTor.Core.Pdf.Fonts;
using SolneTor.Core.PdfExtras;
using SolneTor.Core.Provenance;
using SolneTor.DataverseHost;
using SolneTor.Plugins.CustomApis;
using PigDocument = UglyToad.PdfPig.PdfDocument;

namespace SolneTor.Tests;

public class PdfTests
{
    private static ParameterCollection Run(IPlugin plugin, params (string Name, string Value)[] inputs) => PluginRun.Run(plugin, inputs);

    private static string ErrorCode(IPlugin plugin, params (string Name, string Value)[] inputs) => PluginRun.ErrorCode(plugin, inputs);

    /// <summary>
    /// These are the three inputs every single-file plug-in reads. Options default to an empty JSON
    /// object, so the options parameter is never absent.
    /// </summary>
    private static (string, string)[] In(byte[] pdf, object? options = null, string name = "in.pdf")
        => new[] { ("fileName", name), ("fileContentBase64", Convert.ToBase64String(pdf)), ("options", JsonSerializer.Serialize(options ?? new { })) };

    private static byte[] Out(ParameterCollection output) => Convert.FromBase64String((string)output["OutFileContent"]);

    private static JsonElement Result(ParameterCollection output) => JsonDocument.Parse((string)output["Result"]).RootElement;

    // Page n is (200 + n) pt wide and reads "Page n", so widths show the page order.
    internal static byte[] Pdf(int pages, Action<PdfDocument>? more = null)
    {
        // Must run before the first XFont is created, because PDFsharp resolves font families only
        // through the registered resolver.
        SolneTorFontResolver.EnsureRegistered();
        var doc = new PdfDocument();
        for (int n = 1; n <= pages; n++)
        {
            var page = doc.AddPage();
            page.Width = XUnit.FromPoint(200 + n);
            page.Height = XUnit.FromPoint(300);
            // Disposing the graphics at the end of each pass releases the page before the next
            // one, so the callback can draw on it again.
            using var gfx = XGraphics.FromPdfPage(page);
            gfx.DrawString($"Page {n}", new XFont(SolneTorFontResolver.FamilyName, 12), XBrushes.Black, 20, 40);
        }
        // Runs after all pages exist but before saving, so callers can add fields, images or
        // document info.
        more?.Invoke(doc);
        using var ms = new MemoryStream();
        // Passing false leaves the stream open, so ToArray can still read it.
        doc.Save(ms, false);
        return ms.ToArray();
    }

    // One text field "name" and one checkbox "agree" on page 1.
    private static byte[] FormPdf() => Pdf(1, doc =>
    {
        // Each dictionary is both the form field (/FT, /T) and its widget annotation. It is added
        // as an indirect object so it has a Reference for the arrays below.
        PdfDictionary Field(string type, string name, int y)
        {
            var f = new PdfDictionary(doc);
            f.Elements["/Type"] = new PdfName("/Annot");
            f.Elements["/Subtype"] = new PdfName("/Widget");
            f.Elements["/FT"] = new PdfName(type);
            f.Elements["/T"] = new PdfString(name);
            f.Elements["/Rect"] = new PdfRectangle(new XRect(20, y, 150, 20));
            doc.Internals.AddObject(f);
            return f;
        }
        var text = Field("/Tx", "name", 100);
        var box = Field("/Btn", "agree", 150);
        // The checkbox starts with /V and /AS both /Off. Its /AP /N dictionary names a /Yes state,
        // so filling has an on-state to switch to.
        box.Elements["/V"] = box.Elements["/AS"] = new PdfName("/Off");
        var states = new PdfDictionary(doc);
        states.Elements["/Yes"] = new PdfDictionary(doc);
        states.Elements["/Off"] = new PdfDictionary(doc);
        var ap = new PdfDictionary(doc);
        ap.Elements["/N"] = states;
        box.Elements["/AP"] = ap;
        // The same references go into the page's /Annots and the form's /Fields, so the widgets
        // are drawn and the form lists the fields.
        doc.Pages[0].Elements["/Annots"] = new PdfArray(doc, text.Reference!, box.Reference!);
        var form = new PdfDictionary(doc);
        form.Elements["/Fields"] = new PdfArray(doc, text.Reference!, box.Reference!);
        doc.Internals.AddObject(form);
        // Linking /AcroForm from the catalog is what makes this a form; a plain Pdf(1) has none
        // and fails extraction.
        doc.Internals.Catalog.Elements["/AcroForm"] = form.Reference!;
    });

    private static byte[] Secured(byte[] pdf, string owner, string? user)
        => PdfSecureOperation.Execute(new FileInput("in.pdf", pdf), new PdfSecureOptions(owner, user)).Content;

    private static int[] Widths(byte[] pdf)
    {
        using var doc = PigDocument.Open(pdf);
        // Pages are whole points wide, so the int cast is exact.
        return doc.GetPages().Select(p => (int)p.Width).ToArray();
    }

    private static int[][] OutFileWidths(ParameterCollection output)
        => JsonDocument.Parse((string)output["OutFiles"]).RootElement.EnumerateArray()
            .Select(f => Widths(Convert.FromBase64String(f.GetProperty("Content").GetString()!))).ToArray();

    [Fact]
    public void PdfMerge_appends_the_files_in_order_with_the_trial_mark()
    {
        var files = JsonSerializer.Serialize(new[]
        {
            new { name = "a.pdf", content = Convert.ToBase64String(Pdf(2)) },
            new { name = "b.pdf", content = Convert.ToBase64String(Pdf(1)) },
        });
        var merged = Out(Run(new PdfMergePlugin(), ("files", files)));

        // 201 and 202 come from a.pdf and 201 from b.pdf, proving input order is kept.
        Assert.Equal(new[] { 201, 202, 201 }, Widths(merged));
        using var doc = PigDocument.Open(merged);
        // The trial mark is on the last page too, not only the first.
        Assert.Contains("TRIAL", doc.GetPage(3).Text);
    }

    [Fact]
    public void PdfSplit_cuts_every_n_pages_and_refuses_a_range_past_the_end()
    {
        var parts = OutFileWidths(Run(new PdfSplitPlugin(), In(Pdf(5), new { everyN = 2 })));
        // Five pages in chunks of two give [1,2], [3,4], [5]; the last part is shorter.
        Assert.Equal(new[] { new[] { 201, 202 }, new[] { 203, 204 }, new[] { 205 } }, parts);

        // Page 9 is past the end of a three-page file, so the whole request is refused rather than
        // clamped.
        Assert.Equal(ErrorCodes.InvalidPageRange, ErrorCode(new PdfSplitPlugin(), In(Pdf(3), new { ranges = "1,2-9" })));
    }

    [Fact]
    public void PdfSplit_with_a_chunk_size_near_int_max_gives_one_part()
    {
        // Covers a chunk size where adding it to a page index would pass int.MaxValue. The result
        // must be one part with all three pages.
        var parts = PdfSplitOperation.Execute(new FileInput("in.pdf", Pdf(3)), new PdfSplitOptions(EveryN: int.MaxValue));

        Assert.Equal(new[] { 201, 202, 203 }, Widths(Assert.Single(parts).Content));
    }

    [Fact]
    public void PdfPages_reorders_and_refuses_a_page_listed_twice()
    {
        // "3,1-2" expands to 3, 1, 2.
        var reordered = Out(Run(new PdfPagesPlugin(), In(Pdf(3), new { operation = "reorder", newOrder = "3,1-2" })));
        Assert.Equal(new[] { 203, 201, 202 }, Widths(reordered));

        // Every page is present, but page 3 appears twice, so the order is refused.
        Assert.Equal(ErrorCodes.InvalidPageRange,
            ErrorCode(new PdfPagesPlugin(), In(Pdf(3), new { operation = "reorder", newOrder = "3,1,2,3" })));
    }

    [Fact]
    public void PdfPageInfo_refuses_unlicensed_and_reports_the_unrotated_size_and_rotation()
    {
        // The plug-in enforces the utility licence; the direct operation calls below do not go
        // through that gate.
        Assert.Equal(ErrorCodes.UtilityLicenseRequired, ErrorCode(new PdfPageInfoPlugin(), In(Pdf(1))));

        var pdf = Pdf(2, doc => doc.Pages[1].Rotate = 90);
        var info = PdfPageInfoOperation.Execute(new FileInput("in.pdf", pdf), null);
        // Page 2 reports its unrotated size, 202 by 300, with the 90-degree rotation as a separate
        // value.
        Assert.Equal(new PdfPageInfo(2, 202, 300, 90), info.Pages[1]);

        var ex = Assert.Throws<SolneTorException>(() =>
            PdfPageInfoOperation.Execute(new FileInput("in.pdf", Secured(pdf, "own", "usr")), "bad"));
        Assert.Equal(ErrorCodes.WrongPassword, ex.Code);
    }

    [Fact]
    public void PdfFormFill_values_survive_the_trial_mark_and_PdfFormExtract_reads_them()
    {
        var filled = Out(Run(new PdfFormFillPlugin(),
            In(FormPdf(), new { textFields = new { name = "Ada" }, checkboxFields = new { agree = true } })));

        // Extraction reads the filled output, so the values must survive the trial mark added
        // after filling.
        var result = Result(Run(new PdfFormExtractPlugin(), In(filled)));
        Assert.Equal("Ada", result.GetProperty("textFields").GetProperty("name").GetString());
        Assert.True(result.GetProperty("checkboxFields").GetProperty("agree").GetBoolean());
        using (var doc = PigDocument.Open(filled))
            Assert.Contains("TRIAL", doc.GetPage(1).Text);

        // An unknown field name is refused instead of ignored.
        Assert.Equal(ErrorCodes.InvalidInput,
            ErrorCode(new PdfFormFillPlugin(), In(FormPdf(), new { textFields = new { nope = "x" } })));
        // A file with no AcroForm fails with the library-level code.
        Assert.Equal("PdfSharp.AcroFormNotSupported", ErrorCode(new PdfFormExtractPlugin(), In(Pdf(1))));
    }

    [Fact]
    public void PdfFlatten_makes_the_fields_read_only_and_keeps_their_values()
    {
        var filled = PdfFormFillOperation.Execute(new FileInput("in.pdf", FormPdf()),
            new PdfFormFillOptions(new Dictionary<string, string> { ["name"] = "Ada" })).Content;

        // Import mode is enough to read the fields and their flags.
        var flat = PdfReader.Open(new MemoryStream(Out(Run(new PdfFlattenPlugin(), In(filled)))), PdfDocumentOpenMode.Import);
        var field = (PdfTextField)flat.AcroForm.Fields["name"]!;
        Assert.True(field.ReadOnly);
        Assert.Equal("Ada", field.Text);
    }

    [Fact]
    public void PdfMetadata_set_keeps_creator_and_creation_date_through_the_trial_mark()
    {
        var source = Pdf(2, doc =>
        {
            doc.Info.Creator = "Maker";
            // Noon on a mid-month day keeps the year intact under any time-zone shift, so checking
            // the year alone is stable.
            doc.Info.CreationDate = new DateTime(2001, 2, 3, 12, 0, 0);
        });
        var updated = Out(Run(new PdfMetadataPlugin(), In(source, new { mode = "set", title = "Report", author = "Ada" })));

        var meta = Result(Run(new PdfMetadataPlugin(), In(updated)));
        Assert.Equal("Report", meta.GetProperty("title").GetString());
        Assert.Equal("Ada", meta.GetProperty("author").GetString());
        Assert.Equal("Maker", meta.GetProperty("creator").GetString());
        Assert.Equal(2001, meta.GetProperty("creationDate").GetDateTime().Year);
        Assert.Equal(2, meta.GetProperty("pageCount").GetInt32());
    }

    [Fact]
    public void PdfSecure_locks_with_a_password_PdfUnlock_opens_and_refuses_a_wrong_one()
    {
        var locked = Out(Run(new PdfSecurePlugin(), In(Pdf(2), new { ownerPassword = "own", userPassword = "usr" })));
        // A user password is set, so opening without one fails.
        Assert.ThrowsAny<Exception>(() => PigDocument.Open(locked));

        var unlocked = Out(Run(new PdfUnlockPlugin(), In(locked, new { password = "usr" })));
        Assert.Equal(new[] { 201, 202 }, Widths(unlocked));

        // Here a wrong password surfaces as OpenFailed, not as WrongPassword.
        Assert.Equal("PdfSharp.OpenFailed", ErrorCode(new PdfUnlockPlugin(), In(locked, new { password = "bad" })));
    }

    [Fact]
    public void PdfWatermark_expands_page_tokens_and_refuses_an_opacity_above_one()
    {
        // {page} and {pageCount} expand per page, so page 2 of 3 reads "2/3".
        var marked = Out(Run(new PdfWatermarkPlugin(), In(Pdf(3), new { text = "{page}/{pageCount}", anchor = "topLeft" })));

        using (var doc = PigDocument.Open(marked))
            Assert.Contains("2/3", doc.GetPage(2).Text);
        // Opacity must be within 0 to 1; a value of 2 is refused with the input error code.
        Assert.Equal("SolneTor.Input", ErrorCode(new PdfWatermarkPlugin(), In(Pdf(1), new { text = "x", opacity = 2 })));
    }

    [Fact]
    public void PdfExtractImages_returns_every_embedded_image_and_refuses_a_wrong_password()
    {
        using var png = new MemoryStream();
        using var grey = new MemoryStream();
        using var jpeg = new MemoryStream();
        // Three sources: an RGBA PNG, a greyscale PNG and a JPEG.
        using (var image = new Image<Rgba32>(8, 6, new Rgba32(255, 0, 0)))
            image.SaveAsPng(png);
        using (var image = new Image<L8>(8, 6, new L8(90)))
            image.SaveAsPng(grey);
        using (var image = new Image<Rgba32>(16, 16))
        {
            image[3, 5] = new Rgba32(0, 0, 255);
            image.SaveAsJpeg(jpeg);
        }
        var pdf = Pdf(1, doc =>
        {
            using var gfx = XGraphics.FromPdfPage(doc.Pages[0]);
            gfx.DrawImage(XImage.FromStream(new MemoryStream(png.ToArray())), 20, 60, 80, 60);
            gfx.DrawImage(XImage.FromStream(new MemoryStream(grey.ToArray())), 20, 130, 80, 60);
            gfx.DrawImage(XImage.FromStream(new MemoryStream(jpeg.ToArray())), 20, 200, 60, 60);
        });

        var images = PdfExtractImagesOperation.Execute(new FileInput("in.pdf", pdf)).Images;
        Assert.Equal(3, images.Count);
        // Names follow page-N-image-M, followed by an extension.
        Assert.StartsWith("page-1-image-1.", images[0].FileName);
        // The JPEG bytes come back exactly, and it is the only image typed
        // application/octet-stream.
        Assert.Equal(jpeg.ToArray(), images.Single(i => i.ContentType == "application/octet-stream").Content);

        var ex = Assert.Throws<SolneTorException>(() =>
            PdfExtractImagesOperation.Execute(new FileInput("in.pdf", Secured(pdf, "own", "usr")), "bad"));
        // This operation reports a wrong password as PASSWORD_REQUIRED.
        Assert.Equal("PASSWORD_REQUIRED", ex.Code);
    }

    [Fact]
    public void CompareText_reports_the_added_page_line_and_identical_texts()
    {
        var a = new FileInput("a.pdf", Pdf(2));
        var b = new FileInput("b.pdf", Pdf(3));

        var diff = CompareTextOperation.Execute(a, b);
        Assert.False(diff.Identical);
        // Lines are compared in order: pages 1 and 2 match, and page 3's line is added.
        Assert.Equal(new[] { "=", "=", "+" }, diff.Diff.Select(d => d.Op));
        Assert.Equal("Page 3", diff.Diff[2].Text);
        Assert.True(CompareTextOperation.Execute(a, a).Identical);

        // The second input is not a PDF, so the comparison is refused on format.
        var ex = Assert.Throws<SolneTorException>(() => CompareTextOperation.Execute(a, new FileInput("b.txt", new byte[] { 1 })));
        Assert.Equal("UNSUPPORTED_FORMAT", ex.Code);
    }

    [Fact]
    public void CompareText_lists_a_changed_line_as_removed_then_added()
    {
        var docB = Pdf(2, doc =>
        {
            using var gfx = XGraphics.FromPdfPage(doc.Pages[0]);
            // The extra "!" changes page 1's line while page 2 stays the same.
            gfx.DrawString("!", new XFont(SolneTorFontResolver.FamilyName, 12), XBrushes.Black, 100, 40);
        });

        var diff = CompareTextOperation.Execute(new FileInput("a.pdf", Pdf(2)), new FileInput("b.pdf", docB)).Diff;
        // A changed line is listed as the old line removed, then the new line added, ahead of the
        // unchanged page.
        Assert.Equal(new[] { "-", "+", "=" }, diff.Select(d => d.Op));
        Assert.Equal("Page 1", diff[0].Text);
    }

    [Fact]
    public void ExtractText_returns_each_page_and_refuses_an_encrypted_pdf_without_password()
    {
        var result = Result(Run(new ExtractTextPlugin(), In(Pdf(2))));

        Assert.Equal(new[] { "Page 1", "Page 2" }, result.GetProperty("pagesText").EnumerateArray().Select(p => p.GetString()));
        // fullText joins the pages with a single "\n".
        Assert.Equal("Page 1\nPage 2", result.GetProperty("fullText").GetString());
        // No password at all on an encrypted file also gives WrongPassword.
        Assert.Equal(ErrorCodes.WrongPassword, ErrorCode(new ExtractTextPlugin(), In(Secured(Pdf(1), "own", "usr"))));
    }

    [Fact]
    public void Provenance_stamp_rebuilds_an_owner_protected_pdf()
    {
        var info = new ProvenanceInfo("T1", "Invoice", "3", "u1", null, new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc), "1.0");

        // Only an owner password is set, so the file opens without a password but stays protected;
        // stamping must still keep both pages.
        var stamped = PdfProvenanceStamper.Stamp(Secured(Pdf(2), "own", null), info);

        var doc = PdfReader.Open(new MemoryStream(stamped), PdfDocumentOpenMode.Import);
        // The template id is read back from the document Info dictionary.
        Assert.Equal("T1", doc.Info.Elements.GetString(SolneTorProvenanceKeys.Pdf.TemplateId));
        Assert.Equal(2, doc.PageCount);
    }
}
