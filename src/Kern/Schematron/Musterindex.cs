/*
 * Builds a lookup of which Schematron rules can apply to a node, based only on the node's kind and
 * name. The constructor checks each rule's context pattern with `Musterabgleich.PruefeForm`, which
 * throws `Ladefehler` for unsupported forms. It then reduces each pattern to keys of kind,
 * namespace and local name, where null means any value. `Fuer` turns a navigator into such a
 * triple, and `Berechne` runs once per new triple to list the matching patterns and rules.
 * Predicates and earlier path steps are ignored, so a listed rule may still fail the real match.
 */
using Talrolor.ERechnung.Kern.XPath;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;

namespace Talrolor.ERechnung.Kern.Schematron
{
    /// <summary>
    /// Schematron-Musterindex: eine statische, konservative Überschätzung, welche Regeln eines Musters
    /// überhaupt auf einen Knoten einer bestimmten Art und eines bestimmten Namens passen können.
    /// Das Ergebnis wird je (Art, Namensraum, Lokalname) zwischengespeichert.
    /// </summary>
    internal sealed class Musterindex
    {
        private readonly IReadOnlyList<Muster> muster;
        /// <summary>
        /// Indexed as [pattern][rule]. Each list holds one key per `|` branch, and a rule counts as
        /// a candidate if any one of its keys fits.
        /// </summary>
        private readonly List<Schluessel>[][] schluessel;
        /// <summary>
        /// `GetOrAdd` may call the factory more than once when threads race. That does no harm,
        /// because `Berechne` only reads fields that are fixed after construction.
        /// </summary>
        private readonly ConcurrentDictionary<(XPathNodeType Art, string Namensraum, string Lokal), Kandidaten[]> kandidaten
            = new ConcurrentDictionary<(XPathNodeType, string, string), Kandidaten[]>();

        public Musterindex(Regelwerk rw)
        {
            muster = rw.Muster;
            schluessel = new List<Schluessel>[muster.Count][];
            for (int mi = 0; mi < muster.Count; mi++)
            {
                var regeln = muster[mi].Regeln;
                schluessel[mi] = new List<Schluessel>[regeln.Count];
                for (int ri = 0; ri < regeln.Count; ri++)
                {
                    // Kontextmuster beim Laden auf unterstützte Formen prüfen.
                    Musterabgleich.PruefeForm(regeln[ri].Kontext, rw.Datei, regeln[ri]);
                    var liste = new List<Schluessel>();
                    Sammle(regeln[ri].Kontext, liste);
                    schluessel[mi][ri] = liste;
                }
            }
        }

        /// <summary>Erreichbare Muster (mit den passenden Regelindizes) für den Kontext <paramref name="n"/>.</summary>
        public Kandidaten[] Fuer(XPathNavigator n)
        {
            var art = n.NodeType;
            // Whitespace nodes are treated as text, so a `text()` key also matches them.
            if (art == XPathNodeType.Whitespace || art == XPathNodeType.SignificantWhitespace) art = XPathNodeType.Text;
            // Every other kind keeps empty strings. For example, a comment node looks up (Comment,
            // "", ""), which the Comment key with null name and namespace matches.
            string ns = "", lokal = "";
            if (art == XPathNodeType.Element || art == XPathNodeType.Attribute) { ns = n.NamespaceURI; lokal = n.LocalName; }
            else if (art == XPathNodeType.ProcessingInstruction) lokal = n.LocalName; // Ziel ohne Namensraum
            return kandidaten.GetOrAdd((art, ns, lokal), k => Berechne(k.Art, k.Namensraum, k.Lokal));
        }

        private Kandidaten[] Berechne(XPathNodeType art, string ns, string lokal)
        {
            var treffer = new List<Kandidaten>();
            // Patterns are visited in index order, so the result keeps the rule set's pattern
            // order. Patterns with no fitting rule are left out entirely.
            for (int mi = 0; mi < muster.Count; mi++)
            {
                var passende = new List<int>();
                for (int ri = 0; ri < schluessel[mi].Length; ri++)
                    if (schluessel[mi][ri].Any(s => s.Passt(art, ns, lokal))) passende.Add(ri);
                if (passende.Count > 0) treffer.Add(new Kandidaten(mi, passende.ToArray()));
            }
            return treffer.ToArray();
        }

