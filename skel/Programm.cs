// SKELETON - to be replaced
using Talrolor.ERechnung.Kern;using Talrolor.ERechnung.Kern.Pdf;using Talrolor.ERechnung.Kern.XPath;using Talrolor.ERechnung.Reparatur.Nachtragen;using Talrolor.ERechnung.Reparatur;using Talrolor.ERechnung.Reparatur.Strategien;
using System;using System.Collections;using System.Collections.Generic;using System.Linq;using System.Xml;using System.Xml.XPath;using System.Numerics;using System.Text.RegularExpressions;using System.Drawing;using System.Drawing.Drawing2D;using System.Windows.Forms;using System.Threading;using System.Threading.Tasks;
namespace Talrolor.ERechnung.Programm{
internal enum Reparatur { Automatisch, Bestaetigen, Keine, Selbst }

internal enum Schwere { Fehler, Hinweis, Info }

internal enum Urteil { Gueltig, Hinweise, KeineERechnung, Laeuft, NichtGeprueft, NichtPruefbar, Ungueltig, Wartet }

internal enum Ton { Info, Grau, Gut, Schlecht, Warn }

internal enum Zeichen { Info, Achtung, Ausrufe, Haken, Kreuz, Laeuft, Strich, Wartet }

internal enum Gewicht { Normal, Fett, Halbfett }

internal enum Knopfart { Dunkel, Haupt, Hell, Normal, Orange }

internal enum Merkart { Absender, Keine, Kunde }

internal enum Ansichtsmodus { Ergebnis, Laden, Meldung, Plan, Sammel, SammelFertig, SammelLaeuft, Vorschau }

internal static class Zeichnen
{
    public static Size Messen(string text, Font schrift) => throw null;
    public static void MessflaecheFreigeben() => throw null;
    public static void Glatt(Graphics g) => throw null;
    public static void Text(Graphics g, string text, Font schrift, Color farbe, int x, int y) => throw null;
    public static void Text(Graphics g, string text, Font schrift, Color farbe, Rectangle rahmen, TextFormatFlags flags) => throw null;
    public static void Gesperrt(Graphics g, string text, Font schrift, Color farbe, int x, int y, float sperrung) => throw null;
    public static void Flaeche(Graphics g, RectangleF r, float radius, Color farbe) => throw null;
    public static void Rahmen(Graphics g, RectangleF r, float radius, Color farbe, float breite) => throw null;
    public static void Schatten(Graphics g, RectangleF r, float radius, float weite, int deckung = 60) => throw null;
    public static GraphicsPath Abgerundet(RectangleF r, float radius) => throw null;
    public static void Punkt(Graphics g, Color farbe, float x, float y, float radius) => throw null;
    public static void Symbol(Graphics g, Zeichen zeichen, RectangleF r, Color farbe, float strich) => throw null;
    public static void Kantensymbol(Graphics g, Zeichen zeichen, RectangleF r, float strich, Ton ton) => throw null;
    public static void Rundsymbol(Graphics g, Zeichen zeichen, RectangleF r, Color grund, Color vorne, float phase = 0f) => throw null;
    public static Size ChipMessen(Gestaltung g, string text, bool mitAbschluss = false, float groesse = 11f) => throw null;
    public static void Chip(Graphics g, Gestaltung gestaltung, Rectangle r, string text, Ton ton, bool mitAbschluss = false, float groesse = 11f) => throw null;
}

internal sealed class Urteilskopf : Flaeche
{
    public Urteilskopf(Gestaltung g) : base(g) { }
    protected override void Malen(Graphics g) => throw null;
    public Ansichtsergebnis Ergebnis { get; set; }
    public Knopf Bericht => throw null;
    public Knopf Reparieren => throw null;
}

internal interface IPruefquelle
{
    IEnumerable<string> Startpfade { get; }
    string Regelstand { get; }
    string Stoerung { get; }
    string StoerungTitel { get; }
    Task VorladenAsync();
    Task<Ansichtsergebnis> PruefeAsync(string pfad, CancellationToken abbruch);
}

internal interface IReparaturfaehig { IReparaturquelle Reparatur { get; } }

internal interface IReparaturquelle
{
    Reparaturvorlage Vorbereiten(string pfad, CancellationToken abbruch);
    IReadOnlyDictionary<string, string> Gemerkt(Reparaturvorlage vorlage, string ersteller);
    IReadOnlyDictionary<string, string> Pruefen(Reparaturvorlage vorlage, Reparatureingaben eingaben);
    Reparaturvorlage Heben(Reparaturvorlage vorlage, Reparatureingaben eingaben, CancellationToken abbruch);
    Reparaturausgang Reparieren(Reparaturvorlage vorlage, Reparatureingaben eingaben, CancellationToken abbruch);
    void Merken(Reparaturvorlage vorlage, Reparatureingaben eingaben);
}

internal interface IBerechtigung
{
    bool Entwickler { get; }
    Sperre Grundsaetzlich();
    bool IstBestaetigt(string email);
    int? Rest();
    Sperre Kontingentsperre();
    void Zaehle();
    Lizenzanzeige Anzeige();
}

internal interface IBaustein { int HoeheFuer(int breite); }

internal interface IDateisystem
{
    bool IstOrdner(string pfad);
    IEnumerable<string> Dateien(string ordner);
    IEnumerable<string> Unterordner(string ordner);
}

internal interface ISignaturpruefung { Signaturbefund Pruefen(string datei); }

internal static class Ablageorte
{
    public static string Wurzel => throw null;
    public static string Einstellungen => throw null;
    public static string Programmordner => throw null;
    public static void UmleitungFuerSelbsttest() => throw null;
}

internal static class Einbettung
{
    public static bool IstPaket => throw null;
    public static byte[] Bytes(string name) => throw null;
    public static byte[] RegelZip() => throw null;
}

internal static class JsonDaten
{
    public static T Lesen<T>(string json) => throw null;
    public static string Schreiben<T>(T wert) => throw null;
}

internal sealed class RegelpaketFehler : Exception
{
    public RegelpaketFehler(string meldung) : base(meldung) { }
}

}
