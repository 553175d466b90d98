/*
 * Reads an XSLT stylesheet held as XML into Variable, TextTeil and Anweisung objects. It parses
 * their XPath expressions, patterns and sequence types with KernXPath.Parser against the namespace
 * bindings in scope at each element. LadeDokument keeps line info, which Zeile and Fehler need to
 * place error messages. Inhalt filters child nodes by XSLT whitespace rules before Variable,
 * Textteile and Rumpf walk them. NurAttribute rejects attributes outside each element's accepted
 * list. Namespace bindings are cached per element for the lifetime of the instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using KernXPath = Talrolor.ERechnung.Kern.XPath;

namespace Talrolor.ERechnung.Kern.Schematron;

/// <summary>Liest eine als XML vorliegende XSLT-Bibliothek in das Anweisungsmodell ein.</summary>
internal sealed class XsltLesen
{
    /// <summary>
    /// The same URIs exist as XNamespace values for building names and as string constants for
    /// comparing NamespaceName.
    /// </summary>
    public static readonly XNamespace Xsl = "http://www.w3.org/1999/XSL/Transform";
    public static readonly XNamespace Svrl = "http://purl.oclc.org/dsdl/svrl";
    public static readonly XNamespace SchXslt = "https://doi.org/10.5281/zenodo.1495494";

    public const string XslNs = "http://www.w3.org/1999/XSL/Transform";
    public const string SvrlNs = "http://purl.oclc.org/dsdl/svrl";
    public const string SchXsltNs = "https://doi.org/10.5281/zenodo.1495494";

    /// <summary>
    /// Used only for the file name in error messages.
    /// </summary>
    public string Datei { get; }
    private readonly Dictionary<XElement, IReadOnlyDictionary<string, string>> namensraeume = new();

    public XsltLesen(string datei)
    {
        Datei = datei;
    }

    public static XDocument LadeDokument(string pfad)
    {
        // With DTDs prohibited, a document containing a DOCTYPE fails to load and is reported as
        // not well-formed.
        var einstellungen = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        try
        {
            using XmlReader leser = XmlReader.Create(pfad, einstellungen);
            // SetLineInfo makes Zeile report real lines; PreserveWhitespace keeps whitespace text
            // nodes so Inhalt can decide which count.
            return XDocument.Load(leser, LoadOptions.PreserveWhitespace | LoadOptions.SetLineInfo);
        }
        catch (XmlException iex)
        {
            throw new KernXPath.Ladefehler($"{Path.GetFileName(pfad)}: kein wohlgeformtes XML ({iex.Message})");
        }
    }

    public static int Zeile(XObject o) => ((IXmlLineInfo)o).LineNumber;

    /// <summary>
    /// Only builds the exception; callers throw it.
    /// </summary>
    public KernXPath.Ladefehler Fehler(XObject wo, string text) =>
        new($"{Path.GetFileName(Datei)}, Zeile {Zeile(wo)}: {text}");

    /// <summary>Anzeige des lexikalischen Namens eines in der Version gelesenen Elements.</summary>
    public static string Anzeige(XElement e)
    {
        string ns = e.Name.NamespaceName;
        // The three known namespaces always display with fixed prefixes, whatever prefix the
        // document binds.
        if (ns == XslNs) return "xsl:" + e.Name.LocalName;
        if (ns == SvrlNs) return "svrl:" + e.Name.LocalName;
        if (ns == SchXsltNs) return "schxslt:" + e.Name.LocalName;
        string? prefix = e.GetPrefixOfNamespace(e.Name.Namespace);
        if (!string.IsNullOrEmpty(prefix)) return prefix + ":" + e.Name.LocalName;
        // Unprefixed names in a default namespace show as an EQName such as Q{urn:x}foo; names in
        // no namespace show bare.
        return ns.Length == 0 ? e.Name.LocalName : $"Q{{{ns}}}{e.Name.LocalName}";
    }

    public static bool IstXsl(XElement e, string lokal) => e.Name.NamespaceName == XslNs && e.Name.LocalName == lokal;
    public static bool IstSvrl(XElement e, string lokal) => e.Name.NamespaceName == SvrlNs && e.Name.LocalName == lokal;

    // ------------------------------------------------------------------
    // Struktur
    // ------------------------------------------------------------------

    /// <summary>
    /// Die Kindknoten eines XSLT-Elements (XSLT 3.0 §3.4): Kommentar- und
    /// Verarbeitungsanweisungsknoten entfallen, rein leerraumhaltige Textknoten
    /// entfallen außer in xsl:text und unter xml:space="preserve".
    /// </summary>
    public static List<XNode> Inhalt(XElement e)
    {
        // Whitespace text survives in xsl:text or where the nearest xml:space is preserve.
        bool bewahrt = IstXsl(e, "text") || ErhaeltLeerraum(e);
        var ergebnis = new List<XNode>();
        foreach (XNode k in e.Nodes())
        {
            // Comments and processing instructions match neither branch and are dropped; CDATA
            // sections are XText and count as text.
            if (k is XElement)
            {
                ergebnis.Add(k);
            }
            else if (k is XText text)
            {
                if (bewahrt || !IstLeerraum(text.Value)) ergebnis.Add(text);
            }
        }
        return ergebnis;
    }

    public static List<XElement> Elemente(XElement e) => Inhalt(e).OfType<XElement>().ToList();

    private static bool ErhaeltLeerraum(XElement? e)
    {
        // The nearest xml:space wins, so default on an inner element cancels preserve further out.
        for (XElement? x = e; x is not null; x = x.Parent)
        {
            XAttribute? a = x.Attribute(XNamespace.Xml + "space");
            if (a is not null) return a.Value == "preserve";
        }
        return false;
    }

    /// <summary>
    /// An empty string counts as whitespace, so empty text nodes are dropped too.
    /// </summary>
    public static bool IstLeerraum(string s) => s.All(c => c is ' ' or '\t' or '\n' or '\r');
    /// <summary>
    /// Splits on the same four characters and joins with single spaces, which also trims both ends.
    /// </summary>
    public static string Verdichte(string s) => string.Join(" ", s.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries));

    // ------------------------------------------------------------------
    // Attribute und Namensauflösung
    // ------------------------------------------------------------------

    /// <summary>Die im Element geltenden Namensraum-Bindungen (Präfix → Uri).</summary>
    public IReadOnlyDictionary<string, string> Namensraeume(XElement e)
    {
        // The cache keys on the element instance, so repeated lookups while parsing skip the
        // ancestor walk.
        if (namensraeume.TryGetValue(e, out IReadOnlyDictionary<string, string>? vorhanden)) return vorhanden;
        IReadOnlyDictionary<string, string> ergebnis;
        // An element without prefix declarations shares its parent's dictionary instance. A root
        // element takes the full build, so xml is still added.
        if (!e.Attributes().Any(a => a.IsNamespaceDeclaration && a.Name.Namespace == XNamespace.Xmlns) && e.Parent is not null)
        {
            ergebnis = Namensraeume(e.Parent);
        }
        else
        {
            Dictionary<string, string> d = new(StringComparer.Ordinal);
            // Walking outward, the first binding found for a prefix is kept, so inner declarations
            // override outer ones. A plain xmlns default declaration lies outside the xmlns
            // namespace and is not collected, so only prefixed bindings appear.
            for (XElement? x = e; x is not null; x = x.Parent)
            {
                foreach (XAttribute a in x.Attributes())
                {
                    if (a.IsNamespaceDeclaration && a.Name.Namespace == XNamespace.Xmlns && !d.ContainsKey(a.Name.LocalName))
                        d[a.Name.LocalName] = a.Value;
                }
            }
            // The xml prefix is always bound, even without a declaration.
            d["xml"] = "http://www.w3.org/XML/1998/namespace";
            ergebnis = d;
        }
        namensraeume[e] = ergebnis;
        return ergebnis;
    }

    public string Pflicht(XElement e, string attribut) =>
        (string?)e.Attribute(attribut) ?? throw Fehler(e, $"{Anzeige(e)} ohne Attribut {attribut}");

    /// <summary>Lehnt Attribute ab, die diese Version nicht unterstützt.</summary>
    public void NurAttribute(XElement e, params string[] erlaubt)
    {
        foreach (XAttribute a in e.Attributes())
        {
            if (a.IsNamespaceDeclaration) continue;
            // Attributes in foreign namespaces are ignored; unprefixed and xsl-namespaced ones
            // must be on the list.
            if (a.Name.NamespaceName.Length > 0 && a.Name.NamespaceName != XslNs) continue;
            // xpath-default-namespace is rejected even when a caller lists it.
            if (a.Name.LocalName == "xpath-default-namespace" || !erlaubt.Contains(a.Name.LocalName))
                throw Fehler(a, $"Attribut {a.Name.LocalName} an {Anzeige(e)} wird nicht unterstützt");
        }
    }

    public KernXPath.Ast Ausdruck(string text, XElement bereich, XObject wo)
    {
        // The cast succeeds because every cached value is built as a Dictionary.
        try { return KernXPath.Parser.Parse(text, (IDictionary<string, string>)Namensraeume(bereich)); }
        catch (KernXPath.Ladefehler iex) { throw Fehler(wo, iex.Message); }
    }

    /// <summary>
    /// Pflicht throws first when the attribute is missing, so the attribute access after it always
    /// finds one.
    /// </summary>
    public KernXPath.Ast Ausdruck(XElement e, string attribut) =>
        Ausdruck(Pflicht(e, attribut), e, e.Attribute(attribut)!);

    public KernXPath.Ast Muster(string text, XElement bereich, XObject wo)
    {
        try { return KernXPath.Parser.ParseMuster(text, (IDictionary<string, string>)Namensraeume(bereich)); }
        catch (KernXPath.Ladefehler iex) { throw Fehler(wo, iex.Message); }
    }

    public KernXPath.Sequenztyp? Typ(XElement e)
    {
        XAttribute? a = e.Attribute("as");
        if (a is null) return null;
        try { return KernXPath.Parser.ParseSequenztyp(a.Value, (IDictionary<string, string>)Namensraeume(e)); }
        catch (KernXPath.Ladefehler iex) { throw Fehler(a, iex.Message); }
    }

    /// <summary>Löst einen lexikalischen Namen aus dem XSLT-Dokument in Qualifizierten Namen auf.</summary>
    public XmlQualifiedName QName(string lexikalisch, XElement bereich, XObject wo)
    {
        int doppelpunkt = lexikalisch.IndexOf(':');
        // An unprefixed name gets no namespace, never a default namespace, which Namensraeume does
        // not track.
        if (doppelpunkt < 0) return new XmlQualifiedName(lexikalisch, "");
        string präfix = lexikalisch.Substring(0, doppelpunkt);
        if (!Namensraeume(bereich).TryGetValue(präfix, out string? uri))
            throw Fehler(wo, $"Präfix {präfix} ist nicht gebunden");
        return new XmlQualifiedName(lexikalisch.Substring(doppelpunkt + 1), uri);
    }

    // ------------------------------------------------------------------
    // Variablen und Rümpfe
    // ------------------------------------------------------------------

    /// <summary>Liest eine xsl:variable oder xsl:param.</summary>
    public Variable Variable(XElement e, bool parameter, bool funktionsparameter = false)
    {
        // A parameter may additionally carry required, but only absent or with the value no.
        if (parameter) NurAttribute(e, "name", "as", "select", "required");
        else NurAttribute(e, "name", "as", "select");
        if (parameter)
        {
            string? erforderlich = (string?)e.Attribute("required");
            if (erforderlich is not null and not "no")
                throw Fehler(e, $"xsl:param required=\"{erforderlich}\" wird nicht unterstützt");
        }
        XmlQualifiedName name = QName(Pflicht(e, "name"), e, e);
        KernXPath.Sequenztyp? typ = Typ(e);
        XAttribute? sel = e.Attribute("select");
        List<XNode> inhalt = Inhalt(e);
        if (funktionsparameter)
        {
            // Function parameters may have no default, neither through select nor through content.
            if (sel is not null || inhalt.Count > 0) throw Fehler(e, "Funktionsparameter mit Vorgabewert");
        }
        if (sel is not null && inhalt.Count > 0) throw Fehler(e, "xsl:variable mit select und Inhalt (XTSE0620)");
        KernXPath.Ast? ausdruck = sel is null ? null : Ausdruck(sel.Value, e, sel);
        IReadOnlyList<TextTeil>? teile = null;
        IReadOnlyList<Anweisung>? rumpf = null;
        // Content without as becomes text parts built from literals and value-of; with as it is
        // read as an instruction body.
        if (inhalt.Count > 0)
        {
            if (typ is null) teile = Textteile(e);
            else rumpf = Rumpf(e, $"Inhalt von ${name.Name}");
        }
        return new Variable(name, parameter, typ, (string?)e.Attribute("as"), sel?.Value, ausdruck, teile, rumpf, Zeile(e));
    }

    /// <summary>Liest den Textinhalt (xsl:text, xsl:value-of, Literaltext) eines Behälters ein.</summary>
    public IReadOnlyList<TextTeil> Textteile(XElement behaelter)
    {
        var roh = new List<TextTeil>();
        foreach (XNode knoten in Inhalt(behaelter))
        {
            if (knoten is XText text) { roh.Add(TextTeil.AusLiteral(text.Value)); continue; }
            var e = (XElement)knoten;
            if (IstXsl(e, "text"))
            {
                // xsl:text accepts no attributes at all and only text content.
                NurAttribute(e);
                if (e.Elements().Any()) throw Fehler(e, "xsl:text mit Elementinhalt");
                roh.Add(TextTeil.AusLiteral(e.Value));
            }
            else if (IstXsl(e, "value-of"))
            {
                NurAttribute(e, "select", "separator");
                if (Inhalt(e).Count > 0) throw Fehler(e, "xsl:value-of mit Inhalt wird nicht unterstützt");
                XAttribute? sep = e.Attribute("separator");
                // A brace marks an attribute value template, which is not evaluated, so it is
                // refused rather than taken literally.
                if (sep is not null && sep.Value.IndexOf('{') >= 0) throw Fehler(sep, "separator als Attributwert-Template");
                string sel = Pflicht(e, "select");
                // Without a separator attribute, items are joined with a single space.
                roh.Add(TextTeil.AusAusdruck(sel, Ausdruck(sel, e, e.Attribute("select")!),
                    sep?.Value ?? " ", Zeile(e)));
            }
            else throw Fehler(e, $"unbekanntes Element {Anzeige(e)} in {Anzeige(behaelter)}");
        }
        // hintereinanderliegende Literale zusammenfassen
        var teile = new List<TextTeil>();
        foreach (TextTeil t in roh)
        {
            // Consecutive literal parts merge into one; for example, literal text a followed by
            // xsl:text b becomes the single literal ab.
            if (t.Literal is not null && teile.Count > 0 && teile[teile.Count - 1].Literal is { } vorher)
                teile[teile.Count - 1] = TextTeil.AusLiteral(vorher + t.Literal);
            else teile.Add(t);
        }
        return teile;
    }

    /// <summary>Liest den Rumpf (xsl:variable/sequence/if/choose) eines Behälters ein.</summary>
    public IReadOnlyList<Anweisung> Rumpf(XElement behaelter, string wofuer) =>
        Rumpf(Inhalt(behaelter), wofuer);

    /// <summary>Liest einen Rumpf aus einer bereits aufbereiteten Knotenliste ein.</summary>
    public IReadOnlyList<Anweisung> Rumpf(IEnumerable<XNode> knoten, string wofuer)
    {
        // wofuer only labels error messages and is passed on unchanged to nested bodies.
        var anweisungen = new List<Anweisung>();
        foreach (XNode knoten2 in knoten)
        {
            // Inhalt has already removed whitespace-only text unless it was preserved, so any text
            // left here is an error.
            if (knoten2 is XText text) throw Fehler(text, $"Text im Rumpf ({wofuer}) wird nicht unterstützt");
            var e = (XElement)knoten2;
            if (IstXsl(e, "variable"))
            {
                anweisungen.Add(new VariablenAnweisung(Variable(e, false), Zeile(e)));
            }
            else if (IstXsl(e, "sequence"))
            {
                NurAttribute(e, "select");
                if (Inhalt(e).Count > 0) throw Fehler(e, "xsl:sequence mit Inhalt wird nicht unterstützt");
                anweisungen.Add(new SequenzAnweisung(Pflicht(e, "select"), Ausdruck(e, "select"), Zeile(e)));
            }
            else if (IstXsl(e, "if"))
            {
                NurAttribute(e, "test");
                // xsl:if becomes a choice with one branch and no otherwise part.
                anweisungen.Add(new WahlAnweisung(new[] { new Zweig(Pflicht(e, "test"), Ausdruck(e, "test"), Rumpf(e, wofuer)) }, null, Zeile(e)));
            }
            else if (IstXsl(e, "choose"))
            {
                NurAttribute(e);
                var zweige = new List<Zweig>();
                IReadOnlyList<Anweisung>? sonst = null;
                foreach (XElement kind in Elemente(e))
                {
                    // when is accepted only before otherwise, and otherwise only once, after at
                    // least one when. Any element after otherwise, or any other element, fails.
                    if (IstXsl(kind, "when") && sonst is null)
                    {
                        NurAttribute(kind, "test");
                        zweige.Add(new Zweig(Pflicht(kind, "test"), Ausdruck(kind, "test"), Rumpf(kind, wofuer)));
                    }
                    else if (IstXsl(kind, "otherwise") && sonst is null && zweige.Count > 0)
                    {
                        NurAttribute(kind);
                        sonst = Rumpf(kind, wofuer);
                    }
                    else throw Fehler(kind, $"unerwartetes Element {Anzeige(kind)} in xsl:choose");
                }
                // Catches an xsl:choose with no children at all, which the loop lets through.
                if (zweige.Count == 0) throw Fehler(e, "xsl:choose ohne xsl:when");
                anweisungen.Add(new WahlAnweisung(zweige, sonst, Zeile(e)));
            }
            else
            {
                throw Fehler(e, $"unbekannte Anweisung {Anzeige(e)} im Rumpf ({wofuer})");
            }
        }
        return anweisungen;
    }
}
