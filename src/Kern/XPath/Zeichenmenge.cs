using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>
    /// Eine geordnete Menge von Codepunkten in Bereichsschreibweise – ein „\p{…}“-Wert.
    /// </summary>
    internal sealed class Zeichenmenge
    {
        /// <summary>
        /// The highest Unicode code point; Komplement fills gaps up to this value.
        /// </summary>
        public const int Max = 0x10FFFF;

        public static readonly Zeichenmenge Leer = new Zeichenmenge(new int[0], new int[0]);
        public static readonly Zeichenmenge Alle = Bereich(0, Max);

        /// <summary>
        /// von and bis are parallel, sorted ascending, and neither overlap nor touch. Enthaelt's
        /// binary search and Komplement rely on this.
        /// </summary>
        private readonly int[] von;
        private readonly int[] bis;

        private Zeichenmenge(int[] von, int[] bis) { this.von = von; this.bis = bis; }

        public static Zeichenmenge Bereich(int a, int b) => a <= b ? new Zeichenmenge(new[] { a }, new[] { b }) : Leer;
        public static Zeichenmenge Einzeln(int c) => Bereich(c, c);

        /// <summary>Eine Menge beliebiger Zeichenbereiche zusammenfassen (aufsteigend geordnet, Überlappungen und Nachbarn verschmolzen).</summary>
        public static Zeichenmenge Aus(IEnumerable<(int von, int bis)> bereiche)
        {
            var liste = new List<(int von, int bis)>();
            // Reversed ranges are dropped, so for example (5,3) adds nothing.
            foreach (var (von, bis) in bereiche) if (von <= bis) liste.Add((von, bis));
            liste.Sort((x, y) => x.von.CompareTo(y.von));
            var von2 = new List<int>();
            var bis2 = new List<int>();
            foreach (var (von, bis) in liste)
            {
                // The +1 also merges ranges that merely touch, for example 41-5A and 5B-60 become
                // 41-60.
                if (von2.Count > 0 && von <= bis2[bis2.Count - 1] + 1)
                {
                    if (bis > bis2[bis2.Count - 1]) bis2[bis2.Count - 1] = bis;
                }
                else { von2.Add(von); bis2.Add(bis); }
            }
            return von2.Count == 0 ? Leer : new Zeichenmenge(von2.ToArray(), bis2.ToArray());
        }

        /// <summary>Parst die Textform <c>e277-e27d,e289,fd3e-fd3f</c>.</summary>
        public static Zeichenmenge Lies(string text)
        {
            var bereiche = new List<(int, int)>();
            // Empty pieces are skipped, so "" reads as the empty set. Invalid hex makes int.Parse
            // throw.
            foreach (var stueck in text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int minus = stueck.IndexOf('-');
                int von = int.Parse(minus < 0 ? stueck : stueck.Substring(0, minus), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                int bis = minus < 0 ? von : int.Parse(stueck.Substring(minus + 1), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                bereiche.Add((von, bis));
            }
            return Aus(bereiche);
        }

        /// <summary>Die Bereiche, aufsteigend geordnet und zusammengefasst.</summary>
        public IEnumerable<(int von, int bis)> Bereiche
        {
            get { for (int i = 0; i < von.Length; ++i) yield return (von[i], bis[i]); }
        }

        public bool IstLeer => von.Length == 0;

        public bool Enthaelt(int c)
        {
            int a = 0, b = von.Length - 1;
            while (a <= b)
            {
                int m = (a + b) >> 1;
                if (c < von[m]) b = m - 1;
                else if (c > bis[m]) a = m + 1;
                else return true;
            }
            return false;
        }

        public Zeichenmenge Vereinigt(Zeichenmenge b)
        {
            var alle = new List<(int, int)>(Bereiche);
            alle.AddRange(b.Bereiche);
            return Aus(alle);
        }

        public Zeichenmenge Komplement()
        {
            var lucken = new List<(int, int)>();
            int naechste = 0;
            for (var i = 0; i < von.Length; ++i)
            {
                // Each gap runs from one past the previous range's end up to just before the next
                // range's start. For example the set {41-5A} gives the gaps 0-40 and 5B-10FFFF.
                if (von[i] > naechste) lucken.Add((naechste, von[i] - 1));
                naechste = bis[i] + 1;
            }
            if (naechste <= Max) lucken.Add((naechste, Max));
            return Aus(lucken);
        }

        /// <summary>Diese Menge ohne die Zeichen von <paramref name="b"/> (Abzug bei Zeichenklassen).</summary>
        public Zeichenmenge Ohne(Zeichenmenge b) => Komplement().Vereinigt(b).Komplement();

        /// <summary>Die Textform in Hexadezimalbereichen, wie sie <see cref="Lies"/> liest.</summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            for (int i = 0; i < von.Length; ++i)
            {
                if (i > 0) sb.Append(',');
                sb.Append(von[i].ToString("X", CultureInfo.InvariantCulture));
                if (bis[i] != von[i]) sb.Append('-').Append(bis[i].ToString("X", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------------------------------------------------
        //  Übertrag: die Grundebene wird eine »[…]«-Klasse, Zeichen darüber werden Surrogatpaare als »A|B|…«-Alternativen
        // ------------------------------------------------------------------------------------------------------

        /// <summary>
        /// Das .NET-Muster für die Menge: die Zeichen der Grundebene als Zeichenklasse, Zeichen außerhalb als Alternativen
        /// über Surrogatpaare. Eine leere Menge ergibt ein Muster, das auf nichts passt.
        /// </summary>
        public string NetMuster()
        {
            var klasse = new StringBuilder();
            var paare = new List<string>();
            for (int i = 0; i < von.Length; ++i)
            {
                int a = von[i], b = bis[i];
                // .NET regex works on UTF-16 units, so a range is split into its BMP part and its
                // part above U+FFFF.
                if (a <= 0xFFFF)
                {
                    // der Surrogatbereich selbst bleibt aus der Klasse
                    int grenze = Math.Min(b, 0xFFFF);
                    // For example the range 0-10FFFF gives the class parts 0-D7FF and E000-FFFF,
                    // plus surrogate pairs for 10000-10FFFF.
                    if (a < 0xD800) Klassenbereich(klasse, a, Math.Min(grenze, 0xD7FF));
                    if (grenze > 0xDFFF) Klassenbereich(klasse, Math.Max(a, 0xE000), grenze);
                    // Moves the start of the range past the BMP. If b is at most U+FFFF, the check
                    // below then finds a > b and adds no pairs.
                    a = 0x10000;                                                      // der Rest oberhalb der Grundebene folgt als Surrogatpaare
                }
                if (b >= 0x10000 && a <= b) Paare(a, b, paare);
            }
            var grund = klasse.Length == 0 ? null : "[" + klasse + "]";
            // "(?!)" is an always-failing lookahead, so an empty set never matches.
            if (paare.Count == 0) return grund ?? "(?!)";
            var teile = new List<string>();
            if (grund != null) teile.Add(grund);
            teile.AddRange(paare);
            return "(?:" + string.Join("|", teile) + ")";
        }

        private static void Paare(int a, int b, List<string> aus)
        {
            // Standard UTF-16 split. For example U+10000 gives high D800 and low DC00, and
            // U+10FFFF gives high DBFF and low DFFF.
            int vonUeber = 0xD800 + ((a - 0x10000) >> 10), vonLow = 0xDC00 + ((a - 0x10000) & 0x3FF);
            int bisUeber = 0xD800 + ((b - 0x10000) >> 10), bisLow = 0xDC00 + ((b - 0x10000) & 0x3FF);
            var block = new StringBuilder();
            if (vonUeber == bisUeber)                                                 // alles unter einem High-Surrogat
            {
                Einheit(block, vonUeber);
                block.Append('[');
                Klassenbereich(block, vonLow, bisLow);
                block.Append(']');
                aus.Add(block.ToString());
                return;
            }
            // ersteVolle and letzteVolle narrow to the high surrogates whose whole low range, DC00
            // to DFFF, belongs to the set.
            int ersteVolle = vonUeber, letzteVolle = bisUeber;
            if (vonLow != 0xDC00)                                                     // Anfang: erstes High-Surrogat nur mit den restlichen Low-Surrogaten
            {
                Einheit(block, vonUeber);
                block.Append('[');
                Klassenbereich(block, vonLow, 0xDFFF);
                block.Append(']');
                aus.Add(block.ToString());
                block.Clear();
                ersteVolle++;
            }
            bool hat_rest = bisLow != 0xDFFF;                                         // das letzte High-Surrogat deckt nicht alle Low-Surrogate ab
            if (hat_rest) letzteVolle--;
            // Those fully covered highs become one "[highs][DC00-DFFF]" alternative instead of one
            // alternative per high surrogate.
            if (ersteVolle <= letzteVolle)                                            // volle High-Surrogate mit allen Low-Surrogaten
            {
                block.Append('[');
                Klassenbereich(block, ersteVolle, letzteVolle);
                block.Append("][\\uDC00-\\uDFFF]");
                aus.Add(block.ToString());
                block.Clear();
            }
            if (hat_rest)                                                             // Ende: letztes High-Surrogat
            {
                Einheit(block, bisUeber);
                block.Append('[');
                Klassenbereich(block, 0xDC00, bisLow);
                block.Append(']');
                aus.Add(block.ToString());
            }
        }

        /// <summary>Eine UTF-16-Codeeinheit als Regex-Escape <c>\uXXXX</c>.</summary>
        private static void Einheit(StringBuilder sb, int c) => sb.Append("\\u").Append(c.ToString("X4", CultureInfo.InvariantCulture));

        /// <summary>Ein Klassenbereich <c>a-b</c>; ein Bindestrich nur, wenn zwischen <c>a</c> und <c>b</c> weitere Einheiten liegen.</summary>
        private static void Klassenbereich(StringBuilder sb, int a, int b)
        {
            Einheit(sb, a);
            if (b > a) { if (b > a + 1) sb.Append('-'); Einheit(sb, b); }
        }
    }
}
