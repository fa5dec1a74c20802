using System.Text.Json;
using ClosedXML.Excel;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Xrm.Sdk;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SolneTor.Core.DocxUtils;
using SolneTor.Core.Envelope;
using SolneTor.Core.Pptx;
using SolneTor.Core.Templating;
using SolneTor.DataverseHost;
using SolneTor.Plugins.CustomApis;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using P = DocumentFormat.OpenXml.Presentation;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace SolneTor.Tests;

/// <summary>
/// Templating jobs run unlicensed through their plug-ins on the in-memory Dataverse (outputs carry
/// the trial mark); the DOCX utilities sit behind UtilityGate and are tried on their core operations.
/// </summary>
public class TemplatingTests
{
    // ---- helpers: inputs made here; '|' splits a paragraph into runs ----

    private static byte[] Docx(params string[] paragraphs)
    {
        using var ms = new MemoryStream();
        // The inner using closes the package first, so its parts are flushed into the stream
        // before ToArray.
        using (var doc = WordprocessingDocument.Create(ms, WordprocessingDocumentType.Document))
        {
            // Preserve keeps the leading and trailing spaces of a run, which a split token like
            // "Hello {{na|me}}" depends on.
            doc.AddMainDocumentPart().Document = new Document(new Body(paragraphs.Select(p => new W.Paragraph(
                p.Split('|').Select(t => new W.Run(new W.Text(t) { Space = SpaceProcessingModeValues.Preserve }))))));
        }
        return ms.ToArray();
    }

    private static string DocxText(byte[] docx)
    {
        using var doc = WordprocessingDocument.Open(new MemoryStream(docx), false);
        // Each paragraph becomes one line, so paragraphs that held only block tags come out as
        // empty lines.
        return string.Join("\n", doc.MainDocumentPart!.Document!.Body!.Elements<W.Paragraph>().Select(p => p.InnerText));
    }

    private static byte[] Png(int width, int height)
    {
        using var image = new Image<Rgba32>(width, height);
        using var ms = new MemoryStream();
        image.SaveAsPng(ms);
        return ms.ToArray();
    }

    private static FileInput File(string name, byte[] content) => new(name, content);

    private static ParameterCollection Run(IPlugin plugin, params (string Name, string Value)[] inputs) => PluginRun.Run(plugin, inputs);

    private static string EnvelopeCode(Action act) => PluginRun.ErrorCode(act);

    private static byte[] Out(ParameterCollection outputs) => Convert.FromBase64String((string)outputs["OutFileContent"]);

    // ---- TemplateDocx ----

    private static (string, string)[] DocxJob(string outputFormat) => new[]
    {
        ("fileName", "offer.docx"),
        ("fileContentBase64", Convert.ToBase64String(Docx(
            "Hello {{na|me}}",
            "Triple {{{ name }}}",
            "{{#each items}}",
            "- {{title}}",
            "{{/each}}",
            "{{#if vip}}VIP{{/if}}{{#unless vip}}regular{{/unless}} customer",
            "Total: {{amount:N2}}",
            "{{image logo width='20mm'}}|{{image logo}}"))),
        ("dataJson", """{"name":"Ada","items":[{"title":"A"},{"title":"B"}],"vip":true,"amount":1234.5}"""),
        ("options", $"{{\"outputFormat\":\"{outputFormat}\",\"images\":{{\"logo\":\"{Convert.ToBase64String(Png(40, 20))}\"}}}}"),
    };

