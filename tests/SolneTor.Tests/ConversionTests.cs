using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Microsoft.Xrm.Sdk;
using SolneTor.Core.Envelope;
using SolneTor.Core.Pdf;
using SolneTor.Core.Rendering;
using SolneTor.Plugins.CustomApis;
using SolneTor.Plugins.Signing;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
using PigDocument = UglyToad.PdfPig.PdfDocument;
using SharpDocument = PdfSharp.Pdf.PdfDocument;

namespace SolneTor.Tests;

public class ConversionTests
{
    /// <summary>
    /// Runs a plugin that must fail and returns the JSON envelope carried in the exception message.
    /// The test fails if the plugin returns normally or the envelope's message is empty.
    /// </summary>
    private static JsonElement Envelope(IPlugin plugin, params (string Name, string Value)[] inputs)
    {
        var ex = Assert.Throws<InvalidPluginExecutionException>(() => PluginRun.Run(plugin, inputs));
        var root = JsonDocument.Parse(ex.Message).RootElement;
        Assert.False(string.IsNullOrEmpty(root.GetProperty("message").GetString()));
        return root;
    }

    /// <summary>
    /// The two inputs the file plugins read: the name, and the content as Base64.
    /// </summary>
    private static (string Name, string Value)[] File(string name, byte[] content)
        => new[] { ("fileName", name), ("fileContentBase64", Convert.ToBase64String(content)) };

    /// <summary>
    /// With a font, the run sets only the Ascii and HighAnsi slots; without one, the run has no
    /// properties.
    /// </summary>
    private static Paragraph Para(string text, string? font = null)
        => new(font == null ? new Run(new Text(text)) : new Run(new RunProperties(new RunFonts { Ascii = font, HighAnsi = font }), new Text(text)));

