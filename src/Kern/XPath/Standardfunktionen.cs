/*
 * Builds the shared function register once by letting each function group add its entries in a
 * fixed order. Defines two of those groups: numeric functions and string functions.
 * Zeichenkettenfunktionen also exposes helpers used by the other groups, such as Text for the
 * string of an optional argument and Runde for the rounding used by subsequence. Strings are
 * measured and cut by Unicode character, with a surrogate pair counted as one. contains,
 * starts-with, ends-with and substring-before/after match ordinally by code unit.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text;

namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>
    /// Die XPath-Standardfunktionen (Namensraum fn) — der für Schematron-XSLT benötigte
    /// Teil der Bibliothek.
    /// </summary>
    internal static class Standardfunktionen
    {
        /// <summary>
        /// Evaluated once in the static initializer; every caller shares this one register.
        /// </summary>
        public static Funktionsregister Register { get; } = Baue();

        private static Funktionsregister Baue()
        {
            var r = new Funktionsregister(null);
            Basisfunktionen.Registriere(r);
            Zeichenkettenfunktionen.Registriere(r);
            Zahlenfunktionen.Registriere(r);
            KnotenFunktionen.Registriere(r);
            Sequenzfunktionen.Registriere(r);
            Regexfunktionen.Registriere(r);
            SonstigeFunktionen.Registriere(r);
            return r;
        }
    }

    internal static class Zahlenfunktionen
    {
        public static void Registriere(Funktionsregister r)
        {
            // Shared signature for abs, floor and ceiling, where an empty argument gives an empty
            // result.
            var optionalNumerisch = new[] { FunktionsHilfe.T("xs:numeric?") };
            // The optional second argument of sum is used only when the input is empty.
            r.Registriere(new Funktion(FunktionsHilfe.Fn("sum"), 1, 2,
               new[] { FunktionsHilfe.T("xs:anyAtomicType*"), FunktionsHilfe.T("xs:anyAtomicType?") }, null,
               (k, a) => Summe(a[0], a.Length > 1 ? a[1] : null)));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("abs"), optionalNumerisch, null,
               (k, a) => a[0].IstLeer ? Sequenz.Leer : Sequenz.Aus(Betrag((Atom)a[0][0]))));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("floor"), optionalNumerisch, null,
               (k, a) => a[0].IstLeer ? Sequenz.Leer : Sequenz.Aus(Abrunden((Atom)a[0][0], false))));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("ceiling"), optionalNumerisch, null,
               (k, a) => a[0].IstLeer ? Sequenz.Leer : Sequenz.Aus(Abrunden((Atom)a[0][0], true))));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("number"), 0, 1,
               new[] { FunktionsHilfe.T("xs:anyAtomicType?") }, null,
               (k, a) =>
               {
                   // Without an argument the context item is atomized. An empty argument becomes
                   // null, which Zahl turns into NaN.
                   var item = a.Length == 0 ? Umwandlung.Atomisiere(k.KontextItem()) : a[0].IstLeer ? null : (Atom)a[0][0];
                   return Sequenz.Aus(Atom.Double(Zahl(item)));
               }));
        }

        /// <summary>fn:number — die Zahl, notfalls NaN.</summary>
        public static double Zahl(Atom a)
        {
            // Numbers convert directly. Anything else is cast to xs:double, and a failing cast
            // gives NaN instead of an error. Example: the string "12" gives 12, "abc" gives NaN.
            if (a == null) return double.NaN;
            if (a.IstZahl) return a.AlsDouble();
            try { return Umwandlung.Caste(a, AtomTyp.Double).DoubleWert; }
            catch (DynamischerFehler) { return double.NaN; }
        }

        private static Sequenz Summe(Sequenz werte, Sequenz null_)
        {
            Atom ergebnis = null;
            foreach (var itemObj in werte)
            {
                var item = (Atom)itemObj;
                // Untyped values are cast to double first, and a failing cast here propagates. Any
                // other non-numeric value fails with FORG0006.
                if (item.Typ == AtomTyp.UntypedAtomic) item = Umwandlung.Caste(item, AtomTyp.Double);
                if (!item.IstZahl)
                    throw new DynamischerFehler("FORG0006", "sum: xs:" + Umwandlung.Name(item.Typ) + " ist keine Zahl");
                // The first number becomes the running total unchanged; each later one is added
                // through Arithmetik.Rechne, so the result type follows that addition's promotion.
                ergebnis = ergebnis == null ? item : Arithmetik.Rechne(BinaerOp.Plus, ergebnis, item);
            }
            // Empty input yields the second argument if one was passed, even an empty one;
            // otherwise it yields the integer 0.
            return ergebnis != null ? Sequenz.Aus(ergebnis) : null_ ?? Sequenz.Aus(Atom.Ganzzahl(0));
        }

        private static Atom Betrag(Atom a)
        {
            switch (a.Typ)
            {
                // Integer and decimal keep their type and return the same atom when not negative.
                // Every other numeric type goes through DoubleWert and comes back as xs:double.
                case AtomTyp.Integer: return a.GanzzahlWert.Sign >= 0 ? a : Atom.Ganzzahl(BigInteger.Negate(a.GanzzahlWert));
                case AtomTyp.Decimal: return a.DezimalWert.Vorzeichen >= 0 ? a : Atom.Dezimalzahl(-a.DezimalWert);
                default: return Atom.Double(Math.Abs(a.DoubleWert));
            }
        }

        private static Atom Abrunden(Atom a, bool aufrunden)
        {
            switch (a.Typ)
            {
                case AtomTyp.Integer: return a;
                case AtomTyp.Decimal:
                {
                    var d = a.DezimalWert;
                    // The ceiling of a decimal is the negated floor of the negated value. Example:
                    // 2.3 gives -(floor(-2.3)) = -(-3) = 3, and -2.3 gives -(floor(2.3)) = -2.
                    return Atom.Dezimalzahl(Dezimal.Ganz(aufrunden ? -((-d).Abgerundet()) : d.Abgerundet()));
                }
                default:
                {
                    var d = a.DoubleWert;
                    if (!aufrunden) return Atom.Double(Math.Floor(d));
                    var geschnitten = Math.Ceiling(d);
                    // A zero ceiling from a negative input, or from negative zero, is returned as
                    // -0.0 so the sign survives. Example: ceiling(-0.4) gives -0.0, and
                    // ceiling(0.4) gives 1.
                    return Atom.Double(geschnitten == 0 && (d < 0 || Gleitkomma.IstNegativeNull(d)) ? -0.0 : geschnitten);
                }
            }
        }
    }

    internal static class Zeichenkettenfunktionen
    {
        /// <summary>
        /// An empty sequence reads as the empty string; otherwise the first item's Text is used.
        /// </summary>
        public static string Text(Sequenz a) => a.IstLeer ? "" : ((Atom)a[0]).Text;
        public static Sequenz Ergebnis(string s) => Sequenz.Aus(Atom.Zeichenkette(s));

        public static string KontextText(Kontext k) => Umwandlung.Zeichenkette(k.KontextItem());

        /// <summary>Die Länge einer Zeichenkette in Unicode-Zeichen; ein Surrogatpaar zählt als ein Zeichen.</summary>
        public static int Laenge(string s)
        {
            var anzahl = s.Length;
            // Each well-formed high/low pair is counted once and skipped, while an unpaired
            // surrogate counts as one character. Example: "a" followed by one pair has Length 3
            // and gives 2.
            for (var i = 0; i + 1 < s.Length; i++)
                if (char.IsHighSurrogate(s[i]) && char.IsLowSurrogate(s[i + 1])) { anzahl--; i++; }
            return anzahl;
        }

        /// <summary>
        /// Leerraum am Rand entfernen und innere Folgen zu je einem Leerzeichen zusammenlegen
        /// (fn:normalize-space).
        /// </summary>
        public static string NormalisiereLeerraum(string s)
        {
            var ergebnis = new StringBuilder(s.Length);
            var leerzeichenDavor = false;
            foreach (var c in s)
            {
                // The pending space is set only after output has started, so leading whitespace
                // vanishes. It is written only before the next non-space character, so trailing
                // whitespace vanishes too. Example: "  a \t b  " gives "a b".
                if (Umwandlung.IstLeerraum(c)) { leerzeichenDavor = ergebnis.Length > 0; continue; }
                if (leerzeichenDavor) { ergebnis.Append(' '); leerzeichenDavor = false; }
                ergebnis.Append(c);
            }
            return ergebnis.ToString();
        }

        /// <summary>
        /// Rounds a double through Arithmetik.Runde by wrapping it as an xs:double atom and
        /// unwrapping the result.
        /// </summary>
        public static double Runde(double d) => Arithmetik.Runde(Atom.Double(d)).DoubleWert;

        public static void Registriere(Funktionsregister r)
        {
            var optionalString = new[] { FunktionsHilfe.T("xs:string?") };
            var zwei = new[] { FunktionsHilfe.T("xs:string?"), FunktionsHilfe.T("xs:string?") };

            r.Registriere(new Funktion(FunktionsHilfe.Fn("normalize-space"), 0, 1, optionalString, null,
               (k, a) => Ergebnis(NormalisiereLeerraum(a.Length == 0 ? KontextText(k) : Text(a[0])))));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("upper-case"), optionalString, null,
               (k, a) => Ergebnis(Unicode.Gross(Text(a[0])))));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("lower-case"), optionalString, null,
               (k, a) => Ergebnis(Unicode.Klein(Text(a[0])))));
            // With an empty second argument IndexOf returns 0, so contains is true; StartsWith and
            // EndsWith likewise return true for an empty prefix or suffix.
            r.Registriere(new Funktion(FunktionsHilfe.Fn("contains"), zwei, null,
               (k, a) => Sequenz.Aus(Text(a[0]).IndexOf(Text(a[1]), StringComparison.Ordinal) >= 0)));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("starts-with"), zwei, null,
               (k, a) => Sequenz.Aus(Text(a[0]).StartsWith(Text(a[1]), StringComparison.Ordinal))));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("ends-with"), zwei, null,
               (k, a) => Sequenz.Aus(Text(a[0]).EndsWith(Text(a[1]), StringComparison.Ordinal))));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("string-length"), 0, 1, optionalString, null,
               (k, a) => Sequenz.Aus(Atom.Ganzzahl(Laenge(a.Length == 0 ? KontextText(k) : Text(a[0]))))));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("concat"), 2, int.MaxValue,
               new[] { FunktionsHilfe.T("xs:anyAtomicType?") }, null,
               (k, a) =>
               {
                   var anfuegungen = new StringBuilder();
                   // Empty arguments contribute nothing; every other argument adds the string
                   // value of its first item.
                   foreach (var teil in a) if (!teil.IstLeer) anfuegungen.Append(((Atom)teil[0]).Zeichenkette());
                   return Ergebnis(anfuegungen.ToString());
               }));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("substring"), 2, 3,
               new[] { FunktionsHilfe.T("xs:string?"), FunktionsHilfe.T("xs:double"), FunktionsHilfe.T("xs:double") }, null,
               (k, a) => Ergebnis(Teilzeichenkette(Text(a[0]), ((Atom)a[1][0]).DoubleWert,
                  a.Length > 2 ? ((Atom)a[2][0]).DoubleWert : (double?)null))));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("substring-before"), zwei, null,
               (k, a) =>
               {
                   var s = Text(a[0]); var suche = Text(a[1]);
                   // An empty search string is found at index 0, so substring-before returns ""
                   // and substring-after returns the whole string. With no match, both return "".
                   var fundstelle = s.IndexOf(suche, StringComparison.Ordinal);
                   return Ergebnis(fundstelle < 0 ? "" : s.Substring(0, fundstelle));
               }));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("substring-after"), zwei, null,
               (k, a) =>
               {
                   var s = Text(a[0]); var suche = Text(a[1]);
                   var fundstelle = s.IndexOf(suche, StringComparison.Ordinal);
                   return Ergebnis(fundstelle < 0 ? "" : s.Substring(fundstelle + suche.Length));
               }));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("translate"),
               new[] { FunktionsHilfe.T("xs:string?"), FunktionsHilfe.T("xs:string"), FunktionsHilfe.T("xs:string") }, null,
               (k, a) => Ergebnis(Uebersetze(Text(a[0]), Text(a[1]), Text(a[2])))));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("string-join"), 1, 2,
               new[] { FunktionsHilfe.T("xs:anyAtomicType*"), FunktionsHilfe.T("xs:string") }, null,
               (k, a) =>
               {
                   var trenner = a.Length > 1 ? Text(a[1]) : "";
                   var teile = new StringBuilder();
                   var erstes = true;
                   foreach (Item i in a[0])
                   {
                       // The separator goes between items only; without a second argument it is
                       // "".
                       if (!erstes) teile.Append(trenner);
                       teile.Append(((Atom)i).Zeichenkette());
                       erstes = false;
                   }
                   return Ergebnis(teile.ToString());
               }));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("string-to-codepoints"), optionalString, null,
               (k, a) =>
               {
                   // Yields one xs:integer per Unicode code point as split by
                   // FunktionsHilfe.Codepunkte.
                   var codepunkte = FunktionsHilfe.Codepunkte(Text(a[0]));
                   var items = new Item[codepunkte.Length];
                   for (var i = 0; i < codepunkte.Length; i++) items[i] = Atom.Ganzzahl(codepunkte[i]);
                   return Sequenz.Uebernimm(items);
               }));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("codepoints-to-string"), new[] { FunktionsHilfe.T("xs:integer*") }, null,
               (k, a) =>
               {
                   var ergebnis = new StringBuilder();
                   foreach (Item i in a[0])
                   {
                       var c = ((Atom)i).GanzzahlWert;
                       // The range is checked on the big integer before the int cast, so huge
                       // values fail with FOCH0001 instead of overflowing. IstXmlZeichen rejects
                       // surrogate code points, which also keeps ConvertFromUtf32 from throwing.
                       if (c < 0 || c > Zeichenmenge.Max || !IstXmlZeichen((int)c))
                           throw new DynamischerFehler("FOCH0001", "Codepunkt " + c + " ist kein gültiges XML-Zeichen");
                       ergebnis.Append(char.ConvertFromUtf32((int)c));
                   }
                   return Ergebnis(ergebnis.ToString());
               }));
        }

        /// <summary>Ein gültiges XML-Zeichen: Steuerzeichen bis auf Tabulator, Zeilenvorschub und Wagenrücklauf sind keine, Surrogate und U+FFFE/U+FFFF ebenso wenig.</summary>
        public static bool IstXmlZeichen(int c) =>
            c == 0x9 || c == 0xA || c == 0xD
            || c >= 0x20 && c <= 0xD7FF || c >= 0xE000 && c <= 0xFFFD
            || c >= 0x10000 && c <= Zeichenmenge.Max;

        /// <summary>
        /// fn:substring: Start und Länge werden gerundet, gezählt wird nach Unicode-Zeichen;
        /// eine Länge über das Ende hinaus endet am Ende der Zeichenkette.
        /// </summary>
        public static string Teilzeichenkette(string s, double start, double? laenge)
        {
            var von = Runde(start);
            var bis = laenge.HasValue ? von + Runde(laenge.Value) : double.PositiveInfinity;
            // Start and length are rounded first, and the exclusive end is start plus length. An
            // end at or below 1 selects nothing. Example: substring("abcde", 2, 3) gives von 2 and
            // bis 5, so positions 2 to 4 and "bcd"; substring("abc", -1, 2) gives bis 1 and "".
            if (double.IsNaN(von) || double.IsNaN(bis) || bis <= 1) return "";
            var ergebnis = new StringBuilder();
            var position = 0;
            for (var i = 0; i < s.Length; i++)
            {
                position++;
                // A surrogate pair takes one position but copies two code units; the loop then
                // skips its second unit.
                var einheiten = char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]) ? 2 : 1;
                // The end test comes before the copy and stops the loop at the first position past
                // the range.
                if (position >= bis) break;
                if (position >= von) ergebnis.Append(s, i, einheiten);
                i += einheiten - 1;
            }
            return ergebnis.ToString();
        }

        /// <summary>fn:translate: jedes Zeichen der Suchmenge wird durch das Zeichen an gleicher Stelle der Ersatzmenge ersetzt oder entfällt, wenn dort keines steht; bei doppelten Suchzeichen gilt das erste.</summary>
        private static string Uebersetze(string s, string suche, string ersatz)
        {
            var such = FunktionsHilfe.Codepunkte(suche);
            var neu = FunktionsHilfe.Codepunkte(ersatz);
            var karte = new Dictionary<int, int>();
            for (var i = 0; i < such.Length; i++)
                if (!karte.ContainsKey(such[i])) karte[such[i]] = i < neu.Length ? neu[i] : -1;
            var ergebnis = new StringBuilder(s.Length);
            foreach (var c in FunktionsHilfe.Codepunkte(s))
            {
                // Characters missing from the map are copied unchanged.
                if (!karte.TryGetValue(c, out var ersatzC)) ergebnis.Append(char.ConvertFromUtf32(c));
                else if (ersatzC >= 0) ergebnis.Append(char.ConvertFromUtf32(ersatzC));
            }
            return ergebnis.ToString();
        }
    }
}
