using System.Collections.Generic;
using System.Linq;
using PdfSharpCore.Fonts;
using PdfSharpCore.Utils;

namespace ObriNo.Reports
{
    /// <summary>
    /// Finds font files for the fonts the reports name. The reports name Windows fonts (Calibri
    /// for text, Arial for chart labels); where such a font is not installed, a font of the same
    /// metrics is used when present (Carlito for Calibri, Liberation Sans for Arial), and
    /// otherwise a plain sans-serif font of the machine (DejaVu Sans first), rather than whichever
    /// font file happens to be found first.
    /// </summary>
    public class ReportFontResolver : FontResolver
    {
        private static readonly object InstallLock = new object();

        private static readonly Dictionary<string, string[]> Substitutes = new Dictionary<string, string[]>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "Calibri", new[] { "Carlito" } },
            { "Arial", new[] { "Liberation Sans", "Arimo" } },
        };

        private static readonly string[] Fallbacks = { "DejaVu Sans", "Liberation Sans", "Noto Sans", "FreeSans" };

        public ReportFontResolver()
        {
            NullIfFontNotFound = true;
        }

        /// <summary>
        /// Makes this the resolver PdfSharpCore uses. PdfSharpCore takes a resolver only before its
        /// first font is made, so this runs before any report is built.
        /// </summary>
        public static void Install()
        {
            lock (InstallLock)
            {
                if (!(GlobalFontSettings.FontResolver is ReportFontResolver))
                    GlobalFontSettings.FontResolver = new ReportFontResolver();
            }
        }

        public override FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
        {
            var candidates = new[] { familyName }
                .Concat(Substitutes.TryGetValue(familyName ?? string.Empty, out var substitutes) ? substitutes : new string[0])
                .Concat(Fallbacks);
            foreach (var candidate in candidates.Where(c => !string.IsNullOrWhiteSpace(c)))
            {
                var info = base.ResolveTypeface(candidate, isBold, isItalic);
                if (info != null)
                    return info;
            }

            // None of the known families is installed: take the first font the machine has.
            lock (InstallLock)
            {
                NullIfFontNotFound = false;
                try
                {
                    return base.ResolveTypeface(familyName, isBold, isItalic);
                }
                finally
                {
                    NullIfFontNotFound = true;
                }
            }
        }
    }
}
