using System;
using System.Globalization;
using System.Text;

namespace Talrolor.ERechnung.Kern
{
    /// <summary>Zeichenreferenzen und Entitäten der XML: lesen wie ein XML-Leser, schreiben für Text und Attribute.</summary>
    public static class XmlZeichen
    {
        /// <summary>
        /// Der Wert, den ein XML-Leser aus dem rohen Text macht: Entitäten und Zeichenreferenzen
        /// aufgelöst, Zeilenenden normalisiert; im Text CDATA ausgepackt, Kommentare und
        /// Verarbeitungsanweisungen entfernt; im Attribut Tabulator und Zeilenenden als Leerzeichen.
        /// </summary>
        public static string Entschluessele(string roh, bool attribut)
        {
            var sb = new StringBuilder(roh.Length);
            for (int i = 0; i < roh.Length; i++)
            {
                char c = roh[i];
                if (c == '&')
                {
                    int ende = roh.IndexOf(';', i + 1);
                    string zeichen = ende < 0 ? null : Referenz(roh.Substring(i + 1, ende - i - 1));
                    // An unknown or unterminated reference stays as written.
                    if (zeichen == null) { sb.Append(c); continue; }
                    sb.Append(zeichen);
                    i = ende;
                }
                else if (c == '<' && !attribut && Beginnt(roh, i, "<![CDATA["))
                {
                    int ende = Ende(roh, i + 9, "]]>");
                    Zeilen(sb, roh, i + 9, ende, false);
                    i = Math.Min(roh.Length, ende + 3) - 1;
                }
                else if (c == '<' && !attribut && Beginnt(roh, i, "<!--"))
                    i = Math.Min(roh.Length, Ende(roh, i + 4, "-->") + 3) - 1;
                else if (c == '<' && !attribut && Beginnt(roh, i, "<?"))
                    i = Math.Min(roh.Length, Ende(roh, i + 2, "?>") + 2) - 1;
                else
                {
                    int bis = i + 1;
                    while (bis < roh.Length && roh[bis] != '&' && roh[bis] != '<') bis++;
                    Zeilen(sb, roh, i, bis, attribut);
                    i = bis - 1;
                }
            }
            return sb.ToString();
        }

        /// <summary>Maskiert einen Wert für den Elementinhalt: &amp;, &lt;, &gt; und CR.</summary>
        public static string Text(string wert)
        {
            var sb = new StringBuilder(wert.Length);
            foreach (char c in wert)
                switch (c)
                {
                    case '&': sb.Append("&amp;"); break;
                    case '<': sb.Append("&lt;"); break;
                    case '>': sb.Append("&gt;"); break;
                    // A literal CR would be read back as LF.
                    case '\r': sb.Append("&#13;"); break;
                    default: sb.Append(c); break;
                }
            return sb.ToString();
        }

        /// <summary>Maskiert einen Attributwert für das gegebene Anführungszeichen; Tabulator und Zeilenenden als Zeichenreferenz.</summary>
        public static string Attribut(string wert, char anfuehrung)
        {
            var sb = new StringBuilder(wert.Length);
            foreach (char c in wert)
                switch (c)
                {
                    case '&': sb.Append("&amp;"); break;
                    case '<': sb.Append("&lt;"); break;
                    case '"' when anfuehrung == '"': sb.Append("&quot;"); break;
                    case '\'' when anfuehrung == '\'': sb.Append("&apos;"); break;
                    // Literal whitespace of these kinds would be read back as a space.
                    case '\t': sb.Append("&#9;"); break;
                    case '\n': sb.Append("&#10;"); break;
                    case '\r': sb.Append("&#13;"); break;
                    default: sb.Append(c); break;
                }
            return sb.ToString();
        }

        private static string Referenz(string name)
        {
            switch (name)
            {
                case "lt": return "<";
                case "gt": return ">";
                case "amp": return "&";
                case "quot": return "\"";
                case "apos": return "'";
            }
            if (name.Length < 2 || name[0] != '#') return null;
            bool hex = name[1] == 'x';
            string ziffern = name.Substring(hex ? 2 : 1);
            if (ziffern.Length == 0 || !int.TryParse(ziffern, hex ? NumberStyles.AllowHexSpecifier : NumberStyles.None,
                CultureInfo.InvariantCulture, out int cp) || cp < 0 || cp > 0x10FFFF || cp >= 0xD800 && cp <= 0xDFFF) return null;
            return char.ConvertFromUtf32(cp);
        }

        // Zeilenenden wie der Leser: CRLF und CR als LF, im Attribut jedes als Leerzeichen, dazu der Tabulator.
        private static void Zeilen(StringBuilder sb, string roh, int von, int bis, bool attribut)
        {
            for (int i = von; i < bis; i++)
            {
                char c = roh[i];
                if (c == '\r')
                {
                    if (i + 1 < bis && roh[i + 1] == '\n') i++;
                    c = '\n';
                }
                sb.Append(attribut && (c == '\n' || c == '\t') ? ' ' : c);
            }
        }

        private static bool Beginnt(string s, int i, string wort) => string.CompareOrdinal(s, i, wort, 0, wort.Length) == 0;

        // Stelle des Endes oder das Textende, wenn es fehlt.
        private static int Ende(string s, int ab, string wort)
        {
            int i = ab > s.Length ? -1 : s.IndexOf(wort, ab, StringComparison.Ordinal);
            return i < 0 ? s.Length : i;
        }
    }
}
