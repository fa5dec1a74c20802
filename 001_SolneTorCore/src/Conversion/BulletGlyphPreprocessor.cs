/*
 * Replaces bullet glyphs from the Private Use Area in a .docx numbering part with U+2022 shown in
 * Calibri, and returns new package bytes. Apply copies the input into a resizable stream, opens it
 * for editing and walks every numbering level. It rewrites only bullet levels whose whole text
 * lies in U+E000–U+F8FF, as IsSymbolPrivateUseGlyph checks. The input bytes come back unchanged
 * when nothing matched, when the package has no numbering part, or when any step throws.
 */
using System;
using System.IO;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace SolneTor.Core.Conversion
{
    /// <summary>
    /// Rewrites Word numbering-definition bullet glyphs that live in the
    /// Private Use Area so that they use the "•" (U+2022) character on a
    /// Calibri marker run.
    /// </summary>
    public static class BulletGlyphPreprocessor
    {
        private const int ReplacementBulletCodepoint = 0x2022;
        private const string OrdinaryFontFamily = "Calibri";
        private const int SymbolPrivateUseRangeStart = 0xE000;
        private const int SymbolPrivateUseRangeEnd = 0xF8FF;

        /// <summary>
        /// Null input gives an empty array, and empty input is returned as is. Otherwise the result
        /// is a rewritten copy, or the same array that was passed in when nothing changed or
        /// anything failed.
        /// </summary>
        public static byte[] Apply(byte[] docxBytes)
        {
            if (docxBytes == null || docxBytes.Length == 0)
                return docxBytes ?? Array.Empty<byte>();

            // The bytes are copied into a default MemoryStream rather than wrapped, because a
            // stream built over an existing array cannot grow, and saving an edited package may
            // need more room.
            using (var stream = new MemoryStream())
            {
                stream.Write(docxBytes, 0, docxBytes.Length);
                stream.Position = 0;

                try
                {
                    using (var document = WordprocessingDocument.Open(stream, isEditable: true))
                    {
                        var numbering = document.MainDocumentPart?.NumberingDefinitionsPart?.Numbering;
                        if (numbering == null)
                            return docxBytes;

                        var changed = false;
                        foreach (var level in numbering.Descendants<Level>())
                        {
                            if (level.NumberingFormat?.Val?.Value != NumberFormatValues.Bullet)
                                continue;

                            var levelText = level.LevelText;
                            var text = levelText?.Val?.Value;
                            if (string.IsNullOrEmpty(text) || !IsSymbolPrivateUseGlyph(text))
                                continue;

                            // The marker run fonts below are set as well, so the new character is
                            // drawn in Calibri whatever font the level named before.
                            levelText.Val = char.ConvertFromUtf32(ReplacementBulletCodepoint);

                            // Missing run properties and RunFonts are created and appended, so
                            // every rewritten level ends up with Calibri in its Ascii, HighAnsi
                            // and ComplexScript slots.
                            var markerRunProperties = level.GetFirstChild<NumberingSymbolRunProperties>();
                            if (markerRunProperties == null)
                            {
                                markerRunProperties = new NumberingSymbolRunProperties();
                                level.AppendChild(markerRunProperties);
                            }

                            var runFonts = markerRunProperties.GetFirstChild<RunFonts>();
                            if (runFonts == null)
                            {
                                runFonts = new RunFonts();
                                markerRunProperties.AppendChild(runFonts);
                            }

                            runFonts.Ascii = OrdinaryFontFamily;
                            runFonts.HighAnsi = OrdinaryFontFamily;
                            runFonts.ComplexScript = OrdinaryFontFamily;
                            runFonts.Hint = FontTypeHintValues.Default;
                            changed = true;
                        }

                        if (!changed)
                            return docxBytes;

                        numbering.Save();
                    }

                    // This is read only after the document's using block has closed, so the
                    // package written back on dispose is already in the stream.
                    return stream.ToArray();
                }
                catch
                {
                    return docxBytes;
                }
            }
        }

        /// <summary>
        /// Tests UTF-16 code units, not code points, and returns true only when each one is in the
        /// Private Use Area. For example, a single U+E001 passes, while U+E001 followed by a space
        /// fails.
        /// </summary>
        private static bool IsSymbolPrivateUseGlyph(string levelText)
        {
            for (var i = 0; i < levelText.Length; i++)
            {
                var codepoint = levelText[i];
                if (codepoint < SymbolPrivateUseRangeStart || codepoint > SymbolPrivateUseRangeEnd)
                    return false;
            }

            return true;
        }
    }
}
