using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Talrolor.ERechnung.Kern.Xsd;

namespace Talrolor.ERechnung.Reparatur.Nachtragen {
    /// <summary>
    /// Ein BT-Feld im Original eintragen, wenn die Rechnung es nicht hat.
    ///
    /// Das Original wird nicht neu geschrieben. Einzelne Elemente kommen hinzu, alles Übrige bleibt byte-genau.
    /// </summary>
    public static class Eintragen {

        public sealed class Schritt {
            public XmlQualifiedName Name = XmlQualifiedName.Empty;
            public bool Attribut;
            public bool MussDa;
            public System.Collections.Generic.List<(XmlQualifiedName Name, bool Attribut)> Bedingung;
            public string Bedingungswert;
        }

        /// <summary>Die Präfixe der Pfade und ihre Namensräume.</summary>
        public static readonly IReadOnlyDictionary<string, string> Namensraeume =
            new Dictionary<string, string>(StringComparer.Ordinal) {
                ["cbc"] = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2",
                ["cac"] = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2",
                ["ram"] = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100",
                ["rsm"] = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100",
                ["udt"] = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100",
            };

        /// <summary>Ein Pfad, Schritte mit <c>/</c> getrennt. Eine Bedingung steht in eckigen Klammern:
        /// <c>cac:Item/cac:AdditionalItemProperty[cbc:Name='EN16931']</c>.
        /// <c>cbc:Value!</c> muss schon da sein; sonst wird nichts eingetragen.</summary>
        public static List<Schritt> Zerlege(string pfad) {
            var sch = new List<Schritt>();
            foreach (var t in Teile(pfad, '/')) {
                var s = new Schritt();
                var rest = t;
                int kl = rest.IndexOf('[');
                if (kl >= 0) {
                    if (!rest.EndsWith("]", StringComparison.Ordinal))
                        throw new FormatException("Bedingung ohne ]: " + pfad);
                    // Takes the text between the first [ and the final ]; for example `a[b='x']`
                    // gives `b='x'`. Only one condition per step is supported.
                    var bedingungen = rest.Substring(kl + 1, rest.Length - kl - 2);
                    rest = rest.Substring(0, kl);
                    var gl = bedingungen.IndexOf("='", StringComparison.Ordinal);
                    if (gl < 0 || !bedingungen.EndsWith("'", StringComparison.Ordinal))
                        throw new FormatException("Bedingung: " + bedingungen);
                    // The value is everything after =' up to the closing quote, so `b='x'` gives
                    // `x`.
                    s.Bedingungswert = bedingungen.Substring(gl + 2, bedingungen.Length - gl - 3);
                    s.Bedingung = Teile(bedingungen.Substring(0, gl), '/')
                        .Select(x => x.StartsWith("@", StringComparison.Ordinal)
                            ? (new XmlQualifiedName(x.Substring(1), ""), true)
                            : (Qname(x), false)).ToList();
                }
                if (rest.EndsWith("!", StringComparison.Ordinal)) {
                    s.MussDa = true;
                    rest = rest.Substring(0, rest.Length - 1);
                }
                if (rest.StartsWith("@", StringComparison.Ordinal)) {
                    s.Attribut = true;
                    s.Name = new XmlQualifiedName(rest.Substring(1), "");
                }
                else s.Name = Qname(rest);
                sch.Add(s);
            }
            return sch;
        }

        static IEnumerable<string> Teile(string s, char trenner) {
            int klammer = 0, start = 0; bool zitat = false;
            for (int i = 0; i < s.Length; i++) {
                char c = s[i];
                // Quotes toggle a flag so that / or brackets inside a condition value do not split
                // or nest.
                if (c == '\'') zitat = !zitat;
                else if (!zitat && c == '[') klammer++;
                else if (!zitat && c == ']') klammer--;
                else if (!zitat && klammer == 0 && c == trenner) { yield return s.Substring(start, i - start); start = i + 1; }
            }
            // The last part is always returned, so an empty path yields one empty step, which
            // Qname rejects.
            yield return s.Substring(start);
        }

        static XmlQualifiedName Qname(string praefixName) {
            int p = praefixName.IndexOf(':');
            // Only the fixed prefixes above are accepted; a name without a prefix fails as well.
            if (p < 0 || !Namensraeume.TryGetValue(praefixName.Substring(0, p), out var ns))
                throw new FormatException("Unbekanntes Präfix: " + praefixName);
            return new XmlQualifiedName(praefixName.Substring(p + 1), ns);
        }

