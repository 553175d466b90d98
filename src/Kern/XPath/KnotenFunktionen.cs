/*
 * Registers the XPath node functions with a Funktionsregister. Each function first resolves its
 * optional argument through Arg, where no argument means the context node and an empty sequence
 * means null. A null node then becomes an empty string or an empty sequence, depending on the
 * function. Names come only from element, attribute, namespace and processing-instruction nodes.
 * data atomizes either the context item or its argument.
 */
using System;
using System.Xml.XPath;

namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>
    /// Funktionen auf Knoten: name, local-name, namespace-uri, root, document-uri, base-uri und data.
    /// </summary>
    internal static class KnotenFunktionen
    {
        /// <summary>Der Knoten des optionalen Arguments, ohne Argument der Kontextknoten (sonst Fehler XPTY0004).</summary>
        private static Knoten Arg(Kontext k, Sequenz[] a, string funktion)
        {
            // With no argument the function works on the context item, which must be a Knoten;
            // anything else raises XPTY0004 rather than returning an empty result.
            if (a.Length == 0)
            {
                if (k.KontextItem() is Knoten aktuell) return aktuell;
                throw new DynamischerFehler("XPTY0004", funktion + "(): Das Kontext-Item ist kein Knoten");
            }
            // An empty argument sequence yields null, which every caller checks first; otherwise
            // the cast takes the first item as a node, as the declared type node()? requires.
            return a[0].IstLeer ? null : (Knoten)a[0][0];
        }

        private static Sequenz Text(string s) => Sequenz.Aus(Atom.Zeichenkette(s));

        public static void Registriere(Funktionsregister r)
        {
            // For an empty argument, name returns the empty string rather than an empty sequence.
            r.Registriere(new Funktion(FunktionsHilfe.Fn("name"), 0, 1, Knoten1, null, new Funktionsrumpf((k, a) =>
            {
                var knoten = Arg(k, a, "name");
                return Text(knoten == null ? "" : Name(knoten.Navigator));
            })));

            r.Registriere(new Funktion(FunktionsHilfe.Fn("local-name"), 0, 1, Knoten1, null, new Funktionsrumpf((k, a) =>
            {
                var knoten = Arg(k, a, "local-name");
                return Text(knoten == null ? "" : LokalerName(knoten.Navigator));
            })));

            r.Registriere(new Funktion(FunktionsHilfe.Fn("namespace-uri"), 0, 1, Knoten1, null, new Funktionsrumpf((k, a) =>
            {
                var knoten = Arg(k, a, "namespace-uri");
                // Only elements and attributes report their namespace URI; every other node kind,
                // and an empty argument, gives an empty xs:anyURI.
                return Sequenz.Aus(Atom.AnyUri(
                    knoten is { Art: XPathNodeType.Element or XPathNodeType.Attribute } ? knoten.Navigator.NamespaceURI : ""));
            })));

            r.Registriere(new Funktion(FunktionsHilfe.Fn("root"), 0, 1, Knoten1, null, new Funktionsrumpf((k, a) =>
            {
                var knoten = Arg(k, a, "root");
                return knoten == null ? Sequenz.Leer : Sequenz.Aus(knoten.Wurzel());
            })));

            r.Registriere(new Funktion(FunktionsHilfe.Fn("document-uri"), 0, 1, Knoten1, null, new Funktionsrumpf((k, a) =>
            {
                var knoten = Arg(k, a, "document-uri");
                // A result appears only for a document (Root) node whose Dokument has a URI; any
                // other node kind gives the empty sequence.
                return knoten == null || knoten.Art != XPathNodeType.Root || knoten.Dokument.Uri == null
                    ? Sequenz.Leer : Sequenz.Aus(Atom.AnyUri(knoten.Dokument.Uri));
            })));

            r.Registriere(new Funktion(FunktionsHilfe.Fn("base-uri"), 0, 1, Knoten1, null, new Funktionsrumpf((k, a) =>
            {
                // die URI des Dokuments, sonst die Basis-URI des Navigators
                var knoten = Arg(k, a, "base-uri");
                if (knoten == null) return Sequenz.Leer;
                // The document URI takes precedence, and an empty BaseURI counts as absent. For
                // example, with no document URI and BaseURI "", the result is the empty sequence.
                string uri = knoten.Dokument.Uri ?? (knoten.Navigator.BaseURI.Length > 0 ? knoten.Navigator.BaseURI : null);
                return uri == null ? Sequenz.Leer : Sequenz.Aus(Atom.AnyUri(uri));
            })));

            r.Registriere(new Funktion(FunktionsHilfe.Fn("data"), 0, 1, new Sequenztyp[1], null, new Funktionsrumpf((k, a) =>
            {
                return a.Length == 0 ? Sequenz.Aus(Umwandlung.Atomisiere(k.KontextItem())) : Umwandlung.Atomisiere(a[0]);
            })));
        }

        /// <summary>Der qualifizierte Name eines Knotens; für Knoten ohne Namen leer.</summary>
        public static string Name(XPathNavigator n)
        {
            var art = n.NodeType;
            // A text or comment node, for example, has no name here and gives "".
            return art == XPathNodeType.Element || art == XPathNodeType.Attribute || art == XPathNodeType.Namespace || art == XPathNodeType.ProcessingInstruction ? n.Name : "";
        }

        public static string LokalerName(XPathNavigator n)
        {
            var art = n.NodeType;
            return art == XPathNodeType.Element || art == XPathNodeType.Attribute || art == XPathNodeType.Namespace || art == XPathNodeType.ProcessingInstruction ? n.LocalName : "";
        }

        /// <summary>
        /// The parameter type node()? is shared by the six node functions that take an optional
        /// node argument.
        /// </summary>
        private static readonly Sequenztyp[] Knoten1 = { Typangabe.Lies("node()?") };
    }
}
