using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Talrolor.ERechnung.Texte
{
    /// <summary>
    /// Liest JSON in Dictionary&lt;string, object&gt;, List&lt;object&gt;, string, bool, double
    /// oder null. Fehler werfen FormatException.
    /// </summary>
    internal static class MiniJson
    {
        /// <summary>
        /// Parses exactly one value, and only whitespace may follow it. Empty or blank input throws
        /// "Wert erwartet".
        /// </summary>
        public static object Lies(string json)
        {
            int i = 0;
            object wert = Wert(json, ref i);
            Leer(json, ref i);
            if (i < json.Length) throw Fehler(i, "Zeichen nach dem Wert");
            return wert;
        }

        private static object Wert(string s, ref int i)
        {
            Leer(s, ref i);
            if (i >= s.Length) throw Fehler(i, "Wert erwartet");
            switch (s[i])
            {
                case '{':
                    {
                        var d = new Dictionary<string, object>(StringComparer.Ordinal);
                        i++;
                        Leer(s, ref i);
                        if (i < s.Length && s[i] == '}') { i++; return d; }
                        while (true)
                        {
                            Leer(s, ref i);
                            // A comma must be followed by another key, so a trailing comma as in
                            // {"a":1,} throws here.
                            if (i >= s.Length || s[i] != '"') throw Fehler(i, "Schlüssel erwartet");
                            string k = Text(s, ref i);
                            Zeichen(s, ref i, ':');
                            // A repeated key silently keeps the last value.
                            d[k] = Wert(s, ref i);
                            Leer(s, ref i);
                            if (i < s.Length && s[i] == ',') { i++; continue; }
                            Zeichen(s, ref i, '}');
                            return d;
                        }
                    }
                case '[':
                    {
                        var l = new List<object>();
                        i++;
                        Leer(s, ref i);
                        if (i < s.Length && s[i] == ']') { i++; return l; }
                        while (true)
                        {
                            // After a comma another element is required. [1,] throws because ']'
                            // starts no value.
                            l.Add(Wert(s, ref i));
                            Leer(s, ref i);
                            if (i < s.Length && s[i] == ',') { i++; continue; }
                            Zeichen(s, ref i, ']');
                            return l;
                        }
                    }
                case '"':
                    return Text(s, ref i);
            }
            // Wort compares only the prefix, so "trueX" yields true, and the stray X is then
            // rejected by the caller's separator or end check.
            if (Wort(s, ref i, "true")) return true;
            if (Wort(s, ref i, "false")) return false;
            if (Wort(s, ref i, "null")) return null;
            int start = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            // The scan only collects candidate characters and TryParse decides. "1.2.3" therefore
            // fails. Every number becomes a double, so integers above 2^53 lose precision.
            if (double.TryParse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out double zahl))
                return zahl;
            throw Fehler(start, "Wert erwartet");
        }

        private static string Text(string s, ref int i)
        {
            var sb = new StringBuilder();
            i++;
            while (true)
            {
                if (i >= s.Length) throw Fehler(i, "String nicht beendet");
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) throw Fehler(i, "Escape nicht beendet");
                char e = s[i++];
                switch (e)
                {
                    case '"': case '\\': case '/': sb.Append(e); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        // One escape yields one UTF-16 unit, so a character outside the BMP
                        // arrives as two escapes appended in order. Four hex digits cap the value
                        // at 0xFFFF, so the cast cannot overflow.
                        if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int u))
                            throw Fehler(i, "\\u mit vier Hexziffern erwartet");
                        sb.Append((char)u);
                        i += 4;
                        break;
                    // i - 1 points at the escape letter.
                    default: throw Fehler(i - 1, "unbekanntes Escape \\" + e);
                }
            }
        }

        private static bool Wort(string s, ref int i, string wort)
        {
            if (string.CompareOrdinal(s, i, wort, 0, wort.Length) != 0) return false;
            i += wort.Length;
            return true;
        }

        private static void Zeichen(string s, ref int i, char c)
        {
            Leer(s, ref i);
            if (i >= s.Length || s[i] != c) throw Fehler(i, "'" + c + "' erwartet");
            i++;
        }

        private static void Leer(string s, ref int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\n' || s[i] == '\r')) i++;
        }

        private static FormatException Fehler(int stelle, string was)
            => new FormatException("JSON an Stelle " + stelle + ": " + was);
    }
}
