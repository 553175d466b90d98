// SKELETON - to be replaced
using Talrolor.ERechnung.Kern;using Talrolor.ERechnung.Kern.Pdf;using Talrolor.ERechnung.Kern.XPath;using Talrolor.ERechnung.Reparatur.Nachtragen;using Talrolor.ERechnung.Reparatur;using Talrolor.ERechnung.Reparatur.Strategien;
using System;using System.Collections;using System.Collections.Generic;using System.Linq;using System.Xml;using System.Xml.XPath;using System.Numerics;using System.Text.RegularExpressions;using System.Drawing;using System.Drawing.Drawing2D;using System.Windows.Forms;using System.Threading;using System.Threading.Tasks;
namespace Talrolor.ERechnung.Programm{
internal sealed class Aktualisierung
{
    public static Version EigeneVersion => throw null;
    public static Version Vergleichbar(Version v) => throw null;
    public static Exception Kopieren(string quelle, string ziel, int versuche, int wartezeitMs) => throw null;
    public static string Sauber(string text, int laenge) => throw null;
    public static int Ersetzen(string[] args) => throw null;
    public static Aktualisierung Standard() => throw null;
    public Version Installiert => throw null;
    public TimeSpan ZeitDialog => throw null;
    public Fassung Abrufen(TimeSpan zeit) => throw null;
    public IReadOnlyList<ChangelogEintrag> Changelog(TimeSpan zeit) => throw null;
    public void ImHintergrundPruefen(Action<Fassung> gefunden) => throw null;
    public string Laden(Fassung f) => throw null;
    public void Starten(string exe) => throw null;
}

internal sealed class Fassung
{
    public Version Nummer => throw null;
    public string Hinweise => throw null;
}

internal sealed class ChangelogEintrag
{
    public Version Nummer => throw null;
    public string Datum => throw null;
    public string Highlight => throw null;
    public IReadOnlyList<string> Aenderungen => throw null;
}

internal sealed class UpdateFehler : Exception
{
    public UpdateFehler(string meldung, string nutzertext = null) : base(meldung) { }
    public string Nutzertext => throw null;
}

}
namespace Talrolor.ERechnung.Aktualisierung { }
namespace Talrolor.ERechnung.Programm { internal sealed partial class LizenzClient { LizenzDatenJson Senden(string name, LizenzAnfrageJson anfrage) => throw null; } }
