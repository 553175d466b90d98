/*
 * Translates an XSLT stylesheet generated by the Schematron skeleton into a Regelwerk by matching
 * its structure strictly and raising an error through XsltLesen for any shape it does not know.
 * Lies sorts the top-level XSL elements into five groups: global variables, the root template, the
 * location templates, rule templates grouped by mode, and a per-mode tally of default templates.
 * It then walks the apply-templates calls in the root template and turns each called mode into one
 * Muster, with rules read by LiesRegel. LiesAssert and LiesReport check the wrapper of each check,
 * and LiesSvrl extracts its attributes, message and location. Top-level elements outside the XSL
 * namespace are skipped.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Talrolor.ERechnung.Kern.XPath;

namespace Talrolor.ERechnung.Kern.Schematron
{
  /// <summary>
  /// Liest ein vom Schematron-Skelett erzeugtes XSLT-Stylesheet und übersetzt es in das Regelmodell.
  /// Erwartet werden globale Parameter und Variablen, die Fundstellen-Templates
  /// (schematron-select-full-path/schematron-get-full-path), je Modus M{n} die Regel-Templates und
  /// die beiden Default-Templates (text() und @*|node()) sowie deren Aufruf im Wurzel-Template.
  /// </summary>
  internal sealed class SkeletonLeser
  {
    /// <summary>
    /// Created with the file name given to Lies, and used for every error and for reading
    /// variables, patterns, namespaces and expressions.
    /// </summary>
    private readonly XsltLesen l;

    private SkeletonLeser(XsltLesen l) => this.l = l;

    /// <summary>Übersetzt das Dokument. Alles, was nicht einem dieser Muster entspricht, ist ein Fehler.</summary>
    public static Regelwerk Lies(XDocument dokument, string datei, string regelOrdner, string generatorText)
      => new SkeletonLeser(new XsltLesen(datei)).Lies(dokument.Root, regelOrdner, generatorText);

    /// <summary>
    /// Runs in two phases: first one pass sorts the top-level elements, then the collected
    /// templates are checked against the calls in the root template.
    /// </summary>
    private Regelwerk Lies(XElement wurzel, string regelOrdner, string generatorText)
    {
      var globaleVariablen = new List<Variable>();
      XElement startTemplate = null;
      var fundstellenTemplates = new List<XElement>();
      var regelTemplates = new Dictionary<string, List<XElement>>(System.StringComparer.Ordinal);
      // A per-mode tally: the empty text() default adds 1 and the descending @*|node() default
      // adds 10. A mode with exactly one of each sums to 11, while a duplicated text() default
      // gives 12 and is rejected when the mode is called.
      var defaults = new Dictionary<string, int>(System.StringComparer.Ordinal);
      foreach (var oben in XsltLesen.Elemente(wurzel))
      {
        // Non-XSL top-level elements are ignored rather than rejected.
        if (oben.Name.Namespace != XsltLesen.Xsl)
          continue;
        switch (oben.Name.LocalName)
        {
          case "output":
            continue;
          case "param":
            globaleVariablen.Add(l.Variable(oben, parameter: true));
            continue;
          case "variable":
            globaleVariablen.Add(l.Variable(oben, parameter: false));
            continue;
          case "template":
            break;
          default:
            throw l.Fehler(oben, "Element " + XsltLesen.Anzeige(oben) + " auf oberster Ebene wird nicht unterstützt");
        }
        var match = (string)oben.Attribute("match");
        var modus = (string)oben.Attribute("mode");
        var prioritaet = (string)oben.Attribute("priority");
        if (oben.Attribute("name") != null)
          throw l.Fehler(oben, "benanntes Template wird nicht unterstützt");
        // The order of the branches matters. The text() and @*|node() branches must come before
        // the generic M-mode branch, or the default templates with priority -1 and -2 would be
        // read as rules.
        if (modus == "schematron-select-full-path" || modus == "schematron-get-full-path")
          fundstellenTemplates.Add(oben);
        else if (modus != null && Hilfsmodi.Contains(modus))
          continue;
        else if (modus == null && match == "/")
          startTemplate = oben;
        else if (modus == null && match == "text()" && prioritaet == "-1" && XsltLesen.Inhalt(oben).Count == 0)
          continue;
        else if (modus != null && modus.StartsWith("M", System.StringComparison.Ordinal) && match == "text()" && prioritaet == "-1")
        {
          if (XsltLesen.Inhalt(oben).Count > 0)
            throw l.Fehler(oben, "Default-Template text() im Modus " + modus + " ist nicht leer");
          defaults[modus] = defaults.TryGetValue(modus, out var n) ? n + 1 : 1;
        }
        else if (modus != null && modus.StartsWith("M", System.StringComparison.Ordinal) && match == "@*|node()" && prioritaet == "-2")
        {
          if (!Abstieg(XsltLesen.Inhalt(oben), modus))
            throw l.Fehler(oben, "Default-Template @*|node() im Modus " + modus + " weicht ab");
          defaults[modus] = defaults.TryGetValue(modus, out var n) ? n + 10 : 10;
        }
        else if (modus != null && modus.StartsWith("M", System.StringComparison.Ordinal) && match != null && prioritaet != null)
        {
          // Rule templates are collected per mode in document order.
          if (!regelTemplates.TryGetValue(modus, out var liste))
            regelTemplates[modus] = liste = new List<XElement>();
          liste.Add(oben);
        }
        else
          throw l.Fehler(oben, "unbekanntes Template (match=" + match + ", mode=" + modus + ", priority=" + prioritaet + ")");
      }
      if (startTemplate == null)
        throw l.Fehler(wurzel, "Template match=\"/\" fehlt");
      if (fundstellenTemplates.Count == 0)
        throw l.Fehler(wurzel, "Templates mode=\"schematron-get-full-path\" fehlen");

      var anwendungen = new List<string>();
      // The location templates are checked against the built-in C# rebuild that EigeneFunktionen
      // keys by SkeletonPfad.
      EigeneFunktionen.PruefeNachbau(EigeneFunktionen.SkeletonPfad, "Fundstellen-Templates (schematron-get-full-path)",
        fundstellenTemplates, l, fundstellenTemplates[0]);
      // Records the use of the C# location logic together with the first 12 characters of its
      // fingerprint.
      anwendungen.Add("schematron-select-full-path/schematron-get-full-path (C#, SHA-256 "
        + EigeneFunktionen.Fingerabdruecke[EigeneFunktionen.SkeletonPfad].Substring(0, 12) + "…)");

      var muster = new List<Muster>();
      // Only mode-carrying apply-templates calls in the root template define patterns, and each
      // becomes one Muster in document order. Calls without a mode are skipped.
      foreach (var aufruf in startTemplate.Descendants(XsltLesen.Xsl + "apply-templates"))
      {
        var modus = (string)aufruf.Attribute("mode");
        if (modus == null)
          continue;
        if ((string)aufruf.Attribute("select") != "/")
          throw l.Fehler(aufruf, "Muster-Aufruf mit select=\"" + (string)aufruf.Attribute("select") + "\"");
        if (muster.Any(m => m.Id == modus))
          throw l.Fehler(aufruf, "Modus " + modus + " doppelt aufgerufen");
        // Requires the tally to be exactly 11, meaning one empty text() default and one descending
        // @*|node() default for this mode.
        if (!defaults.TryGetValue(modus, out var summe) || summe != 1 + 10)
          throw l.Fehler(aufruf, "Default-Templates für Modus " + modus + " fehlen");

        var regeln = regelTemplates.TryGetValue(modus, out var gefunden)
          ? gefunden.Select(v => LiesRegel(v, modus)).ToList()
          : new List<Regel>();
        // Removing the mode lets the check after the loop find rule templates whose mode is never
        // applied.
        regelTemplates.Remove(modus);
        // Priorities must be unique within a mode because rules are ordered by descending
        // priority. Two rules at priority 1000 in M5, for example, throw here.
        var doppelte = regeln.GroupBy(r => r.Prioritaet).FirstOrDefault(g => g.Count() > 1);
        if (doppelte != null)
          throw l.Fehler(aufruf, "Priorität " + doppelte.Key + " im Modus " + modus + " doppelt");
        muster.Add(new Muster(modus, null, modus, Durchlauf.ElementeUndAttribute,
          regeln.OrderByDescending(r => r.Prioritaet).ToList()));
      }
      // Only the first leftover mode is reported.
      if (regelTemplates.Count > 0)
        throw l.Fehler(regelTemplates.First().Value[0], "Regeln im nie aufgerufenen Modus " + regelTemplates.First().Key);

      var funktionen = EigeneFunktionen.Lies(wurzel, l, anwendungen);
      return new Regelwerk(l, Generator.Skeleton, generatorText, wurzel, globaleVariablen, muster, funktionen,
        anwendungen, regelOrdner);
    }

    /// <summary>Der Abstieg <c>&lt;xsl:apply-templates select="@*|*" mode="…"/&gt;</c> als einziger Inhalt.</summary>
    private static bool Abstieg(List<XNode> inhalt, string modus)
      => inhalt.Count == 1 && inhalt[0] is XElement a && IstAbstieg(a, modus);

    /// <summary>
    /// Accepts apply-templates with the same mode, select="@*|*" and no child elements, so a
    /// with-param or sort child fails the match.
    /// </summary>
    private static bool IstAbstieg(XElement a, string modus)
      => XsltLesen.IstXsl(a, "apply-templates") && (string)a.Attribute("mode") == modus
        && (string)a.Attribute("select") == "@*|*" && !a.Nodes().OfType<XElement>().Any();

    private Ladefehler Unbekannt(XElement e, string wo)
      => l.Fehler(e, "unbekanntes Element " + XsltLesen.Anzeige(e) + " in " + wo);

    /// <summary>
    /// Reads one rule template. It may carry only match, priority and mode, and its content must be
    /// svrl:fired-rule first, the descent last, and variables followed by checks in between.
    /// </summary>
    private Regel LiesRegel(XElement t, string modus)
    {
      l.NurAttribute(t, "match", "priority", "mode");
      var kontext = l.Pflicht(t, "match");
      var wo = "Regel-Template (Kontext „" + kontext + "“, Modus " + modus + ")";
      // Parsed with invariant culture and float style, so "1000" and "1.5e3" are both accepted.
      // Negative values are rejected, which keeps the -1/-2 defaults out.
      if (!decimal.TryParse(l.Pflicht(t, "priority"), System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var priorität) || priorität < 0)
        throw l.Fehler(t, "ungültige priority in " + wo);

      var inhalt = XsltLesen.Inhalt(t);
      // Any text node in the template content is rejected.
      var text = inhalt.OfType<XText>().FirstOrDefault();
      if (text != null)
        throw l.Fehler(text, "Text in " + wo);
      var elemente = inhalt.Cast<XElement>().ToList();
      // svrl:fired-rule steht immer zuerst, der Abstieg zuletzt.
      if (elemente.Count == 0 || !XsltLesen.IstSvrl(elemente[0], "fired-rule"))
        throw elemente.Count > 0 ? Unbekannt(elemente[0], wo) : l.Fehler(t, "leeres " + wo);
      // A template holding just fired-rule and the descent has two elements, so the loop below
      // never runs and the rule gets no variables and no checks.
      if (!IstAbstieg(elemente[elemente.Count - 1], modus))
        throw l.Fehler(t, wo + " endet nicht mit xsl:apply-templates mode=\"" + modus + "\" select=\"@*|*\"");

      var variablen = new List<Variable>();
      var pruefungen = new List<Pruefung>();
      for (var i = 1; i < elemente.Count - 1; i++)
      {
        var e = elemente[i];
        if (XsltLesen.IstXsl(e, "variable"))
        {
          // Variables must precede every check, so a variable after an assert or report is
          // rejected.
          if (pruefungen.Count > 0)
            throw l.Fehler(e, "Variable nach einer Prüfung in " + wo);
          variablen.Add(l.Variable(e, parameter: false));
        }
        else if (XsltLesen.IstXsl(e, "choose"))
          pruefungen.Add(LiesAssert(e, wo));
        else if (XsltLesen.IstXsl(e, "if"))
          pruefungen.Add(LiesReport(e, wo));
        else
          throw Unbekannt(e, wo);
      }
      return new Regel(modus, kontext, l.Muster(kontext, t, t.Attribute("match")), priorität, modus,
        l.Namensraeume(t), variablen, pruefungen, XsltLesen.Zeile(t));
    }

    /// <summary>
    /// Ein Assert: xsl:choose mit leerem xsl:when und einem xsl:otherwise, das nur
    /// svrl:failed-assert enthält.
    /// </summary>
    private Pruefung LiesAssert(XElement wahl, string wo)
    {
      // The choose must have no attributes and exactly an empty when followed by an otherwise. The
      // error names the first child that is neither, or else falls back to a general message.
      l.NurAttribute(wahl);
      var teile = XsltLesen.Elemente(wahl);
      if (teile.Count != 2 || !XsltLesen.IstXsl(teile[0], "when") || !XsltLesen.IstXsl(teile[1], "otherwise")
        || XsltLesen.Inhalt(teile[0]).Count > 0)
        throw teile.FirstOrDefault(z => !XsltLesen.IstXsl(z, "when") && !XsltLesen.IstXsl(z, "otherwise")) is XElement falsch
          ? Unbekannt(falsch, wo)
          : l.Fehler(wahl, "Assert ohne leeres xsl:when und xsl:otherwise in " + wo);
      l.NurAttribute(teile[0], "test");
      l.NurAttribute(teile[1]);
      var ohne = XsltLesen.Inhalt(teile[1]);
      if (!(ohne.Count == 1 && ohne[0] is XElement s0 && XsltLesen.IstSvrl(s0, "failed-assert")))
        throw ohne.OfType<XElement>().FirstOrDefault() is XElement falsch
          ? Unbekannt(falsch, wo)
          : l.Fehler(teile[1], "xsl:otherwise ohne svrl:failed-assert");
      // The when carries the test, so it is passed as the condition alongside the failed-assert.
      return LiesSvrl(teile[0], s0, report: false, wo: wo);
    }

    /// <summary>Ein Report: xsl:if, das nur svrl:successful-report enthält.</summary>
    private Pruefung LiesReport(XElement wenn, string wo)
    {
      // Apart from test the if must have no attributes, and its only content may be the
      // successful-report.
      l.NurAttribute(wenn, "test");
      var inhalt = XsltLesen.Inhalt(wenn);
      if (!(inhalt.Count == 1 && inhalt[0] is XElement s1 && XsltLesen.IstSvrl(s1, "successful-report")))
        throw inhalt.OfType<XElement>().FirstOrDefault() is XElement falsch
          ? Unbekannt(falsch, wo)
          : l.Fehler(wenn, "xsl:if ohne svrl:successful-report");
      return LiesSvrl(wenn, s1, report: true, wo: wo);
    }

    /// <summary>
    /// Der Kern einer Prüfung: svrl-Attribute, die Meldung und das xsl:attribute location, das
    /// unmittelbar xsl:apply-templates mode="schematron-select-full-path" select="." enthält;
    /// alles andere ist ein Fehler.
    /// </summary>
    private Pruefung LiesSvrl(XElement bedingung, XElement s, bool report, string wo)
    {
      // location is allowed past this attribute check only so that the specific message below can
      // reject it.
      l.NurAttribute(s, "test", "id", "flag", "role", "location");
      // id, flag and role start from the SVRL element's attributes and may be overridden by
      // xsl:attribute children below.
      var attribute = new Dictionary<string, string>(System.StringComparer.Ordinal)
      {
        ["id"] = (string)s.Attribute("id"),
        ["flag"] = (string)s.Attribute("flag"),
        ["role"] = (string)s.Attribute("role")
      };
      foreach (var schlüssel in attribute.Keys.ToList())
      {
        var wert = attribute[schlüssel];
        // A brace marks an attribute value template, which is not evaluated here; null values
        // pass.
        if (wert != null && (wert.IndexOf('{') >= 0 || wert.IndexOf('}') >= 0))
          throw l.Fehler(s, schlüssel + " als Attributwert-Template wird nicht unterstützt");
      }
      if (s.Attribute("location") != null)
        throw l.Fehler(s, "location als Attribut statt xsl:attribute");
      var gefunden = false;
      IReadOnlyList<TextTeil> text = null;
      foreach (var e in XsltLesen.Elemente(s))
      {
        var name = (string)e.Attribute("name");
        // Only the first location attribute is accepted. A second one matches no branch and is
        // reported as unknown.
        if (XsltLesen.IstXsl(e, "attribute") && name == "location" && !gefunden)
        {
          l.NurAttribute(e, "name");
          var ohne = XsltLesen.Inhalt(e);
          if (ohne.Count != 1 || !(ohne[0] is XElement a && XsltLesen.IstXsl(a, "apply-templates")
            && (string)a.Attribute("mode") == "schematron-select-full-path" && (string)a.Attribute("select") == "."
            && !a.Elements().Any()))
            throw l.Fehler(e, "location nicht über schematron-select-full-path mit select=\".\"");
          gefunden = true;
        }
        else if (XsltLesen.IstXsl(e, "attribute") && name != null && attribute.ContainsKey(name))
        {
          l.NurAttribute(e, "name");
          // An xsl:attribute for id, flag or role may contain only text, and its string value
          // replaces the attribute value.
          if (XsltLesen.Inhalt(e).OfType<XText>().Count() != XsltLesen.Inhalt(e).Count)
            throw Unbekannt(XsltLesen.Elemente(e)[0], wo);
          attribute[name] = e.Value;
        }
        else if (XsltLesen.IstSvrl(e, "text") && text == null)
        {
          l.NurAttribute(e);
          text = l.Textteile(e);
        }
        else
          throw Unbekannt(e, wo);
      }
      if (!gefunden)
        throw l.Fehler(s, "xsl:attribute name=\"location\" fehlt");

      var test = l.Pflicht(s, "test");
      var zweite = l.Pflicht(bedingung, "test");
      // The condition on when/if and the test on the SVRL element must agree after both pass
      // through XsltLesen.Verdichte.
      if (XsltLesen.Verdichte(zweite) != XsltLesen.Verdichte(test))
        throw l.Fehler(bedingung, "Bedingung „" + zweite + "“ weicht von test=\"" + test + "\" ab");
      // The evaluated expression is parsed from the condition's test, not from the SVRL element's.
      var ausdruck = l.Ausdruck(zweite, bedingung, bedingung.Attribute("test"));
      return new Pruefung(report, test, ausdruck, attribute["id"], attribute["flag"], attribute["role"],
        text ?? new TextTeil[0], Fundstellenart.Skeleton, XsltLesen.Zeile(s));
    }

    /// <summary>
    /// Helper modes of the skeleton whose templates are skipped unchecked during the top-level
    /// pass.
    /// </summary>
    private static readonly HashSet<string> Hilfsmodi = new HashSet<string>(System.StringComparer.Ordinal)
    {
      "schematron-get-full-path-2",
      "schematron-get-full-path-3",
      "generate-id-from-path",
      "generate-id-2"
    };
  }
}
