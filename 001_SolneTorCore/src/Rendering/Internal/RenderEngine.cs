/*
 * Converts Word document bytes into PDF bytes by walking the body's top-level paragraphs and
 * tables in order and drawing them page by page. Page size, margins and one default header and
 * footer come from the section properties that are a direct child of the body; further sections
 * only add a warning. Two local functions share the graphics context and the vertical cursor.
 * NewPage starts a page, resets the cursor and draws the header and footer. EnsureRoom calls
 * NewPage when the next block would cross the bottom margin.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SolneTor.Core.Envelope;
using SolneTor.Core.Resources;
using SolneTor.Core.Pdf.Fonts;

namespace SolneTor.Core.Rendering.Internal
{
    internal static class RenderEngine
    {
        public static (byte[] PdfBytes, int PageCount, IReadOnlyList<string> Warnings) Render(byte[] docxBytes)
        {
            SolneTorFontResolver.EnsureRegistered();

            var warnings = new RenderWarnings();

            using var ms = new MemoryStream(docxBytes, writable: false);
            using var wordDoc = WordprocessingDocument.Open(ms, isEditable: false);

            MainDocumentPart mainPart = wordDoc.MainDocumentPart
                ?? throw new SolneTorException(StableMessages.PdfRenderFailed, StableMessages.PdfRenderMissingMainDocumentPart);

            Body? body = mainPart.Document?.Body
                ?? throw new SolneTorException(StableMessages.PdfRenderFailed, StableMessages.PdfRenderMissingBody);

            StyleContext styleContext = StyleContext.Load(mainPart);

            // Descendants also counts section breaks nested in paragraph properties, while
            // geometry comes only from a body-level child. So a two-section document is laid out
            // entirely with one set of page settings.
            int sectionCount = body.Descendants<SectionProperties>().Count();
            SectionProperties? sectPr = body.Elements<SectionProperties>().FirstOrDefault();
            if (sectionCount > 1)
            {
                warnings.AddOnce(StableMessages.PdfRenderMultipleSectionsMerged);
            }

            var geometry = PageGeometry.FromSectionProperties(sectPr);
            IReadOnlyList<Paragraph> headerParagraphs = ResolveHeaderParagraphs(mainPart, sectPr);
            IReadOnlyList<Paragraph> footerParagraphs = ResolveFooterParagraphs(mainPart, sectPr);

            var pdf = new PdfDocument();
            var fonts = new FontCache();

            XGraphics? gfx = null;
            double cursorY = 0;

            void NewPage()
            {
                PdfPage page = pdf.AddPage();
                page.Width = XUnit.FromPoint(geometry.PageWidthPt);
                page.Height = XUnit.FromPoint(geometry.PageHeightPt);
                gfx = XGraphics.FromPdfPage(page);
                // The cursor restarts at the top of the content area, below the header region.
                cursorY = geometry.ContentTop;

                if (headerParagraphs.Count > 0)
                {
                    HeaderFooterRenderer.Draw(gfx, headerParagraphs, geometry, styleContext,
                        geometry.HeaderDistancePt, fonts, warnings);
                }
                if (footerParagraphs.Count > 0)
                {
                    HeaderFooterRenderer.Draw(gfx, footerParagraphs, geometry, styleContext,
                        geometry.PageHeightPt - geometry.FooterDistancePt, fonts, warnings, alignBottom: true);
                }
            }

            void EnsureRoom(double heightPt)
            {
                // A break happens only when something is already on the page. A block taller than
                // the content area therefore overflows a fresh page instead of adding empty pages.
                // With content 72..770, a 300 pt block at cursor 500 breaks (800 > 770), and a 900
                // pt block at cursor 72 does not.
                if (cursorY > geometry.ContentTop && cursorY + heightPt > geometry.ContentBottom)
                {
                    NewPage();
                }
            }

            // The first page is created before the loop, so gfx is set for every measurement
            // below.
            NewPage();

            // Only direct body children are handled; elements other than Paragraph and Table are
            // skipped.
            var children = body.ChildElements.ToList();
            for (int idx = 0; idx < children.Count; idx++)
            {
                OpenXmlElement element = children[idx];
                if (element is Paragraph paragraph)
                {
                    (ParagraphStyle paraStyle, RunStyle paragraphMarkRun) = styleContext.ResolveParagraph(paragraph);
                    List<List<InlineItem>> segments = InlineContentBuilder.BuildSegments(paragraph, paragraphMarkRun, styleContext, warnings);

                    // Every segment after the first starts a new page. Page-break-before applies
                    // only to the first segment and is ignored at the top of a page, so no blank
                    // page appears.
                    for (int s = 0; s < segments.Count; s++)
                    {
                        if (s > 0)
                        {
                            NewPage();
                        }
                        else if (paraStyle.PageBreakBefore && cursorY > geometry.ContentTop)
                        {
                            NewPage();
                        }

                        // The list marker is drawn only with the paragraph's first segment.
                        ListMarker? marker = s == 0 && paraStyle.Numbering != null
                            ? styleContext.ResolveListMarker(paraStyle.Numbering, paragraphMarkRun)
                            : null;

                        LaidOutParagraph laidOut = ParagraphLayout.Compute(
                            segments[s], paraStyle, geometry.ContentWidth, gfx!, fonts, marker);

                        double heightNeeded = laidOut.HeightPt;
                        // Keep-with-next reserves room for the following paragraph's first segment
                        // as well, so both move to a new page together. The cursor still advances
                        // only by this paragraph's own height.
                        if (s == segments.Count - 1 && paraStyle.KeepWithNext)
                        {
                            heightNeeded += EstimateNextParagraphHeight(children, idx + 1, styleContext, geometry, gfx!, fonts, warnings);
                        }
                        EnsureRoom(heightNeeded);

                        ParagraphLayout.Draw(gfx!, laidOut, geometry.ContentLeft, cursorY, geometry.ContentWidth, fonts);
                        cursorY += laidOut.HeightPt;
                    }
                }
                else if (element is Table table)
                {
                    TableLayoutResult layout = TableLayout.Compute(table, geometry.ContentWidth, styleContext, gfx!, fonts, warnings);
                    // Rows are checked one by one, so a table can break between rows, but a single
                    // row is never split.
                    foreach (TableRowLayout row in layout.Rows)
                    {
                        EnsureRoom(row.HeightPt);
                        TableLayout.DrawRow(gfx!, row, layout.ColumnWidthsPt, geometry.ContentLeft, cursorY, fonts);
                        cursorY += row.HeightPt;
                    }
                }
            }

            int pageCount = pdf.PageCount;
            using var outMs = new MemoryStream();
            // The stream stays open so ToArray can read it; the using disposes it afterwards.
            pdf.Save(outMs, closeStream: false);
            return (outMs.ToArray(), pageCount, warnings.Messages);
        }

        /// <summary>
        /// Returns 0 when there is no next element, when it is a table, or when it has no segments.
        /// The estimate lays out only the first segment without a list marker.
        /// </summary>
        private static double EstimateNextParagraphHeight(
            List<OpenXmlElement> children,
            int nextIndex,
            StyleContext styleContext,
            PageGeometry geometry,
            XGraphics gfx,
            FontCache fonts,
            RenderWarnings warnings)
        {
            if (nextIndex >= children.Count || children[nextIndex] is not Paragraph next)
            {
                return 0;
            }
            (ParagraphStyle style, RunStyle paragraphMarkRun) = styleContext.ResolveParagraph(next);
            var segs = InlineContentBuilder.BuildSegments(next, paragraphMarkRun, styleContext, warnings);
            if (segs.Count == 0)
            {
                return 0;
            }
            LaidOutParagraph laid = ParagraphLayout.Compute(segs[0], style, geometry.ContentWidth, gfx, fonts, null);
            return laid.HeightPt;
        }

        private static IReadOnlyList<Paragraph> ResolveHeaderParagraphs(MainDocumentPart mainPart, SectionProperties? sectPr)
        {
            // Only an untyped or default header is used, and it repeats on every page. First-page
            // and even-page headers are ignored.
            HeaderReference? reference = sectPr?.Elements<HeaderReference>()
                .FirstOrDefault(r => r.Type == null || r.Type == HeaderFooterValues.Default);
            string? id = reference?.Id?.Value;
            if (id == null)
            {
                return Array.Empty<Paragraph>();
            }
            var part = mainPart.GetPartById(id) as HeaderPart;
            if (part?.Header == null)
            {
                return Array.Empty<Paragraph>();
            }
            // Only top-level paragraphs are kept; other header content is not drawn.
            return part.Header.Elements<Paragraph>().ToList();
        }

        private static IReadOnlyList<Paragraph> ResolveFooterParagraphs(MainDocumentPart mainPart, SectionProperties? sectPr)
        {
            // Picks the footer by the same rule as the header.
            FooterReference? reference = sectPr?.Elements<FooterReference>()
                .FirstOrDefault(r => r.Type == null || r.Type == HeaderFooterValues.Default);
            string? id = reference?.Id?.Value;
            if (id == null)
            {
                return Array.Empty<Paragraph>();
            }
            var part = mainPart.GetPartById(id) as FooterPart;
            if (part?.Footer == null)
            {
                return Array.Empty<Paragraph>();
            }
            return part.Footer.Elements<Paragraph>().ToList();
        }
    }
}
