/*
 * Turns an XSLT stylesheet generated by schxslt into a Regelwerk by matching its structure against
 * one fixed layout, and throws a load error built by XsltLesen at the first deviation. The public
 * Lies binds a reader to the file name, then sorts the stylesheet's top-level XSL elements into
 * parameters, variables, the root template, named templates, default templates and rule templates.
 * The named templates reached from the root template yield the patterns and their modes. Each rule
 * template is parsed by LiesRegel, which hands its two choose branches to PruefeZweig and each
 * xsl:if to LiesPruefung, and the rules are then grouped under their pattern id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Talrolor.ERechnung.Kern.XPath;

namespace Talrolor.ERechnung.Kern.Schematron
{
    /// <summary>Liest schxslt-generiertes XSLT in ein Regelwerk. Alles wird strukturell geprüft, nichts wird geraten.</summary>
    internal sealed class SchXsltLeser
    {
        /// <summary>
        /// Matches the when-test of the suppression branch, e.g. "$schxslt:patterns-matched[. =
        /// 'p1']", and captures the pattern id p1; the anchors reject any text before or after it.
        /// </summary>
        private static readonly Regex Unterdrueckt = new Regex(@"^\$schxslt:patterns-matched\[\. = '([^']+)'\]$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Shared helper bound to the file name, used for error construction, attribute checks,
        /// variables and expression parsing.
        /// </summary>
        private readonly XsltLesen l;

        private SchXsltLeser(XsltLesen l) { this.l = l; }

        public static Regelwerk Lies(XDocument dokument, string datei, string regelOrdner, string generatorText)
        {
            SchXsltLeser leser = new SchXsltLeser(new XsltLesen(datei));
            return leser.Lies(dokument.Root, regelOrdner, generatorText);
        }

        private Regelwerk Lies(XElement wurzel, string regelOrdner, string generatorText)
        {
            List<Variable> variablen = new List<Variable>();
            XElement rootTemplate = null;
            Dictionary<string, XElement> templates = new Dictionary<string, XElement>(StringComparer.Ordinal);
            List<XElement> regeln = new List<XElement>();
            int defaults = 0;
            // Non-XSL elements are skipped, and xsl:function is ignored here because
            // EigeneFunktionen.Lies reads the functions from the root afterwards.
            foreach (XElement t in XsltLesen.Elemente(wurzel))
            {
                if (t.Name.Namespace != XsltLesen.Xsl) continue;
                switch (t.Name.LocalName)
                {
                    case "output": break;
                    case "function": break;
                    case "param": variablen.Add(l.Variable(t, true, false)); break;
                    case "variable": variablen.Add(l.Variable(t, false, false)); break;
                    case "template":
                        string name = (string)t.Attribute("name"), match = (string)t.Attribute("match"), modus = (string)t.Attribute("mode");
                        // The named template schxslt.validate without a match attribute is skipped
                        // and does not count as any other kind.
                        if ((name == "schxslt.validate" && match == null)) break;
                        // The order of the tests decides the kind: root() template first, then any
                        // mode "#all" template as a default, then named templates without match,
                        // then rule templates, which need match, mode and priority but no name;
                        // anything else is an error.
                        if (match == "root()" && modus == null && name == null) rootTemplate = t;
                        else if (modus == "#all") { PruefeDefault(t); defaults++; }
                        else if (name != null && match == null) templates[name] = t;
                        else if (match != null && modus != null && t.Attribute("priority") != null && name == null) regeln.Add(t);
                        else throw l.Fehler(t, "unbekanntes Template (name=" + name + ", match=" + match + ", mode=" + modus + ")");
                        break;
                    default: throw l.Fehler(t, "Element " + XsltLesen.Anzeige(t) + " auf oberster Ebene wird nicht unterstützt");
                }
            }
            // Exactly three defaults are required, one for each match form that PruefeDefault
            // accepts.
            if (defaults != 3) throw l.Fehler(wurzel, "erwartet 3 Default-Templates mode=\"#all\", gefunden " + defaults);
            if (rootTemplate == null) throw l.Fehler(wurzel, "Template match=\"root()\" fehlt");

            List<(string Id, string Name, string Modus)> muster = new List<(string, string, string)>();
            HashSet<string> modi = new HashSet<string>(StringComparer.Ordinal);
            // Each named template is removed once it is called, so a second call to the same name
            // fails with "fehlt", and templates that are never called are reported after the loop.
            foreach (XElement ruf in rootTemplate.Descendants(XsltLesen.Xsl + "call-template"))
            {
                string tname = l.Pflicht(ruf, "name");
                if (!templates.TryGetValue(tname, out XElement tt)) throw l.Fehler(ruf, "Template " + tname + " fehlt");
                templates.Remove(tname);
                XElement dokument = XsltLesen.Elemente(tt).SingleOrDefault(x => x.Name == XsltLesen.SchXslt + "document") ?? throw l.Fehler(tt, "schxslt:document fehlt in Template " + tname);
                string modus = null;
                // Patterns must precede the single apply-templates select="root()"; once the mode
                // is set, any further element throws.
                foreach (XElement k in XsltLesen.Elemente(dokument))
                {
                    if (k.Name == XsltLesen.SchXslt + "pattern" && modus == null)
                    {
                        XElement aktiv = k.Descendants(XsltLesen.Svrl + "active-pattern").SingleOrDefault() ?? throw l.Fehler(k, "svrl:active-pattern fehlt");
                        // The pattern is stored with an empty mode as a placeholder, and its name
                        // is taken from the active-pattern id or, failing that, its name
                        // attribute.
                        muster.Add((l.Pflicht(k, "id"), (string)aktiv.Attribute("id") ?? (string)aktiv.Attribute("name"), ""));
                    }
                    else if (XsltLesen.IstXsl(k, "apply-templates") && modus == null && (string)k.Attribute("select") == "root()") modus = l.Pflicht(k, "mode");
                    else throw l.Fehler(k, "unerwartetes Element " + XsltLesen.Anzeige(k) + " in Template " + tname);
                }
                if (modus == null) throw l.Fehler(dokument, "xsl:apply-templates select=\"root()\" fehlt in Template " + tname);
                if (!modi.Add(modus)) throw l.Fehler(dokument, "Modus " + modus + " doppelt");
                // Only placeholders get the new mode: patterns p1 and p2 from the first document
                // get m1, and p3 from a later document with m2 gets only m2.
                for (int i = 0; i < muster.Count; i++) if (muster[i].Modus == "") muster[i] = (muster[i].Id, muster[i].Name, modus);
            }
            if (templates.Count > 0) throw l.Fehler(templates.Values.First(), "unbenutztes Template " + templates.Keys.First());

            Dictionary<string, List<Regel>> regeln2 = new Dictionary<string, List<Regel>>(StringComparer.Ordinal);
            foreach ((string Id, string Name, string Modus) m in muster)
            {
                if (regeln2.ContainsKey(m.Id)) throw l.Fehler(rootTemplate, "Muster " + m.Id + " doppelt");
                regeln2[m.Id] = new List<Regel>();
            }
            // Priority must be unique within a mode: two rules of priority 5 in m1 fail, one in m1
            // and one in m2 pass.
            HashSet<(string, decimal)> gesehen = new HashSet<(string, decimal)>();
            foreach (XElement t in regeln)
            {
                Regel r = LiesRegel(t);
                if (!modi.Contains(r.Modus)) throw l.Fehler(t, "Regel in unbekanntem Modus " + r.Modus);
                // The rule's pattern must exist and must have been declared in the same mode as
                // the rule itself.
                if (!regeln2.TryGetValue(r.MusterId, out List<Regel> liste) || muster.First(m => m.Id == r.MusterId).Modus != r.Modus)
                    throw l.Fehler(t, "Regel für unbekanntes Muster " + r.MusterId);
                if (!gesehen.Add((r.Modus, r.Prioritaet))) throw l.Fehler(t, "Priorität " + r.Prioritaet + " im Modus " + r.Modus + " doppelt");
                liste.Add(r);
            }
            // Rules of each pattern are ordered by descending priority, so the highest-priority
            // rule comes first.
            IReadOnlyList<Muster> alleMuster = muster.Select(m => new Muster(m.Id, m.Name, m.Modus, Durchlauf.AlleKnoten, regeln2[m.Id].OrderByDescending(r => r.Prioritaet).ToList())).ToList();
            List<string> hinweise = new List<string>();
            IReadOnlyList<Funktionsdefinition> funktionen = EigeneFunktionen.Lies(wurzel, l, hinweise);
            return new Regelwerk(l, Generator.SchXslt, generatorText, wurzel, variablen, alleMuster, funktionen, hinweise, regelOrdner);
        }

        /// <summary>
        /// Reduces the body to a signature: each childless xsl:apply-templates becomes
        /// "apply-templates:mode:select", every other node "?", joined by "|". For match "*" the
        /// body must read "apply-templates:#current:@*|apply-templates:#current:node()", for
        /// "text() | @*" it must be empty, and priority must be the literal "-10".
        /// </summary>
        private void PruefeDefault(XElement t)
        {
            string match = (string)t.Attribute("match") ?? "";
            string erw = match == "text() | @*" ? "" :
                match == "/" ? "apply-templates:#current:node()" :
                match == "*" ? "apply-templates:#current:@*|apply-templates:#current:node()" :
                throw l.Fehler(t, "unbekanntes Default-Template match=\"" + match + "\"");
            string ist = string.Join("|", XsltLesen.Inhalt(t).Select(n => n is XElement e && XsltLesen.IstXsl(e, "apply-templates") && !e.Elements().Any()
                ? "apply-templates:" + (string)e.Attribute("mode") + ":" + (string)e.Attribute("select") : "?"));
            if ((string)t.Attribute("priority") != "-10" || ist != erw) throw l.Fehler(t, "Default-Template match=\"" + match + "\" weicht ab: " + ist);
        }

        private XPath.Ladefehler Unbekannt(XElement e, string wo)
        {
            return l.Fehler(e, "unbekanntes Element " + XsltLesen.Anzeige(e) + " in " + wo);
        }

        /// <summary>
        /// A rule template must hold the param schxslt:patterns-matched, then zero or more
        /// xsl:variable, then a final xsl:choose; text content is rejected before the nodes are
        /// cast to elements.
        /// </summary>
        private Regel LiesRegel(XElement t)
        {
            l.NurAttribute(t, "match", "priority", "mode");
            string match = l.Pflicht(t, "match"), modus = l.Pflicht(t, "mode");
            string wo = "Regel-Template (Kontext „" + match + "“)";
            // Parsed with the invariant culture, so "2.5" reads the same on every machine.
            if (!decimal.TryParse(l.Pflicht(t, "priority"), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal prio)) throw l.Fehler(t, "ungültige priority");
            IReadOnlyList<XNode> teile = XsltLesen.Inhalt(t);
            if (teile.OfType<XText>().FirstOrDefault() is XText txt) throw l.Fehler(txt, "Text in " + wo);
            IReadOnlyList<XElement> k = teile.Cast<XElement>().ToList();
            // An empty template gets its own message; otherwise the first element is blamed.
            if (k.Count < 2 || !XsltLesen.IstXsl(k[0], "param") || (string)k[0].Attribute("name") != "schxslt:patterns-matched") throw k.Count > 0 ? Unbekannt(k[0], wo) : l.Fehler(t, "leeres " + wo);
            List<Variable> vars = new List<Variable>();
            // The first and last elements are excluded, so everything in between must be a
            // variable.
            for (int i = 1; i < k.Count - 1; i++)
            {
                if (!XsltLesen.IstXsl(k[i], "variable")) throw Unbekannt(k[i], wo);
                vars.Add(l.Variable(k[i], false, false));
            }
            XElement wahl = k[k.Count - 1];
            if (!XsltLesen.IstXsl(wahl, "choose")) throw Unbekannt(wahl, wo);
            IReadOnlyList<XElement> zweige = XsltLesen.Elemente(wahl);
            // Exactly one when followed by one otherwise is accepted; on error the first foreign
            // branch, or else the choose itself, is reported.
            if (zweige.Count != 2 || !XsltLesen.IstXsl(zweige[0], "when") || !XsltLesen.IstXsl(zweige[1], "otherwise"))
                throw zweige.Count > 0 ? Unbekannt(zweige.FirstOrDefault(z => !XsltLesen.IstXsl(z, "when") && !XsltLesen.IstXsl(z, "otherwise")) ?? wahl, wo) : l.Fehler(wahl, "xsl:choose ohne Zweige in " + wo);
            Match u = Unterdrueckt.Match(l.Pflicht(zweige[0], "test"));
            if (!u.Success) throw l.Fehler(zweige[0], "unerwarteter Test im Unterdrückungszweig: " + zweige[0].Attribute("test").Value);
            string musterId = u.Groups[1].Value;
            // The when branch, taken when the pattern already matched, is only checked; the checks
            // come from the otherwise branch.
            PruefeZweig(zweige[0], musterId, false, wo);
            IReadOnlyList<Pruefung> pruefungen = PruefeZweig(zweige[1], musterId, true, wo);
            return new Regel(musterId, match, l.Muster(match, t, t.Attribute("match")), prio, modus, l.Namensraeume(t), vars, pruefungen, XsltLesen.Zeile(t));
        }

        /// <summary>
        /// A branch must hold exactly a schxslt:rule for this pattern followed by xsl:next-match,
        /// whose single with-param passes the matched list on unchanged when suppressed, or
        /// extended when firing, e.g. "($schxslt:patterns-matched, 'p1')" for p1.
        /// </summary>
        private IReadOnlyList<Pruefung> PruefeZweig(XElement zweig, string musterId, bool feuert, string wo)
        {
            IReadOnlyList<XNode> k = XsltLesen.Inhalt(zweig);
            if (k.Count != 2 || !(k[0] is XElement regel) || regel.Name != XsltLesen.SchXslt + "rule" || !(k[1] is XElement wn) || !XsltLesen.IstXsl(wn, "next-match"))
                throw k.OfType<XElement>().FirstOrDefault(e => e.Name != XsltLesen.SchXslt + "rule" && !XsltLesen.IstXsl(e, "next-match")) is XElement x ? Unbekannt(x, wo) : l.Fehler(zweig, "unerwarteter Aufbau von " + XsltLesen.Anzeige(zweig) + " in " + wo);
            if ((string)regel.Attribute("pattern") != musterId) throw l.Fehler(regel, "schxslt:rule für Muster " + regel.Attribute("pattern")?.Value + " statt " + musterId);
            string erw = feuert ? "($schxslt:patterns-matched, '" + musterId + "')" : "$schxslt:patterns-matched";
            IReadOnlyList<XElement> mp = XsltLesen.Elemente(wn);
            if (mp.Count != 1 || !XsltLesen.IstXsl(mp[0], "with-param") || (string)mp[0].Attribute("name") != "schxslt:patterns-matched" || (string)mp[0].Attribute("select") != erw)
                throw l.Fehler(wn, "xsl:next-match ohne with-param select=\"" + erw + "\"");
            List<Pruefung> pruefungen = new List<Pruefung>();
            IReadOnlyList<XNode> inhalt = XsltLesen.Inhalt(regel);
            // In the suppressed branch only xsl:comment and svrl:suppressed-rule are allowed and
            // no checks result; in the firing branch the first child must be svrl:fired-rule, and
            // every later child must be an xsl:if, each giving one Pruefung.
            for (int i = 0; i < inhalt.Count; i++)
            {
                if (!(inhalt[i] is XElement kind)) throw l.Fehler(inhalt[i], "Text in schxslt:rule");
                if (!feuert && (XsltLesen.IstXsl(kind, "comment") || XsltLesen.IstSvrl(kind, "suppressed-rule"))) continue;
                if (feuert && i == 0 && XsltLesen.IstSvrl(kind, "fired-rule")) continue;
                if (!feuert || i == 0 || !XsltLesen.IstXsl(kind, "if")) throw Unbekannt(kind, wo);
                pruefungen.Add(LiesPruefung(kind, wo));
            }
            return pruefungen;
        }

        /// <summary>
        /// The xsl:if must wrap exactly one svrl:failed-assert or svrl:successful-report, whose
        /// location must be the literal "{schxslt:location(.)}".
        /// </summary>
        private Pruefung LiesPruefung(XElement wenn, string wo)
        {
            l.NurAttribute(wenn, "test");
            IReadOnlyList<XNode> k = XsltLesen.Inhalt(wenn);
            if (k.Count != 1 || !(k[0] is XElement b) || (!XsltLesen.IstSvrl(b, "failed-assert") && !XsltLesen.IstSvrl(b, "successful-report")))
                throw k.OfType<XElement>().FirstOrDefault() is XElement x ? Unbekannt(x, wo) : l.Fehler(wenn, "xsl:if ohne svrl-Element in " + wo);
            bool erfolg = b.Name.LocalName == "successful-report";
            l.NurAttribute(b, "location", "flag", "id", "role");
            if ((string)b.Attribute("location") != "{schxslt:location(.)}") throw l.Fehler(b, "location=\"" + (string)b.Attribute("location") + "\" statt {schxslt:location(.)}");
            Dictionary<string, string> werte = new Dictionary<string, string>(StringComparer.Ordinal) { ["id"] = (string)b.Attribute("id"), ["flag"] = (string)b.Attribute("flag"), ["role"] = (string)b.Attribute("role"), ["test"] = null };
            // Braces in the literal id, flag or role are rejected; this runs before the
            // xsl:attribute children below may override these values.
            foreach (string an in werte.Keys.ToList())
            {
                if (werte[an] is string w && (w.IndexOf('{') >= 0 || w.IndexOf('}') >= 0)) throw l.Fehler(b, an + " als Attributwert-Template wird nicht unterstützt");
            }
            IReadOnlyList<TextTeil> text = null;
            foreach (XElement e in XsltLesen.Elemente(b))
            {
                // Only xsl:attribute named id, flag, role or test, with text-only content, is
                // accepted; test can be given only this way.
                if (XsltLesen.IstXsl(e, "attribute") && werte.ContainsKey((string)e.Attribute("name") ?? ""))
                {
                    l.NurAttribute(e, "name");
                    if (XsltLesen.Inhalt(e).Any(n => !(n is XText))) throw Unbekannt(XsltLesen.Elemente(e)[0], wo);
                    werte[(string)e.Attribute("name")] = e.Value;
                }
                else if (XsltLesen.IstSvrl(e, "text") && text == null) { l.NurAttribute(e); text = l.Textteile(e); }
                else throw Unbekannt(e, wo);
            }
            string feldTest = werte["test"] ?? throw l.Fehler(b, "xsl:attribute name=\"test\" fehlt");
            string ifTest = l.Pflicht(wenn, "test");
            Ast ast = l.Ausdruck(ifTest, wenn, wenn.Attribute("test"));
            // Newlines and tabs become spaces so the attribute text can be compared with the
            // condensed if-test.
            string feldTestFlach = feldTest.Replace('\n', ' ').Replace('\r', ' ').Replace('\t', ' ');
            // For an assert the if-test must be fn:not with one argument and, condensed, equal
            // "not(" + test + ")"; e.g. test "count(x) = 1" needs "not(count(x) = 1)". The stored
            // expression is then the argument, i.e. the assert condition itself.
            if (!erfolg)
            {
                if (!(ast is Funktionsaufruf nein) || nein.Name.Namespace != "http://www.w3.org/2005/xpath-functions" || nein.Name.Name != "not" || nein.Argumente.Count != 1 || XsltLesen.Verdichte(ifTest) != XsltLesen.Verdichte("not(" + feldTestFlach + ")"))
                    throw l.Fehler(wenn, "Assert-Bedingung „" + ifTest + "“ ist nicht not(" + feldTest + ")");
                ast = nein.Argumente[0];
            }
            else if (XsltLesen.Verdichte(ifTest) != XsltLesen.Verdichte(feldTestFlach))
                throw l.Fehler(wenn, "Report-Bedingung „" + ifTest + "“ weicht von test ab");
            // Without svrl:text the check gets an empty text list.
            return new Pruefung(erfolg, feldTest, ast, werte["id"], werte["flag"], werte["role"], text ?? new TextTeil[0], Fundstellenart.SchXslt, XsltLesen.Zeile(b));
        }
    }
}
