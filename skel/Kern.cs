// SKELETON - to be replaced
using Talrolor.ERechnung.Kern;using Talrolor.ERechnung.Kern.Pdf;using Talrolor.ERechnung.Kern.XPath;using Talrolor.ERechnung.Reparatur.Nachtragen;using Talrolor.ERechnung.Reparatur;using Talrolor.ERechnung.Reparatur.Strategien;
using System;using System.Collections;using System.Collections.Generic;using System.Linq;using System.Xml;using System.Xml.XPath;using System.Numerics;using System.Text.RegularExpressions;using System.Drawing;using System.Drawing.Drawing2D;using System.Windows.Forms;using System.Threading;using System.Threading.Tasks;
namespace Talrolor.ERechnung.Kern{
public enum Schwere { Fehler, Warnung, Info }

public enum Entscheidung { KeineERechnung, NichtPruefbar, Pruefen }

public sealed class PdfFakten
{
    public static string Hex(byte[] bytes) => throw null;
    public string Version { get; set; }
    public int KopfOffset { get; set; }
    public PdfVerweis EmbeddedFile { get; set; }
    public long Startxref { get; set; }
    public XrefArt XrefArt { get; set; }
    public bool XrefNeuAufgebaut { get; set; }
    public int HoechsteNummer { get; set; }
    public IReadOnlyList<KeyValuePair<string, string>> FilespecFelder { get; set; }
    public PdfVerweis Filespec { get; set; }
    public bool FilespecInObjektStream { get; set; }
    public int Size { get; set; }
    public PdfVerweis Root { get; set; }
    public PdfVerweis Info { get; set; }
    public byte[] IdErstes { get; set; }
    public byte[] IdZweites { get; set; }
    public bool Signiert { get; set; }
}

public static class PdfAustausch
{
    public static byte[] Ersetze(byte[] datei, byte[] xml, PdfFakten pdf, bool signaturUeberschreiben) => throw null;
}

public sealed class KartenElement
{
    // set by XmlKarte.Leser
    public int Start { get; internal set; }
    public int StartEnde { get; internal set; }
    public int EndeStart { get; internal set; }
    public int Ende { get; internal set; }
    public bool Leer { get; internal set; }
    public KartenElement Eltern { get; internal set; }
    public string QName { get; internal set; }
    public string Lokal { get; internal set; }
    public string Praefix { get; internal set; }
    public string Ns { get; internal set; }
    public int Nummer { get; internal set; }
    public IReadOnlyDictionary<string, string> Namensraeume { get; internal set; }
    internal int pfadNummer;
    internal readonly List<KartenAttribut> attribute = new List<KartenAttribut>();
    internal readonly List<KartenElement> kinder = new List<KartenElement>();
    // read by callers
    public IReadOnlyList<KartenAttribut> Attribute => attribute;
    public IReadOnlyList<KartenElement> Kinder => kinder;
    public bool Blatt => throw null;
    public string Knotenpfad => throw null;
    public KartenAttribut Attribut(string lokal, string ns = "") => throw null;
    public IEnumerable<KartenElement> Nachfahren() => throw null;
}

public sealed class KartenAttribut
{
    public int Start { get; internal set; }
    public KartenElement Element { get; internal set; }
    public string QName { get; internal set; }
    public char Anfuehrung { get; internal set; }
    public int WertStart { get; internal set; }
    public int WertEnde { get; internal set; }
    public int Ende { get; internal set; }
    public string Lokal { get; internal set; }
    public string Ns { get; internal set; }
    public bool IstDeklaration => throw null;
}

public sealed class NeuesElement
{
    public NeuesElement(XmlQualifiedName name, string text = null) { }
    public XmlQualifiedName Name => throw null;
    public string Text => throw null;
    public IReadOnlyList<NeuesElement> Kinder => throw null;
    public IReadOnlyList<(XmlQualifiedName Name, string Wert)> Attribute => throw null;
    public NeuesElement MitKind(NeuesElement kind) => throw null;
    public NeuesElement MitAttribut(XmlQualifiedName name, string wert) => throw null;
}

public sealed class Aenderung
{
    public Aenderung(Aenderungsart art, string knotenpfad, string neuerKnotenpfad, string alt, string neu,
        int start, int altLaenge, int neuLaenge, string attribut) { }
    public Aenderungsart Art => throw null;
    public string Knotenpfad => throw null;
    public string NeuerKnotenpfad => throw null;
    public string Alt => throw null;
    public string Neu => throw null;
    public int Start => throw null;
    public int AltLaenge => throw null;
    public int NeuLaenge => throw null;
    public string Attribut => throw null;
}

public enum Aenderungsart { AttributEntfernt, AttributGesetzt, ElementEingefuegt, ElementEntfernt, Verschoben, WertGesetzt }

public static class XmlZeichen
{
    public static string Entschluessele(string roh, bool attribut) => throw null;
    public static string Text(string wert) => throw null;
    public static string Attribut(string wert, char anfuehrung) => throw null;
}

}
