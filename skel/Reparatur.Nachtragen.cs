// SKELETON - to be replaced
using Talrolor.ERechnung.Kern;using Talrolor.ERechnung.Kern.Pdf;using Talrolor.ERechnung.Kern.XPath;using Talrolor.ERechnung.Reparatur.Nachtragen;using Talrolor.ERechnung.Reparatur;using Talrolor.ERechnung.Reparatur.Strategien;
using System;using System.Collections;using System.Collections.Generic;using System.Linq;using System.Xml;using System.Xml.XPath;using System.Numerics;using System.Text.RegularExpressions;using System.Drawing;using System.Drawing.Drawing2D;using System.Windows.Forms;using System.Threading;using System.Threading.Tasks;
namespace Talrolor.ERechnung.Reparatur.Nachtragen{
public static class BtPfade
{
    public static IReadOnlyCollection<string> Felder => throw null;
    public static string Pfad(string bt, bool ubl, string code) => throw null;
    public static string FuerGutschrift(string pfad) => throw null;
    public static string FeldAn(XmlKarte karte, KartenElement element, bool ubl, IEnumerable<string> felder) => throw null;
}

public enum Feldtyp { Code, Datum, Element, Email, Iban, Text, Zahl }

public sealed class Eingabeergebnis
{
    public static Eingabeergebnis Ok(string wert) => throw null;
    public static Eingabeergebnis Falsch(string fehler) => throw null;
    public bool Gueltig => throw null;
    public string Wert => throw null;
    public string Fehler => throw null;
}

public static class Eingabepruefung
{
    public static Eingabeergebnis Email(string eingabe) => throw null;
    public static Eingabeergebnis Datum(string eingabe) => throw null;
    public static Eingabeergebnis Pruefe(Feldtyp art, string eingabe, IReadOnlyCollection<string> codes) => throw null;
}

public sealed class Merkliste
{
    public Merkliste() { }
    public Merkliste(string pfad) { }
    public IReadOnlyDictionary<string, string> Lade(string ersteller, Kundenkennung kunde) => throw null;
    public void Merke(string ersteller, Kundenkennung kunde, Nachtragefeld feld, string wert) => throw null;
    public static IReadOnlyList<Nachtragefeld> Vorbelegen(IReadOnlyList<Nachtragefeld> felder, IReadOnlyDictionary<string, string> gemerkt) => throw null;
    public static bool IstMerkbaresFeld(string bt) => throw null;
    public static bool EnthaeltDatumOderBetrag(string wert) => throw null;
}

internal static class Zahlungsart
{
    public static List<Auswahl> Moeglichkeiten(XmlKarte karte, bool ubl) => throw null;
    public static List<Auswahl> Werte(XmlKarte karte, string lokal) => throw null;
    public static string Name(string code) => throw null;
    public static bool Wende(XmlEditor editor, string code, bool ubl) => throw null;
    public static bool AlleSetzen(XmlEditor editor, string lokal, string wert) => throw null;
}

}
