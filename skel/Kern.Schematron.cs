// SKELETON - to be replaced
using Talrolor.ERechnung.Kern;using Talrolor.ERechnung.Kern.Pdf;using Talrolor.ERechnung.Kern.XPath;using Talrolor.ERechnung.Reparatur.Nachtragen;using Talrolor.ERechnung.Reparatur;using Talrolor.ERechnung.Reparatur.Strategien;
using System;using System.Collections;using System.Collections.Generic;using System.Linq;using System.Xml;using System.Xml.XPath;using System.Numerics;using System.Text.RegularExpressions;using System.Drawing;using System.Drawing.Drawing2D;using System.Windows.Forms;using System.Threading;using System.Threading.Tasks;
namespace Talrolor.ERechnung.Kern.Schematron{
internal enum Durchlauf { AlleKnoten, ElementeUndAttribute }

internal enum Fundstellenart { SchXslt, SchematronXml, Skeleton }

internal enum Generator { SchXslt, Skeleton }

internal sealed class Regeldokumente
{
    public Regeldokumente(string regelOrdner) { }
    public Knoten Lade(string uri) => throw null;
    public static string BasisVon(string datei) => throw null;
}

}
