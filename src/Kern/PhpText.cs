/*
 * Text helpers that work on Unicode code points instead of UTF-16 units: ASCII-only lowercasing,
 * trimming with a fixed whitespace set, splitting into code points, and shortening by count or by
 * display width. Codepunkt is the shared step: it reads the code point at index i and moves i onto
 * the low surrogate of a pair, and each loop's own i++ then steps past it. Display widths come
 * from a binary search over Zeichenbreiten.Bereiche, and Breite sums them over a string.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Talrolor.ERechnung.Kern
{
    /**<summary>Textfunktionen nach dem Verhalten von PHP.</summary> */
    internal static class PhpText
    {
        /// <summary>Leerraum als Regex-Zeichenklasse.</summary>
        public const string RegexLeerraum = "[ \\t\\n\\x0B\\f\\r]";
        public static readonly char[] Leerraum = {
            ' ', '\t', '\n', '\r', '\0', '\u000B' };

        public static string Trim(string s) => s.Trim(Leerraum);

        /// <summary>Schreibt nur A bis Z klein.</summary>
        public static string KleinAscii(string s)
        {
            var a = new StringBuilder(s.Length);
            // Adding ' ' (32) maps 'A' (65) to 'a' (97); letters outside A to Z, such as 'Ä', stay
            // unchanged.
            foreach (char z in s) a.Append(z >= 'A' && z <= 'Z' ? (char)(z + ' ') : z);
            return a.ToString();
        }

        /// <summary>Zerlegt nach Codepunkten, nicht nach UTF-16-Einheiten.</summary>
        public static List<string> Codepunkte(string s)
        {
            var a = new List<string>(s.Length);
            for (int i = 0; i < s.Length; i++)
            { int j = i; Codepunkt(s, ref i); a.Add(s.Substring(j, i - j + 1)); }
            return a;
        }

        public static string KuerzeAufZeichen(string s, int max)
        {
            // Length counts UTF-16 units, which is never less than the number of code points, so a
            // string this short needs no splitting.
            if (s.Length <= max) return s;
            var z = Codepunkte(s);
            return z.Count <= max ? s : string.Concat(z.GetRange(0, max));
        }

        /// <summary>Die Spalten, die ein Codepunkt einnimmt; ohne Eintrag 1.</summary>
        public static int Zeichenbreite(int codepunkt)
        {
            var b = Zeichenbreiten.Bereiche;
            // Bereiche is read as flat triples of first code point, last code point and width,
            // which must be sorted and non-overlapping for this search to work.
            int von = 0, bis = b.Length / 3 - 1;
            while (von <= bis)
            {
                int m = (von + bis) / 2;
                if (codepunkt < b[m * 3]) bis = m - 1;
                else if (codepunkt > b[m * 3 + 1]) von = m + 1;
                else return b[m * 3 + 2];
            }
            return 1;
        }

        public static int Breite(string s)
        {
            int b = 0;
            for (int i = 0; i < s.Length; i++) b += Zeichenbreite(Codepunkt(s, ref i));
            return b;
        }

        /// <summary>Auf eine Breite kürzen, die Markierung eingeschlossen</summary>
        public static string KuerzeAufBreite(string s, int breite, string marke)
        {
            if (Breite(s) <= breite) return s;
            // If the mark alone is wider than breite, bis is negative, the loop appends nothing
            // and only the mark is returned.
            int bis = breite - Breite(marke);
            var a = new StringBuilder();
            int b = 0;
            for (int i = 0; i < s.Length; i++)
            {
                int j = i, breitedazu = Zeichenbreite(Codepunkt(s, ref i));
                if (b + breitedazu > bis) break;
                b += breitedazu; a.Append(s, j, i - j + 1);
            }
            return a.Append(marke).ToString();
        }

        static int Codepunkt(string s, ref int i)
        {
            if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
            { int c = char.ConvertToUtf32(s[i], s[i + 1]); i++; return c; }
            // An unpaired surrogate is returned as its own code unit rather than causing a
            // failure.
            return s[i];
        }
    }
}