    [Fact]
    public void TemplateDocx_fills_fields_loop_condition_format_and_images_and_carries_the_trial_mark()
    {
        var outputs = Run(new TemplateDocxPlugin(), DocxJob("docx"));

        var docx = Out(outputs);
        Assert.Equal("offer.docx", outputs["OutFileName"]);
        // Empty lines are dropped because the block-tag paragraphs render empty.
        Assert.Equal("Hello Ada\nTriple Ada\n- A\n- B\nVIP customer\nTotal: 1,234.50", string.Join("\n",
            DocxText(docx).Split('\n').Where(l => l.Length > 0)));

        using var doc = WordprocessingDocument.Open(new MemoryStream(docx), false);
        // 40x20 px: width='20mm' (single-quoted) gives 20x10 mm; no size gives the 50 mm default.
        var extents = doc.MainDocumentPart!.Document!.Body!.Descendants<DW.Extent>()
            .Select(e => (e.Cx!.Value, e.Cy!.Value)).ToList();
        // At 36000 EMU per mm, 20x10 mm is 720000x360000, and the 50 mm default at the image's 2:1
        // ratio is 50x25 mm, or 1800000x900000.
        Assert.Equal(new[] { (720000L, 360000L), (1800000L, 900000L) }, extents);
        // The trial mark goes into a header part, not into the body text.
        Assert.Contains(doc.MainDocumentPart.HeaderParts, h => h.Header!.InnerText.Contains("SOLNETOR TRIAL"));
    }

    [Fact]
    public void TemplateDocx_gives_pdf_when_asked()
    {
        var outputs = Run(new TemplateDocxPlugin(), DocxJob("pdf"));

        Assert.Equal("offer.pdf", outputs["OutFileName"]);
        Assert.Equal("application/pdf", outputs["OutContentType"]);
        Assert.StartsWith("%PDF", System.Text.Encoding.ASCII.GetString(Out(outputs), 0, 4));
    }

    [Fact]
    public void TemplateDocx_reads_builtins_beside_caller_fields_numeric_strings_and_text_boxes()
    {
        // Built-ins are merged under an underscore prefix, so the caller's own "date" is kept. The
        // string "1.5" still formats as a number.
        var data = BuiltInTokens.Merge(JsonDocument.Parse("""{"date":"mine","rate":"1.5","name":"Ada"}""").RootElement,
            new BuiltInTokenContext(new DateTime(2026, 5, 4, 10, 0, 0)));
        Assert.Equal("2026-05-04 mine 1.50", DocxText(TemplateDocxOperation.Execute(File("t.docx", Docx("{{_date}} {{date}} {{rate:N2}}")), data).Content));

        // A text box inside a paragraph keeps its own tokens apart from the paragraph's.
        byte[] template;
        using (var ms = new MemoryStream())
        {
            using (var doc = WordprocessingDocument.Create(ms, WordprocessingDocumentType.Document))
            {
                var box = new W.Run(new W.Picture(new DocumentFormat.OpenXml.Vml.Shape(new DocumentFormat.OpenXml.Vml.TextBox(
                    new W.TextBoxContent(new W.Paragraph(new W.Run(new W.Text("Box {{name}}"))))))));
                // The outer token is split around the text-box run. The expected text shows the
                // outer field filled before the box's own text, with the box not merged into it.
                doc.AddMainDocumentPart().Document = new Document(new Body(new W.Paragraph(
                    new W.Run(new W.Text("Outer {{na") { Space = SpaceProcessingModeValues.Preserve }), box, new W.Run(new W.Text("me}}")))));
            }
            template = ms.ToArray();
        }
        Assert.Equal("Outer AdaBox Ada", DocxText(TemplateDocxOperation.Execute(File("t.docx", template), data).Content));
    }

    [Fact]
    public void Template_blocks_report_unclosed_stray_and_mismatched_tags()
    {
        string Code(params string[] paragraphs) => Assert.Throws<SolneTorException>(() => TemplateDocxOperation.Execute(
            File("t.docx", Docx(paragraphs)), JsonDocument.Parse("""{"items":[],"x":1}""").RootElement)).Code;

        // The each block is never closed.
        Assert.Equal(ErrorCodes.TemplateUnclosedBlock, Code("{{#each items}}", "{{x}}"));
        // A close tag appears with no block open.
        Assert.Equal(ErrorCodes.TemplateStrayCloseTag, Code("{{x}}{{/if}}"));
        // An if block is closed by /each.
        Assert.Equal(ErrorCodes.TemplateMismatchedBlock, Code("{{#if x}}", "{{/each}}"));
    }

