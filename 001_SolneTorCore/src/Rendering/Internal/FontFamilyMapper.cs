using SolneTor.Core.Pdf.Fonts;

namespace SolneTor.Core.Rendering.Internal;

/// <summary>
/// The explicit substitution map: the family actually used for each requested DOCX font (an
/// embedded DejaVu family for the PDF renderer, a Liberation name for font substitution).
/// </summary>
/// <remarks>
/// Requested names are classified as serif, monospace or sans; anything unknown falls back
/// to sans.
/// </remarks>
internal static class FontFamilyMapper
{
    private static readonly HashSet<string> SansFamilies = new(StringComparer.OrdinalIgnoreCase)
    {
        "Calibri", "Arial", "Helvetica", "Verdana", "Tahoma", "Segoe UI", "Tajawal",
        "Noto Naskh Arabic", "Amiri", "Scheherazade New", "Garamond",
        "Cambria", "Palatino", "Baskerville",
    };

    /// <summary>
    /// Some names appear in more than one set. Lookup order decides the result: serif is tested
    /// before sans, so "Cambria" classifies as serif.
    /// </summary>
    private static readonly HashSet<string> SerifFamilies = new(StringComparer.OrdinalIgnoreCase)
    {
        "Times New Roman", "Liberation Serif", "Georgia", "Book Antiqua", "Cambria",
        "Playfair Display", "Cormorant", "Cormorant Garamond", "Libre Baskerville",
        "Alegreya", "EB Garamond", "Garamond", "Palatino", "Baskerville",
    };

    private static readonly HashSet<string> MonospaceFamilies = new(StringComparer.OrdinalIgnoreCase)
    {
        "Courier New", "Liberation Mono", "Consolas", "Source Code Pro",
        "IBM Plex Mono", "Fira Code",
    };

    /// <summary>Resolves a requested family name to a coarse family class, defaulting to sans.</summary>
    public static FontClass Classify(string? requestedFamily)
    {
        // This drops the recognized flag. Use the two-argument overload or IsUnmappedFamily when
        // an unknown name should be reported.
        return Classify(requestedFamily, out _);
    }

    /// <summary>
    /// Resolves a requested family name to a coarse font class (sans/serif/monospace), defaulting
    /// to sans. <paramref name="recognized"/> reports whether the family is one this build knows —
    /// i.e. one in the substitution map (a blank name counts as recognized).
    /// </summary>
    public static FontClass Classify(string? requestedFamily, out bool recognized)
    {
        // Blank or whitespace means no font was requested. It counts as recognized so that it
        // never triggers an unmapped-font warning, and it gets the sans default.
        if (string.IsNullOrWhiteSpace(requestedFamily))
        {
            recognized = true;
            return FontClass.Sans;
        }
        // The order serif, then monospace, then sans is significant because the sets overlap.
        // Reordering these checks changes which class a shared name gets.
        if (SerifFamilies.Contains(requestedFamily))
        {
            recognized = true;
            return FontClass.Serif;
        }
        if (MonospaceFamilies.Contains(requestedFamily))
        {
            recognized = true;
            return FontClass.Monospace;
        }
        if (SansFamilies.Contains(requestedFamily))
        {
            recognized = true;
            return FontClass.Sans;
        }
        // Unknown names still render, in sans. The caller learns of the substitution only through
        // this flag.
        recognized = false;
        return FontClass.Sans;
    }

    /// <summary>
    /// Reports whether a non-blank requested family name is missing from this substitution map.
    /// </summary>
    public static bool IsUnmappedFamily(string? requestedFamily)
    {
        // This duplicates the blank rule in Classify, so blank names never count as unmapped.
        if (string.IsNullOrWhiteSpace(requestedFamily)) return false;
        Classify(requestedFamily, out bool recognized);
        return !recognized;
    }

    /// <summary>Maps a coarse family class to the bundled family name registered with PDFsharp.</summary>
    public static string ToPdfSharpFamilyName(FontClass fontClass) =>
        fontClass switch
        {
            FontClass.Serif => SolneTorFontResolver.SerifFamilyName,
            FontClass.Monospace => SolneTorFontResolver.MonoFamilyName,
            _ => SolneTorFontResolver.SansFamilyName,
        };

    /// <summary>
    /// Maps a coarse family class to the display name of the Liberation font used for it.
    /// </summary>
    internal static string ToLiberationDisplayName(FontClass fontClass) =>
        fontClass switch
        {
            FontClass.Serif => "Liberation Serif",
            FontClass.Monospace => "Liberation Mono",
            _ => "Liberation Sans",
        };
}
