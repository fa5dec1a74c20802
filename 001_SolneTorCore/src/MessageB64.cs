namespace SolneTor.Core
{
    // These hidden strings are declared only so the code compiles: nothing here decodes them, no
    // decoder is written and no plain text is put in their place. S yields no text: it throws
    // NotSupportedException.
    internal static class MessageB64
    {
        public static string S(string value)
        {
            throw new NotSupportedException("Hidden strings are not available in this build.");
        }
    }
}
