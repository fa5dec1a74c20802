namespace mf
{
    // These hidden strings are declared only so the code compiles: nothing here decodes them, no
    // decoder is written and no plain text is put in their place. Every slot of baz stays null and
    // bba throws NotSupportedException, so each accessor yields no text.
    internal partial class pj
    {
        /// <summary>
        /// The slot table read by every accessor. mF reads slot 1310, so it holds 1311 entries.
        /// </summary>
        private static readonly string[] baz = new string[1311];

        /// <summary>
        /// Would produce the text of slot <paramref name="index"/> from its range; the data behind the
        /// ranges is not in these sources, so it yields no text.
        /// </summary>
        private static string bba(int index, int start, int length)
        {
            throw new NotSupportedException("Hidden string " + index + " is not available in this build.");
        }

        /// <summary>
        /// Accessors the callers use that neither pj.Slots375To748.cs nor pj.Slots1116To1310.cs holds. Each slot
        /// index follows from the name as in the other files (digits A a B b ... Z z, so x is 47 and js is 1025).
        /// Their start offsets and lengths are not in the sources, so they pass 0, 0.
        /// </summary>
        public static string C() { return baz[4] ?? bba(4, 0, 0); }
        public static string x() { return baz[47] ?? bba(47, 0, 0); }
        public static string bp() { return baz[187] ?? bba(187, 0, 0); }
        public static string bQ() { return baz[188] ?? bba(188, 0, 0); }
        public static string CY() { return baz[256] ?? bba(256, 0, 0); }
        public static string CZ() { return baz[258] ?? bba(258, 0, 0); }
        public static string cm() { return baz[285] ?? bba(285, 0, 0); }
        public static string cz() { return baz[311] ?? bba(311, 0, 0); }
        public static string DI() { return baz[328] ?? bba(328, 0, 0); }
        public static string jj() { return baz[1007] ?? bba(1007, 0, 0); }
        public static string js() { return baz[1025] ?? bba(1025, 0, 0); }
        public static string jT() { return baz[1026] ?? bba(1026, 0, 0); }
        public static string jt() { return baz[1027] ?? bba(1027, 0, 0); }
        public static string jU() { return baz[1028] ?? bba(1028, 0, 0); }
        public static string ju() { return baz[1029] ?? bba(1029, 0, 0); }
        public static string jV() { return baz[1030] ?? bba(1030, 0, 0); }
        public static string jv() { return baz[1031] ?? bba(1031, 0, 0); }
        public static string jW() { return baz[1032] ?? bba(1032, 0, 0); }
        public static string jw() { return baz[1033] ?? bba(1033, 0, 0); }
        public static string jX() { return baz[1034] ?? bba(1034, 0, 0); }
        public static string jx() { return baz[1035] ?? bba(1035, 0, 0); }
        public static string jY() { return baz[1036] ?? bba(1036, 0, 0); }
        public static string jy() { return baz[1037] ?? bba(1037, 0, 0); }
        public static string jZ() { return baz[1038] ?? bba(1038, 0, 0); }
        public static string jz() { return baz[1039] ?? bba(1039, 0, 0); }
    }
}
