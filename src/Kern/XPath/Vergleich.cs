using System;
using System.Collections.Generic;
using System.Xml.XPath;

namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>
    /// Vergleiche nach XQuery 1.0 („2.4 Comparisons“): wertmäßig (<c>eq</c>, <c>ne</c>, <c>lt</c>, <c>le</c>, <c>gt</c>, <c>ge</c>),
    /// allgemein (<c>=</c> und so weiter) sowie nach Knoten (<c>is</c>, <c>&lt;&lt;</c>, <c>&gt;&gt;</c>).
    /// </summary>
    internal static class Vergleich
    {
        // ------------------------------------------------------------------------------------------------------
        //  Textvergleich: Reihenfolge der Codepunkte
        // ------------------------------------------------------------------------------------------------------

        /// <summary>
        /// Ordnet zwei Zeichenketten nach ihren Codepunkten: Zeichen ab U+E000 vor den Surrogaten, damit Zeichen außerhalb der Grundebene zuletzt kommen.
        /// </summary>
        public static int Codepunkte(string a, string b)
        {
            // Compares UTF-16 units one at a time; a surrogate pair differs from a BMP character
            // already at its first unit, so ranking single units is enough to order whole code
            // points.
            int n = Math.Min(a.Length, b.Length);
            for (int i = 0; i < n; ++i)
            {
                char ca = a[i], cb = b[i];
                if (ca != cb)
                    return Rang(ca).CompareTo(Rang(cb));
            }
            // When one string is a prefix of the other, the shorter one sorts first; two empty
            // strings compare as equal.
            return a.Length.CompareTo(b.Length);
        }

        /// <summary>
        /// Maps a code unit to a sort key: for example U+E000 becomes 0xD800 and U+D800 becomes
        /// 0xF800. The surrogates end up after U+FFFF's key of 0xF7FF, so characters above the BMP
        /// sort last, as code-point order requires.
        /// </summary>
        private static int Rang(char c)
        {
            if (c >= 0xD800 && c <= 0xDFFF) return c + 0x2000;                   // Surrogate hinter das Ende der Grundebene rücken
            return c >= 0xE000 ? c - 0x800 : c;
        }
        // ------------------------------------------------------------------------------------------------------
        //  Wertvergleich: eine Atompaar-Ordnung, je nach Typ numerisch, zeitlich oder wortwörtlich
        // ------------------------------------------------------------------------------------------------------

        private static bool IstText(AtomTyp t) =>
            t == AtomTyp.String || t == AtomTyp.AnyUri || t == AtomTyp.UntypedAtomic;

        /// <summary>Nimmt das Ergebnis eines dreiwertigen Vergleichs und wendet den gewünschten Prüfoperator an.</summary>
        private static bool Ergebnis(int c, VergleichsOp op) => op switch
        {
            VergleichsOp.Gleich         => c == 0,
            VergleichsOp.Ungleich       => c != 0,
            VergleichsOp.Kleiner        => c  < 0,
            VergleichsOp.KleinerGleich  => c <= 0,
            VergleichsOp.Groesser       => c  > 0,
            VergleichsOp.GroesserGleich => c >= 0,
            _                           => throw new ArgumentOutOfRangeException(nameof(op)),
        };

        /// <summary>
        /// Zwei Atome wertmäßig vergleichen: Zahlen numerisch (mit einem <c>xs:double</c> als Gleitkommazahl, sonst dezimal),
        /// Zeichenketten nach Codepunkten, Wahrheitswerte und Datumswerte jeweils unter sich.
        /// Jede andere Mischung ist ein Fehler <c>XPTY0004</c>.
        /// </summary>
        public static bool Vergleiche(Atom a, Atom b, VergleichsOp op, int impliziteZone)
        {
            if (a.IstZahl && b.IstZahl)
            {
                // A single xs:double side turns the whole comparison into a floating-point one;
                // integer and decimal pairs stay exact through DezimalWert.
                if (a.Typ == AtomTyp.Double || b.Typ == AtomTyp.Double)
                {
                    // NaN ist nur bei UNGLEICH wahr
                    double x = a.AlsDouble(), y = b.AlsDouble();
                    // CompareTo would order NaN below every number, so NaN is handled before it to
                    // keep lt, gt, eq and the others false.
                    if (double.IsNaN(x) || double.IsNaN(y)) return op == VergleichsOp.Ungleich;
                    return Ergebnis(x.CompareTo(y), op);
                }
                return Ergebnis(a.DezimalWert.CompareTo(b.DezimalWert), op);
            }
            if (IstText(a.Typ) && IstText(b.Typ))
                return Ergebnis(Codepunkte(a.Text, b.Text), op);                     // untypisierte Atome vergleichen wie xs:string
            if (a.Typ == AtomTyp.Boolean && b.Typ == AtomTyp.Boolean)
                return Ergebnis(a.BoolWert.CompareTo(b.BoolWert), op);               // falsch gehört vor wahr
            if (a.Typ == AtomTyp.Date && b.Typ == AtomTyp.Date)
                return Ergebnis(a.DatumWert.Vergleiche(b.DatumWert, impliziteZone), op);
            // Dates are compared only with dates; any other pairing of types, for example string
            // against integer, ends here.
            throw new DynamischerFehler("XPTY0004", "xs:" + Umwandlung.Name(a.Typ) + " und xs:" + Umwandlung.Name(b.Typ) + " sind nicht vergleichbar");
        }

        /// <summary>
        /// Wertvergleich <c>eq</c> und so weiter: eine leere Seite ergibt die leere Sequenz, sonst ein <c>xs:boolean</c>.
        /// </summary>
        public static Sequenz Wertvergleich(VergleichsOp op, Atom a, Atom b, int impliziteZone)
        {
            // A null atom here stands for an empty operand.
            if (a == null || b == null) return Sequenz.Leer;
            return Sequenz.Aus(Vergleiche(a, b, op, impliziteZone));
        }

        /// <summary>
        /// Vergleich zweier Atome als Auftakt der allgemeinen Vergleiche (nach General Comparisons): ein untypisches Atom wird
        /// an sein Gegenstück angeglichen (Regeln 2.1.1 bis 2.1.3), danach der Wertvergleich.
        /// </summary>
        public static bool Paar(VergleichsOp op, Atom a, Atom b, int impliziteZone)
        {
            // ein untypisches Atom wird einseitig an das Gegenstück angeglichen (Regeln 2.1.1 bis 2.1.3)
            if (a.Typ == AtomTyp.UntypedAtomic && b.Typ != AtomTyp.UntypedAtomic) a = Angleichen(a, b);
            else if (b.Typ == AtomTyp.UntypedAtomic && a.Typ != AtomTyp.UntypedAtomic) b = Angleichen(b, a);
            // When both sides are untyped, or neither is, they are passed on unchanged. Two
            // untyped atoms then compare as text.
            return Vergleiche(a, b, op, impliziteZone);
        }

        /// <summary>
        /// Allgemeiner Vergleich zweier Sequenzen (<c>=</c> und so weiter): beide Seiten werden abwechselnd gelesen, jedes neue Atom
        /// wird gegen die bisher gelesenen Atome der Gegenseite geprüft; der erste zutreffende Paarvergleich ergibt wahr.
        /// </summary>
        public static bool Abwechselnd(VergleichsOp op, IEnumerable<Item> links, IEnumerable<Item> rechts, int impliziteZone)
        {
            // Each list holds only the atoms read so far from its side. A new atom from the other
            // side is tested against these atoms before it is stored.
            var linkeSeite = new List<Atom>();
            var rechteSeite = new List<Atom>();
            // Reading the two sides in turn lets a match be found without running either sequence
            // to the end, even if one of them is long or lazy.
            bool linkGeschlossen = false, rechtsGeschlossen = false;
            using (var e1 = links.GetEnumerator())
            using (var e2 = rechts.GetEnumerator())
            for (;;)
            {
                if (!linkGeschlossen)
                {
                    if (e1.MoveNext())
                    {
                        var a = Umwandlung.Atomisiere(e1.Current);
                        foreach (var gegenueber in rechteSeite)
                            if (Paar(op, a, gegenueber, impliziteZone)) return true;
                        // Once the right side has run out, no later right atom will look at this
                        // list, so the atom is not stored.
                        if (!rechtsGeschlossen) linkeSeite.Add(a);
                    }
                    else
                    {
                        // Returns only after both enumerators are exhausted. Every pair has then
                        // been tested exactly once, because each new atom was checked against all
                        // earlier atoms of the other side.
                        if (rechtsGeschlossen) return false;                          // beide Seiten erschöpft ohne Treffer
                        linkGeschlossen = true;
                    }
                }
                if (!rechtsGeschlossen)
                {
                    if (e2.MoveNext())
                    {
                        var b = Umwandlung.Atomisiere(e2.Current);
                        foreach (var gegenueber in linkeSeite)
                            if (Paar(op, gegenueber, b, impliziteZone)) return true;
                        // Mirrors the left branch: after the left side has ended, storing the
                        // right atoms would be wasted work.
                        if (!linkGeschlossen) rechteSeite.Add(b);
                    }
                    else
                    {
                        if (linkGeschlossen) return false;
                        rechtsGeschlossen = true;
                    }
                }
            }
        }

        /// <summary>
        /// Allgemeiner Vergleich eines einzelnen Atoms mit jedem Atom einer Sequenz; <c>einerLinks</c> gibt an,
        /// auf welcher Seite des Operators das einzelne Atom steht.
        /// </summary>
        public static bool GegenEinen(VergleichsOp op, IEnumerable<Item> viele, Atom einer, bool einerLinks, int impliziteZone)
        {
            foreach (var element in viele)
            {
                var atom = Umwandlung.Atomisiere(element);
                // The side is kept because lt, le, gt and ge depend on operand order.
                if (einerLinks ? Paar(op, einer, atom, impliziteZone) : Paar(op, atom, einer, impliziteZone)) return true;
            }
            return false;
        }

        /// <summary>
        /// Regeln 2.1.1 bis 2.1.3: gegen eine Zahl wird das untypisierte Atom zu <c>xs:double</c>, gegen eine Zeichenkette bleibt
        /// es Text, sonst wird es in den Typ des Gegenstücks umgewandelt.
        /// </summary>
        private static Atom Angleichen(Atom untypisiert, Atom anderer)
        {
            // Against any number type, including xs:integer, the untyped value becomes xs:double;
            // a cast failure surfaces here.
            if (anderer.IstZahl) return Umwandlung.Caste(untypisiert, AtomTyp.Double);
            if (anderer.Typ == AtomTyp.String) return untypisiert;                   // gegen xs:string als Zeichenkette vergleichen
            return Umwandlung.Caste(untypisiert, anderer.Typ);
        }

        // ------------------------------------------------------------------------------------------------------
        //  Knotenvergleich is/<</>> über die Reihenfolge im Dokument
        // ------------------------------------------------------------------------------------------------------

        /// <summary>
        /// Vergleich zweier Knoten (<c>is</c>, <c>&lt;&lt;</c>, <c>&gt;&gt;</c>) über die Reihenfolge im Dokument;
        /// eine leere Seite ergibt die leere Sequenz.
        /// </summary>
        public static Sequenz Knotenvergleich(VergleichsOp op, Knoten a, Knoten b)
        {
            if (a == null || b == null) return Sequenz.Leer;
            var c = a.CompareTo(b);
            // Any operator other than Is or Vor is treated as >>.
            return op switch
            {
                VergleichsOp.Is    => Sequenz.Aus(c == 0),
                VergleichsOp.Vor   => Sequenz.Aus(c < 0),
                _                  => Sequenz.Aus(c > 0),
            };
        }

        /// <summary>
        /// Returns null for an empty sequence, which callers treat as an empty operand. Two or more
        /// items, or a single non-node item, raise XPTY0004.
        /// </summary>
        public static Knoten EinKnoten(Sequenz s)
        {
            if (s.IstLeer) return null;
            if (!s.HatMindestens(2) && s[0] is Knoten k) return k;
            throw new DynamischerFehler("XPTY0004", "Knotenvergleich erwartet höchstens einen Knoten je Seite");
        }
    }
}
