// SKELETON - to be replaced
using Talrolor.ERechnung.Kern;using Talrolor.ERechnung.Kern.Pdf;using Talrolor.ERechnung.Kern.XPath;using Talrolor.ERechnung.Reparatur.Nachtragen;using Talrolor.ERechnung.Reparatur;using Talrolor.ERechnung.Reparatur.Strategien;
using System;using System.Collections;using System.Collections.Generic;using System.Linq;using System.Xml;using System.Xml.XPath;using System.Numerics;using System.Text.RegularExpressions;using System.Drawing;using System.Drawing.Drawing2D;using System.Windows.Forms;using System.Threading;using System.Threading.Tasks;
namespace Talrolor.ERechnung.Reparatur.Strategien{
internal static class Pfade
{
    public static (string Weg, string Attribut) Trenne(string pfad) => throw null;
    public static List<KartenElement> Elemente(XmlKarte karte, KartenElement kontext, string pfad) => throw null;
}



}
namespace Talrolor.ERechnung.Reparatur.Strategien { public sealed partial class CodeNormalisieren { static string Abbilden(string ist, IReadOnlyCollection<string> liste, string abbildung, string listenname, bool nurSchreibweise) => throw null; } }
