/*
 * Hooks a Word document's font substitution event so a font the renderer cannot find is replaced
 * by a bundled one. The requested family is classified, then mapped to a display name. The bytes
 * for the requested bold and italic combination are handed over as a new stream on each
 * substitution.
 */
using System.IO;
using Syncfusion.DocIO.DLS;
using SolneTor.Core.Pdf.Fonts;
using SolneTor.Core.Rendering.Internal;

namespace SolneTor.Plugins.Fonts
{
    internal static class SyncfusionFontSubstitution
    {
        public static void Attach(WordDocument document)
        {
            document.FontSettings.SubstituteFont += (_, args) =>
            {
                var bold = (args.FontStyle & System.Drawing.FontStyle.Bold) != 0;
                var italic = (args.FontStyle & System.Drawing.FontStyle.Italic) != 0;
                var fontClass = FontFamilyMapper.Classify(args.OriginalFontName);
                args.AlternateFontName = FontFamilyMapper.ToLiberationDisplayName(fontClass);
                args.AlternateFontStream = new MemoryStream(
                    SolneTorFontResolver.Instance.GetFontBytes(fontClass, bold, italic));
            };
        }
    }
}
