/*
 * Translates XPath regular expressions into .NET patterns and caches each result as a RegexMuster,
 * keyed by flags and pattern. Hole checks the cache and otherwise calls Uebersetze, which reads
 * the flags and hands the pattern to the recursive-descent Leser unless flag q makes it literal.
 * Leser reads the pattern once, left to right, appending .NET syntax to one StringBuilder as it
 * goes. Every character class, escape and dot becomes an explicit code-point set via Zeichenmenge,
 * backed by the lazily built category, block and name tables at the end. Bad flags raise FORX0001;
 * bad patterns raise FORX0002, including any ArgumentException from the .NET constructor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>Ein übersetzter regulärer Ausdruck mit dem, was fn:replace und fn:tokenize brauchen.</summary>
    internal sealed class RegexMuster
    {
        /// <summary>
        /// Both derived values are computed once here, so callers can read them without running the
        /// regex again.
        /// </summary>
        public RegexMuster(Regex regex, bool woertlich)
        {
            Regex = regex;
            Woertlich = woertlich;
            // GetGroupNumbers always includes group 0, the whole match, so subtracting one leaves
            // only the capturing groups; "(a)(?:b)(c)" gives 2.
            Gruppen = regex.GetGroupNumbers().Length - 1;
            // Runs the regex once on "" at construction, so this check is subject to the same
            // timeout as every other match.
            PasstLeer = regex.IsMatch("");
        }

        public Regex Regex { get; }
        /// <summary>Zahl der einfangenden Gruppen.</summary>
        public int Gruppen { get; }
        /// <summary>Flag q: das Muster ist wörtlicher Text.</summary>
        public bool Woertlich { get; }
        /// <summary>Das Muster passt auf die leere Zeichenkette.</summary>
        public bool PasstLeer { get; }
    }

    /// <summary>
    /// Übersetzt reguläre Ausdrücke von XPath (XML Schema mit den Ergänzungen aus F&amp;O §5.6.1) in
    /// .NET-Muster. Zeichenklassen werden als <see cref="Zeichenmenge"/> von Codepunkten gebildet und
    /// ausgeschrieben, so dass Abzug, Blöcke, \i/\c und Zeichen außerhalb der Grundebene stimmen.
    /// </summary>
    internal static class RegexUebersetzer
    {
        /// <summary>
        /// Every translated Regex gets this match timeout; a match that runs longer throws
        /// RegexMatchTimeoutException instead of hanging.
        /// </summary>
        public static TimeSpan Zeitlimit { get; } = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Shared across threads; entries are never removed, so each distinct flags/pattern pair is
        /// translated at most once per cached result.
        /// </summary>
        private static readonly ConcurrentDictionary<string, RegexMuster> Vorrat = new ConcurrentDictionary<string, RegexMuster>();

        /// <summary>Das übersetzte Muster; FORX0001 bei falschen Flags, FORX0002 bei falschem Muster.</summary>
        public static RegexMuster Hole(string muster, string flags)
        {
            // Flags only ever contain letters that Uebersetze accepts, so the NUL separator keeps
            // pairs such as flags "i" with pattern "x" apart from other splits of the same text.
            string schluessel = flags + "\u0000" + muster;
            // The lookup comes first because GetOrAdd with a value argument translates eagerly;
            // two threads missing at once may both translate, and the first stored result wins.
            // Translation errors are thrown before anything is stored, so a bad pattern fails
            // again on every call.
            if (Vorrat.TryGetValue(schluessel, out var m)) return m;
            return Vorrat.GetOrAdd(schluessel, Uebersetze(muster, flags));
        }

        private static RegexMuster Uebersetze(string muster, string flags)
        {
            // Repeated flags are allowed and simply set the same switch again; an empty flags
            // string keeps every switch off.
            bool s = false, mz = false, i = false, x = false, q = false;
            foreach (char f in flags)
                switch (f)
                {
                    case 's': s = true; break;
                    case 'm': mz = true; break;
                    case 'i': i = true; break;
                    case 'x': x = true; break;
                    case 'q': q = true; break;
                    default: throw new DynamischerFehler("FORX0001", "Ungültiges Flag „" + f + "“ im regulären Ausdruck");
                }
            // Only i maps to a RegexOptions value; s, m and x are handled by Leser while writing
            // the pattern, and CultureInvariant keeps case folding independent of the thread
            // culture.
            var optionen = RegexOptions.CultureInvariant | (i ? RegexOptions.IgnoreCase : RegexOptions.None);
            // With q the pattern is escaped as literal text and Leser never runs, so s, m and x
            // have no effect, while i still applies through the options.
            string net = q ? Regex.Escape(muster) : new Leser(muster, s, mz, x).Ausdruck();
            // Leser output can still be rejected by .NET, for example an over-large quantifier;
            // that ArgumentException is reported as FORX0002 with the original pattern.
            try { return new RegexMuster(new Regex(net, optionen, Zeitlimit), q); }
            catch (ArgumentException e) { throw Ungueltig(muster, e.Message); }
        }

        private static DynamischerFehler Ungueltig(string muster, string grund)
            => new DynamischerFehler("FORX0002", "Ungültiger regulärer Ausdruck „" + muster + "“: " + grund);

        /// <summary>Rekursiver Abstieg über die Grammatik regExp/branch/piece/atom.</summary>
        private sealed class Leser
        {
            private readonly string text;
            private readonly bool punktAlles, mehrzeilig, leerraumWeg;
            private readonly StringBuilder aus = new StringBuilder();
            /// <summary>
            /// Numbers of capturing groups whose ")" has been read; a back-reference may only name
            /// one of these.
            /// </summary>
            private readonly HashSet<int> geschlossen = new HashSet<int>();
            /// <summary>
            /// pos is the read position in text; gruppen counts capturing groups opened so far, in
            /// the order their "(" appears.
            /// </summary>
            private int pos, gruppen;

            public Leser(string text, bool punktAlles, bool mehrzeilig, bool leerraumWeg)
            {
                this.text = text; this.punktAlles = punktAlles; this.mehrzeilig = mehrzeilig; this.leerraumWeg = leerraumWeg;
            }

            public string Ausdruck()
            {
                Alternativen();
                // Alternativen stops at an unmatched ")", so "a)b" ends here with that ")"
                // reported as unexpected.
                if (Sieh() != -1) throw Fehler("„" + (char)Sieh() + "“ unerwartet");
                return aus.ToString();
            }

            private DynamischerFehler Fehler(string grund) => Ungueltig(text, grund + " (Stelle " + pos + ")");

            /// <summary>Das nächste Zeichen außerhalb von Klassen; bei Flag x ohne Leerraum. -1 am Ende.</summary>
            private int Sieh()
            {
                // Sieh advances pos past the skipped whitespace, so under flag x even a mere look
                // moves the read position.
                if (leerraumWeg)
                    while (pos < text.Length && (text[pos] == ' ' || text[pos] == '\t' || text[pos] == '\n' || text[pos] == '\r')) pos++;
                return pos < text.Length ? text[pos] : -1;
            }

            /// <summary>Das nächste Zeichen in einer Klasse (Leerraum zählt dort immer).</summary>
            private int SiehRoh() => pos < text.Length ? text[pos] : -1;

            /// <summary>Liest einen Codepunkt (Surrogatpaare als einer).</summary>
            private int Codepunkt()
            {
                char c = text[pos++];
                // A high surrogate followed by a low one becomes one code point; a lone surrogate
                // is returned as its own char value.
                if (char.IsHighSurrogate(c) && pos < text.Length && char.IsLowSurrogate(text[pos]))
                    return char.ConvertToUtf32(c, text[pos++]);
                return c;
            }

            private void Alternativen()
            {
                Zweig();
                while (Sieh() == '|')
                {
                    pos++;
                    aus.Append('|');
                    Zweig();
                }
            }

            private void Zweig()
            {
                // A branch ends at the end of the text, at "|" or at ")", leaving that character
                // for Alternativen or the enclosing group.
                for (int c = Sieh(); c != -1 && c != '|' && c != ')'; c = Sieh())
                {
                    Atom();
                    Quantor();
                }
            }

            /// <summary>
            /// A quantifier is optional after each atom; a second quantifier such as "a**" is not
            /// read here and fails in Atom as "*" without an anchor.
            /// </summary>
            private void Quantor()
            {
                int c = Sieh();
                if (c == '?' || c == '*' || c == '+') { pos++; aus.Append((char)c); }
                else if (c == '{')
                {
                    pos++;
                    int von = Zahl();
                    aus.Append('{').Append(von);
                    if (Sieh() == ',')
                    {
                        pos++;
                        aus.Append(',');
                        if (Sieh() != '}')
                        {
                            int bis = Zahl();
                            // Example: "{3,1}" is rejected here, while "{3,}" skips the upper
                            // bound and "{3}" skips the comma entirely.
                            if (bis < von) throw Fehler("{" + von + "," + bis + "}: obere Grenze kleiner als untere");
                            aus.Append(bis);
                        }
                    }
                    if (Sieh() != '}') throw Fehler("„}“ fehlt");
                    pos++;
                    aus.Append('}');
                }
                else return;
                // Genügsame Form (XPath): ein angehängtes „?“.
                if (Sieh() == '?') { pos++; aus.Append('?'); }
            }

            private int Zahl()
            {
                int start = pos;
                long n = 0;
                while (Sieh() >= '0' && Sieh() <= '9')
                {
                    n = n * 10 + (text[pos++] - '0');
                    // Checked after every digit, so the long never grows past one digit beyond
                    // int.MaxValue before failing.
                    if (n > int.MaxValue) throw Fehler("Zahl im Quantor zu groß");
                }
                if (pos == start) throw Fehler("Zahl im Quantor fehlt");
                return (int)n;
            }

            private void Atom()
            {
                int c = Sieh();
                switch (c)
                {
                    case '(':
                        pos++;
                        // After "(?" only ":" is accepted, so lookaheads, named groups and inline
                        // options written by the user are rejected.
                        if (Sieh() == '?')
                        {
                            pos++;
                            if (Sieh() != ':') throw Fehler("nur (?: …) ist als Gruppe ohne Nummer erlaubt");
                            pos++;
                            aus.Append("(?:");
                            Alternativen();
                            Schliessend();
                            return;
                        }
                        // The number is taken when "(" is read, matching how .NET numbers
                        // capturing groups by their opening parenthesis.
                        int nummer = ++gruppen;
                        aus.Append('(');
                        Alternativen();
                        Schliessend();
                        // Marked closed only after its body, so "(a\1)" fails: the reference sits
                        // inside its own group.
                        geschlossen.Add(nummer);
                        return;
                    case '[':
                        pos++;
                        aus.Append(Klasse().NetMuster());
                        return;
                    case '.':
                        pos++;
                        // Without flag s the dot excludes only the two line-end characters in
                        // Zeilenenden, and it is written as a full code-point set, so a
                        // supplementary character counts as one character.
                        aus.Append((punktAlles ? Zeichenmenge.Alle : Zeichenmenge.Alle.Ohne(Zeilenenden)).NetMuster());
                        return;
                    // ^ und $ stehen ohne Flag m für Anfang und Ende der ganzen Zeichenkette.
                    case '^':
                        pos++;
                        // The inline (?m:) option confines multiline matching to this one anchor
                        // instead of the whole regex.
                        aus.Append(mehrzeilig ? "(?m:^)" : "^");
                        return;
                    case '$':
                        pos++;
                        // Plain .NET "$" also matches before a final newline; "\z" matches only at
                        // the very end of the string.
                        aus.Append(mehrzeilig ? "(?m:$)" : "\\z");
                        return;
                    case '\\':
                        pos++;
                        // A digit after "\" is always a back-reference; there are no octal
                        // escapes.
                        if (Sieh() >= '1' && Sieh() <= '9') { Rueckbezug(); return; }
                        var menge = Escape(false, out int einzeln);
                        aus.Append(menge != null ? menge.NetMuster() : Zeichen(einzeln));
                        return;
                    case '?': case '*': case '+': case '{': case '}': case ']': case ')':
                        throw Fehler("„" + (char)c + "“ ohne Bezug");
                    default:
                        // Any other character, including whitespace when x is off, is taken
                        // literally as one code point.
                        aus.Append(Zeichen(Codepunkt()));
                        return;
                }
            }

            private void Schliessend()
            {
                if (Sieh() != ')') throw Fehler("„)“ fehlt");
                pos++;
                aus.Append(')');
            }

            /// <summary>\n: so viele Ziffern, wie eine schon geöffnete Gruppe hergibt; sie muss geschlossen sein.</summary>
            private void Rueckbezug()
            {
                // Digits are taken greedily while the number still fits the groups opened so far:
                // with 12 groups "\12" is reference 12, with 3 groups it is reference 1 followed
                // by a literal "2".
                int n = text[pos++] - '0';
                while (Sieh() >= '0' && Sieh() <= '9' && n * 10 + (text[pos] - '0') <= gruppen)
                    n = n * 10 + (text[pos++] - '0');
                if (!geschlossen.Contains(n)) throw Fehler("Rückbezug \\" + n + " auf keine geschlossene Gruppe");
                // The non-capturing wrapper ends the reference's number, so the digit escape that
                // may follow cannot join it.
                aus.Append("(?:\\").Append(n).Append(')');
            }

            /// <summary>
            /// Das Zeichen nach „\“: eine Klasse (Rückgabe) oder ein einzelnes Zeichen (einzeln).
            /// </summary>
            private Zeichenmenge Escape(bool inKlasse, out int einzeln)
            {
                einzeln = -1;
                // Inside a class whitespace is never skipped, even under flag x, so "[\ ]" sees
                // the space itself.
                int c = inKlasse ? SiehRoh() : Sieh();
                if (c == -1) throw Fehler("„\\“ am Ende");
                pos++;
                switch (c)
                {
                    case 'n': einzeln = '\n'; return null;
                    case 'r': einzeln = '\r'; return null;
                    case 't': einzeln = '\t'; return null;
                    // These metacharacters are returned as themselves, to be written as literal
                    // code points.
                    case '\\': case '|': case '.': case '-': case '^': case '?': case '*': case '+':
                    case '{': case '}': case '(': case ')': case '[': case ']': case '$':
                        einzeln = c; return null;
                    // \s covers the same four characters that flag x skips in Sieh.
                    case 's': return Leerraum;
                    case 'S': return Leerraum.Komplement();
                    case 'd': return Kategorie("Nd");
                    case 'D': return Kategorie("Nd").Komplement();
                    case 'w': return Wortzeichen.Value;
                    case 'W': return Wortzeichen.Value.Komplement();
                    case 'i': return Namensanfang.Value;
                    case 'I': return Namensanfang.Value.Komplement();
                    case 'c': return Namenszeichen.Value;
                    case 'C': return Namenszeichen.Value.Komplement();
                    // \P is the complement of whatever \p reads, so blocks and categories both
                    // work in either form.
                    case 'p': return Eigenschaft();
                    case 'P': return Eigenschaft().Komplement();
                    default: throw Fehler("unbekanntes Escape „\\" + (char)c + "“");
                }
            }

            /// <summary>{Kategorie} oder {IsBlock}.</summary>
            private Zeichenmenge Eigenschaft()
            {
                // The name runs to the next "}", with no check of its characters; the lookups
                // below reject unknown names.
                if (SiehRoh() != '{') throw Fehler("„{“ nach \\p fehlt");
                int ende = text.IndexOf('}', pos);
                if (ende < 0) throw Fehler("„}“ nach \\p fehlt");
                string name = text.Substring(pos + 1, ende - pos - 1);
                pos = ende + 1;
                // Block names are matched case-sensitively and without "Is"; "IsBasicLatin" looks
                // up "BasicLatin".
                if (name.StartsWith("Is", StringComparison.Ordinal))
                {
                    if (Bloecke.Value.TryGetValue(name.Substring(2), out var block)) return block;
                    throw Fehler("unbekannter Block „" + name + "“");
                }
                // Besides the two-letter codes, single-letter main categories such as "L" or "N"
                // are also keys.
                if (Kategorien.Value.TryGetValue(name, out var menge)) return menge;
                throw Fehler("unbekannte Kategorie „" + name + "“");
            }

            /// <summary>Eine Zeichenklasse nach „[“ bis einschließlich „]“, mit Verneinung und Abzug.</summary>
            private Zeichenmenge Klasse()
            {
                bool nicht = false;
                // "^" negates only when it is the very first character after "["; later it is a
                // literal.
                if (SiehRoh() == '^') { pos++; nicht = true; }
                var bereiche = new List<(int, int)>();
                var menge = Zeichenmenge.Leer;
                Zeichenmenge abzug = null;
                bool erstes = true;
                for (;;)
                {
                    int c = SiehRoh();
                    if (c == -1) throw Fehler("„]“ fehlt");
                    // A "]" as the first item is a literal, so "[]a]" contains "]" and "a".
                    if (c == ']' && !erstes) break;
                    // "-[" starts a subtraction only after at least one item; the subtracted class
                    // is read recursively and must be followed directly by the closing "]".
                    if (c == '-' && pos + 1 < text.Length && text[pos + 1] == '[' && !erstes)
                    {
                        pos += 2;
                        abzug = Klasse();
                        if (SiehRoh() != ']') throw Fehler("nach dem Abzug muss die Klasse enden");
                        break;
                    }
                    erstes = false;
                    int von = KlassenZeichen(out var klasse);
                    if (klasse != null) { menge = menge.Vereinigt(klasse); continue; }
                    // A "-" just before "]" or "[" is not a range: before "]" it becomes a literal
                    // item next round, before "[" it starts the subtraction.
                    if (SiehRoh() == '-' && pos + 1 < text.Length && text[pos + 1] != ']' && text[pos + 1] != '[')
                    {
                        pos++;
                        int bis = KlassenZeichen(out var zweite);
                        if (zweite != null) throw Fehler("Klassen-Escape als Bereichsgrenze");
                        if (bis < von) throw Fehler("Bereich mit vertauschten Grenzen");
                        bereiche.Add((von, bis));
                    }
                    else bereiche.Add((von, von));
                }
                // Skips the closing "]"; the subtraction branch breaks out with pos already on it.
                pos++;
                menge = menge.Vereinigt(Zeichenmenge.Aus(bereiche));
                // Negation applies before subtraction: "[^a-z-[0-9]]" is everything outside a-z,
                // minus the digits.
                if (nicht) menge = menge.Komplement();
                return abzug == null ? menge : menge.Ohne(abzug);
            }

            /// <summary>Ein Zeichen der Klasse; ein Klassen-Escape kommt als Menge zurück.</summary>
            private int KlassenZeichen(out Zeichenmenge klasse)
            {
                klasse = null;
                int c = SiehRoh();
                if (c == '\\')
                {
                    pos++;
                    klasse = Escape(true, out int einzeln);
                    return einzeln;
                }
                // The "-" check below allows a hyphen only right after "[" or "[^", or right
                // before "]"; a range hyphen never reaches it, because Klasse consumes it before
                // reading the upper bound.
                if (c == '[') throw Fehler("„[“ in einer Klasse muss maskiert sein");
                // „-“ nur am Anfang oder am Ende der Klasse.
                if (c == '-' && !(text.Length > pos + 1 && text[pos + 1] == ']') && pos > 0 && text[pos - 1] != '[' && text[pos - 1] != '^')
                    throw Fehler("„-“ in einer Klasse muss maskiert sein");
                return Codepunkt();
            }

            /// <summary>Ein einzelner Codepunkt als .NET-Muster.</summary>
            private static string Zeichen(int c)
            {
                if (c <= 0xFFFF) return "\\u" + c.ToString("X4", CultureInfo.InvariantCulture);
                string paar = char.ConvertFromUtf32(c);
                return "(?:\\u" + ((int)paar[0]).ToString("X4", CultureInfo.InvariantCulture) + "\\u" + ((int)paar[1]).ToString("X4", CultureInfo.InvariantCulture) + ")";
            }
        }

        // ------------------------------------------------------------------------------------------------
        //  Die benannten Mengen
        // ------------------------------------------------------------------------------------------------

        private static readonly Zeichenmenge Zeilenenden = Zeichenmenge.Lies("a,d");
        /// <summary>
        /// Written in the same hex notation as the block table below.
        /// </summary>
        private static readonly Zeichenmenge Leerraum = Zeichenmenge.Lies("9-a,d,20");

        /// <summary>
        /// Throws KeyNotFoundException for a missing name; it is only called with keys the
        /// Kategorien table always builds.
        /// </summary>
        private static Zeichenmenge Kategorie(string name) => Kategorien.Value[name];

        /// <summary>\w: alle Zeichen außer Satzzeichen, Trennern und „anderen“ (P, Z, C).</summary>
        private static readonly Lazy<Zeichenmenge> Wortzeichen = new Lazy<Zeichenmenge>(() =>
            Zeichenmenge.Alle.Ohne(Kategorie("P").Vereinigt(Kategorie("Z")).Vereinigt(Kategorie("C"))));

        /// <summary>
        /// Both sets take one pass over all 65536 BMP characters, so they are built lazily on first
        /// use of \i, \I, \c or \C.
        /// </summary>
        private static readonly Lazy<Zeichenmenge> Namensanfang = new Lazy<Zeichenmenge>(() => Namensmenge(true));
        private static readonly Lazy<Zeichenmenge> Namenszeichen = new Lazy<Zeichenmenge>(() => Namensmenge(false));

        /// <summary>Die Zeichen, die einen XML-Namen beginnen (\i) oder in ihm stehen (\c), samt „:“.</summary>
        private static Zeichenmenge Namensmenge(bool anfang)
        {
            // ":" and the whole range 0x10000-0xEFFFF are included up front; the BMP characters
            // are tested one by one with XmlConvert.
            var bereiche = new List<(int, int)> { (':', ':'), (0x10000, 0xEFFFF) };
            for (int c = 0; c <= 0xFFFF; c++)
                if (anfang ? XmlConvert.IsStartNCNameChar((char)c) : XmlConvert.IsNCNameChar((char)c))
                    bereiche.Add((c, c));
            return Zeichenmenge.Aus(bereiche);
        }

        // Codes der UnicodeCategory-Werte in ihrer Reihenfolge.
        private static readonly string[] Codes =
            "Lu Ll Lt Lm Lo Mn Mc Me Nd Nl No Zs Zl Zp Cc Cf Cs Co Pc Pd Ps Pe Pi Pf Po Sm Sc Sk So Cn".Split(' ');

        /// <summary>Die allgemeinen Kategorien aus den Zeichendaten der Laufzeit, einmal über alle Codepunkte gelesen.</summary>
        private static readonly Lazy<Dictionary<string, Zeichenmenge>> Kategorien = new Lazy<Dictionary<string, Zeichenmenge>>(() =>
        {
            var je = new List<(int, int)>[Codes.Length];
            for (int k = 0; k < je.Length; k++) je[k] = new List<(int, int)>();
            int start = 0, art = -1;
            // Runs one past the last code point; the sentinel category -2 differs from every real
            // one and flushes the final run.
            for (int c = 0; c <= Zeichenmenge.Max + 1; c++)
            {
                // BMP characters use char.GetUnicodeCategory; higher code points need a surrogate
                // string, which CharUnicodeInfo reads as one character.
                int neu = c > Zeichenmenge.Max ? -2
                    : c <= 0xFFFF ? (int)char.GetUnicodeCategory((char)c)
                    : (int)CharUnicodeInfo.GetUnicodeCategory(char.ConvertFromUtf32(c), 0);
                if (neu == art) continue;
                // Each run of equal categories becomes one range: if c 0x41-0x5A are Lu, then the
                // run closes at 0x5B and adds (0x41, 0x5A) to Lu.
                if (art >= 0) je[art].Add((start, c - 1));
                start = c; art = neu;
            }
            var alle = new Dictionary<string, Zeichenmenge>();
            for (int k = 0; k < Codes.Length; k++)
            {
                // Skipping Cs also keeps the surrogates out of the main category "C", and so out
                // of the exclusion in \w.
                if (Codes[k] == "Cs") continue;                       // nicht in XML Schema
                var menge = Zeichenmenge.Aus(je[k]);
                alle[Codes[k]] = menge;
                string haupt = Codes[k].Substring(0, 1);
                // The main category collects the union of its subcategories, e.g. "L" ends as Lu ∪
                // Ll ∪ Lt ∪ Lm ∪ Lo.
                alle[haupt] = alle.TryGetValue(haupt, out var bisher) ? bisher.Vereinigt(menge) : menge;
            }
            return alle;
        });

        /// <summary>Die Blocknamen von XML Schema 1.0 (Unicode 3.1) ohne Leerzeichen.</summary>
        private static readonly Lazy<Dictionary<string, Zeichenmenge>> Bloecke = new Lazy<Dictionary<string, Zeichenmenge>>(() =>
        {
            // Each entry is a name, one space, then comma-separated hex ranges or single points in
            // the form Zeichenmenge.Lies reads.
            const string tabelle =
                "BasicLatin 0-7f|Latin-1Supplement 80-ff|LatinExtended-A 100-17f|LatinExtended-B 180-24f|IPAExtensions 250-2af|" +
                "SpacingModifierLetters 2b0-2ff|CombiningDiacriticalMarks 300-36f|Greek 370-3ff|Cyrillic 400-4ff|Armenian 530-58f|" +
                "Hebrew 590-5ff|Arabic 600-6ff|Syriac 700-74f|Thaana 780-7bf|Devanagari 900-97f|Bengali 980-9ff|Gurmukhi a00-a7f|" +
                "Gujarati a80-aff|Oriya b00-b7f|Tamil b80-bff|Telugu c00-c7f|Kannada c80-cff|Malayalam d00-d7f|Sinhala d80-dff|" +
                "Thai e00-e7f|Lao e80-eff|Tibetan f00-fff|Myanmar 1000-109f|Georgian 10a0-10ff|HangulJamo 1100-11ff|" +
                "Ethiopic 1200-137f|Cherokee 13a0-13ff|UnifiedCanadianAboriginalSyllabics 1400-167f|Ogham 1680-169f|" +
                "Runic 16a0-16ff|Khmer 1780-17ff|Mongolian 1800-18af|LatinExtendedAdditional 1e00-1eff|GreekExtended 1f00-1fff|" +
                "GeneralPunctuation 2000-206f|SuperscriptsandSubscripts 2070-209f|CurrencySymbols 20a0-20cf|" +
                "CombiningMarksforSymbols 20d0-20ff|LetterlikeSymbols 2100-214f|NumberForms 2150-218f|Arrows 2190-21ff|" +
                "MathematicalOperators 2200-22ff|MiscellaneousTechnical 2300-23ff|ControlPictures 2400-243f|" +
                "OpticalCharacterRecognition 2440-245f|EnclosedAlphanumerics 2460-24ff|BoxDrawing 2500-257f|" +
                "BlockElements 2580-259f|GeometricShapes 25a0-25ff|MiscellaneousSymbols 2600-26ff|Dingbats 2700-27bf|" +
                "BraillePatterns 2800-28ff|CJKRadicalsSupplement 2e80-2eff|KangxiRadicals 2f00-2fdf|" +
                "IdeographicDescriptionCharacters 2ff0-2fff|CJKSymbolsandPunctuation 3000-303f|Hiragana 3040-309f|" +
                "Katakana 30a0-30ff|Bopomofo 3100-312f|HangulCompatibilityJamo 3130-318f|Kanbun 3190-319f|" +
                "BopomofoExtended 31a0-31bf|EnclosedCJKLettersandMonths 3200-32ff|CJKCompatibility 3300-33ff|" +
                "CJKUnifiedIdeographsExtensionA 3400-4db5|CJKUnifiedIdeographs 4e00-9fff|YiSyllables a000-a48f|" +
                "YiRadicals a490-a4cf|HangulSyllables ac00-d7a3|HighSurrogates d800-db7f|HighPrivateUseSurrogates db80-dbff|" +
                "LowSurrogates dc00-dfff|PrivateUse e000-f8ff,f0000-ffffd,100000-10fffd|CJKCompatibilityIdeographs f900-faff|" +
                "AlphabeticPresentationForms fb00-fb4f|ArabicPresentationForms-A fb50-fdff|CombiningHalfMarks fe20-fe2f|" +
                "CJKCompatibilityForms fe30-fe4f|SmallFormVariants fe50-fe6f|ArabicPresentationForms-B fe70-fefe|" +
                "Specials feff,fff0-fffd|HalfwidthandFullwidthForms ff00-ffef|OldItalic 10300-1032f|Gothic 10330-1034f|" +
                "Deseret 10400-1044f|ByzantineMusicalSymbols 1d000-1d0ff|MusicalSymbols 1d100-1d1ff|" +
                "MathematicalAlphanumericSymbols 1d400-1d7ff|CJKUnifiedIdeographsExtensionB 20000-2a6d6|" +
                "CJKCompatibilityIdeographsSupplement 2f800-2fa1f|Tags e0000-e007f";
            var alle = new Dictionary<string, Zeichenmenge>();
            foreach (var eintrag in tabelle.Split('|'))
            {
                int leer = eintrag.IndexOf(' ');
                // The name ends at the first space; everything after it is the range list.
                alle[eintrag.Substring(0, leer)] = Zeichenmenge.Lies(eintrag.Substring(leer + 1));
            }
            return alle;
        });
    }
}
