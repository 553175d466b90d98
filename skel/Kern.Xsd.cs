// SKELETON - to be replaced
using Talrolor.ERechnung.Kern;using Talrolor.ERechnung.Kern.Pdf;using Talrolor.ERechnung.Kern.XPath;using Talrolor.ERechnung.Reparatur.Nachtragen;using Talrolor.ERechnung.Reparatur;using Talrolor.ERechnung.Reparatur.Strategien;
using System;using System.Collections;using System.Collections.Generic;using System.Linq;using System.Xml;using System.Xml.XPath;using System.Numerics;using System.Text.RegularExpressions;using System.Drawing;using System.Drawing.Drawing2D;using System.Windows.Forms;using System.Threading;using System.Threading.Tasks;
namespace Talrolor.ERechnung.Kern.Xsd{
internal enum NetArt { AttributFehlt, AttributFesterWert, AttributNichtDeklariert, AttributWert, ElementFesterWert, ElementNichtDeklariert, ElementWert, InhaltTrotzNil, KindNichtErlaubt, NilMitFestemWert, NilNichtErlaubt, TextNichtErlaubt, Unbekannt, UngueltigesKind, Unvollstaendig, XsiTypAbstrakt, XsiTypKeinQName, XsiTypNichtAbgeleitet, XsiTypUnbekannt }

internal enum SchemaModus { Lax, Strikt, Ueberspringen }

}
