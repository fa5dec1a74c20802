// Part of the Syncfusion DocIO stand-in: a small HTML -> DOCX importer on HtmlAgilityPack and
// DocumentFormat.OpenXml, written for this project (not Syncfusion's importer). What it handles:
// p/div and other block elements as paragraphs, h1-h6 as Heading1..Heading6 paragraph styles
// (defined in the styles part), b/strong, i/em, u as run formatting, <br> as breaks, <pre> text as
// it stands, ul/ol items as indented paragraphs with a "•" or "n." prefix, and tables (tr/td/th,
// colspan) as w:tbl with single borders. Text always lands as real runs in document.xml (no
// altChunk). What it doesn't do: CSS, images, links (their text is kept), fonts, colours, page setup.
using System.Text.RegularExpressions;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using HtmlAgilityPack;

namespace Syncfusion.DocIO.DLS;

internal static class HtmlToDocx
{
    public static byte[] Convert(string html)
    {
        var htmlDocument = new HtmlDocument();
        htmlDocument.LoadHtml(html ?? string.Empty);
        var root = htmlDocument.DocumentNode.SelectSingleNode("//body") ?? htmlDocument.DocumentNode;

        var body = new Body();
        var writer = new BlockWriter(body);
        writer.WriteChildren(root, default);
        writer.Flush();
        BlockWriter.EndWithParagraph(body);
        body.Append(new SectionProperties(
            new PageSize { Width = 11906U, Height = 16838U },
            new PageMargin { Top = 1440, Bottom = 1440, Left = 1440U, Right = 1440U, Header = 708U, Footer = 708U, Gutter = 0U }));

        using var output = new MemoryStream();
        using (var package = WordprocessingDocument.Create(output, WordprocessingDocumentType.Document))
        {
            var main = package.AddMainDocumentPart();
            main.Document = new Document(body);
            var styles = main.AddNewPart<StyleDefinitionsPart>();
            styles.Styles = BuildStyles();
        }
        return output.ToArray();
    }

    private static Styles BuildStyles()
    {
        var styles = new Styles(
            new DocDefaults(
                new RunPropertiesDefault(new RunPropertiesBaseStyle(
                    new RunFonts { Ascii = "Calibri", HighAnsi = "Calibri", ComplexScript = "Calibri" },
                    new FontSize { Val = "22" })),
                new ParagraphPropertiesDefault(new ParagraphPropertiesBaseStyle(
                    new SpacingBetweenLines { After = "120", Line = "259", LineRule = LineSpacingRuleValues.Auto }))),
            new Style(new StyleName { Val = "Normal" }, new PrimaryStyle())
            {
                Type = StyleValues.Paragraph, StyleId = "Normal", Default = true,
            });

        // Heading sizes in half-points, h1 largest.
        string[] sizes = { "40", "32", "28", "26", "24", "22" };
        for (int level = 1; level <= 6; level++)
        {
            styles.Append(new Style(
                new StyleName { Val = "heading " + level },
                new BasedOn { Val = "Normal" },
                new NextParagraphStyle { Val = "Normal" },
                new PrimaryStyle(),
                new StyleParagraphProperties(
                    new KeepNext(),
                    new SpacingBetweenLines { Before = "240", After = "120" },
                    new OutlineLevel { Val = level - 1 }),
                new StyleRunProperties(new Bold(), new FontSize { Val = sizes[level - 1] }))
            {
                Type = StyleValues.Paragraph, StyleId = "Heading" + level,
            });
        }
        return styles;
    }

    // Run formatting inherited down the HTML tree.
    private readonly record struct Format(bool Bold, bool Italic, bool Underline, bool Preformatted);

    // Writes block content into one container (the body or a table cell).
    private sealed class BlockWriter
    {
        private static readonly HashSet<string> Skipped = new(StringComparer.OrdinalIgnoreCase)
        {
            "head", "title", "script", "style", "meta", "link", "noscript", "template", "img", "svg", "object", "iframe",
        };

        private static readonly HashSet<string> Blocks = new(StringComparer.OrdinalIgnoreCase)
        {
            "p", "div", "section", "article", "header", "footer", "main", "nav", "aside", "address",
            "blockquote", "figure", "figcaption", "caption", "dl", "dt", "dd", "center", "form", "fieldset", "hr",
        };

        private static readonly Regex Whitespace = new(@"\s+", RegexOptions.Compiled);

        private readonly OpenXmlCompositeElement _container;
        private Paragraph? _paragraph;
        private bool _atLineStart;
        private int _listLevel;
        private string? _pendingPrefix;

        public BlockWriter(OpenXmlCompositeElement container) => _container = container;

