/*
 * Implements matches, replace and tokenize on top of patterns from RegexUebersetzer.Hole, which
 * takes the pattern text and the flags ("" when absent). Each regex run goes through Begrenzt,
 * which turns a timeout into the dynamic error IC-REGEX-ZEIT. replace parses its replacement once
 * with Ersetzung into text pieces and group numbers, and Setze fills them in for each match.
 * tokenize splits the text with Zerlege.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>
    /// <c>fn:matches</c>, <c>replace</c> und <c>tokenize</c> (XPath 2.0 §F.3.1.2) auf Grundlage der Muster aus dem
    /// <see cref="RegexUebersetzer"/>.
    /// </summary>
    internal static class Regexfunktionen
    {
        private static string Text(Sequenz a) => Zeichenkettenfunktionen.Text(a);

        /// <summary>Führt eine Regex-Suche aus und meldet eine Zeitüberschreitung als dynamischen Fehler mit dem Muster im Text.</summary>
        private static T Begrenzt<T>(string muster, System.Func<T> suche)
        {
            // Only timeouts are translated; any other exception passes through unchanged.
            try { return suche(); }
            catch (RegexMatchTimeoutException) { throw new DynamischerFehler("IC-REGEX-ZEIT", "Regulärer Ausdruck „" + muster + "“ braucht länger als " + RegexUebersetzer.Zeitlimit.TotalSeconds + " s"); }
        }

        public static void Registriere(Funktionsregister r)
        {
            r.Registriere(new Funktion(FunktionsHilfe.Fn("matches"), 2, 3, new[] { FunktionsHilfe.T("xs:string?"), FunktionsHilfe.T("xs:string"), FunktionsHilfe.T("xs:string") }, null, new Funktionsrumpf((k, a) =>
            {
                var muster = RegexUebersetzer.Hole(Text(a[1]), a.Length > 2 ? Text(a[2]) : "");
                var text = Text(a[0]);
                return Sequenz.Aus(Begrenzt(Text(a[1]), () => muster.Regex.IsMatch(text)));
            })));

            r.Registriere(new Funktion(FunktionsHilfe.Fn("replace"), 3, 4, new[] { FunktionsHilfe.T("xs:string?"), FunktionsHilfe.T("xs:string"), FunktionsHilfe.T("xs:string"), FunktionsHilfe.T("xs:string") }, null, new Funktionsrumpf((k, a) =>
            {
                var muster = RegexUebersetzer.Hole(Text(a[1]), a.Length > 3 ? Text(a[3]) : "");
                // The empty-match check runs before the replacement string is parsed, so FORX0003
                // wins over a malformed replacement.
                if (muster.PasstLeer) throw new DynamischerFehler("FORX0003", "replace: Das Muster „" + Text(a[1]) + "“ passt auf die leere Zeichenkette");
                // The replacement is parsed once and reused for every match.
                var teile = Ersetzung(Text(a[2]), muster);
                var text = Text(a[0]);
                return Zeichenkettenfunktionen.Ergebnis(Begrenzt(Text(a[1]), () => muster.Regex.Replace(text,
                    treffer => Setze(teile, treffer, muster.Gruppen))));
            })));

            r.Registriere(new Funktion(FunktionsHilfe.Fn("tokenize"), 1, 3, new[] { FunktionsHilfe.T("xs:string?"), FunktionsHilfe.T("xs:string"), FunktionsHilfe.T("xs:string") }, null, new Funktionsrumpf((k, a) =>
            {
                // The one-argument form splits the whitespace-normalized text at single spaces,
                // using an empty flag string.
                if (a.Length == 1)
                    return Zerlege(Zeichenkettenfunktionen.NormalisiereLeerraum(Text(a[0])), RegexUebersetzer.Hole(" ", ""));
                // Empty input returns early, before the pattern is fetched, so even a pattern that
                // matches the empty string raises no error here.
                if (Text(a[0]).Length == 0) return Sequenz.Leer;                          // leere Zeichenkette ergibt die leere Folge
                var muster = RegexUebersetzer.Hole(Text(a[1]), a.Length > 2 ? Text(a[2]) : "");
                if (muster.PasstLeer) throw new DynamischerFehler("FORX0003", "tokenize: Das Muster „" + Text(a[1]) + "“ passt auf die leere Zeichenkette");
                return Zerlege(Text(a[0]), muster);
            })));
        }

        /// <summary>Zerlegt die Zeichenkette an den Treffern des Musters; jedes Stück zwischen zwei Treffern wird ein Atom.</summary>
        private static Sequenz Zerlege(string s, RegexMuster m)
        {
            if (s.Length == 0) return Sequenz.Leer;
            var teile = new List<Item>();
            int start = 0;
            // Begrenzt needs a result, hence the dummy 0. The text in a timeout message here is
            // the .NET pattern, not the XPath pattern.
            Begrenzt(m.Regex.ToString(), () =>
            {
                for (Match treffer = m.Regex.Match(s); treffer.Success; treffer = treffer.NextMatch())
                {
                    // Takes the text between the end of the previous match and this match, so a
                    // match at index 0 produces a leading "". For "a,b" with ",", this adds "a"
                    // and start becomes 2.
                    teile.Add(Atom.Zeichenkette(s.Substring(start, treffer.Index - start)));
                    start = treffer.Index + treffer.Length;
                }
                return 0;
            });
            // The tail after the last match is always added, so "a," split at "," gives ("a", "").
            teile.Add(Atom.Zeichenkette(s.Substring(start)));
            return Sequenz.Aus(teile);
        }

        /// <summary>Zerlegt die Ersetzung für replace (F.3.1.2) in Textstücke und Gruppennummern nach „$“; „\“ ist nur vor „$“ oder „\“ erlaubt.</summary>
        private static List<object> Ersetzung(string text, RegexMuster m)
        {
            var ausgabe = new List<object>();
            // With the literal flag the whole replacement is plain text, and $ and \ keep no
            // special meaning.
            if (m.Woertlich) { ausgabe.Add(text); return ausgabe; }
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length; ++i)
            {
                char c = text[i];
                if (c == '\\')
                {
                    // "\\" and "\$" append the escaped character literally.
                    if (i + 1 < text.Length && (text[i + 1] == '\\' || text[i + 1] == '$')) { sb.Append(text[++i]); continue; }
                    throw new DynamischerFehler("FORX0004", "replace: „\\“ muss vor \\ oder $ stehen");
                }
                if (c == '$')
                {
                    if (i + 1 >= text.Length || text[i + 1] < '0' || text[i + 1] > '9')
                        throw new DynamischerFehler("FORX0004", "replace: „$“ muss vor einer Ziffer stehen");
                    var gruppe = text[++i] - '0';
                    // Digits are added to the group number only while the number stays within the
                    // pattern's group count. With 3 groups, "$12" means group 1 followed by the
                    // literal "2".
                    while (i + 1 < text.Length && text[i + 1] >= '0' && text[i + 1] <= '9' && gruppe * 10 + (text[i + 1] - '0') <= m.Gruppen)
                        gruppe = gruppe * 10 + (text[++i] - '0');
                    // Pending text is flushed first so that pieces keep their order.
                    if (sb.Length > 0) { ausgabe.Add(sb.ToString()); sb.Clear(); }
                    ausgabe.Add(gruppe);
                }
                else sb.Append(c);
            }
            if (sb.Length > 0) ausgabe.Add(sb.ToString());
            return ausgabe;
        }

        private static string Setze(List<object> teile, Match treffer, int gruppen)
        {
            var sb = new StringBuilder();
            // A group that did not take part in the match contributes nothing, and so does a
            // number above the group count, such as a lone "$5" with 3 groups.
            foreach (object teil in teile)
                if (teil is string s) sb.Append(s);
                else { var nr = (int)teil; if (nr <= gruppen && treffer.Groups[nr].Success) sb.Append(treffer.Groups[nr].Value); }
            return sb.ToString();
        }
    }
}
