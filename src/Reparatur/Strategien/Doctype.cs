/*
 * Removes a DOCTYPE declaration from raw document bytes when nothing declared in it can be lost.
 * Plane calls Entferne once on the current bytes to choose between a refusal and a proposal. The
 * proposal's raw-byte step calls Entferne again on whatever bytes it receives and returns them
 * unchanged if that yields null. Entferne decodes strict UTF-8 and finds the declaration before
 * the root element. It refuses internal subsets with markup declarations or parameter entities,
 * bodies using other than predefined entities, and repeated DOCTYPEs.
 */
using System.Text;

namespace Talrolor.ERechnung.Reparatur.Strategien
{
    /// DOCTYPE-Angabe ohne Deklarationen entfernen. Eine externe ID allein ist
    /// keine Deklaration; Verweise auf nicht vordefinierte Entities verhindern das Entfernen.
    public static class Doctype
    {
        internal static Vorschlag Plane(Kontext kx, Talrolor.ERechnung.Kern.Befund befund,
                                        Katalogeintrag eintrag)
        {
            // Any null result leads to the refusal, including input that is not valid UTF-8 or has
            // no DOCTYPE.
            if (Entferne(kx.Bytes) == null)
                return Vorschlag.Nicht(befund, eintrag,
                    "Die DOCTYPE-Angabe enthält Deklarationen; sie lässt sich nicht sicher entfernen.");
            return Vorschlag.Aus(befund, eintrag, "DOCTYPE-Angabe entfernt (E-Rechnungen haben keine).",
                new[] { Eingriff.AufRohbytes("DOCTYPE entfernen", b => Entferne(b) ?? b) });
        }

        /// <returns>Das Dokument ohne <c>&lt;!DOCTYPE ...&gt;</c>, oder <c>null</c>, wenn keines da ist
        /// oder es sich nicht sicher entfernen lässt.</returns>
        public static byte[] Entferne(byte[] bytes)
        {
            string t;
            try
            {
                // The throwing decoder turns invalid byte sequences into an exception, so such
                // input is left untouched.
                t = new UTF8Encoding(false, true).GetString(bytes);
            }
            catch (DecoderFallbackException)
            {
                return null;
            }
            var wurzel = WurzelStart(t);
            var m = RxDoctype.Match(t);
            // Only the first match counts, and it must start before the root element.
            if (!m.Success || wurzel < 0 || m.Index > wurzel) return null;
            var intern = m.Groups["intern"].Value;
            // A "<!" inside the brackets means a markup declaration, and '%' a parameter entity
            // reference; either blocks removal.
            if (intern.IndexOf("<!", System.StringComparison.Ordinal) >= 0 || intern.IndexOf('%') >= 0)
                return null;
            // Ein Verweis auf eine nicht vordefinierte Entity im Rumpf
            if (RxEntitaet.IsMatch(t.Substring(m.Index + m.Length))) return null;
            // Mehr als eine DOCTYPE-Angabe
            if (RxDoctype.Matches(t).Count > 1) return null;
            var anfang = m.Index;
            var ende = m.Index + m.Length;
            // If the DOCTYPE stands alone on its line, trailing blanks and one LF or CRLF are also
            // cut, so no empty line remains. Otherwise only the declaration itself is removed.
            var zeilenstart = anfang;
            while (zeilenstart > 0 && (t[zeilenstart - 1] == ' ' || t[zeilenstart - 1] == '\t')) zeilenstart--;
            if (zeilenstart == 0 || t[zeilenstart - 1] == '\n')
            {
                var p = ende;
                while (p < t.Length && (t[p] == ' ' || t[p] == '\t')) p++;
                if (p < t.Length && t[p] == '\r') p++;
                if (p < t.Length && t[p] == '\n') { p++; anfang = zeilenstart; ende = p; }
            }
            var neu = t.Substring(0, anfang) + t.Substring(ende);
            return new UTF8Encoding(false).GetBytes(neu);
        }

        /// <summary>
        /// Returns the index of the first '&lt;' that does not open a processing instruction, a
        /// comment or another "&lt;!" construct, or -1 if there is none or one is unterminated. For
        /// "&lt;?xml?&gt;&lt;!--x--&gt;&lt;!DOCTYPE a&gt;&lt;a/&gt;", the result is the index of
        /// "&lt;a/&gt;".
        /// </summary>
        private static int WurzelStart(string t)
        {
            var i = 0;
            while (true)
            {
                i = t.IndexOf('<', i);
                if (i < 0 || i + 1 >= t.Length) return -1;
                var c = t[i + 1];
                if (c == '?') { i = t.IndexOf("?>", i, System.StringComparison.Ordinal); if (i < 0) return -1; continue; }
                if (t.Substring(i).StartsWith("<!--", System.StringComparison.Ordinal))
                { i = t.IndexOf("-->", i, System.StringComparison.Ordinal); if (i < 0) return -1; continue; }
                if (c != '!') return i;
                var j = t.IndexOf('>', i); if (j < 0) return -1;
                i = j;
            }
        }

        /// <summary>
        /// Matches a name, an optional SYSTEM or PUBLIC with quoted literals, and an optional
        /// bracketed subset captured as "intern", which cannot contain ']'. Matching is
        /// case-insensitive.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex RxDoctype = new System.Text.RegularExpressions.Regex(
            @"<!DOCTYPE\s+[A-Za-z_][\w.:-]*(\s+(SYSTEM|PUBLIC)(\s+(""[^""]*""|'[^']*'))+)?\s*(\[(?<intern>[^\]]*)\])?\s*>",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches "&amp;name;" unless the name is one of the five predefined entities or a decimal
        /// or hex character reference.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex RxEntitaet =
            new System.Text.RegularExpressions.Regex(@"&(?!(lt|gt|amp|quot|apos|#[0-9]+|#x[0-9A-Fa-f]+);)[A-Za-z_][\w.-]*;",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    }
}
