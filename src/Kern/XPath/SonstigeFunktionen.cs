/*
 * Registers current, system-property and document. current returns the context's Aktuell item, and
 * system-property answers from the fixed table Eigenschaften. document turns each argument item
 * into an absolute URI, fetches it through the environment's document loader, and returns the
 * distinct documents sorted. Problems with the URI, the base or the loader detected in Dokumente
 * are raised as FODC0002.
 */
using System;
using System.Collections.Generic;

namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>
    /// Weitere Standardfunktionen für Schematron-XSLT: current, system-property und document.
    /// </summary>
    internal static class SonstigeFunktionen
    {
        /// <summary>
        /// Die Werte für system-property im Präfix xsl; sie geben sich als Saxon HE aus.
        /// </summary>
        private static readonly Dictionary<string, string> Eigenschaften =
           new Dictionary<string, string>(StringComparer.Ordinal)
           {
              ["version"] = "3.0",
              ["vendor"] = "Saxonica",
              ["vendor-url"] = "http://www.saxonica.com/",
              ["product-name"] = "SAXON",
              ["product-version"] = "HE 12.9",
              ["is-schema-aware"] = "no",
              ["supports-serialization"] = "yes",
              ["supports-backwards-compatibility"] = "yes",
              ["supports-namespace-axis"] = "yes",
              ["supports-streaming"] = "no",
              ["supports-dynamic-evaluation"] = "yes",
              ["supports-higher-order-functions"] = "yes",
              ["xpath-version"] = "3.1",
              ["xsd-version"] = "1.1",
           };

        public static void Registriere(Funktionsregister r)
        {
            r.Registriere(new Funktion(FunktionsHilfe.Fn("current"), System.Array.Empty<Sequenztyp>(), null,
               (k, a) =>
               {
                   // Without a current item the call fails with XPDY0002 instead of returning an
                   // empty sequence.
                   if (k.Aktuell == null) throw new DynamischerFehler("XPDY0002", "current(): kein aktuelles Item");
                   return Sequenz.Aus(k.Aktuell);
               }));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("system-property"),
               new[] { Typangabe.Lies("xs:string") }, null,
               (k, a) => Sequenz.Aus(Atom.Zeichenkette(Eigenschaft(Zeichenkettenfunktionen.Text(a[0]))))));
            r.Registriere(new Funktion(FunktionsHilfe.Fn("document"),
               new Sequenztyp[1], null, (k, a) => Dokumente(k, a[0])));
        }

        /// <summary>
        /// Der Wert einer Systemeigenschaft; unbekannte Eigenschaften und Namen ohne das
        /// Präfix xsl liefern die leere Zeichenkette.
        /// </summary>
        private static string Eigenschaft(string name)
        {
            name = Umwandlung.Kuerze(name);
            var doppelpunkt = name.IndexOf(':');
            // Only a name with the literal prefix xsl is looked up. Example: "xsl:version" gives
            // "3.0", while "xsl:unknown" and "version" both give "".
            if (doppelpunkt < 0 || name.Substring(0, doppelpunkt) != "xsl") return "";
            return Eigenschaften.TryGetValue(name.Substring(doppelpunkt + 1), out var wert) ? wert : "";
        }

        private static Sequenz Dokumente(Kontext k, Sequenz uris)
        {
            var dokumente = new List<Knoten>();
            foreach (var i in uris)
            {
                var text = Umwandlung.Zeichenkette(i);
                // The static base URI applies unless the item is a node whose document has its own
                // URI; relative references then resolve against that document.
                var basis = k.Umgebung.StatischeBasis;
                if (i is Knoten wurzel && wurzel.Dokument.Uri != null) basis = wurzel.Dokument.Uri;

                // The loader is checked inside the loop, so an empty argument returns an empty
                // sequence even when no loader is configured.
                var lader = k.Umgebung.Dokumentlader ?? throw new DynamischerFehler(
                   "FODC0002", "document(): kein Dokumentlader verfügbar");
                System.Uri uri;
                // A parsed absolute URI whose scheme has only one character is not taken as
                // absolute and goes the relative route instead.
                try
                {
                    // Eine absolute URI gilt für sich; eine relative wird gegen die Basis-URI aufgelöst.
                    if (System.Uri.TryCreate(text, System.UriKind.Absolute, out var absolut)
                       && absolut.Scheme.Length > 1) uri = absolut;
                    else if (basis != null) uri = new System.Uri(new System.Uri(basis), text);
                    else throw new DynamischerFehler("FODC0002", "document(): keine Basis-URI für „" + text + "“");
                }
                catch (Exception e) when (e is System.UriFormatException || e is System.ArgumentException || e is System.InvalidOperationException)
                {
                    // URI construction errors become FODC0002. The FODC0002 thrown for a missing
                    // base is not matched by the filter and passes through unchanged.
                    throw new DynamischerFehler("FODC0002", "document(): ungültige URI „" + text + "“");
                }
                // The loader receives the absolute URI string; a null result means the document is
                // unavailable.
                var doc = lader(uri.AbsoluteUri) ?? throw new DynamischerFehler("FODC0002", "document(): „" + text + "“ nicht verfügbar");

                // Duplicates are dropped by Knoten equality, so a URI named twice gives one entry.
                if (!dokumente.Contains(doc)) dokumente.Add(doc);
            }
            // Sorting uses the default comparer of Knoten, so the result order does not follow
            // argument order.
            dokumente.Sort();
            return Sequenz.Aus(dokumente.ConvertAll(d => (Item)d));
        }
    }
}
