/*
 * Reads the xsl:function elements directly under a root into function definitions and evaluates
 * them at run time. Each function is keyed by namespace, local name and arity. A function whose
 * key has a stored SHA-256 fingerprint is replaced by a C# implementation once its source block
 * matches that fingerprint. Any other function evaluates its parsed body through Anweisungen.Werte
 * under a per-thread nesting limit. The file also builds the step-per-ancestor location paths used
 * in messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using System.Xml.XPath;
using Talrolor.ERechnung.Kern.XPath;

namespace Talrolor.ERechnung.Kern.Schematron;

/// <summary>
/// Eigene Funktionen aus <c>xsl:function</c>-Bloecken. Bekannte Funktionen
/// wie <c>schxslt:location</c> laufen als C#-Nachbau; der Quellblock muss
/// dazu zum hinterlegten Fingerabdruck (<see cref="Fingerabdruck"/>) passen,
/// sonst bricht das Einlesen ab. Alle anderen Funktionen werden aus ihrem
/// Rumpf ausgewertet.
/// </summary>
internal static class EigeneFunktionen
{
  internal const string SchXsltLocation =
    "{https://doi.org/10.5281/zenodo.1495494}location#1";
  internal const string SkeletonPfad =
    "skeleton:schematron-select-full-path+schematron-get-full-path";

  /// <summary>
  /// Grenze returns MaxTiefe while the per-thread override is still zero, so a thread uses 400
  /// until it sets Grenze.
  /// </summary>
  internal const int MaxTiefe = 400;
  internal const int MaxTiefeGrosserStapel = 2000;

  /// <summary>
  /// ThreadStatic keeps depth and limit separate for each thread, so calls on different threads do
  /// not add to one count.
  /// </summary>
  [ThreadStatic] private static int tiefe;
  [ThreadStatic] private static int grenze;
  internal static int Grenze { get => grenze != 0 ? grenze : MaxTiefe; set => grenze = value; }

  internal static readonly IReadOnlyDictionary<string, string> Fingerabdruecke =
    new Dictionary<string, string>(StringComparer.Ordinal)
    {
      [SchXsltLocation] =
        "c492f3c34b07ab1ad6499c41e082dc82561b4d263d9bf9495eea44e8ae483a41",
      [SkeletonPfad] =
        "ddaa1202e92e4cee743ed2d8e8610d43c34110f4c6fbccdbb7994fd5338c3a2f",
    };

  public static IReadOnlyList<Funktionsdefinition> Lies(
    XElement wurzel, XsltLesen l, List<string> nachbauten)
  {
    var funktionen = new List<Funktionsdefinition>();
    var vergeben = new HashSet<string>(StringComparer.Ordinal);
    foreach (XElement e in wurzel.Elements().Where(x => XsltLesen.IstXsl(x, "function")))
    {
      l.NurAttribute(e, "name", "as", "override");
      string anzeige = l.Pflicht(e, "name");
      var name = l.QName(anzeige, e, e);
      // A function name without a namespace is rejected.
      if (name.Namespace.Length == 0)
        throw l.Fehler(e, "Funktion " + anzeige + " ohne Namensraum (XTSE0740)");
      var inhalt = XsltLesen.Inhalt(e);
      var parameter = new List<Variable>();
      int i = 0;
      // Leading xsl:param children become the parameters in order. The first other node ends them
      // and starts the body.
      while (i < inhalt.Count && inhalt[i] is XElement pe && XsltLesen.IstXsl(pe, "param"))
      {
        parameter.Add(l.Variable(pe, true, true));
        i++;
      }
      // A function f with two parameters in namespace u gets the key {u}f#2. The same name with a
      // different arity is therefore a separate function.
      string schluessel = "{" + name.Namespace + "}" + name.Name + "#" + parameter.Count;
      if (!vergeben.Add(schluessel))
        throw l.Fehler(e, "Funktion " + anzeige + "#" + parameter.Count +
                          " doppelt definiert");
      var sequenztyp = l.Typ(e);
      var argumenttypen = parameter.Select(p => p.Typ).ToArray();
      if (Fingerabdruecke.ContainsKey(schluessel))
      {
        // Nachgebaute Funktion: der Quellblock muss zum Fingerabdruck passen.
        PruefeNachbau(schluessel, "Eigene Funktion " + anzeige, new[] { e }, l, e);
        // The reading report shows only the first 12 hex characters of the fingerprint.
        nachbauten.Add(anzeige + "#" + parameter.Count +
                       " (C#, SHA-256 " + Fingerabdruecke[schluessel].Substring(0, 12) + "…)");
        funktionen.Add(new Funktionsdefinition(
          anzeige, parameter, null,
          new Funktion(name, argumenttypen, sequenztyp,
            new Funktionsrumpf((k, a) => Sequenz.Aus(Atom.Zeichenkette(
              SchXsltFundstelle((Knoten)a[0][0]))))),
          XsltLesen.Zeile(e)));
        continue;
      }
      IReadOnlyList<Anweisung> rumpf =
        l.Rumpf(inhalt.Skip(i), anzeige);
      funktionen.Add(new Funktionsdefinition(
        anzeige, parameter, rumpf,
        new Funktion(name, argumenttypen, sequenztyp,
          new Funktionsrumpf((k, a) => Rufe(anzeige, parameter, rumpf, k, a))),
        XsltLesen.Zeile(e)));
    }
    return funktionen;
  }

  private static Sequenz Rufe(
    string anzeige, IReadOnlyList<Variable> parameter,
    IReadOnlyList<Anweisung> rumpf, Kontext k, Sequenz[] argumente)
  {
    // Depth is checked before it is increased, so with a limit of 400 the 401st nested call raises
    // SXLM0001. The finally block lowers the count again even when the body throws.
    if (tiefe >= Grenze)
      throw new DynamischerFehler("SXLM0001", "Zu tief geschachtelte Aufrufe von " + anzeige);
    tiefe++;
    try
    {
      // Die eigene Funktion sieht nur globale Variablen und ihre Parameter,
      // nie die lokalen Variablen der aufrufenden Schematron-Regel.
      Kontext innen = k.FuerFunktion();
      for (int i = 0; i < parameter.Count; i++) innen = innen.MitVariable(parameter[i].Name, argumente[i]);
      Sequenz w = Anweisungen.Werte(rumpf, innen);
      // Count is read inside the try, so any evaluation it triggers happens while tiefe still
      // includes this call.
      _ = w.Count;
      return w;
    }
    finally
    {
      tiefe--;
    }
  }

  /// <summary>
  /// Bricht ab, wenn die Quellbloecke nicht mehr zum hinterlegten
  /// Fingerabdruck des C#-Nachbaus passen.
  /// </summary>
  public static void PruefeNachbau(
    string schluessel, string anzeige, IEnumerable<XElement> elemente,
    XsltLesen l, XObject wo)
  {
    string abdruck = Fingerabdruck(elemente);
    // Any mismatch aborts reading, and the message carries the newly computed hash.
    if (abdruck != Fingerabdruecke[schluessel])
    {
      throw l.Fehler(wo, anzeige + " hat sich geändert, C#-Nachbau prüfen (SHA-256 " +
                         abdruck + ")");
    }
  }

  /// <summary>
  /// The hash input is a canonical text of the elements. It uses namespace-qualified names, drops
  /// namespace declarations, sorts attributes by namespace and then local name, escapes text and
  /// closes with a generic end tag. Prefixes and attribute order therefore do not change the
  /// result, which is 64 lowercase hex characters without dashes.
  /// </summary>
  public static string Fingerabdruck(IEnumerable<XElement> elemente)
  {
    var sb = new StringBuilder();
    foreach (XElement e in elemente) Kanonisch(e, sb);
    using SHA256 sha = SHA256.Create();
    return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())))
      .Replace("-", "").ToLowerInvariant();
  }

  private static void Kanonisch(XElement e, StringBuilder sb)
  {
    sb.Append("<{").Append(e.Name.NamespaceName).Append('}').Append(e.Name.LocalName);
    foreach (XAttribute a in e.Attributes()
      .Where(a => !a.IsNamespaceDeclaration)
      .OrderBy(a => a.Name.NamespaceName, StringComparer.Ordinal)
      .ThenBy(a => a.Name.LocalName, StringComparer.Ordinal))
    {
      sb.Append(" {").Append(a.Name.NamespaceName).Append('}').Append(a.Name.LocalName)
        .Append("=\"").Append(Maskiere(a.Value)).Append('"');
    }
    sb.Append('>');
    // Every non-element node from XsltLesen.Inhalt is cast to XText, so only elements and text are
    // expected here.
    foreach (XNode n in XsltLesen.Inhalt(e))
    {
      if (n is XElement el) Kanonisch(el, sb);
      else sb.Append(Maskiere(((XText)n).Value));
    }
    sb.Append("</>");
  }

  /// <summary>
  /// The ampersand is replaced first, so the entities produced afterwards are not escaped a second
  /// time.
  /// </summary>
  private static string Maskiere(string s) =>
    s.Replace("&", "&amp;").Replace("<", "&lt;").Replace("\"", "&quot;").Replace("\r", "&#13;");

  // --- Fundstellen -------------------------------------------------------

  /// <summary>
  /// <c>schxslt:location</c>: jeder Knoten ist ein Schritt, Elemente
  /// <c>Q{uri}name[n]</c>, Text <c>text()[n]</c>, Kommentar
  /// <c>comment()[n]</c>, Verarbeitungsanweisung
  /// <c>processing-instruction("ziel")[n]</c> und Attribute
  /// <c>@Q{uri}name</c>.
  /// </summary>
  public static string SchXsltFundstelle(Knoten knoten)
  {
    var schritte = new List<string>();
    XPathNavigator n = knoten.Kopie();
    // Steps are collected from the node up to the root and then reversed. The document node adds
    // no step, so the root alone gives / and the second element b under root element a gives
    // /Q{}a[1]/Q{}b[2].
    do
    {
      switch (n.NodeType)
      {
        case XPathNodeType.Element:
          schritte.Add("Q{" + n.NamespaceURI + "}" + n.LocalName + "[" + Nummer(n) + "]");
          break;
        case XPathNodeType.Attribute:
          schritte.Add("@Q{" + n.NamespaceURI + "}" + n.LocalName);
          break;
        case XPathNodeType.ProcessingInstruction:
          schritte.Add("processing-instruction(\"" + n.Name + "\")[" + Nummer(n) + "]");
          break;
        case XPathNodeType.Comment:
          schritte.Add("comment()[" + Nummer(n) + "]");
          break;
        case XPathNodeType.Text:
        case XPathNodeType.SignificantWhitespace:
        case XPathNodeType.Whitespace:
          schritte.Add("text()[" + Nummer(n) + "]");
          break;
      }
    }
    while (n.MoveToParent());
    schritte.Reverse();
    return "/" + string.Join("/", schritte);
  }

  /// <summary>
  /// Position unter den vorangehenden Geschwistern gleicher Art: Textknoten
  /// zaehlen zusammen, Kommentare alle, Elemente und
  /// Verarbeitungsanweisungen nur bei gleichem Namen.
  /// </summary>
  private static int Nummer(XPathNavigator knoten)
  {
    XPathNodeType art = knoten.NodeType;
    bool text = IstText(art);
    int i = 1;
    XPathNavigator n = knoten.Clone();
    // Counting starts at 1 for each preceding sibling of the same kind. The third of three
    // adjacent text or whitespace nodes gets 3, and an element counts only same-named elements.
    while (n.MoveToPrevious())
    {
      if (text ? IstText(n.NodeType) : n.NodeType == art &&
          (art == XPathNodeType.Comment || n.LocalName == knoten.LocalName && n.NamespaceURI == knoten.NamespaceURI))
        i++;
    }
    return i;
  }

  /// <summary>
  /// Text- und Weissraumknoten.
  /// </summary>
  private static bool IstText(XPathNodeType t) =>
    t is XPathNodeType.Text or XPathNodeType.Whitespace
       or XPathNodeType.SignificantWhitespace;
}