        static bool Ist(Kern.KartenElement e, XmlQualifiedName n) => e.Lokal == n.Name && e.Ns == n.Namespace;

        static bool Erfuellt(Kern.XmlKarte karte, Kern.KartenElement e, Schritt s, string bedingungswert) {
            if (s.Bedingung == null) return true;
            // Verschachtelt: `a[b/c='x']`. Erst hinabsteigen, dann zählen; zählt man bei `a` mit, sieht man den
            // eigenen Knoten nie.
            IEnumerable<Kern.KartenElement> teilbaum = new[] { e };
            for (int i = 0; i < s.Bedingung.Count; i++) {
                var (letztes, istAttribut) = s.Bedingung[i];
                if (istAttribut)
                    return teilbaum.Any(x => { var a = x.Attribut(letztes.Name, ""); return a != null && Wert(karte, a) == bedingungswert; });
                teilbaum = teilbaum.SelectMany(x => x.Kinder.Where(k => Ist(k, letztes))).ToList();
            }
            // Ein Blatt hat keine Kinder; dort ist der eigene Wert gemeint.
            return teilbaum.Any(x => x.Blatt && Wert(karte, x) == bedingungswert);
        }

        /// <summary>Ob die Bedingungen des Pfads am Element und an seinen Vorfahren erfüllt sind.</summary>
        public static bool Bedingungen(Kern.XmlKarte karte, Kern.KartenElement e, string pfad, bool ubl, string code = null) {
            var sch = Zerlege(pfad);
            var knoten = e;
            // Walks the steps from the last to the first while climbing from the element to its
            // ancestors, so each step's condition is checked at the matching level. Attribute
            // steps take no level.
            for (int i = sch.Count - 1; i >= 0 && knoten != null; i--) {
                var s = sch[i];
                if (s.Attribut) continue;
                if (s.Bedingungswert != null && !Erfuellt(karte, knoten, s,
                        Ersetze(s.Bedingungswert, karte, ubl, code)))
                    return false;
                knoten = knoten.Eltern;
            }
            return true;
        }

        /// <summary>Der Text, den ein Prüfgesetz daraus macht.</summary>
        static string Wert(Kern.XmlKarte karte, Kern.KartenElement e) =>
            e.Leer ? "" : Kern.XmlZeichen.Entschluessele(karte.Inhalt(e), false).Trim();
        static string Wert(Kern.XmlKarte karte, Kern.KartenAttribut a) =>
            Kern.XmlZeichen.Entschluessele(karte.Inhalt(a), true).Trim();

        static string Ersetze(string text, Kern.XmlKarte karte, bool ubl, string code) {
            int a = text.IndexOf('{');
            if (a < 0) return text;
            int e = text.IndexOf('}', a);
            // Assumes a closing brace follows; the text between the braces is a BT name looked up
            // in BtPfade.
            var pfad = BtPfade.Pfad(text.Substring(a + 1, e - a - 1), ubl, null);
            string ziel = pfad != null ? Gutschrift(karte, pfad, ubl) : null;
            string wert = ziel != null ? Lies(karte, ziel, null, ubl, code) ?? "" : "";
            // Ein Ziel, das es im Modell nicht gibt oder das fehlt, ergibt einen leeren Wert.
            return text.Substring(0, a) + wert + Ersetze(text.Substring(e + 1), karte, ubl, code);
        }

        static string Gutschrift(Kern.XmlKarte karte, string pfad, bool ubl)
            => ubl && karte.Wurzel.Lokal == "CreditNote" ? BtPfade.FuerGutschrift(pfad) : pfad;

        /// <summary>
        /// Unter den Kandidaten der, der mit dem Anker oder einem seiner Vorfahren übereinstimmt; sonst der erste.
        /// </summary>
        static Kern.KartenElement Waehle(IEnumerable<Kern.KartenElement> kandidaten, Kern.KartenElement anker) {
            var liste = kandidaten.ToList();
            // Matching is by start offset, not reference, so elements from another map of the same
            // text still match.
            if (anker != null)
                for (var a = anker; a != null; a = a.Eltern)
                    foreach (var k in liste)
                        if (k.Start == a.Start) return k;
            return liste.FirstOrDefault();
        }

