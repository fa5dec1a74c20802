// Stand-in for Syncfusion DocIO's font settings: the SubstituteFont event and its arguments, so
// callers can attach a handler. This replacement lays nothing out, so the event is never raised.
using System.Drawing;

namespace Syncfusion.DocIO.DLS;

public delegate void SubstituteFontEventHandler(object sender, SubstituteFontEventArgs args);

public sealed class FontSettings
{
    private SubstituteFontEventHandler? _substituteFont;

    // Handlers are kept but never called: nothing here looks fonts up.
    public event SubstituteFontEventHandler? SubstituteFont
    {
        add => _substituteFont += value;
        remove => _substituteFont -= value;
    }
}

public sealed class SubstituteFontEventArgs : EventArgs
{
    internal SubstituteFontEventArgs(string originalFontName, FontStyle fontStyle)
    {
        OriginalFontName = originalFontName;
        AlternateFontName = originalFontName;
        FontStyle = fontStyle;
    }

    public string OriginalFontName { get; }

    public FontStyle FontStyle { get; }

    public string AlternateFontName { get; set; }

    public Stream? AlternateFontStream { get; set; }
}
