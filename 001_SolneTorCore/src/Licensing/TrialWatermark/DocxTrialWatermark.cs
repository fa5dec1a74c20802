/*
 * Stamps a trial watermark on DOCX bytes. Apply copies the bytes into a growable stream and opens
 * it for editing. It then makes sure each section has a default header reference, adding a section
 * or a header part where none exists. Next it prepends a large red bold paragraph to every header
 * part and returns the saved package. A missing main part or body raises SolneTorException.
 */
using System;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace SolneTor.Core.Licensing.TrialWatermark;

/// <summary>
/// Word header watermark for unlicensed/trial DOCX output.
/// Inserts a watermark paragraph into every header part of the document.
/// </summary>
public static class DocxTrialWatermark
{
    public const string WatermarkText = "SOLNETOR TRIAL";

    public static byte[] Apply(byte[] docxBytes)
    {
        if (docxBytes is null)
        {
            throw new ArgumentNullException(nameof(docxBytes));
        }

        using var ms = new MemoryStream();
        // Writing into a parameterless MemoryStream keeps the stream growable; a stream built
        // directly over the array would be fixed-size and could not hold added parts.
        ms.Write(docxBytes, 0, docxBytes.Length);
        ms.Position = 0;

        using (var document = WordprocessingDocument.Open(ms, true))
        {
            var mainPart = document.MainDocumentPart
                ?? throw new Envelope.SolneTorException("document read", "Document has no content.");

            var body = mainPart.Document?.Body
                ?? throw new Envelope.SolneTorException("document read", "Document has no body.");

            // Ensure at least one SectionProperties exists so we can add header references.
            var sectionPropertiesCollection = body.Descendants<SectionProperties>().ToList();
            // A body with no section properties gets one appended at its end, so the single
            // implicit section can still carry a header reference.
            if (sectionPropertiesCollection.Count == 0)
            {
                var sectPr = new SectionProperties();
                body.AppendChild(sectPr);
                sectionPropertiesCollection.Add(sectPr);
            }

            // Ensure each section has a default header reference pointing to a header part.
            foreach (var sectPr in sectionPropertiesCollection)
            {
                EnsureDefaultHeaderReference(mainPart, sectPr);
            }

            // Inject watermark paragraph into each header part.
            foreach (var headerPart in mainPart.HeaderParts)
            {
                // A header part may lack its root element; an empty Header gives PrependChild a
                // target.
                if (headerPart.Header is null)
                {
                    headerPart.Header = new Header();
                }

                var watermarkParagraph = BuildWatermarkParagraph();
                // Prepending puts the watermark above any existing header content.
                headerPart.Header.PrependChild(watermarkParagraph);
                headerPart.Header.Save();
            }
        }

        // This read comes after the document is disposed, because disposal flushes the edited
        // parts into the stream.
        return ms.ToArray();
    }

    private static void EnsureDefaultHeaderReference(MainDocumentPart mainPart, SectionProperties sectPr)
    {
        // A reference with no Type attribute counts as the default header too.
        var existingDefaultRef = sectPr
            .Elements<HeaderReference>()
            .FirstOrDefault(r => r.Type is null || r.Type == HeaderFooterValues.Default);

        if (existingDefaultRef is not null)
        {
            return;
        }

        // This new part is among HeaderParts when Apply's loop runs, so it receives the watermark.
        var headerPart = mainPart.AddNewPart<HeaderPart>();
        headerPart.Header = new Header();
        headerPart.Header.Save();

        var headerRef = new HeaderReference
        {
            Type = HeaderFooterValues.Default,
            Id = mainPart.GetIdOfPart(headerPart)
        };

        // Position 0 keeps the header reference ahead of the other section-property children.
        sectPr.InsertAt(headerRef, 0);
    }

    private static Paragraph BuildWatermarkParagraph()
    {
        // Large red bold text on a header paragraph.
        var run = new Run(
            new RunProperties(
                new Color { Val = "CC0000" },
                new FontSize { Val = "72" },
                new Bold()
            ),
            new Text(WatermarkText)
        );

        // FontSize is in half-points, so "72" renders at 36 pt.
        return new Paragraph(run);
    }
}