        public static string Lies(Kern.XmlKarte karte, string pfad, Kern.KartenElement anker, bool ubl, string code = null) {
            var knoten = karte.Wurzel;
            foreach (var s in Zerlege(pfad)) {
                if (s.Attribut) {
                    var a = knoten.Attribut(s.Name.Name, "");
                    return a != null ? Wert(karte, a) : null;
                }
                // A step without a condition passes an empty value, which Erfuellt ignores because
                // it returns early.
                string bw = s.Bedingungswert == null ? "" : Ersetze(s.Bedingungswert, karte, ubl, code);
                var kind = Waehle(knoten.Kinder.Where(x => Ist(x, s.Name) && Erfuellt(karte, x, s, bw)), anker);
                if (kind == null) return null;
                knoten = kind;
            }
            // Only a leaf has a value; a path that ends on an element with children reads as null.
            return knoten.Blatt ? Wert(karte, knoten) : null;
        }

        /// <summary>Der Knoten, an den der Pfad zeigt; bei einem Attribut das Element, das es trägt.</summary>
        public static Kern.KartenElement Finde(Kern.XmlKarte karte, string pfad, Kern.KartenElement anker, bool ubl, string code = null) {
            var knoten = karte.Wurzel;
            foreach (var s in Zerlege(pfad)) {
                // The attribute need not exist; the caller receives the element that would carry
                // it.
                if (s.Attribut) return knoten;
                string bw = s.Bedingungswert == null ? "" : Ersetze(s.Bedingungswert, karte, ubl, code);
                var kind = Waehle(knoten.Kinder.Where(x => Ist(x, s.Name) && Erfuellt(karte, x, s, bw)), anker);
                if (kind == null) return null;
                knoten = kind;
            }
            return knoten;
        }

        /// <summary>Schreibt den Pfad; fehlende Elemente werden eingefügt.</summary>
        public static bool Schreibe(Kern.XmlEditor ed, string pfad, string wert, Kern.KartenElement anker,
                Einfuegeposition positionen, bool ubl, string code = null) {
            pfad = Gutschrift(ed.Karte, pfad, ubl);
            var schritte = Zerlege(pfad);
            var knoten = ed.Karte.Wurzel;
            int ankerStart = anker?.Start ?? -1;
            bool geaendert = false;
            for (int i = 0; i < schritte.Count; i++) {
                var s = schritte[i];
                bool letzter = i == schritte.Count - 1;
                // An attribute step ends the path: the value goes onto the current element, and
                // the result is true if anything changed on the way or here.
                if (s.Attribut) return ed.AttributSetzen(knoten, "", s.Name.Name, wert) != null | geaendert;
                string bw = s.Bedingungswert == null ? "" : Ersetze(s.Bedingungswert, ed.Karte, ubl, code);
                // The anchor is looked up again by start offset on each step because earlier edits
                // replace the map's elements.
                var aktuellerAnker = ankerStart < 0 ? null
                    : ed.Karte.Elemente.FirstOrDefault(x => x.Start == ankerStart);
                var kind = Waehle(knoten.Kinder.Where(x => Ist(x, s.Name) && Erfuellt(ed.Karte, x, s, bw)), aktuellerAnker);
                // Eine Attribut-Bedingung soll einen vorhandenen Knoten nicht doppeln. Gibt es genau einen ohne
                // das Attribut, bekommt er es; sonst neuer Zweig.
                if (kind == null && s.Bedingung != null && s.Bedingung.Count == 1 && s.Bedingung[0].Attribut) {
                    var ohne = knoten.Kinder.Where(x => Ist(x, s.Name)
                        && x.Attribut(s.Bedingung[0].Name.Name, s.Bedingung[0].Name.Namespace) == null).ToList();
                    if (ohne.Count == 1) {
                        // Der Attribut-Einbau verschiebt den Knoten; ohne Nachmessen findet das Weiterlesen danach null.
                        var p = ohne[0].Knotenpfad;
                        var ae = ed.AttributSetzen(ohne[0], s.Bedingung[0].Name.Namespace, s.Bedingung[0].Name.Name, bw);
                        // An edit before the anchor shifts its start offset by the length
                        // difference; without this the anchor lookup in later steps would miss it.
                        if (ae != null && ankerStart > ae.Start) ankerStart += ae.NeuLaenge - ae.AltLaenge;
                        kind = ed.Element(p); geaendert |= ae != null;
                    }
                }
                if (kind != null) { knoten = kind; continue; }
                // A step marked with ! is never created; the invoice must already have it.
                if (s.MussDa) throw new InvalidOperationException(
                    "In der Rechnung fehlt " + s.Name.Name + "; dort lässt sich nichts eintragen.");
                // Beim letzten Schritt oder wenn nur noch das Attribut folgt, trägt das neue Element den Wert schon.
                bool fertig = letzter || i == schritte.Count - 2 && schritte[i + 1].Attribut;
                bool folger = i + 1 < schritte.Count && schritte[i + 1].Attribut;
                var neu = Baue(s, bw, letzter ? Format(s.Name, wert) : null);
                // The path's value becomes the following attribute on the new element, not its
                // text.
                if (!letzter && folger) neu.MitAttribut(schritte[i + 1].Name, wert);
                var einfuege = ed.ElementEinfuegen(knoten, neu, positionen)
                    ?? throw new InvalidOperationException(
                        "Für " + s.Name.Name + " gibt es in " + knoten.Lokal + " keinen gültigen Platz.");
                if (fertig) return true;
                // Same shift for an inserted element; only starts before the anchor move, so a
                // later anchor keeps its offset.
                if (ankerStart > einfuege.Start) ankerStart += einfuege.NeuLaenge - einfuege.AltLaenge;
                knoten = ed.Element(einfuege.NeuerKnotenpfad)
                    ?? throw new InvalidOperationException("Eingefügtes Element nicht gefunden.");
                geaendert = true;
            }
            // Alle Elemente waren schon da; der Wert wird am letzten gesetzt.
            var end = Format(schritte[schritte.Count - 1].Name, wert);
            return ed.WertSetzen(knoten, end) != null | geaendert;
        }

