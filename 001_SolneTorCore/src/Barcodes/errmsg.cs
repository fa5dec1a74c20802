namespace SolneTor.Core.Barcodes
{
    // These hidden strings are declared only so the code compiles: nothing here decodes them, no
    // decoder is written and no plain text is put in their place. s yields no text: it throws
    // NotSupportedException.
    internal static class errmsg
    {
        public static string s(int index)
        {
            throw new NotSupportedException("Hidden string " + index + " is not available in this build.");
        }
    }
}
