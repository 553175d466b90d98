// SKELETON - to be replaced
using Talrolor.ERechnung.Kern;using Talrolor.ERechnung.Kern.Pdf;using Talrolor.ERechnung.Kern.XPath;using Talrolor.ERechnung.Reparatur.Nachtragen;using Talrolor.ERechnung.Reparatur;using Talrolor.ERechnung.Reparatur.Strategien;
using System;using System.Collections;using System.Collections.Generic;using System.Linq;using System.Xml;using System.Xml.XPath;using System.Numerics;using System.Text.RegularExpressions;using System.Drawing;using System.Drawing.Drawing2D;using System.Windows.Forms;using System.Threading;using System.Threading.Tasks;
namespace Talrolor.ERechnung.Kern.Pdf{
public enum XrefArt { Stream, Tabelle }

public sealed class PdfVerweis
{
    public PdfVerweis(int nr, int gen) { }
    public int Nr => throw null;
    public int Gen => throw null;
}

}