    [Fact]
    public void TemplateDocx_missing_field_fails_unless_blank_policy()
    {
        var template = File("t.docx", Docx("a{{missing}}b"));
        var data = JsonDocument.Parse("{}").RootElement;

        Assert.Equal(ErrorCodes.TemplateFieldMissing,
            Assert.Throws<SolneTorException>(() => TemplateDocxOperation.Execute(template, data)).Code);
        // Under the blank policy the token is removed, leaving the text on both sides.
        Assert.Equal("ab", DocxText(TemplateDocxOperation.Execute(template, data, new TemplateDocxOptions(OnMissing: "blank")).Content));
    }

    // ---- TemplateXlsx ----

    [Fact]
    public void TemplateXlsx_fills_cells_repeats_the_rows_range_and_widens_totals()
    {
        byte[] template;
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("Sheet1");
            ws.Cell("A1").Value = "Report {{title}}";
            ws.Cell("A3").Value = "{{name}}";
            ws.Cell("B3").Value = "{{qty}}";
            ws.Cell("B5").FormulaA1 = "SUM(B3:B3)";
            // The defined name matches the data key "rows"; its one-row range is the row repeated
            // for each item.
            wb.DefinedNames.Add("rows", ws.Range("A3:B3"));
            using var ms = new MemoryStream();
            wb.SaveAs(ms);
            template = ms.ToArray();
        }

        var outputs = Run(new TemplateXlsxPlugin(),
            ("fileName", "r.xlsx"), ("fileContentBase64", Convert.ToBase64String(template)),
            ("dataJson", """{"title":"Q1","rows":[{"name":"x","qty":2},{"name":"y","qty":3}]}"""));

