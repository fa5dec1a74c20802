/*
 * Adds a watermark to a Word document's bytes as a VML text shape placed in its headers. Execute
 * checks the input and options, then opens a copy of the bytes as an editable package. It asks
 * FindDefaultHeaderParts for the distinct default header parts referenced by any section, and puts
 * a newly built watermark paragraph at the top of each one. If no such header exists, it creates a
 * header part holding the watermark and links it from the last body-level section properties. The
 * document is closed at the end of the using block, before ToArray, so the saved changes are in
 * the returned bytes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Vml;
using DocumentFormat.OpenXml.Wordprocessing;
using Wordprocessing = DocumentFormat.OpenXml.Wordprocessing;
using Vml = DocumentFormat.OpenXml.Vml;
using SolneTor.Core.Envelope;

namespace SolneTor.Core.DocxUtils
{
    public static class DocxWatermarkOperation
    {
        public static DocxWatermarkResult Execute(FileInput input, DocxWatermarkOptions options)
        {
            if (input is null)
            {
                throw new SolneTorException(ErrorCodes.InvalidInput, "Input file is null.");
            }

            if (options is null || string.IsNullOrEmpty(options.Text))
            {
                throw new SolneTorException(
                    ErrorCodes.DocxWatermarkInvalidOptions,
                    "Watermark text must not be empty.");
            }

            // Writing into an empty MemoryStream gives an expandable stream, so the package can
            // grow when a header part is added; the position is reset so Open reads from the
            // start.
            using var stream = new MemoryStream();
            stream.Write(input.Content, 0, input.Content.Length);
            stream.Position = 0;

            using (var doc = WordprocessingDocument.Open(stream, isEditable: true))
            {
                MainDocumentPart mainPart = doc.MainDocumentPart
                    ?? throw new SolneTorException(ErrorCodes.DocxInvalidDocument, "Missing MainDocumentPart.");
                Body? body = mainPart.Document?.Body
                    ?? throw new SolneTorException(ErrorCodes.DocxInvalidDocument, "Missing document body.");

                // Several sections can share one header part; the list is de-duplicated so each
                // shared part gets only one watermark.
                List<HeaderPart> targetHeaders = FindDefaultHeaderParts(mainPart, body);
                if (targetHeaders.Count > 0)
                {
                    foreach (HeaderPart headerPart in targetHeaders)
                    {
                        Header? header = headerPart.Header;
                        if (header is null)
                        {
                            continue;
                        }

                        // A new paragraph is built on each pass because one OpenXml element can
                        // have only one parent.
                        Paragraph watermarkParagraph = BuildWatermarkParagraph(options);
                        header.InsertAt(watermarkParagraph, 0);
                        header.Save();
                    }
                }
                else
                {
                    // Elements looks only at direct children of the body, so this is the
                    // body-level section properties; section properties inside paragraphs are left
                    // as they are. If there are none, new ones are appended at the end of the
                    // body.
                    SectionProperties? sectionProperties = body.Elements<SectionProperties>().LastOrDefault();
                    if (sectionProperties is null)
                    {
                        sectionProperties = new SectionProperties();
                        body.Append(sectionProperties);
                    }

                    HeaderPart headerPart = mainPart.AddNewPart<HeaderPart>();
                    Paragraph watermarkParagraph = BuildWatermarkParagraph(options);
                    Header newHeader = new Header(watermarkParagraph);
                    headerPart.Header = newHeader;
                    newHeader.Save();

                    string relId = mainPart.GetIdOfPart(headerPart);
                    // Any first or even header references on this section are dropped too, leaving
                    // just the new default reference.
                    sectionProperties.RemoveAllChildren<HeaderReference>();
                    // Prepended because header references come first among the section-properties
                    // children.
                    sectionProperties.PrependChild(new HeaderReference
                    {
                        Type = HeaderFooterValues.Default,
                        Id = relId
                    });
                }

                mainPart.Document.Save();
            }

            return new DocxWatermarkResult(stream.ToArray());
        }

        /// <summary>
        /// Scans every section properties element, in the body and inside paragraphs. It keeps only
        /// Default references; a reference with no Type is skipped. Relationship ids are
        /// de-duplicated, e.g. two sections both using rId7 yield one part, and a part is kept only
        /// if its Header root is present.
        /// </summary>
        private static List<HeaderPart> FindDefaultHeaderParts(MainDocumentPart mainPart, Body body)
        {
            var result = new List<HeaderPart>();
            var seen = new HashSet<string>();

            IEnumerable<SectionProperties> sections = body.Descendants<SectionProperties>();
            foreach (SectionProperties sectionPr in sections)
            {
                IEnumerable<HeaderReference> refs = sectionPr.Elements<HeaderReference>();
                foreach (HeaderReference headerRef in refs)
                {
                    if (headerRef.Type?.Value != HeaderFooterValues.Default)
                    {
                        continue;
                    }

                    string? relId = headerRef.Id?.Value;
                    if (relId is null || !seen.Add(relId))
                    {
                        continue;
                    }

                    if (mainPart.GetPartById(relId) is HeaderPart headerPart && headerPart.Header is not null)
                    {
                        result.Add(headerPart);
                    }
                }
            }

            return result;
        }

        private static Paragraph BuildWatermarkParagraph(DocxWatermarkOptions options)
        {
            string shapeId = "_x0000_s1025";

            // Sizes use the invariant culture so 12.5 is written as "12.5", never "12,5".
            string shapeStyle = string.Concat(
                "position:absolute;",
                "width:", options.WidthPt.ToString(CultureInfo.InvariantCulture), "pt;",
                "height:", options.HeightPt.ToString(CultureInfo.InvariantCulture), "pt;",
                "rotation:", ((360 + options.RotationDegrees) % 360).ToString(CultureInfo.InvariantCulture), ";",
                "z-index:-251654144;",
                "mso-wrap-edited:f;",
                "mso-position-horizontal:center;",
                "mso-position-horizontal-relative:margin;",
                "mso-position-vertical:center;",
                "mso-position-vertical-relative:margin");

            var shapeType = new Shapetype
            {
                Id = "_x0000_t172",
                CoordinateSize = "21600,21600",
                OptionalNumber = 136,
                Adjustment = "10800",
                EdgePath = "m@7,0l@8,0m@5,21600l@6,21600e"
            };

            var shape = new Vml.Shape
            {
                Id = shapeId,
                Type = "#_x0000_t172",
                Style = shapeStyle,
                FillColor = options.ColorHex,
                Stroked = false,
                AllowInCell = false
            };

            // The Fill child with opacity is added only when SemiTransparent is set.
            if (options.SemiTransparent)
            {
                shape.Append(new Fill { Opacity = "0.25" });
            }

            var textpath = new Vml.TextPath
            {
                Style = string.Concat(
                    "font-family:", options.FontFamily, ";font-size:1pt"),
                String = options.Text
            };

            shape.Append(textpath);

            // The shapetype goes before the shape, which refers to it by "#" plus its id.
            var picture = new Picture(
                shapeType,
                shape
            );

            var run = new Wordprocessing.Run(
                new RunProperties(),
                picture
            );

            return new Paragraph(run);
        }
    }
}
