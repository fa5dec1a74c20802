using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using PdfSharp.Fonts;
using SolneTor.Core.Rendering.Internal;

namespace SolneTor.Core.Pdf.Fonts
{
    /// <summary>
    /// PdfSharp font resolver backed by the three embedded DejaVu families.
    /// Register before any PdfSharp drawing using <see cref="EnsureRegistered"/>.
    /// </summary>
    public sealed class SolneTorFontResolver : IFontResolver
    {
        // Public family names
        public const string FamilyName = "SolneTor Sans";
        public const string SansFamilyName = "SolneTor Sans";
        public const string SerifFamilyName = "SolneTor Serif";
        public const string MonoFamilyName = "SolneTor Mono";

        // Fallback face for unknown families and faces.
        private const string LegacyFallbackFaceName = "SolneTorSans#Regular";

        /// <summary>
        /// Face keys are "&lt;prefix&gt;#&lt;style&gt;", built from a FamilyPrefixes value plus a
        /// StyleSuffix result; a key spelled differently here is never matched and silently falls
        /// back to sans regular.
        /// </summary>
        private static readonly Dictionary<string, string> FaceResources =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [LegacyFallbackFaceName]  = "SolneTor.Core.Pdf.Fonts.DejaVuSans.ttf",
                ["SolneTorSans#Bold"]    = "SolneTor.Core.Pdf.Fonts.DejaVuSans-Bold.ttf",
                ["SolneTorSans#Italic"]  = "SolneTor.Core.Pdf.Fonts.DejaVuSans-Oblique.ttf",
                ["SolneTorSans#Bold-Italic"] = "SolneTor.Core.Pdf.Fonts.DejaVuSans-BoldOblique.ttf",
                ["SolneTorSerif#Regular"]    = "SolneTor.Core.Pdf.Fonts.DejaVuSerif.ttf",
                ["SolneTorSerif#Bold"]       = "SolneTor.Core.Pdf.Fonts.DejaVuSerif-Bold.ttf",
                ["SolneTorSerif#Italic"]     = "SolneTor.Core.Pdf.Fonts.DejaVuSerif-Italic.ttf",
                ["SolneTorSerif#Bold-Italic"] = "SolneTor.Core.Pdf.Fonts.DejaVuSerif-BoldItalic.ttf",
                ["SolneTorMono#Regular"]     = "SolneTor.Core.Pdf.Fonts.DejaVuSansMono.ttf",
                ["SolneTorMono#Bold"]        = "SolneTor.Core.Pdf.Fonts.DejaVuSansMono-Bold.ttf",
                ["SolneTorMono#Italic"]      = "SolneTor.Core.Pdf.Fonts.DejaVuSansMono-Oblique.ttf",
                ["SolneTorMono#Bold-Italic"] = "SolneTor.Core.Pdf.Fonts.DejaVuSansMono-BoldOblique.ttf",
            };

