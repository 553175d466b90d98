/*
 * Holds an xsl:variable or xsl:param and evaluates it on demand. The value comes from the first
 * source present: the select expression, the text content, the instruction body, or a fallback.
 * Any declared type is applied last. Binde puts a deferred sequence into the Kontext, and
 * BindeAlle chains these bindings so each variable sees the earlier ones. Textbaum wraps a string
 * into a tree with a single text node.
 */
using Talrolor.ERechnung.Kern.XPath;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.XPath;

namespace Talrolor.ERechnung.Kern.Schematron
{
  /// <summary>Eine xsl:variable oder ein xsl:param: mit select, mit Textinhalt oder mit einem Anweisungsrumpf.</summary>
  internal sealed class Variable
  {
    /// <summary>
    /// Built once in the constructor when every content part is literal, then reused on each
    /// evaluation; otherwise null.
    /// </summary>
    private readonly Knoten festerBaum;

    public Variable(XmlQualifiedName name, bool istParameter, Sequenztyp typ, string typText,
      string ausdruckText, Ast ausdruck, IReadOnlyList<TextTeil> inhalt, IReadOnlyList<Anweisung> rumpf, int zeile)
    {
      Name = name;
      IstParameter = istParameter;
      Typ = typ;
      TypText = typText;
      AusdruckText = ausdruckText;
      Ausdruck = ausdruck;
      Inhalt = inhalt;
      Rumpf = rumpf;
      Zeile = zeile;
      // Literal parts "ab" and "c", for example, give one tree with text "abc", built here instead
      // of on every call.
      if (inhalt != null && inhalt.All(t => t.Literal != null))
        festerBaum = Textbaum(string.Concat(inhalt.Select(t => t.Literal)));
    }

    public XmlQualifiedName Name { get; }

    public bool IstParameter { get; }

    public Sequenztyp Typ { get; }

    public string TypText { get; }

    public string AusdruckText { get; }

    public Ast Ausdruck { get; }

    public IReadOnlyList<TextTeil> Inhalt { get; }

    public IReadOnlyList<Anweisung> Rumpf { get; }

    public int Zeile { get; }

    /// <summary>Der Ergebniswert; ohne select und ohne Gehalt die leere Zeichenkette.</summary>
    public Sequenz Werte(Kontext k)
    {
      // Checks the sources in a fixed order, so a select expression wins over content and body.
      Sequenz roh;
      if (Ausdruck != null)
        roh = Auswerter.Werte(Ausdruck, k);
      else if (Inhalt != null)
        roh = Sequenz.Aus(festerBaum ?? Textbaum(string.Concat(Inhalt.Select(t => t.Werte(k)))));
      else if (Rumpf != null)
        roh = Anweisungen.Werte(Rumpf, k);
      else if (Typ == null)
        roh = Sequenz.Aus(Atom.Zeichenkette(""));
      else
        roh = Sequenz.Leer;
      if (Typ != null)
        return Umwandlung.NachTyp(roh, Typ, "$" + XPathNamen.Text(Name));
      return roh;
    }

    /// <summary>Der Wert, erst beim Durchlaufen berechnet.</summary>
    public Sequenz Verzoegert(Kontext k) => Sequenz.Strom(Spaet(k));

    /// <summary>
    /// Written as an iterator so that Werte(k) runs only when the sequence is first enumerated.
    /// </summary>
    private IEnumerable<Item> Spaet(Kontext k)
    {
      foreach (var item in Werte(k))
        yield return item;
    }

    /// <summary>Bindet den Namen an den verzögerten Wert.</summary>
    public Kontext Binde(Kontext k) => k.MitVariable(Name, Verzoegert(k));

    /// <summary>Bindet alle Variablen der Reihe nach; jede sieht die vor ihr gebundenen.</summary>
    public static Kontext BindeAlle(IReadOnlyList<Variable> variablen, Kontext k)
    {
      // k is rebound on each step, so later variables are evaluated in a context containing the
      // earlier ones.
      foreach (var v in variablen)
        k = v.Binde(k);
      return k;
    }

    /// <summary>Baut aus dem Text einen Baum mit einem Text-Knoten.</summary>
    internal static Knoten Textbaum(string text)
    {
      // Escaping markup characters makes the parser read the whole string as character data.
      var fachtext = new StringBuilder(text.Length + 16);
      foreach (var zeichen in text)
        switch (zeichen)
        {
          case '<': fachtext.Append("&lt;"); break;
          case '>': fachtext.Append("&gt;"); break;
          case '&': fachtext.Append("&amp;"); break;
          // Wagenrückläufe bleiben so vom Zeilenende-Abgleich des Parsers verschont.
          case '\r': fachtext.Append("&#13;"); break;
          default: fachtext.Append(zeichen); break;
        }
      // Fragment conformance allows plain text with no root element, and DTDs and external
      // resolution are switched off.
      var einstellungen = new XmlReaderSettings
      {
        ConformanceLevel = ConformanceLevel.Fragment,
        DtdProcessing = DtdProcessing.Prohibit,
        XmlResolver = null
      };
      using (var leser = XmlReader.Create(new System.IO.StringReader(fachtext.ToString()), einstellungen))
      {
        // XmlSpace.Preserve keeps whitespace-only text as a node.
        var dokument = new XPathDocument(leser, XmlSpace.Preserve);
        return Knoten.Aus(dokument.CreateNavigator());
      }
    }

    public override string ToString() => (IstParameter ? "param $" : "variable $") + XPathNamen.Text(Name);
  }
}