        public void WriteChildren(HtmlNode parent, Format format)
        {
            foreach (var child in parent.ChildNodes)
            {
                WriteNode(child, format);
            }
        }

        private void WriteNode(HtmlNode node, Format format)
        {
            if (node.NodeType == HtmlNodeType.Text)
            {
                WriteText(HtmlEntity.DeEntitize(((HtmlTextNode)node).Text), format);
                return;
            }
            if (node.NodeType != HtmlNodeType.Element)
            {
                return;
            }

            var name = node.Name.ToLowerInvariant();
            switch (name)
            {
                case "b":
                case "strong":
                    WriteChildren(node, format with { Bold = true });
                    return;
                case "i":
                case "em":
                case "cite":
                    WriteChildren(node, format with { Italic = true });
                    return;
                case "u":
                case "ins":
                    WriteChildren(node, format with { Underline = true });
                    return;
                case "br":
                    CurrentParagraph().Append(new Run(new Break()));
                    _atLineStart = true;
                    return;
                case "pre":
                    WriteParagraph(node, format with { Preformatted = true }, null);
                    return;
                case "h1":
                case "h2":
                case "h3":
                case "h4":
                case "h5":
                case "h6":
                    WriteParagraph(node, format, "Heading" + name[1]);
                    return;
                case "ul":
                case "ol":
                    WriteList(node, format, ordered: name == "ol");
                    return;
                case "li":
                    // An item outside any list still gets a bullet.
                    WriteListItem(node, format, "\u2022 ");
                    return;
                case "table":
                    WriteTable(node, format);
                    return;
            }

            if (Skipped.Contains(name))
            {
                return;
            }
            if (Blocks.Contains(name))
            {
                WriteParagraph(node, format, null);
                return;
            }
            // Any other element (span, a, font, small, …) is inline: its text is kept.
            WriteChildren(node, format);
        }

        private void WriteParagraph(HtmlNode node, Format format, string? styleId)
        {
            Flush();
            _paragraph = NewParagraph(styleId);
            WriteChildren(node, format);
            Flush();
        }

        private void WriteList(HtmlNode list, Format format, bool ordered)
        {
            Flush();
            _listLevel++;
            int number = int.TryParse(list.GetAttributeValue("start", "1"), out var start) ? start : 1;
            foreach (var child in list.ChildNodes)
            {
                if (child.NodeType == HtmlNodeType.Element && child.Name.Equals("li", StringComparison.OrdinalIgnoreCase))
                {
                    WriteListItem(child, format, ordered ? $"{number++}. " : "\u2022 ");
                }
                else
                {
                    WriteNode(child, format);
                }
            }
            Flush();
            _listLevel--;
        }

        private void WriteListItem(HtmlNode item, Format format, string prefix)
        {
            Flush();
            // The prefix goes on the first paragraph the item opens, even if that is a nested <p>.
            _pendingPrefix = prefix;
            bool outsideList = _listLevel == 0;
            if (outsideList) _listLevel = 1;
            WriteChildren(item, format);
            Flush();
            if (_pendingPrefix != null)
            {
                // An empty item still shows its marker.
                NewParagraph(null);
            }
            if (outsideList) _listLevel = 0;
            _paragraph = null;
        }

        private void WriteTable(HtmlNode tableNode, Format format)
        {
            Flush();
            var rows = tableNode.SelectNodes("./tr|./thead/tr|./tbody/tr|./tfoot/tr");
            if (rows == null || rows.Count == 0)
            {
                return;
            }

            int columns = 1;
            foreach (var row in rows)
            {
                columns = Math.Max(columns, Cells(row).Sum(ColumnSpan));
            }

            const int totalWidth = 9026; // A4 text width in twentieths of a point.
            int columnWidth = totalWidth / columns;
            var table = new Table(new TableProperties(
                new TableWidth { Type = TableWidthUnitValues.Pct, Width = "5000" },
                new TableBorders(
                    new TopBorder { Val = BorderValues.Single, Size = 4U },
                    new LeftBorder { Val = BorderValues.Single, Size = 4U },
                    new BottomBorder { Val = BorderValues.Single, Size = 4U },
                    new RightBorder { Val = BorderValues.Single, Size = 4U },
                    new InsideHorizontalBorder { Val = BorderValues.Single, Size = 4U },
                    new InsideVerticalBorder { Val = BorderValues.Single, Size = 4U }),
                new TableLayout { Type = TableLayoutValues.Fixed }));
            var grid = new TableGrid();
            for (int i = 0; i < columns; i++)
            {
                grid.Append(new GridColumn { Width = columnWidth.ToString() });
            }
            table.Append(grid);

            foreach (var row in rows)
            {
                var tableRow = new TableRow();
                int used = 0;
                foreach (var cell in Cells(row))
                {
                    int span = ColumnSpan(cell);
                    used += span;
                    var tableCell = new TableCell();
                    var cellProperties = new TableCellProperties(
                        new TableCellWidth { Type = TableWidthUnitValues.Dxa, Width = (columnWidth * span).ToString() });
                    if (span > 1)
                    {
                        cellProperties.Append(new GridSpan { Val = span });
                    }
                    tableCell.Append(cellProperties);

                    bool header = cell.Name.Equals("th", StringComparison.OrdinalIgnoreCase);
                    var writer = new BlockWriter(tableCell);
                    writer.WriteChildren(cell, header ? format with { Bold = true } : format);
                    writer.Flush();
                    EndWithParagraph(tableCell);
                    tableRow.Append(tableCell);
                }
                // Short rows are padded so every row fills the grid.
                for (; used < columns; used++)
                {
                    tableRow.Append(new TableCell(
                        new TableCellProperties(new TableCellWidth { Type = TableWidthUnitValues.Dxa, Width = columnWidth.ToString() }),
                        new Paragraph()));
                }
                table.Append(tableRow);
            }
            _container.Append(table);
        }