        /// <summary>
        /// Case-insensitive, so "solnetor serif" resolves like "SolneTor Serif"; FamilyName and
        /// SansFamilyName share a key, so one entry covers both.
        /// </summary>
        private static readonly Dictionary<string, string> FamilyPrefixes =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                [SansFamilyName]  = "SolneTorSans",
                [SerifFamilyName] = "SolneTorSerif",
                [MonoFamilyName]  = "SolneTorMono",
            };

        public static readonly SolneTorFontResolver Instance = new SolneTorFontResolver();

        private readonly Dictionary<string, Lazy<byte[]>> _fontBytesByFace;

        /// <summary>
        /// Private so every caller shares Instance, which IsActiveResolver compares by reference.
        /// </summary>
        private SolneTorFontResolver()
        {
            // Each face gets its own Lazy, so a font file is read from the assembly only on first
            // request and then cached for the process lifetime.
            _fontBytesByFace = new Dictionary<string, Lazy<byte[]>>(StringComparer.Ordinal);
            foreach (var kvp in FaceResources)
            {
                var resourceName = kvp.Value;
                // The closure captures the local resourceName, not kvp, so each Lazy loads its own
                // resource.
                _fontBytesByFace[kvp.Key] = new Lazy<byte[]>(
                    () => LoadEmbeddedFont(resourceName),
                    System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
            }
        }

        /// <summary>
        /// Installs this resolver as the PdfSharp default.
        /// </summary>
        [ModuleInitializer]
        internal static void RegisterAtModuleLoad()
        {
            // Runs when the module loads, so PdfSharp drawing works without an explicit
            // EnsureRegistered call.
            GlobalFontSettings.FontResolver = Instance;
        }

        /// <summary>
        /// Retained for backward compatibility; the module initializer already
        /// ran by the time any SolneTor code is reachable.
        /// </summary>
        public static void EnsureRegistered()
        {
            // Reassigning the same instance is harmless, so repeated calls are allowed.
            GlobalFontSettings.FontResolver = Instance;
        }

        /// <summary>
        /// True if SolneTor is the active PdfSharp font resolver.
        /// </summary>
        public static bool IsActiveResolver()
        {
            return ReferenceEquals(GlobalFontSettings.FontResolver, Instance);
        }

        public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            if (familyName != null
                && FamilyPrefixes.TryGetValue(familyName, out string prefix))
            {
                // For example, Serif with bold and italic gives "SolneTorSerif#Bold-Italic", a key
                // in FaceResources.
                var faceName = prefix + "#" + StyleSuffix(isBold, isItalic);
                return new FontResolverInfo(faceName);
            }

            // Unknown families fall back to the sans regular face and let
            // PdfSharp simulate bold / italic rather than silently returning
            // a Regular face for a Bold request.
            return new FontResolverInfo(LegacyFallbackFaceName, isBold, isItalic);
        }

        /// <summary>
        /// PdfSharp asks for font bytes by face name. Unknown faces fall back
        /// to the bundled sans regular rather than crashing, so a glyph that
        /// slips through the resolver doesn't blow up the document.
        /// </summary>
        public byte[] GetFont(string faceName)
        {
            if (faceName != null && _fontBytesByFace.TryGetValue(faceName, out var lazy))
                return lazy.Value;
            // An unknown or null face never throws a lookup error here; it throws only if the
            // fallback resource itself is missing from the assembly.
            return _fontBytesByFace[LegacyFallbackFaceName].Value;
        }

        /// <summary>
        /// Returns the embedded DejaVu face for the given class + style.
        /// Used by drawing code that wants the bytes without going through
        /// PdfSharp's face-name indirection.
        /// </summary>
        internal byte[] GetFontBytes(FontClass fontClass, bool isBold, bool isItalic)
        {
            // Throws KeyNotFoundException if the mapper returns a name not in FamilyPrefixes.
            var prefix = FamilyPrefixes[FontFamilyMapper.ToPdfSharpFamilyName(fontClass)];
            var faceName = prefix + "#" + StyleSuffix(isBold, isItalic);
            return GetFont(faceName);
        }

        private static string StyleSuffix(bool isBold, bool isItalic)
        {
            // Bold is tested with italic first; otherwise a bold-italic request would return
            // "Bold".
            if (isBold && isItalic) return "Bold-Italic";
            if (isBold) return "Bold";
            if (isItalic) return "Italic";
            return "Regular";
        }

        private static byte[] LoadEmbeddedFont(string resourceName)
        {
            var asm = typeof(SolneTorFontResolver).Assembly;
            // A missing resource surfaces as InvalidOperationException from the first Lazy.Value
            // access, and the Lazy keeps rethrowing it on later calls.
            using (var stream = asm.GetManifestResourceStream(resourceName)
                               ?? throw new InvalidOperationException(
                                   $"SolneTor embedded font missing: {resourceName}. "
                                   + $"Expected EmbeddedResource in {asm.FullName}."))
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
