// SKELETON - to be replaced
using Talrolor.ERechnung.Kern;using Talrolor.ERechnung.Kern.Pdf;using Talrolor.ERechnung.Kern.XPath;using Talrolor.ERechnung.Reparatur.Nachtragen;using Talrolor.ERechnung.Reparatur;using Talrolor.ERechnung.Reparatur.Strategien;
using System;using System.Collections;using System.Collections.Generic;using System.Linq;using System.Xml;using System.Xml.XPath;using System.Numerics;using System.Text.RegularExpressions;using System.Drawing;using System.Drawing.Drawing2D;using System.Windows.Forms;using System.Threading;using System.Threading.Tasks;
namespace Talrolor.ERechnung.Texte{
public sealed class Befundtext
{
    public Befundtext(string titel, string erklaerung, string loesung, bool bekannt) { }
    public string Titel => throw null;
    public string Erklaerung => throw null;
    public string Loesung => throw null;
    public bool Bekannt => throw null;
}

public static class Erklaerungen
{
    public static Befundtext Erklaere(Befund befund) => throw null;
}

internal static class MiniJson
{
    public static object Lies(string json) => throw null;
}

}