        /// <summary>
        /// Kontextschlüssel eines Kontextmusters: jedes <c>|</c>-Stück für sich, bei <c>intersect</c>
        /// und <c>except</c> der linke Operand, bei Pfaden der letzte Schritt. Unbekannte Formen passen
        /// auf jeden Knoten.
        /// </summary>
        private static void Sammle(Ast p, List<Schluessel> aus)
        {
            switch (p)
            {
                case Binaer { Operator: BinaerOp.Union } u: Sammle(u.Links, aus); Sammle(u.Rechts, aus); break;
                // An `intersect` or `except` result is a subset of its left operand, so the left
                // operand's keys are enough.
                case Binaer { Operator: BinaerOp.Intersect or BinaerOp.Except } b: Sammle(b.Links, aus); break;
                // Only the node selected by the last step can be the context. For `a/b`, only the
                // key for `b` is added.
                case Pfad pf: Sammle(pf.Schritte[pf.Schritte.Count - 1], aus); break; // letzter Schritt bestimmt die Zulassung
                case Filter f: Sammle(f.Primaer, aus); break;
                case Wurzel: aus.Add(new Schluessel(XPathNodeType.Root, "", "")); break;
                // `root()` with no argument selects a document node, so it gets the same key as
                // `/`.
                case Funktionsaufruf f when f.Name.Namespace == "http://www.w3.org/2005/xpath-functions" && f.Name.Name == "root" && f.Argumente.Count == 0:
                    aus.Add(new Schluessel(XPathNodeType.Root, "", "")); break;
                case Schritt s: aus.Add(Fuer(s)); break;
                default: aus.Add(Alle); break; // unbekannte Form — konservativ für jeden Knoten
            }
        }
        /// <summary>Schlüssel eines Schritts aus Achse und Knotentest.</summary>
        private static Schluessel Fuer(Schritt s)
        {
            // The node kind comes from the axis's main kind. For example, an attribute-axis name
            // test gives an Attribute key.
            if (s.Knotentest is Namenstest nm) return new Schluessel(Auswerter.Hauptart(s.Achse), nm.Namensraum, nm.Lokal);
            var t = (Arttest)s.Knotentest;
            switch (t.Art)
            {
                // `element()` without a name leaves `Name` null, so both name parts become
                // wildcards.
                case KnotenArt.Element: return new Schluessel(XPathNodeType.Element, t.Name?.Namespace, t.Name?.Name);
                case KnotenArt.Attribute: return new Schluessel(XPathNodeType.Attribute, t.Name?.Namespace, t.Name?.Name);
                case KnotenArt.Text: return new Schluessel(XPathNodeType.Text, null, null);
                case KnotenArt.Comment: return new Schluessel(XPathNodeType.Comment, null, null);
                case KnotenArt.ProcessingInstruction: return new Schluessel(XPathNodeType.ProcessingInstruction, null, t.PiZiel);
                case KnotenArt.DocumentNode: return new Schluessel(XPathNodeType.Root, null, null);
                default: return Alle;
            }
        }

        private static readonly Schluessel Alle = new Schluessel(null, null, null);
        private readonly struct Schluessel
        {
            public readonly XPathNodeType? Art; // null: beliebig
            public readonly string Namensraum, Lokal; // null: beliebig
            public Schluessel(XPathNodeType? art, string namensraum, string lokal) { Art = art; Namensraum = namensraum; Lokal = lokal; }
            /// <summary>
            /// Each field is either null, which matches anything, or must equal the node's value
            /// exactly.
            /// </summary>
            public bool Passt(XPathNodeType art, string ns, string lokal) =>
                (Art == null || Art == art) && (Namensraum == null || Namensraum == ns) && (Lokal == null || Lokal == lokal);
        }
    }
}
