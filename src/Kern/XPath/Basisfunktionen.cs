/*
 * Fills a Funktionsregister with core XPath functions and one constructor per listed XML Schema
 * type. Each is a Funktion whose delegate receives the context and argument sequences that
 * Funktion.Rufe has already converted. Every entry except string has a fixed arity, so each is
 * stored under its exact namespace, name and arity key.
 */
using System;
using System.Xml;

namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>
    /// Die immer verfügbaren Funktionsaufrufe: true(), false(), not(),
    /// boolean(), count(), position(), last(), string(), round() sowie die
    /// Konstruktoren der Basistypen.
    /// </summary>
    internal static class Basisfunktionen
    {
        /// <summary>
        /// An empty parameter list, from whose length the Funktion constructor derives arity 0.
        /// </summary>
        private static readonly Sequenztyp[] Keine = new Sequenztyp[0];
        /// <summary>
        /// One slot left null gives arity 1 while ParameterTyp returns null, so Rufe passes the
        /// argument through unconverted and not(), boolean() and count() see the raw sequence.
        /// </summary>
        private static readonly Sequenztyp[] Beliebig = new Sequenztyp[1];

        public static void Registriere(Funktionsregister r)
        {
            r.Registriere(new Funktion(FunktionsHilfe.Fn("true"), Keine, null,
                delegate { return Sequenz.Wahr; }));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("false"), Keine, null,
                delegate { return Sequenz.Falsch; }));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("not"), Beliebig, null,
                delegate (Kontext k, Sequenz[] a) { return Sequenz.Aus(!Umwandlung.Wahrheitswert(a[0])); }));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("boolean"), Beliebig, null,
                delegate (Kontext k, Sequenz[] a) { return Sequenz.Aus(Umwandlung.Wahrheitswert(a[0])); }));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("count"), Beliebig, null,
                delegate (Kontext k, Sequenz[] a) { return Sequenz.Aus(Atom.Ganzzahl(a[0].Count)); }));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("position"), Keine, null,
                delegate (Kontext k, Sequenz[] a)
                {
                    // KontextItem is evaluated before Position is read, so position() and last()
                    // first go through whatever KontextItem does for the current context; its
                    // result is discarded.
                    k.KontextItem();
                    return Sequenz.Aus(Atom.Ganzzahl(k.Position));
                }));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("last"), Keine, null,
                delegate (Kontext k, Sequenz[] a)
                {
                    k.KontextItem();
                    return Sequenz.Aus(Atom.Ganzzahl(k.Groesse));
                }));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("string"), 0, 1,
                new Sequenztyp[1] { Typangabe.Lies("item()?") }, null,
                delegate (Kontext k, Sequenz[] a)
                {
                    // With zero arguments the context item is converted. With one argument, an
                    // empty sequence yields the empty string and otherwise only the first item is
                    // used.
                    if (a.Length == 0) return Sequenz.Aus(Atom.Zeichenkette(Umwandlung.Zeichenkette(k.KontextItem())));
                    return Sequenz.Aus(Atom.Zeichenkette(a[0].Count == 0 ? "" : Umwandlung.Zeichenkette(a[0][0])));
                }));
            // An empty sequence stays empty; otherwise the single item, already matched to
            // xs:numeric?, is cast to Atom and rounded by Arithmetik.Runde.
            r.Registriere(new Funktion(FunktionsHilfe.Fn("round"), new Sequenztyp[1] { Typangabe.Lies("xs:numeric?") }, null,
                delegate (Kontext k, Sequenz[] a) { return a[0].Count == 0 ? Sequenz.Leer : Sequenz.Aus(Arithmetik.Runde((Atom)a[0][0])); }));

            string xs = "http://www.w3.org/2001/XMLSchema";
            string[] konstruktoren = new string[8] { "string", "untypedAtomic", "boolean", "decimal", "integer", "double", "date", "anyURI" };
            foreach (string t in konstruktoren)
            {
                // name is declared inside the loop body, so each delegate captures its own
                // qualified name, e.g. xs:decimal, and casts to that type.
                XmlQualifiedName name = new XmlQualifiedName(t, xs);
                r.Registriere(new Funktion(name, new Sequenztyp[1] { Typangabe.Lies("xs:anyAtomicType?") }, null,
                    delegate (Kontext k, Sequenz[] a) { return a[0].Count == 0 ? Sequenz.Leer : Sequenz.Aus(Umwandlung.Caste((Atom)a[0][0], name)); }));
            }
        }
    }
}