        // Ein ISO-Datum `JJJJ-MM-TT` wird für `DateTimeString` zu `JJJJMMTT`; alles andere bleibt stehen.
        static string Format(XmlQualifiedName s, string wert) =>
            s.Name == "DateTimeString" && wert.Length == 10 && wert[4] == '-' && wert[7] == '-'
                ? wert.Substring(0, 4) + wert.Substring(5, 2) + wert.Substring(8, 2)
                : wert;

        /// <summary>
        /// Ein neuer Knoten samt den Zweigen und Attributen, die seine Bedingung verlangt.
        /// </summary>
        static Kern.NeuesElement Baue(Schritt s, string bedingungswert, string text) {
            // Text nur ohne Bedingung oder bei einer Attribut-Bedingung.
            var neu = new Kern.NeuesElement(s.Name, s.Bedingung != null
                    && (s.Bedingung.Count != 1 || !s.Bedingung[0].Attribut) ? null : text);
            if (s.Bedingung == null) return neu;
            if (s.Bedingung.Count == 1 && s.Bedingung[0].Attribut) { neu.MitAttribut(s.Bedingung[0].Name, bedingungswert); return neu; }
            // Verschachtelt `a[b/c='x']`: Die Zweige werden angelegt, der letzte trägt den Wert, damit `Erfuellt`
            // ihn findet. Endet die Bedingung auf ein Attribut, trägt es der Zweig davor.
            var knoten = neu;
            for (int i = 0; i < s.Bedingung.Count; i++) {
                var (n, alsAttribut) = s.Bedingung[i];
                // An attribute ends the chain; the previous branch already received it.
                if (alsAttribut) break;
                bool letzter = i == s.Bedingung.Count - 1;
                bool folgtAttribut = i + 1 < s.Bedingung.Count && s.Bedingung[i + 1].Attribut;
                // Only the deepest branch holds the value, because Erfuellt compares the text of
                // leaves only.
                var kind = new Kern.NeuesElement(n, letzter && !folgtAttribut ? bedingungswert : null);
                if (folgtAttribut) kind.MitAttribut(s.Bedingung[i + 1].Name, bedingungswert);
                knoten.MitKind(kind);
                knoten = kind;
            }
            return neu;
        }
    }
}
