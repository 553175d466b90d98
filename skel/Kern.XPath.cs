// SKELETON - to be replaced
using Talrolor.ERechnung.Kern;using Talrolor.ERechnung.Kern.Pdf;using Talrolor.ERechnung.Kern.XPath;using Talrolor.ERechnung.Reparatur.Nachtragen;using Talrolor.ERechnung.Reparatur;using Talrolor.ERechnung.Reparatur.Strategien;
using System;using System.Collections;using System.Collections.Generic;using System.Linq;using System.Xml;using System.Xml.XPath;using System.Numerics;using System.Text.RegularExpressions;using System.Drawing;using System.Drawing.Drawing2D;using System.Windows.Forms;using System.Threading;using System.Threading.Tasks;
namespace Talrolor.ERechnung.Kern.XPath{
internal sealed class Sequenz : IEnumerable<Item>
{
    public static readonly Sequenz Leer = null;
    public static readonly Sequenz Wahr = null;
    public static readonly Sequenz Falsch = null;
    public static Sequenz Aus(Item item) => throw null;
    public static Sequenz Aus(bool b) => throw null;
    public static Sequenz Aus(IEnumerable<Item> items) => throw null;
    public static Sequenz Strom(IEnumerable<Item> items) => throw null;
    public static Sequenz Uebernimm(Item[] items) => throw null;
    public int Count => throw null;
    public bool IstLeer => throw null;
    public bool HatMindestens(int n) => throw null;
    public Item this[int i] => throw null;
    public IEnumerator<Item> GetEnumerator() => throw null;
    IEnumerator IEnumerable.GetEnumerator() => throw null;
}

internal sealed class Knoten : Item
{
    public static Knoten Aus(XPathNavigator navigator) => throw null;
    public XPathNodeType Art => throw null;
    public XPathNavigator Navigator => throw null;
    public KnotenDokument Dokument => throw null;
    public bool IstText => throw null;
    public string Wert => throw null;
    public long Ordnung => throw null;
    public Knoten Eltern() => throw null;
    public Knoten Wurzel() => throw null;
    public XPathNavigator Kopie() => throw null;
    public Knoten Nachbar(XPathNavigator navigator) => throw null;
    public int CompareTo(Knoten anderer) => throw null;
}

internal sealed class KnotenDokument { public string Uri => throw null; }

internal delegate Sequenz Funktionsrumpf(Kontext k, Sequenz[] a);

internal interface IFunktionen { Funktion Finde(XmlQualifiedName name, int stelligkeit); }

internal sealed class Token
{
    public Token(TokenArt art, string text, int position, string praefix, string lokal) { }
    public TokenArt Art => throw null;
    public string Text => throw null;
    public int Position => throw null;
    public string Praefix => throw null;
    public string Lokal => throw null;
    public bool IstWort(string wort) => throw null;
}

internal enum TokenArt { Achsentrenner, At, Dezimal, Dollar, DoppelSchraeg, EckigAuf, EckigZu, Ende, Frage, Ganzzahl, Gleich, Gleitkomma, Groesser, GroesserGleich, KlammerAuf, KlammerZu, Kleiner, KleinerGleich, Komma, Minus, Nach, Name, Plus, PraefixStern, Punkt, Schraeg, Stern, SternLokal, Strich, Ungleich, Vor, Zeichenkette, ZweiPunkte }

internal enum AtomTyp { AnyUri, Boolean, Date, Decimal, Double, Integer, String, UntypedAtomic }

internal enum Axis { Ancestor, AncestorOrSelf, Attribute, Child, Descendant, DescendantOrSelf, Following, FollowingSibling, Namespace, Parent, Preceding, PrecedingSibling, Self }

internal enum BinaerOp { And, Div, Except, Idiv, Intersect, Mal, Minus, Mod, Or, Plus, To, Union }

internal enum Haeufigkeit { Beliebig, GenauEins, MindestensEins, Null, Optional }

internal enum KnotenArt { Attribute, Comment, DocumentNode, Element, Node, ProcessingInstruction, SchemaAttribute, SchemaElement, Text }

internal enum LiteralArt { Dezimal, Ganzzahl, Gleitkomma, Zeichenkette }

internal enum VergleichsArt { Allgemein, Knoten, Wert }

internal enum VergleichsOp { Gleich, Groesser, GroesserGleich, Is, Kleiner, KleinerGleich, Nach, Ungleich, Vor }

internal sealed class RegexMuster
{
    public Regex Regex => throw null;
    public int Gruppen => throw null;
    public bool Woertlich => throw null;
    public bool PasstLeer => throw null;
}

internal static class RegexUebersetzer
{
    public static TimeSpan Zeitlimit => throw null;
    public static RegexMuster Hole(string muster, string flags) => throw null;
}

internal static class Konstanten
{
    public static bool? Wahrheitswert(Ast ausdruck) => throw null;
    public static bool IstLeer(Ast ausdruck) => throw null;
}

internal static class Kardinalitaet
{
    public static bool HoechstensEins(Ast ausdruck, Umgebung umgebung) => throw null;
}

internal static class Gleitkomma
{
    public static BigInteger Ganzzahl(double d) => throw null;
    public static string Text(double d) => throw null;
    public static bool Lies(string text, out double wert) => throw null;
    public static bool IstNegativeNull(double d) => throw null;
    public static double AusBruch(bool negativ, BigInteger zaehler, BigInteger nenner) => throw null;
}

internal static class Unicode
{
    public static string Gross(string s) => throw null;
    public static string Klein(string s) => throw null;
}

}
