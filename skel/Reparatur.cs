// SKELETON - to be replaced
using Talrolor.ERechnung.Kern;using Talrolor.ERechnung.Kern.Pdf;using Talrolor.ERechnung.Kern.XPath;using Talrolor.ERechnung.Reparatur.Nachtragen;using Talrolor.ERechnung.Reparatur;using Talrolor.ERechnung.Reparatur.Strategien;
using System;using System.Collections;using System.Collections.Generic;using System.Linq;using System.Xml;using System.Xml.XPath;using System.Numerics;using System.Text.RegularExpressions;using System.Drawing;using System.Drawing.Drawing2D;using System.Windows.Forms;using System.Threading;using System.Threading.Tasks;
namespace Talrolor.ERechnung.Reparatur{
public sealed class Aenderungsliste
{
    public int Anzahl => throw null;
    public IReadOnlyList<Aenderungseintrag> Eintraege => throw null;
    public IReadOnlyList<NichtRepariert> NichtRepariert => throw null;
    public void Dazu(Aenderungseintrag eintrag) => throw null;
    public void Nicht(NichtRepariert nicht) => throw null;
    public void Uebernimm(Aenderungsliste andere) => throw null;
    public void NurNochOffene(Pruefergebnis pruefung) => throw null;
    public string AlsText(string name, DateTime zeit, Func<string, string> titel, bool gueltig) => throw null;
}

public sealed class Aenderungseintrag
{
    public Aenderungseintrag(Vorschlag vorschlag, Aenderungsherkunft herkunft, string alt, string neu,
        IReadOnlyList<string> beschreibungen, string feld = null) { }
    public Vorschlag Vorschlag => throw null;
    public Aenderungsherkunft Herkunft => throw null;
    public string Alt => throw null;
    public string Neu => throw null;
    public string Beschreibung => throw null;
    public string Bezeichnung => throw null;
    public string Feld => throw null;
    public IReadOnlyList<Feldaenderung> Aenderungen { get; set; }
}

public sealed class NichtRepariert
{
    public NichtRepariert(Befund befund, string grund, List<string> neu) { }
    public Befund Befund => throw null;
    public string Grund => throw null;
}

public enum Aenderungsherkunft { Automatisch, Bestaetigt, BestaetigtNachgezeigt, Nachberechnet, Nachgetragen }

public sealed class Paket
{
    public Paket(Vorschlag vorschlag, IReadOnlyList<Eingriff> eingriffe, Aenderungsherkunft herkunft,
        string alt, string neu, string feld = null) { }
    public Vorschlag Vorschlag => throw null;
    public IReadOnlyList<Eingriff> Eingriffe => throw null;
    public Aenderungsherkunft Herkunft => throw null;
    public string Alt => throw null;
    public string Neu => throw null;
    public string Feld => throw null;
    public IReadOnlyList<Feldaenderung> Aenderungen { get; set; }
}

public interface IStrategie
{
    Vorschlag Plane(Kontext kontext, Befund befund, Katalogeintrag eintrag);
}

public interface INachtrag { }

public enum Reparaturklasse { Automatisch, Bestaetigen, Nachtragen, Nicht }

public enum Merkebene { Absender, Keine, Kunde }

public enum Eingriffsart { Attribut, Bytes, Einfuegen, Entfernen, Umsortieren, Wert }

public enum Eingriffsausgang { Angewendet, Fehlgeschlagen, Nichts }

}