    // A DOCX with the given body; footer paragraphs, when given, become the default footer.
    private static byte[] Docx(Action<MainDocumentPart, Body> fill, params string[] footer)
    {
        using var ms = new MemoryStream();
        using (var doc = WordprocessingDocument.Create(ms, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            var main = doc.AddMainDocumentPart();
            var body = new Body();
            main.Document = new Document(body);
            fill(main, body);
            var sectPr = new SectionProperties();
            if (footer.Length > 0)
            {
                var part = main.AddNewPart<FooterPart>();
                part.Footer = new Footer(footer.Select(t => Para(t)));
                sectPr.Append(new FooterReference { Type = HeaderFooterValues.Default, Id = main.GetIdOfPart(part) });
            }
            // The body-level section properties must be the body's last child, so they go in after
            // everything fill appended.
            body.Append(sectPr);
        }
        // The bytes are read only after the using block, so the package has been saved and closed
        // into the stream.
        return ms.ToArray();
    }

    /// <summary>
    /// PdfPig is used to read back the words, glyph fonts and positions of the rendered PDF.
    /// </summary>
    private static PigDocument Pdf(byte[] bytes) => PigDocument.Open(bytes);

    [Fact]
    public void ConvertToPdf_renders_heading_bold_list_and_table_with_the_trial_mark()
    {
        var docx = Docx((main, body) =>
        {
            // FontSize is in half-points, so Heading1 is bold 16pt.
            main.AddNewPart<StyleDefinitionsPart>().Styles = new Styles(new Style(
                new StyleName { Val = "heading 1" }, new StyleRunProperties(new Bold(), new FontSize { Val = "32" }))
            { Type = StyleValues.Paragraph, StyleId = "Heading1" });
            main.AddNewPart<NumberingDefinitionsPart>().Numbering = new Numbering(
                new AbstractNum(new Level(new StartNumberingValue { Val = 1 }, new NumberingFormat { Val = NumberFormatValues.Decimal },
                    new LevelText { Val = "%1." }) { LevelIndex = 0 }) { AbstractNumberId = 1 },
                new NumberingInstance(new AbstractNumId { Val = 1 }) { NumberID = 1 });

            body.Append(new Paragraph(new ParagraphProperties(new ParagraphStyleId { Val = "Heading1" }), new Run(new Text("Overview"))));
            // Preserve keeps the trailing space, so "Plain" and "Important" come out as separate
            // words.
            body.Append(new Paragraph(new Run(new Text("Plain ") { Space = DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve }),
                new Run(new RunProperties(new Bold()), new Text("Important"))));
            foreach (var item in new[] { "Apples", "Pears" })
                body.Append(new Paragraph(new ParagraphProperties(new NumberingProperties(
                    new NumberingLevelReference { Val = 0 }, new NumberingId { Val = 1 })), new Run(new Text(item))));
            // Grid widths are in twentieths of a point: 3000 gives two 150pt columns.
            body.Append(new Table(new TableGrid(new GridColumn { Width = "3000" }, new GridColumn { Width = "3000" }),
                new TableRow(new TableCell(Para("Region")), new TableCell(Para("Revenue")))));
        });

        var output = PluginRun.Run(new ConvertToPdfPlugin(), File("report.docx", docx));

        Assert.Equal("report.pdf", output["OutFileName"]);
        Assert.Equal("SolneTorRender", JsonDocument.Parse((string)output["Meta"]).RootElement.GetProperty("engine").GetString());
        using var pdf = Pdf(Convert.FromBase64String((string)output["OutFileContent"]));
        var page = pdf.GetPage(1);
        var words = page.GetWords().ToList();
        // "1." and "2." come from the level text "%1." starting at 1 for the two list items.
        foreach (var expected in new[] { "Overview", "Plain", "Important", "1.", "Apples", "2.", "Pears", "Region", "Revenue" })
            Assert.Contains(words, w => w.Text == expected);
        // Only the first letter's font is checked: bold from the run property for "Important", the
        // regular face for "Plain".
        Assert.Contains("Bold", words.First(w => w.Text == "Important").Letters[0].FontName);
        Assert.DoesNotContain("Bold", words.First(w => w.Text == "Plain").Letters[0].FontName);
        Assert.Contains("SOLNETOR", page.Text);
    }

    [Fact]
    public void HtmlToDocx_keeps_heading_paragraph_list_and_table()
    {
        var html = "<h1>Overview</h1><p>Plain <b>text</b></p><ul><li>Apples</li><li>Pears</li></ul>"
                   + "<table><tr><td>Region</td><td>Revenue</td></tr></table>";

        var output = PluginRun.Run(new HtmlToDocxPlugin(), File("page.html", Encoding.UTF8.GetBytes(html)));

        Assert.Equal("page.docx", output["OutFileName"]);
        using var doc = WordprocessingDocument.Open(new MemoryStream(Convert.FromBase64String((string)output["OutFileContent"])), false);
        var body = doc.MainDocumentPart!.Document!.Body!;
        var heading = body.Elements<Paragraph>().First(p => p.InnerText == "Overview");
        Assert.Equal("Heading1", heading.ParagraphProperties?.ParagraphStyleId?.Val?.Value);
        // The bold run stays in the same paragraph, so its inner text reads "Plain text".
        Assert.Contains(body.Elements<Paragraph>(), p => p.InnerText == "Plain text");
        // The list items are matched with Contains, so any marker text added around the item does
        // not fail the test.
        Assert.Contains(body.Elements<Paragraph>(), p => p.InnerText.Contains("Apples"));
        Assert.Contains(body.Elements<Paragraph>(), p => p.InnerText.Contains("Pears"));
        // There must be exactly one table, with its cells in document order.
        var cells = body.Elements<Table>().Single().Descendants<TableCell>().Select(c => c.InnerText);
        Assert.Equal(new[] { "Region", "Revenue" }, cells);
    }

    [Fact]
    public void MarkdownToPdf_stops_with_the_conversion_envelope()
    {
        var error = Envelope(new MarkdownToPdfPlugin(), File("notes.md", Encoding.UTF8.GetBytes("# Title\n\nText")));
        // Markdown goes through the SyncfusionHtml route, which is not configured here, and the
        // message must name it.
        Assert.Equal(ErrorCodes.ConversionNotConfigured, error.GetProperty("code").GetString());
        Assert.Contains("SyncfusionHtml", error.GetProperty("message").GetString());
    }

    [Fact]
    public void EmailToPdf_stops_with_an_envelope()
    {
        var eml = "From: a@example.com\r\nTo: b@example.com\r\nSubject: Hi\r\nContent-Type: text/plain\r\n\r\nHello\r\n";
        var error = Envelope(new EmailToPdfPlugin(), File("mail.eml", Encoding.UTF8.GetBytes(eml)));
        // Only that some code comes back is checked, not which one.
        Assert.False(string.IsNullOrEmpty(error.GetProperty("code").GetString()));
    }

    [Fact]
    public void PdfSign_is_gated_and_PdfSigner_writes_a_signature_that_verifies()
    {
        // Run with no inputs at all, the plugin still answers with the licence code, so the
        // licence check comes before any input is read.
        Assert.Equal(ErrorCodes.UtilityLicenseRequired, Envelope(new PdfSignPlugin()).GetProperty("code").GetString());

        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=SolneTor Test Signer", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Valid from a day before to a day after now, so the check does not hinge on the exact
        // clock.
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        var pfx = cert.Export(X509ContentType.Pfx, "pw");
        byte[] pdf;
        // A blank one-page PDF from PDFsharp as the document to sign.
        using (var source = new SharpDocument())
        {
            source.AddPage();
            using var ms = new MemoryStream();
            source.Save(ms);
            pdf = ms.ToArray();
        }

        var signed = PdfSigner.Sign(pdf, pfx, "pw", new PdfSignOptions(Reason: "Approved"));

        // The signed bytes are the two /ByteRange spans; /Contents holds the detached CMS between them.
        var raw = Encoding.Latin1.GetString(signed);
        var range = Regex.Match(raw, @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)\s*\]").Groups;
        // a and b are the start and length of the first signed span, c and d those of the second.
        int a = int.Parse(range[1].Value), b = int.Parse(range[2].Value), c = int.Parse(range[3].Value), d = int.Parse(range[4].Value);
        var data = signed.AsSpan(a, b).ToArray().Concat(signed.AsSpan(c, d).ToArray()).ToArray();
        // The gap between the spans is the hex string with its '<' at a+b and '>' at c-1. For
        // example, with b = 1000 and c = 9194 this takes 8192 hex digits starting at 1001.
        var contents = Convert.FromHexString(raw.Substring(a + b + 1, c - (a + b) - 2));
        // The /Contents slot is padded past the CMS, so only the first BER value, of the length
        // read here, is decoded.
        AsnDecoder.ReadEncodedValue(contents, AsnEncodingRules.BER, out _, out _, out var length);
        var cms = new SignedCms(new ContentInfo(data), detached: true);
        cms.Decode(contents.AsSpan(0, length).ToArray());
        // This checks the signature against the data only, not the chain of the self-signed
        // certificate.
        cms.CheckSignature(verifySignatureOnly: true);
        Assert.Equal(cert.Thumbprint, cms.SignerInfos[0].Certificate!.Thumbprint);
    }