        private static IEnumerable<HtmlNode> Cells(HtmlNode row) =>
            row.ChildNodes.Where(n => n.NodeType == HtmlNodeType.Element
                && (n.Name.Equals("td", StringComparison.OrdinalIgnoreCase) || n.Name.Equals("th", StringComparison.OrdinalIgnoreCase)));

        private static int ColumnSpan(HtmlNode cell) =>
            Math.Max(1, cell.GetAttributeValue("colspan", 1));

        // A body or table cell must close on a paragraph for Word to accept it.
        public static void EndWithParagraph(OpenXmlCompositeElement container)
        {
            var last = container.ChildElements.LastOrDefault(e => e is not TableCellProperties);
            if (last is not Paragraph)
            {
                container.Append(new Paragraph());
            }
        }

        private void WriteText(string text, Format format)
        {
            if (format.Preformatted)
            {
                var lines = text.Replace("\r\n", "\n").Split('\n');
                var paragraph = CurrentParagraph();
                for (int i = 0; i < lines.Length; i++)
                {
                    if (i > 0)
                    {
                        paragraph.Append(new Run(new Break()));
                    }
                    if (lines[i].Length > 0)
                    {
                        paragraph.Append(NewRun(lines[i], format));
                    }
                }
                _atLineStart = false;
                return;
            }

            var collapsed = Whitespace.Replace(text, " ");
            if (_paragraph == null || _atLineStart)
            {
                // Whitespace between blocks or at the start of a line is not content.
                collapsed = collapsed.TrimStart();
            }
            if (collapsed.Length == 0)
            {
                return;
            }
            CurrentParagraph().Append(NewRun(collapsed, format));
            _atLineStart = collapsed.EndsWith(' ');
        }

        private static Run NewRun(string text, Format format)
        {
            var run = new Run();
            if (format.Bold || format.Italic || format.Underline)
            {
                var properties = new RunProperties();
                if (format.Bold) properties.Append(new Bold());
                if (format.Italic) properties.Append(new Italic());
                if (format.Underline) properties.Append(new Underline { Val = UnderlineValues.Single });
                run.Append(properties);
            }
            run.Append(new Text(text) { Space = SpaceProcessingModeValues.Preserve });
            return run;
        }

        private Paragraph CurrentParagraph() => _paragraph ??= NewParagraph(null);

        private Paragraph NewParagraph(string? styleId)
        {
            var paragraph = new Paragraph();
            var properties = new ParagraphProperties();
            if (styleId != null)
            {
                properties.Append(new ParagraphStyleId { Val = styleId });
            }
            if (_listLevel > 0)
            {
                properties.Append(new Indentation { Left = (360 * _listLevel).ToString(), Hanging = "360" });
            }
            if (properties.HasChildren)
            {
                paragraph.Append(properties);
            }
            if (_pendingPrefix != null)
            {
                paragraph.Append(new Run(new Text(_pendingPrefix) { Space = SpaceProcessingModeValues.Preserve }));
                _pendingPrefix = null;
            }
            _container.Append(paragraph);
            _atLineStart = true;
            return paragraph;
        }

        public void Flush()
        {
            // Whitespace at the end of a paragraph is not content either.
            if (_paragraph?.Elements<Run>().LastOrDefault()?.GetFirstChild<Text>() is { } last)
            {
                last.Text = last.Text.TrimEnd(' ');
            }
            _paragraph = null;
            _atLineStart = true;
        }
    }
}