        using var result = new XLWorkbook(new MemoryStream(Out(outputs)));
        var sheet = result.Worksheet("Sheet1");
        // Row 1 is the trial banner; the template moved down one row.
        Assert.Contains("TRIAL", sheet.Cell("A1").GetString());
        Assert.Equal("Report Q1", sheet.Cell("A2").GetString());
        // The banner moves everything down one row: template row 3 becomes row 4, and the two
        // items fill rows 4 and 5.
        Assert.Equal(new object[] { "x", 2m, "y", 3m },
            new object[] { sheet.Cell("A4").GetString(), sheet.Cell("B4").GetValue<decimal>(), sheet.Cell("A5").GetString(), sheet.Cell("B5").GetValue<decimal>() });
        // The total moves from B5 to B6 for the banner and to B7 for the extra row, and its range
        // widens to cover both item rows.
        Assert.Equal("SUM(B4:B5)", sheet.Cell("B7").FormulaA1);
    }

    // ---- TemplatePptx ----

    [Fact]
    public void TemplatePptx_fills_a_slide_and_carries_the_trial_mark()
    {
        var template = Deck(_ => { }, new[] { "Hello {{na|me}}!" });

        var outputs = Run(new TemplatePptxPlugin(),
            ("fileName", "d.pptx"), ("fileContentBase64", Convert.ToBase64String(template)),
            ("dataJson", """{"name":"Ada"}"""));

        using var result = PresentationDocument.Open(new MemoryStream(Out(outputs)), false);
        var texts = result.PresentationPart!.SlideParts.Single().Slide!.Descendants<A.Paragraph>().Select(p => p.InnerText).ToList();
        Assert.Contains("Hello Ada!", texts);
        Assert.Contains(texts, t => t.Contains("SOLNETOR TRIAL"));
        Assert.Equal(1, JsonDocument.Parse((string)outputs["Meta"]).RootElement.GetProperty("slideCount").GetInt32());
    }

    /// <summary>
    /// A shape tree has to start with the group's non-visual and group shape properties before any
    /// shape; id 1 is taken by the tree itself.
    /// </summary>
    private static P.ShapeTree Tree(params OpenXmlElement[] shapes) => new(new OpenXmlElement[]
    {
        new P.NonVisualGroupShapeProperties(new P.NonVisualDrawingProperties { Id = 1, Name = "" },
            new P.NonVisualGroupShapeDrawingProperties(), new ApplicationNonVisualDrawingProperties()),
        new GroupShapeProperties(),
    }.Concat(shapes));

    /// <summary>A deck of one text shape a slide, a paragraph for each string ('|' splits runs).</summary>
    private static byte[] Deck(Action<SlidePart[]> extra, params string[][] slides)
    {
        using var ms = new MemoryStream();
        using (var deck = PresentationDocument.Create(ms, PresentationDocumentType.Presentation))
        {
            var part = deck.AddPresentationPart();
            var parts = slides.Select(paragraphs =>
            {
                var slide = part.AddNewPart<SlidePart>();
                slide.Slide = new Slide(new CommonSlideData(Tree(new P.Shape(
                    new P.NonVisualShapeProperties(new P.NonVisualDrawingProperties { Id = 2, Name = "Title" },
                        new P.NonVisualShapeDrawingProperties(), new ApplicationNonVisualDrawingProperties()),
                    new P.ShapeProperties(),
                    new P.TextBody(new OpenXmlElement[] { new A.BodyProperties() }.Concat(paragraphs.Select(p =>
                        new A.Paragraph(p.Split('|').Select(t => new A.Run(new A.Text(t)))))))))));
                return slide;
            }).ToArray();
            // Runs while the slide parts exist but before the presentation is written, so tests
            // can add notes or links to them.
            extra(parts);
            // Slide ids start at 256, the lowest value the PresentationML schema allows. The slide
            // size is 10x7.5 in, given in EMU.
            part.Presentation = new Presentation(
                new SlideIdList(parts.Select((slide, i) => new SlideId { Id = (uint)(256 + i), RelationshipId = part.GetIdOfPart(slide) })),
                new SlideSize { Cx = 9144000, Cy = 6858000 }, new NotesSize { Cx = 6858000, Cy = 9144000 });
        }
        return ms.ToArray();
    }

    [Fact]
    public void TemplatePptx_repeats_a_slide_range_with_its_own_notes_and_links_and_refuses_blocks_sharing_a_slide()
    {
        var template = Deck(slides =>
        {
            var notes = slides[0].AddNewPart<NotesSlidePart>();
            notes.NotesSlide = new NotesSlide(new CommonSlideData(Tree()));
            // The notes slide points back to its slide; every copy's notes must point to that
            // copy, not to the template slide.
            notes.AddPart(slides[0]);
            var link = slides[0].AddHyperlinkRelationship(new Uri("https://example.com/"), true);
            // Puts a click link on the slide's last run, "Item {{x}}", so each copy has to carry
            // its own link relationship.
            slides[0].Slide!.Descendants<A.Run>().Last().InsertAt(new A.RunProperties(new A.HyperlinkOnClick { Id = link.Id }), 0);
        }, new[] { "{{#each items}}", "Item {{x}}" }, new[] { "end", "{{/each}}" });
        var data = JsonDocument.Parse("""{"items":[{"x":"p"},{"x":"q"}]}""").RootElement;

        using var deck = PresentationDocument.Open(new MemoryStream(TemplatePptxOperation.Execute(File("d.pptx", template), data).Content), false);
        var slides = deck.PresentationPart!.Presentation!.SlideIdList!.Elements<SlideId>()
            .Select(id => (SlidePart)deck.PresentationPart.GetPartById(id.RelationshipId!.Value!)).ToList();
        // The paragraphs holding the block tags render empty, so only "Item p" and "end" stay as
        // each slide's text.
        Assert.Equal(new[] { "Item p", "end", "Item q", "end" }, slides.Select(s => s.Slide!.InnerText));
        foreach (var slide in new[] { slides[0], slides[2] })
        {
            Assert.Same(slide, slide.NotesSlidePart!.GetPartsOfType<SlidePart>().Single());
            var linkId = slide.Slide!.Descendants<A.HyperlinkOnClick>().Single().Id!.Value!;
            Assert.Equal("https://example.com/", slide.HyperlinkRelationships.Single(r => r.Id == linkId).Uri.ToString());
        }

        // Slide 2 both closes block a and opens block b; a slide shared by two blocks is refused.
        var shared = Deck(_ => { }, new[] { "{{#each a}}" }, new[] { "{{/each}}", "{{#each b}}" }, new[] { "{{/each}}" });
        Assert.Equal(ErrorCodes.TemplateSyntaxError, Assert.Throws<SolneTorException>(() => TemplatePptxOperation.Execute(
            File("s.pptx", shared), JsonDocument.Parse("""{"a":[1],"b":[2]}""").RootElement)).Code);
    }

    // ---- ValidateTemplateTokens ----

    [Fact]
    public void ValidateTemplateTokens_suggests_for_a_misspelt_field_and_passes_a_good_template()
    {
        JsonElement Validate(params string[] paragraphs) => JsonDocument.Parse((string)Run(new ValidateTemplateTokensPlugin(),
            ("fileName", "t.docx"), ("fileContentBase64", Convert.ToBase64String(Docx(paragraphs))),
            ("options", """{"templateType":"docx","knownFields":["customer.name","items.price"]}"""))["Result"]).RootElement;

        // The misspelt path is reported as typed, with the nearest known field offered as the
        // suggestion.
        var bad = Validate("{{custmer.name}}");
        Assert.Equal(1, bad.GetProperty("unknownFieldCount").GetInt32());
        var field = bad.GetProperty("fields")[0];
        Assert.Equal("custmer.name", field.GetProperty("normalizedFieldPath").GetString());
        Assert.Equal("customer.name", field.GetProperty("suggestion").GetString());

        // The block form the renderer reads ({{#each}}) is the one the validator scopes by.
        var good = Validate("{{customer.name}}", "{{#each items}}", "{{price:N2}}", "{{/each}}");
        Assert.Equal(0, good.GetProperty("unknownFieldCount").GetInt32());
    }

    // ---- DOCX utilities (core operations; the plug-ins refuse without a licence) ----

    [Fact]
    public void Docx_utility_plugins_refuse_without_a_licence()
    {
        // The plug-ins check the licence first. The tests below call the operations directly,
        // which skips that check.
        Assert.Equal(ErrorCodes.UtilityLicenseRequired, EnvelopeCode(() => Run(new DocxFindReplacePlugin(),
            ("fileName", "t.docx"), ("fileContentBase64", Convert.ToBase64String(Docx("x"))),
            ("options", """{"find":"x","replace":"y"}"""))));
    }

    [Fact]
    public void DocxFindReplace_replaces_across_runs()
    {
        // "Wor|ld" is split across runs, and IgnoreCase also catches "world", which gives two
        // matches.
        var result = DocxFindReplaceOperation.Execute(File("t.docx", Docx("Hello Wor|ld, world")),
            new DocxFindReplaceOptions("world", "Earth", IgnoreCase: true));

        Assert.Equal(2, result.ReplacementCount);
        Assert.Equal("Hello Earth, Earth", DocxText(result.Content));
    }

    [Fact]
    public void DocxRedactPattern_masks_each_match_at_its_length()
    {
        // The match "555-1234" is split across runs and is 8 characters long, so it becomes 8 '#'.
        var result = DocxRedactPatternOperation.Execute(File("t.docx", Docx("Call 555-|1234 now")),
            new DocxRedactPatternOptions(@"\d{3}-\d{4}", RedactChar: '#'));

        Assert.Equal(1, result.RedactionCount);
        Assert.Equal("Call ######## now", DocxText(result.Content));
    }

    [Fact]
    public void DocxMerge_appends_documents_with_a_page_break_between()
    {
        var merged = DocxMergeOperation.Execute(new[] { File("a.docx", Docx("first")), File("b.docx", Docx("second")) }).Content;

        using var doc = WordprocessingDocument.Open(new MemoryStream(merged), false);
        var body = doc.MainDocumentPart!.Document!.Body!;
        // The empty middle line is the paragraph holding the page break.
        Assert.Equal("first\n\nsecond", DocxText(merged));
        Assert.Single(body.Descendants<Break>(), b => b.Type?.Value == BreakValues.Page);
    }

    [Fact]
    public void DocxMerge_keeps_list_definitions_ahead_of_list_instances()
    {
        static byte[] Listed(string text)
        {
            using var ms = new MemoryStream();
            using (var doc = WordprocessingDocument.Create(ms, WordprocessingDocumentType.Document))
            {
                var main = doc.AddMainDocumentPart();
                main.AddNewPart<NumberingDefinitionsPart>().Numbering = new Numbering(
                    new AbstractNum(new Level(new NumberingFormat { Val = NumberFormatValues.Bullet }) { LevelIndex = 0 }) { AbstractNumberId = 0 },
                    new NumberingInstance(new AbstractNumId { Val = 0 }) { NumberID = 1 });
                main.Document = new Document(new Body(new W.Paragraph(
                    new ParagraphProperties(new NumberingProperties(new NumberingLevelReference { Val = 0 }, new NumberingId { Val = 1 })),
                    new W.Run(new W.Text(text)))));
            }
            return ms.ToArray();
        }

        // Both inputs use abstractNum 0 and num 1, so the second document's list has to be
        // renumbered.
        var merged = DocxMergeOperation.Execute(new[] { File("a.docx", Listed("a")), File("b.docx", Listed("b")) }).Content;

        using var doc = WordprocessingDocument.Open(new MemoryStream(merged), false);
        var numbering = doc.MainDocumentPart!.NumberingDefinitionsPart!.Numbering!;
        // The numbering schema needs every abstractNum before any num, so the merged definitions
        // are grouped that way.
        Assert.Equal(new[] { "abstractNum", "abstractNum", "num", "num" }, numbering.ChildElements.Select(e => e.LocalName));
        // The second paragraph is moved to num 2, so it no longer shares the first document's
        // list.
        Assert.Equal(new[] { 1, 2 }, doc.MainDocumentPart.Document!.Body!.Descendants<NumberingId>().Select(n => n.Val!.Value));
    }

    [Fact]
    public void DocxSetProperties_sets_only_given_properties()
    {
        var result = DocxSetPropertiesOperation.Execute(File("t.docx", Docx("x")),
            new DocxSetPropertiesOptions(Title: "T", Author: "Ada", Comments: "c"));

        using var doc = WordprocessingDocument.Open(new MemoryStream(result.Content), false);
        var props = doc.PackageProperties;
        // Comments goes to Description, and Subject was not given, so it stays null.
        Assert.Equal(("T", "Ada", "c", (string?)null), (props.Title, props.Creator, props.Description, props.Subject));
    }

    [Fact]
    public void DocxWatermark_adds_a_vml_text_watermark_to_a_new_default_header()
    {
        var result = DocxWatermarkOperation.Execute(File("t.docx", Docx("body")), new DocxWatermarkOptions("DRAFT"));

        using var doc = WordprocessingDocument.Open(new MemoryStream(result.Content), false);
        var main = doc.MainDocumentPart!;
        var reference = main.Document!.Body!.Elements<SectionProperties>().Single().Elements<HeaderReference>().Single();
        var header = ((HeaderPart)main.GetPartById(reference.Id!.Value!)).Header!;
        Assert.Equal("DRAFT", header.Descendants<DocumentFormat.OpenXml.Vml.TextPath>().Single().String!.Value);
        Assert.Equal("21600,21600", header.Descendants<DocumentFormat.OpenXml.Vml.Shapetype>().Single().CoordinateSize!.Value);
    }
}