    [Fact]
    public void Renderer_keeps_a_long_footer_above_the_footer_distance()
    {
        var docx = Docx((_, body) => body.Append(Para("Body")), "FooterOne", "FooterTwo", "FooterThree");

        using var pdf = Pdf(DocxToPdfRenderer.Render(docx).Content);

        // US Letter default: the footer ends 36pt above the page bottom (PdfPig measures from the bottom).
        var footerWords = pdf.GetPage(1).GetWords().Where(w => w.Text.StartsWith("Footer")).ToList();
        Assert.Equal(3, footerWords.Count);
        // A bottom above 30 leaves 6pt of slack under the 36pt footer distance. Three lines must
        // grow the footer upwards, not past that line.
        Assert.All(footerWords, w => Assert.True(w.BoundingBox.Bottom > 30, w.Text + " at " + w.BoundingBox.Bottom));
    }

    [Fact]
    public void Renderer_wraps_text_after_a_leading_image_in_the_margins_and_skips_an_unresolved_image()
    {
        // An inline 30x15pt picture whose blip points at the given relationship id.
        static Run Picture(string relationshipId) => new(new Drawing(new DW.Inline(
            new DW.Extent { Cx = 381000, Cy = 190500 }, new DW.DocProperties { Id = 1U, Name = "p" },
            new A.Graphic(new A.GraphicData(new PIC.Picture(
                new PIC.NonVisualPictureProperties(new PIC.NonVisualDrawingProperties { Id = 0U, Name = "p.png" }, new PIC.NonVisualPictureDrawingProperties()),
                new PIC.BlipFill(new A.Blip { Embed = relationshipId }, new A.Stretch(new A.FillRectangle())),
                new PIC.ShapeProperties())) { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }))));
        // 120 words, 40 times three, so the first paragraph wraps over several lines.
        var words = string.Join(" ", Enumerable.Repeat("lorem ipsum dolor", 40));
        var docx = Docx((main, body) =>
        {
            var image = main.AddImagePart(ImagePartType.Png);
            using (var png = new SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>(40, 20))
            using (var ms = new MemoryStream())
            {
                SixLabors.ImageSharp.ImageExtensions.SaveAsPng(png, ms);
                // The stream is rewound after the write, or FeedData would start at its end and
                // store nothing.
                ms.Position = 0;
                image.FeedData(ms);
            }
            body.Append(new Paragraph(new ParagraphProperties(new Indentation { Left = "2880", Hanging = "2880" }),
                Picture(main.GetIdOfPart(image)), new Run(new Text(words))));
            // "rIdMissing" is not a relationship of the main part, so this picture is skipped with
            // a warning while "after" is still drawn.
            body.Append(new Paragraph(Picture("rIdMissing"), new Run(new Text("after"))));
        });

        var result = DocxToPdfRenderer.Render(docx);

        Assert.Contains(result.Warnings, w => w.Contains("'rIdMissing'"));
        using var pdf = Pdf(result.Content);
        var page = pdf.GetPage(1);
        var text = page.GetWords().Where(w => w.Text is "lorem" or "ipsum" or "dolor" or "after").ToList();
        Assert.Contains(text, w => w.Text == "after");
        // US Letter with 1in margins: no line runs past 540pt.
        Assert.All(text, w => Assert.True(w.BoundingBox.Right <= 540.5, w.Text + " ends at " + w.BoundingBox.Right));
    }

    [Fact]
    public void Renderer_sets_classic_serif_names_in_serif_and_names_the_real_fallback()
    {
        var docx = Docx((_, body) => body.Append(Para("Classic", "Garamond"), Para("Playful", "Comic Sans MS")));

        var result = DocxToPdfRenderer.Render(docx);

        // Garamond is mapped, so it gives no warning; only Comic Sans MS falls back, and the
        // warning names the font used.
        Assert.Equal(new[] { "Font \"Comic Sans MS\" not mapped; using DejaVu Sans." }, result.Warnings);
        using var pdf = Pdf(result.Content);
        var words = pdf.GetPage(1).GetWords().ToList();
        // The glyph's font name tells the faces apart: "Serif" for the Garamond text and no
        // "Serif" for the fallback.
        Assert.Contains("Serif", words.Single(w => w.Text == "Classic").Letters[0].FontName);
        Assert.DoesNotContain("Serif", words.Single(w => w.Text == "Playful").Letters[0].FontName);
    }
}
