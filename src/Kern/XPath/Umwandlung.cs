/*
 * Implements XPath 2.0 value handling for a schema-free node model: atomizing items, computing
 * effective boolean values, testing sequences against sequence types, applying function conversion
 * rules and casting between the supported atomic types. NachTyp first checks cardinality and then
 * passes each item through Wandle, which atomizes it, casts xs:untypedAtomic to the target,
 * applies numeric promotion or the anyURI-to-string adjustment, and finally checks the result with
 * PasstAtomar. Explicit casts go through Caste, which sends string and untypedAtomic sources to
 * AusText; AusText trims or collapses whitespace before parsing. Failures are raised as
 * DynamischerFehler carrying XPath error codes, and Castbar turns a subset of those codes into
 * false.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text;
using System.Xml;
using System.Xml.XPath;

namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>
    /// Atomisierung, Datenaufbereitung, Typbeziehungen und Werteumwandlung (XPath 2.0).
    /// </summary>
    internal static class Umwandlung
    {
        // ------------------------------------------------------------ Atomisierung

        public static Atom Atomisiere(Item item)
        {
            // Atoms come back unchanged. Any other item is cast to Knoten, so an item that is
            // neither throws InvalidCastException. Namespace, processing-instruction and comment
            // nodes yield xs:string, and every other node kind yields xs:untypedAtomic.
            if (item is Atom a) return a;
            Knoten k = (Knoten)item;
            if (k.Art == XPathNodeType.Namespace || k.Art == XPathNodeType.ProcessingInstruction
                                                 || k.Art == XPathNodeType.Comment)
                return Atom.Zeichenkette(k.Wert);
            return Atom.Untypisiert(k.Wert);
        }

        /// <summary>
        /// Items are atomized only when the returned sequence is enumerated, because
        /// AtomisiereStrom is an iterator.
        /// </summary>
        public static Sequenz Atomisiere(Sequenz s)
        {
            return Sequenz.Strom(AtomisiereStrom(s));
        }

        private static IEnumerable<Item> AtomisiereStrom(Sequenz s)
        {
            foreach (Item item in s) yield return Atomisiere(item);
        }

        /// <summary>Genau ein atomisierter Wert; <c>null</c> bei der leeren Folge.</summary>
        public static Atom Einzeln(Sequenz s, string wofuer)
        {
            // An empty sequence yields null rather than an error, so callers must handle null. A
            // sequence with two or more items raises XPTY0004, and the check only asks whether a
            // second item exists.
            if (s.IstLeer) return null;
            if (s.HatMindestens(2))
                throw new DynamischerFehler("XPTY0004", wofuer + ": Sequenz mit mehr als einem Item");
            return Atomisiere(s[0]);
        }

        /// <summary>Zeichenkettenwert eines Items (Knoten oder atomar).</summary>
        public static string Zeichenkette(Item item)
        {
            // Nodes give their string value directly without being atomized, and atoms give their
            // Zeichenkette() form.
            return item is Knoten k ? k.Wert : ((Atom)item).Zeichenkette();
        }

        // ------------------------------------------------------------ Wahrheitswert

        /// <summary>Effektiver Wahrheitswert einer Booleschen Auswertung.</summary>
        public static bool Wahrheitswert(Sequenz s)
        {
            if (s.IstLeer) return false;
            // This test comes before the length check, so (node, 1) is true while (1, node) raises
            // FORG0006.
            if (s[0] is Knoten) return true;          // beliebige Folge, die mit einem Knoten beginnt
            if (s.HatMindestens(2))
                throw new DynamischerFehler("FORG0006",
                    "Kein effektiver Wahrheitswert für eine Folge mehrerer atomarer Werte");
            Atom a = (Atom)s[0];
            switch (a.Typ)
            {
                case AtomTyp.Boolean: return a.BoolWert;
                case AtomTyp.String:
                case AtomTyp.UntypedAtomic:
                // Only the length counts, so "" is false while "0" and "false" are true.
                case AtomTyp.AnyUri:  return a.Text.Length > 0;
                case AtomTyp.Integer:
                // Integer and decimal share DezimalWert; the result is true unless IstNull holds
                // for it.
                case AtomTyp.Decimal: return !a.DezimalWert.IstNull;
                // NaN is false. -0.0 compares equal to 0.0, so it is false as well.
                case AtomTyp.Double:  return a.DoubleWert != 0.0 && !double.IsNaN(a.DoubleWert);
                // Also reached by any enum value that is not listed above.
                default:              // AtomTyp.Date
                    throw new DynamischerFehler("FORG0006",
                        "Kein effektiver Wahrheitswert für xs:date");
            }
        }

        // ------------------------------------------- Typbeziehungen (instance of / treat / castable)

        private const string Xsd = "http://www.w3.org/2001/XMLSchema";

        /// <summary>Bekannte atomare Typen der Typprüfungen; unbekannte Typen sind unzulässig.</summary>
        public static bool IstAtomarerTyp(XmlQualifiedName name, out AtomTyp? typ)
        {
            // Returns true with typ left null for the pseudotypes anyAtomicType and numeric, so
            // callers must tell these apart from concrete types. Any other name, and any name
            // outside the XSD namespace, returns false.
            typ = null;
            if (name.Namespace != Xsd) return false;
            switch (name.Name)
            {
                case "string":        typ = AtomTyp.String; return true;
                case "untypedAtomic": typ = AtomTyp.UntypedAtomic; return true;
                case "anyURI":        typ = AtomTyp.AnyUri; return true;
                case "boolean":       typ = AtomTyp.Boolean; return true;
                case "integer":       typ = AtomTyp.Integer; return true;
                case "decimal":       typ = AtomTyp.Decimal; return true;
                case "double":        typ = AtomTyp.Double; return true;
                case "date":          typ = AtomTyp.Date; return true;
                case "anyAtomicType": case "numeric": return true;
                default: return false;
            }
        }

        /// <summary>Unbekannte Typen außerhalb des Schema-Namensraums werden nicht unterstützt.</summary>
        private static DynamischerFehler UnbekannterTyp(XmlQualifiedName name)
        {
            return new DynamischerFehler("XPST0051",
                "Typ " + XPathNamen.Text(name) + " wird nicht unterstützt");
        }

        public static bool PasstAtomar(Atom a, XmlQualifiedName typ)
        {
            if (!IstAtomarerTyp(typ, out AtomTyp? t))
            {
                // An unsupported name in the XSD namespace, such as xs:int, simply fails to match.
                // A name in a foreign namespace raises XPST0051.
                if (typ.Namespace == Xsd) return false;
                throw UnbekannterTyp(typ);
            }
            // xs:anyAtomicType accepts every atom, and xs:numeric accepts atoms whose IstZahl
            // holds.
            if (t == null) return typ.Name == "anyAtomicType" || a.IstZahl;   // Pseudotypen
            // Apart from this subtype case the type must match exactly, so an xs:integer value
            // does not match xs:double.
            if (t == AtomTyp.Decimal)                 // xs:integer hat xs:decimal als Basistyp
                return a.Typ == AtomTyp.Decimal || a.Typ == AtomTyp.Integer;
            return a.Typ == t;
        }

        /// <summary>Ob ein Knoten einen Knotenarttest erfüllt.</summary>
        public static bool PasstKnoten(Knoten k, Arttest t)
        {
            return PasstKnoten(k.Navigator, t);
        }

        public static bool PasstKnoten(XPathNavigator nav, Arttest t)
        {
            XPathNodeType art = nav.NodeType;
            switch (t.Art)
            {
                case KnotenArt.Node:
                    return true;
                case KnotenArt.Text:
                    // Whitespace and significant-whitespace nodes both count as text nodes.
                    return art == XPathNodeType.Text || art == XPathNodeType.Whitespace
                                                     || art == XPathNodeType.SignificantWhitespace;
                case KnotenArt.Comment:
                    return art == XPathNodeType.Comment;
                case KnotenArt.ProcessingInstruction:
                    return art == XPathNodeType.ProcessingInstruction
                           && (t.PiZiel == null || t.PiZiel == nav.LocalName);
                case KnotenArt.Element:
                    // Typbeschränkungen gelten wegen der Schemafreiheit des Knotenmodells nicht (s. PasstItem)
                    return art == XPathNodeType.Element && NamePasst(nav, t.Name)
                           && (t.Typ == null || t.Typ.Namespace == Xsd
                                             && (t.Typ.Name == "untyped" || t.Typ.Name == "anyType"));
                case KnotenArt.Attribute:
                    // Attributes accept only xs:untypedAtomic, xs:anySimpleType or
                    // xs:anyAtomicType as a type annotation.
                    return art == XPathNodeType.Attribute && NamePasst(nav, t.Name)
                           && (t.Typ == null || t.Typ.Namespace == Xsd
                                             && (t.Typ.Name == "untypedAtomic" || t.Typ.Name == "anySimpleType"
                                                                               || t.Typ.Name == "anyAtomicType"));
                case KnotenArt.DocumentNode:
                    // XPathNodeType.Root is the document node.
                    if (art != XPathNodeType.Root) return false;
                    return t.Inhalt == null || DokumentInhaltPasst(nav, t.Inhalt);
                default:
                    return false;
            }
        }

        private static bool NamePasst(XPathNavigator nav, XmlQualifiedName name)
        {
            // A null name acts as a wildcard. Matching compares local name and namespace URI, so
            // prefixes play no part.
            return name == null || (nav.LocalName == name.Name && nav.NamespaceURI == name.Namespace);
        }

        private static bool DokumentInhaltPasst(XPathNavigator dokument, Arttest inhalt)
        {
            // Works on a clone so that the caller's navigator is not moved.
            XPathNavigator x = dokument.Clone();
            XPathNavigator wurzel = null;
            if (x.MoveToFirstChild())
                do
                {
                    // Comments and processing instructions at the top level are skipped. Only
                    // elements and text children affect the result.
                    switch (x.NodeType)
                    {
                        case XPathNodeType.Element:
                            if (wurzel != null) return false;       // mehr als ein Wurzelelement
                            wurzel = x.Clone();
                            break;
                        case XPathNodeType.Text:
                        case XPathNodeType.Whitespace:
                        case XPathNodeType.SignificantWhitespace:
                            // Any top-level text child rejects the document, whitespace included.
                            return false;
                    }
                } while (x.MoveToNext());
            // A document with no element child fails. Otherwise the single root element is tested
            // recursively against the inner element test.
            return wurzel != null && PasstKnoten(wurzel, inhalt);
        }

        public static bool PasstItem(Item i, Sequenztyp t)
        {
            // item() matches every item.
            if (t.Item) return true;
            if (t.Arttest != null)
                // Knotentypen gelten strukturell; Typbeschränkungen entfallen bei schemafreien Knoten
                return i is Knoten k && PasstKnoten(k, t.Arttest);
            // Nodes never match an atomic type.
            return i is Atom a && PasstAtomar(a, t.Atomar);
        }

        /// <summary>„Sequenz instance of Sequenztyp“.</summary>
        public static bool IstInstanz(Sequenz s, Sequenztyp t)
        {
            // empty-sequence() matches only the empty sequence.
            if (t.Leer) return s.IstLeer;
            bool hoechstensEins = t.Haeufigkeit == Haeufigkeit.GenauEins
                               || t.Haeufigkeit == Haeufigkeit.Optional;
            int n = 0;
            foreach (Item i in s)
            {
                if (!PasstItem(i, t)) return false;
                // For exactly-one and optional types, the loop stops at the second item instead of
                // checking the rest.
                if (++n > 1 && hoechstensEins) return false;
            }
            // Zero items pass only for ? and *. For example, () is not an instance of xs:integer+.
            return n > 0 || t.Haeufigkeit == Haeufigkeit.Optional
                   || t.Haeufigkeit == Haeufigkeit.Beliebig;
        }

        private static bool HaeufigkeitPasst(Sequenz s, Haeufigkeit h)
        {
            switch (h)
            {
                // Checks cardinality only; the items are checked later in Wandle. The default case
                // covers Beliebig.
                case Haeufigkeit.GenauEins: return !s.IstLeer && !s.HatMindestens(2);
                case Haeufigkeit.Optional:  return !s.HatMindestens(2);
                case Haeufigkeit.MindestensEins: return !s.IstLeer;
                default: return true;
            }
        }

        // ------------------------------------------------------------ function conversion rules

        /// <summary>
        /// Function conversion rules (XPath 2.0 §3.1.5): Atomisierung,
        /// untypedAtomic-Umwandlung bei Aufrufen, sonst die „sequence type matching“-Regeln.
        /// </summary>
        public static Sequenz NachTyp(Sequenz s, Sequenztyp t, string wofuer = null)
        {
            if (t.Leer)
            {
                if (s.IstLeer) return s;
                throw Typfehler(s, t, wofuer);
            }
            if (!HaeufigkeitPasst(s, t.Haeufigkeit))
                throw Typfehler(s, t, wofuer);
            // Unsupported names in the XSD namespace pass this point and fail later in PasstAtomar
            // with XPTY0004. Foreign names are rejected here with XPST0051.
            if (t.Atomar != null && !IstAtomarerTyp(t.Atomar, out _)
                && t.Atomar.Namespace != Xsd)
                throw UnbekannterTyp(t.Atomar);
            // For at most one item, s[0] is converted right away. For larger cardinalities
            // conversion errors appear only while the result is enumerated.
            if (t.Haeufigkeit == Haeufigkeit.GenauEins || t.Haeufigkeit == Haeufigkeit.Optional)
                return s.IstLeer ? Sequenz.Leer : Sequenz.Aus(Wandle(s[0], s, t, wofuer));
            return Sequenz.Strom(WandleStrom(s, t, wofuer));
        }

        private static IEnumerable<Item> WandleStrom(Sequenz s, Sequenztyp t, string wofuer)
        {
            foreach (Item i in s) yield return Wandle(i, s, t, wofuer);
        }

        private static Item Wandle(Item item, Sequenz s, Sequenztyp t, string wofuer)
        {
            // node() and item() tests return the item unchanged, with no atomization.
            if (t.Atomar == null)                       // node()/item()
            {
                if (!PasstItem(item, t)) throw Typfehler(s, t, wofuer);
                return item;
            }
            XmlQualifiedName name = t.Atomar;
            // The return value is ignored. ziel is null both for the pseudotypes and for
            // unsupported XSD names.
            IstAtomarerTyp(name, out AtomTyp? ziel);
            Atom a = Atomisiere(item);
            // Example: untypedAtomic "12" becomes Integer 12 for xs:integer and Double 12 for
            // numeric, while anyAtomicType keeps it untyped. Text that is not valid raises
            // FORG0001 from AusText, not XPTY0004.
            if (a.Typ == AtomTyp.UntypedAtomic)
            {
                // untypedAtomic wird beim Funktionsaufruf in den Zieltyp umgewandelt
                if (ziel != null) a = Caste(a, ziel.Value);
                else if (name.Name == "numeric") a = Caste(a, AtomTyp.Double);
            }
            else if (ziel == AtomTyp.Double && (a.Typ == AtomTyp.Integer || a.Typ == AtomTyp.Decimal))
                a = Atom.Double(a.AlsDouble());          // zulässige numerische Heraufstufung
            else if (ziel == AtomTyp.String && a.Typ == AtomTyp.AnyUri)
                a = Atom.Zeichenkette(a.Text);           // zulässige Anpassung von xs:anyURI
            // Final check after the adjustments. An xs:string passed where xs:integer is expected
            // fails here, because strings are never cast.
            if (!PasstAtomar(a, name)) throw Typfehler(s, t, wofuer);
            return a;
        }

        private static DynamischerFehler Typfehler(Sequenz s, Sequenztyp t, string wofuer)
        {
            // The message names the expected type and a short description of what was received.
            return new DynamischerFehler("XPTY0004",
                (wofuer != null ? wofuer + ": " : "") + "erwartet " + t + ", erhalten " + Beschreibe(s));
        }

        private static string Beschreibe(Sequenz s)
        {
            try
            {
                if (s.IstLeer) return "()";
                var b = new StringBuilder();
                // Describes at most three items and appends an ellipsis if a fourth exists.
                for (int i = 0; i < 3 && s.HatMindestens(i + 1); i++)
                {
                    if (i > 0) b.Append(", ");
                    b.Append(s[i] is Atom a ? "xs:" + Name(a.Typ) : "Knoten " + s[i]);
                }
                if (s.HatMindestens(4)) b.Append(", …");
                return b.ToString();
            }
            catch (DynamischerFehler)
            {
                // Reading the sequence for the description can itself raise DynamischerFehler. The
                // placeholder lets the type error still be reported.
                return "…";
            }
        }

        /// <summary>Folge als Knotenliste; ein atomarer Wert ist ein Typfehler.</summary>
        public static List<Knoten> Knotenliste(Sequenz s, string wofuer)
        {
            // s.Count only sets the initial capacity of the list.
            var liste = new List<Knoten>(s.Count);
            foreach (Item i in s)
            {
                // The first atomic value stops the conversion with XPTY0004.
                if (!(i is Knoten k))
                    throw new DynamischerFehler("XPTY0004", wofuer + ": Operand enthält einen atomaren Wert");
                liste.Add(k);
            }
            return liste;
        }

        // ------------------------------------------------------------ Text, Datenaufbereitung

        /// <summary>Führungs- und Endleerraum entfernen.</summary>
        public static string Kuerze(string s)
        {
            // Example: "  a b\n" becomes "a b". When nothing is trimmed, the same string instance
            // is returned.
            int a = 0, e = s.Length;
            while (a < e && IstLeerraum(s[a])) a++;
            while (e > a && IstLeerraum(s[e - 1])) e--;
            return (a == 0 && e == s.Length) ? s : s.Substring(a, e - a);
        }

        public static bool IstLeerraum(char c)
        {
            // Only the four XML whitespace characters count. Other Unicode spaces are kept.
            return c == ' ' || c == '\t' || c == '\n' || c == '\r';
        }

        private static string Zusammenziehen(string s)
        {
            var b = new StringBuilder();
            bool leer = false;
            // Each run of whitespace collapses to one space. Example: " a \t\n b " becomes "a b".
            // Because the input is trimmed first, no space is left pending at the end.
            foreach (char c in Kuerze(s))
                if (IstLeerraum(c)) leer = true;
                else
                {
                    if (leer) { b.Append(' '); leer = false; }
                    b.Append(c);
                }
            return b.ToString();
        }

        // ------------------------------------------------------------ explizite Typumwandlung (cast as)

        public static Atom Caste(Atom a, XmlQualifiedName ziel)
        {
            // Unsupported names raise XPST0051 whether or not they lie in the XSD namespace. The
            // pseudotypes raise XPST0080.
            if (!IstAtomarerTyp(ziel, out AtomTyp? t))
                throw UnbekannterTyp(ziel);
            if (t == null)
                throw new DynamischerFehler("XPST0080",
                    "Cast nach " + XPathNamen.Text(ziel) + " ist nicht erlaubt");
            return Caste(a, t.Value);
        }

        public static bool Castbar(Atom a, XmlQualifiedName ziel)
        {
            // Only value and cast errors count as not castable. XPST0051 and XPST0080 still
            // propagate to the caller.
            try { Caste(a, ziel); return true; }
            catch (DynamischerFehler f) when (f.Code == "FORG0001"
                || f.Code == "FOCA0002" || f.Code == "XPTY0004"
                || f.Code == "FODT0001")
            {
                return false;
            }
        }

        private static DynamischerFehler Ungueltig(string wert, AtomTyp ziel)
        {
            return new DynamischerFehler("FORG0001",
                "„" + wert + "“ ist kein gültiger Wert für xs:" + Name(ziel));
        }

        private static DynamischerFehler NichtCastbar(AtomTyp von, AtomTyp ziel)
        {
            return new DynamischerFehler("XPTY0004",
                "Cast von xs:" + Name(von) + " nach xs:" + Name(ziel) + " ist nicht möglich");
        }

        public static string Name(AtomTyp t)
        {
            switch (t)
            {
                case AtomTyp.String: return "string";
                case AtomTyp.UntypedAtomic: return "untypedAtomic";
                case AtomTyp.AnyUri: return "anyURI";
                case AtomTyp.Boolean: return "boolean";
                case AtomTyp.Integer: return "integer";
                case AtomTyp.Decimal: return "decimal";
                case AtomTyp.Double: return "double";
                // The default case returns "date" for Date and for any unlisted value.
                default: return "date";
            }
        }

        public static Atom Caste(Atom a, AtomTyp ziel)
        {
            AtomTyp von = a.Typ;
            // Casting to the same type returns the same instance.
            if (von == ziel) return a;
            switch (ziel)
            {
                // Every source type can become a string or untypedAtomic through its
                // Zeichenkette() form.
                case AtomTyp.String:
                    return Atom.Zeichenkette(a.Zeichenkette());
                case AtomTyp.UntypedAtomic:
                    return Atom.Untypisiert(a.Zeichenkette());
            }
            // Text sources are parsed, so for example untypedAtomic "1.5" becomes Decimal 1.5.
            if (von == AtomTyp.String || von == AtomTyp.UntypedAtomic)
                return AusText(a.Text, ziel);
            switch (ziel)
            {
                case AtomTyp.Boolean:
                    if (von == AtomTyp.Double)
                        return Atom.Wahrheitswert(a.DoubleWert != 0.0 && !double.IsNaN(a.DoubleWert));
                    if (von == AtomTyp.Integer || von == AtomTyp.Decimal)
                        return Atom.Wahrheitswert(!a.DezimalWert.IstNull);
                    // Sources not handled in a case break out to NichtCastbar.
                    break;
                case AtomTyp.Double:
                    // true becomes 1.0 and false becomes 0.0.
                    if (von == AtomTyp.Boolean) return Atom.Double(a.BoolWert ? 1 : 0);
                    if (von == AtomTyp.Integer || von == AtomTyp.Decimal) return Atom.Double(a.AlsDouble());
                    break;
                case AtomTyp.Decimal:
                    if (von == AtomTyp.Boolean) return Atom.Dezimalzahl(Dezimal.Ganz(a.BoolWert ? 1 : 0));
                    if (von == AtomTyp.Integer) return Atom.Dezimalzahl(a.DezimalWert);
                    // NaN and infinity are rejected with FOCA0002 before the conversion.
                    if (von == AtomTyp.Double) return Atom.Dezimalzahl(AusDouble(a.DoubleWert, ziel));
                    break;
                case AtomTyp.Integer:
                    if (von == AtomTyp.Boolean) return Atom.Ganzzahl(a.BoolWert ? 1 : 0);
                    // The value comes from DezimalWert.Abgeschnitten().
                    if (von == AtomTyp.Decimal) return Atom.Ganzzahl(a.DezimalWert.Abgeschnitten());
                    if (von == AtomTyp.Double)
                    {
                        // Called only for its NaN and infinity check; the result is discarded.
                        AusDouble(a.DoubleWert, ziel);   // NaN und Unendlich abweisen
                        return Atom.Ganzzahl(Gleitkomma.Ganzzahl(a.DoubleWert));
                    }
                    break;
            }
            // Reached by remaining pairs such as Date to Integer, AnyUri to Double, or any
            // non-text source to Date or AnyUri.
            throw NichtCastbar(von, ziel);
        }

        private static Dezimal AusDouble(double d, AtomTyp ziel)
        {
            if (double.IsNaN(d) || double.IsInfinity(d))
                throw new DynamischerFehler("FOCA0002",
                    Gleitkomma.Text(d) + " lässt sich nicht nach xs:" + Name(ziel) + " umwandeln");
            return Dezimal.AusDouble(d);
        }

        public static Atom AusText(string text, AtomTyp ziel)
        {
            switch (ziel)
            {
                case AtomTyp.String: return Atom.Zeichenkette(text);
                case AtomTyp.UntypedAtomic: return Atom.Untypisiert(text);
                // String and untypedAtomic keep the text verbatim. anyURI collapses its
                // whitespace.
                case AtomTyp.AnyUri: return Atom.AnyUri(Zusammenziehen(text));
            }
            // Other targets are trimmed before parsing, so " 1 " becomes true when cast to
            // xs:boolean.
            string k = Kuerze(text);
            switch (ziel)
            {
                case AtomTyp.Boolean:
                    switch (k)
                    {
                        // The comparison is case-sensitive, so "TRUE" is rejected.
                        case "true": case "1": return Atom.Wahr;
                        case "false": case "0": return Atom.Falsch;
                    }
                    break;
                case AtomTyp.Integer:
                    if (Dezimal.LiesGanzzahl(k, out var g)) return Atom.Ganzzahl(g);
                    break;
                case AtomTyp.Decimal:
                    if (Dezimal.Lies(k, out Dezimal d)) return Atom.Dezimalzahl(d);
                    break;
                case AtomTyp.Double:
                    if (Gleitkomma.Lies(k, out double x)) return Atom.Double(x);
                    break;
                case AtomTyp.Date:
                    if (Datum.Lies(k, out Datum dat)) return Atom.Datumswert(dat);
                    break;
            }
            // The error message quotes the untrimmed input text.
            throw Ungueltig(text, ziel);
        }
    }
}
