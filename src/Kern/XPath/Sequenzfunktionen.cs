/*
 * Registers the XPath sequence functions of the fn namespace. Each one is a lambda over the
 * evaluation context k and the already evaluated argument sequences a. reverse, index-of,
 * insert-before and remove copy their input into a list and return a new sequence. tail,
 * subsequence and distinct-values return a lazily streamed result built by the private iterators
 * Ab and Verschiedene. index-of and distinct-values take the implicit time zone from the context's
 * environment, so date comparisons depend on that setting.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>
    /// Die XPath-Sequenzfunktionen der Standardbibliothek (Namensraum fn).
    /// </summary>
    internal static class Sequenzfunktionen
    {
        /// <summary>Ein Argument beliebigen Typs.</summary>
        private static readonly Sequenztyp[] Beliebig = new Sequenztyp[1];

        public static void Registriere(Funktionsregister r)
        {
            r.Registriere(new Funktion(FunktionsHilfe.Fn("exists"), Beliebig, null,
               (k, a) => Sequenz.Aus(!a[0].IstLeer)));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("empty"), Beliebig, null,
               (k, a) => Sequenz.Aus(a[0].IstLeer)));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("head"), Beliebig, null,
               (k, a) => a[0].IstLeer ? Sequenz.Leer : Sequenz.Aus(a[0][0])));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("tail"), Beliebig, null,
               (k, a) => Sequenz.Strom(Ab(a[0], 2, double.PositiveInfinity))));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("reverse"), Beliebig, null,
               (k, a) =>
               {
                   var liste = new List<Item>(a[0]);
                   liste.Reverse();
                   return Sequenz.Aus(liste);
               }));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("distinct-values"),
               new[] { FunktionsHilfe.T("xs:anyAtomicType*") }, null,
               (k, a) => Sequenz.Strom(Verschiedene(a[0], k.Umgebung.ImpliziteZone))));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("index-of"),
               new[] { FunktionsHilfe.T("xs:anyAtomicType*"), FunktionsHilfe.T("xs:anyAtomicType") }, null,
               (k, a) =>
               {
                   // Positions are counted from 1. An item that cannot be compared with the search
                   // value is skipped through Gleich rather than raising an error. Example:
                   // index-of((10, 20, 10), 10) gives (1, 3).
                   var suche = (Atom)a[1][0];
                   var treffer = new List<Item>();
                   var position = 0;
                   foreach (var i in a[0])
                   {
                       position++;
                       if (Gleich((Atom)i, suche, k.Umgebung.ImpliziteZone)) treffer.Add(Atom.Ganzzahl(position));
                   }
                   return Sequenz.Aus(treffer);
               }));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("subsequence"), 2, 3,
               new[] { null, FunktionsHilfe.T("xs:double"), FunktionsHilfe.T("xs:double") }, null,
               (k, a) =>
               {
                   // Start and length are rounded separately, and the exclusive end is start plus
                   // length. Example: subsequence(s, 2, 3) gives von 2 and bis 5, so Ab returns
                   // the items at positions 2, 3 and 4. A NaN start or length yields the empty
                   // sequence.
                   var von = Zeichenkettenfunktionen.Runde(((Atom)a[1][0]).DoubleWert);
                   var bis = a.Length > 2
                      ? von + Zeichenkettenfunktionen.Runde(((Atom)a[2][0]).DoubleWert)
                      : double.PositiveInfinity;
                   if (double.IsNaN(von) || double.IsNaN(bis)) return Sequenz.Leer;
                   return Sequenz.Strom(Ab(a[0], von, bis));
               }));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("insert-before"),
               new Sequenztyp[] { null, FunktionsHilfe.T("xs:integer"), null }, null,
               (k, a) =>
               {
                   var position = ((Atom)a[1][0]).GanzzahlWert;
                   var ergebnis = new List<Item>(a[0]);
                   // The position is clamped while still a big integer and cast only afterwards,
                   // so a value far outside the list cannot overflow. Anything below 1 inserts at
                   // the front; anything past the end appends. Example: ("a", "b") with position 2
                   // and "x" gives stelle 1, so the result is ("a", "x", "b").
                   var stelle = position < 1 ? 0 : position > ergebnis.Count ? ergebnis.Count : (int)position - 1;
                   ergebnis.InsertRange(stelle, a[2]);
                   return Sequenz.Aus(ergebnis);
               }));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("remove"),
               new Sequenztyp[] { null, FunktionsHilfe.T("xs:integer") }, null,
               (k, a) =>
               {
                   var position = ((Atom)a[1][0]).GanzzahlWert;
                   var ergebnis = new List<Item>(a[0]);
                   // A position outside 1..Count returns the copy unchanged instead of failing.
                   if (position >= 1 && position <= ergebnis.Count) ergebnis.RemoveAt((int)position - 1);
                   return Sequenz.Aus(ergebnis);
               }));
        }

        /// <summary>Die Items ab Position <paramref name="von"/> bis vor <paramref name="bis"/> — für fn:tail und fn:subsequence.</summary>
        private static IEnumerable<Item> Ab(Sequenz s, double von, double bis)
        {
            // position is raised before both tests, so the first item counts as 1. The end test
            // breaks out before the start test, so input after the end is never read. With bis
            // infinite, the whole input is walked.
            var position = 0;
            foreach (var i in s)
            {
                if (++position >= bis) break;
                if (position >= von) yield return i;
            }
        }

        /// <summary>Der Vergleichsschlüssel eines nicht numerischen Wertes für fn:distinct-values.</summary>
        private static object Schluessel(Atom a, int zone)
        {
            // Booleans and dates get typed keys. Every other non-numeric value is keyed by its
            // prefixed text, and its type is not part of that key. So two such values of different
            // types with the same text count as one.
            switch (a.Typ)
            {
                case AtomTyp.Boolean: return a.BoolWert;
                // Dates are keyed by DatumWert.Zeitpunkt under the implicit zone rather than by
                // their text.
                case AtomTyp.Date: return a.DatumWert.Zeitpunkt(zone);
                default: return "s" + a.Text;
            }
        }

        /// <summary>
        /// Die verschiedenen Werte in der Reihenfolge des ersten Auftretens. Zahlen werden
        /// nach ihrem Double-Wert gruppiert; sind beide Werte keine Doubles, entscheidet
        /// innerhalb der Gruppe der genaue Dezimalvergleich.
        /// </summary>
        private static IEnumerable<Item> Verschiedene(Sequenz s, int zone)
        {
            // gesehen holds the keys of non-numeric values already returned. zahlen groups the
            // numbers already returned by their double value.
            var gesehen = new HashSet<object>();
            var zahlen = new Dictionary<double, List<Atom>>();
            foreach (var item in s)
            {
                var a = (Atom)item;
                if (!a.IstZahl)
                {
                    if (gesehen.Add(Schluessel(a, zone))) yield return a;
                    continue;
                }

                var schluessel = a.AlsDouble();
                // -0.0 compares equal to 0, so this assignment replaces negative zero with
                // positive zero and both land in one group.
                if (schluessel == 0) schluessel = 0;   // -0 und 0 fallen zusammen
                if (!zahlen.TryGetValue(schluessel, out var gleich)) zahlen[schluessel] = gleich = new List<Atom>();

                var neu = true;
                foreach (var vorher in gleich)
                {
                    // Two atoms in the same group count as different only when neither is a Double
                    // and their exact decimal values differ. Example: decimals 0.1 and
                    // 0.10000000000000001 share a double key but both are returned; a decimal 0.1
                    // followed by a double 0.1 returns only the decimal.
                    if (a.Typ != AtomTyp.Double && vorher.Typ != AtomTyp.Double
                       && a.DezimalWert.CompareTo(vorher.DezimalWert) != 0) continue;
                    neu = false;
                    break;
                }
                if (neu) { gleich.Add(a); yield return a; }
            }
        }

        /// <summary>
        /// Gleichheit von zwei Atomen; nicht vergleichbare Typen (XPTY0004) gelten als ungleich.
        /// </summary>
        private static bool Gleich(Atom a, Atom b, int zone)
        {
            // Only XPTY0004 is swallowed; any other dynamic error from Vergleiche reaches the
            // caller of index-of.
            try { return Vergleich.Vergleiche(a, b, VergleichsOp.Gleich, zone); }
            catch (DynamischerFehler e) when (e.Code == "XPTY0004") { return false; }
        }
    }
}
