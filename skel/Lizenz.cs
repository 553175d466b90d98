// SKELETON - to be replaced
using Talrolor.ERechnung.Kern;using Talrolor.ERechnung.Kern.Pdf;using Talrolor.ERechnung.Kern.XPath;using Talrolor.ERechnung.Reparatur.Nachtragen;using Talrolor.ERechnung.Reparatur;using Talrolor.ERechnung.Reparatur.Strategien;
using System;using System.Collections;using System.Collections.Generic;using System.Linq;using System.Xml;using System.Xml.XPath;using System.Numerics;using System.Text.RegularExpressions;using System.Drawing;using System.Drawing.Drawing2D;using System.Windows.Forms;using System.Threading;using System.Threading.Tasks;
namespace Talrolor.ERechnung.Lizenz{
public enum Belegfehler { Keiner, Rechner, Signatur, Typ, Format }

public enum Belegtyp { Bestaetigung, Jahr, Test }

public enum Lizenzzustand { Abgelaufen, Jahr, Keine, Test, UhrZurueckgestellt }

public interface ISchluesselSpeicher
{
    string LiesText(string name);
    string[] LiesListe(string name);
    int? LiesZahl(string name);
    void SchreibeText(string name, string wert);
    void SchreibeListe(string name, string[] werte);
    void SchreibeZahl(string name, int wert);
    void Loesche(string name);
}

}
