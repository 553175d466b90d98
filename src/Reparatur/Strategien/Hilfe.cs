/*
 * Shared helpers for the repair strategies that read an XmlKarte. They decode element and
 * attribute values from the mapped text, find children by local name, tell UBL roots from CII
 * roots, read currency fields for either syntax, compare subtrees and test emptiness. The
 * navigation helpers pass null through, so a chain of lookups gives null at the first missing step
 * instead of throwing. Entbehrlich asks the context's schema positions whether an element can be
 * removed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Talrolor.ERechnung.Kern;

namespace Talrolor.ERechnung.Reparatur.Strategien
{
    internal static class Hilfe
    {
        public const string Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
        public const string Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        public const string Ext = "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2";
        public const string Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
        public const string Udt = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";
        public const string Qdt = "urn:un:unece:uncefact:data:standard:QualifiedDataType:100";
        public const string Rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
        public const string Xsi = "http://www.w3.org/2001/XMLSchema-instance";

        /// <summary>
        /// Maps the usual prefixes to their namespace URIs: UBL invoice and credit note roots, the
        /// CII namespaces and XML Schema.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> Praefixe = new Dictionary<string, string>
        {
            {"cbc",Cbc},{"cac",Cac},{"ext",Ext},{"ram",Ram},{"udt",Udt},{"qdt",Qdt},{"rsm",Rsm},
            {"ubl","urn:oasis:names:specification:ubl:schema:xsd:Invoice-2"},
            {"cn","urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2"},
            {"xsi",Xsi},{"xs","http://www.w3.org/2001/XMLSchema"},
        };

        public static string Wert(XmlKarte k, KartenElement e)
        {
            // An empty element yields the empty string without reading its content. Otherwise the
            // content is decoded with the flag false here and true in the attribute overload.
            return e.Leer ? "" : XmlZeichen.Entschluessele(k.Inhalt(e), false);
        }

        public static string Wert(XmlKarte k, KartenAttribut a)
        {
            return XmlZeichen.Entschluessele(k.Inhalt(a), true);
        }

        public static string Getrimmt(XmlKarte k, KartenElement e)
        {
            // Trims only space, tab, CR and LF, so other Unicode spaces stay part of the value.
            return Wert(k, e).Trim(' ', '\t', '\r', '\n');
        }

        public static string Normalisiert(string s)
        {
            // Collapses each run of these characters to one space and then trims the ends. For
            // example, a line break plus tab between two words becomes a single space.
            return Regex.Replace(s, @"[ \t\r\n]+", " ").Trim();
        }

        public static KartenElement Kind(KartenElement e, string lokal)
        {
            // Matches on local name only and ignores the namespace. Returns the first match, or
            // null when the parent is null.
            return e == null ? null : e.Kinder.FirstOrDefault(k => k.Lokal == lokal);
        }

        public static IEnumerable<KartenElement> Kinder(KartenElement e, string lokal)
        {
            return e == null ? Enumerable.Empty<KartenElement>() : e.Kinder.Where(k => k.Lokal == lokal);
        }

        public static KartenElement Pfad(KartenElement e, params string[] namen)
        {
            // Kind passes null through, so once a step is missing every later step is null too.
            // Pfad(root, "A", "B") with no A child returns null.
            foreach (var n in namen) e = Kind(e, n);
            return e;
        }

        public static bool IstUbl(XmlKarte k)
        {
            // A root whose namespace starts with the UBL prefix counts as UBL. The callers here
            // treat every other root as CII.
            return k.Wurzel.Ns.StartsWith("urn:oasis:names:specification:ubl:schema:xsd:", System.StringComparison.Ordinal);
        }

        public static string Waehrung(XmlKarte k)
        {
            // UBL keeps the code directly under the root and CII keeps it under the header trade
            // settlement. A missing or whitespace-only field gives null.
            return Feldwert(
                k,
                IstUbl(k)
                    ? Kind(k.Wurzel, "DocumentCurrencyCode")
                    : Kind(Kopfabrechnung(k), "InvoiceCurrencyCode"));
        }

        public static string Steuerwaehrung(XmlKarte k)
        {
            return Feldwert(
                k,
                IstUbl(k)
                    ? Kind(k.Wurzel, "TaxCurrencyCode")
                    : Kind(Kopfabrechnung(k), "TaxCurrencyCode"));
        }

        public static KartenElement Kopfabrechnung(XmlKarte k)
        {
            return Pfad(k.Wurzel, "SupplyChainTradeTransaction", "ApplicableHeaderTradeSettlement");
        }

        private static string Feldwert(XmlKarte k, KartenElement e)
        {
            // A null element and a blank value both map to null, so callers need only one check.
            if (e == null) return null;
            string wert = Getrimmt(k, e);
            return wert.Length == 0 ? null : wert;
        }

        public static Match Meldung(string meldung, string muster)
        {
            return Regex.Match(meldung, muster, RegexOptions.Singleline | RegexOptions.CultureInvariant);
        }

        /// Lokaler Name aus "{ns}name", "Q{ns}name" oder "prefix:name".
        public static string Lokal(string name)
        {
            // Quotes, spaces and outer braces are stripped first. The cut then goes after
            // whichever of the last ':' or '}' comes later. For "Q{urn:x}Invoice" the '}' at 7
            // beats the ':' at 5, giving "Invoice"; "cbc:ID" gives "ID".
            name = name.Trim('{', '}', ' ', '"', '\'');
            int p = name.LastIndexOf(':');
            int b = name.LastIndexOf('}');
            int cut = System.Math.Max(p, b);
            return cut < 0 ? name : name.Substring(cut + 1);
        }

        /// <summary>Strukturgleichheit zweier Teilbäume; Zeilen- und Abstandstexte zählen nicht.</summary>
        public static bool Gleich(XmlKarte k, KartenElement a, KartenElement b)
        {
            if (a.Lokal != b.Lokal || a.Ns != b.Ns) return false;
            // Declaration attributes are skipped. The rest are compared as sorted "ns|name=value"
            // strings, so attribute order and prefixes do not matter.
            var attA = a.Attribute.Where(x => !x.IstDeklaration)
                .Select(x => x.Ns + "|" + x.Lokal + "=" + Wert(k, x))
                .OrderBy(x => x, System.StringComparer.Ordinal).ToList();
            var attB = b.Attribute.Where(x => !x.IstDeklaration)
                .Select(x => x.Ns + "|" + x.Lokal + "=" + Wert(k, x))
                .OrderBy(x => x, System.StringComparer.Ordinal).ToList();
            if (!attA.SequenceEqual(attB)) return false;
            // Children are compared pairwise in order, so reordered siblings count as unequal.
            // Text between the children of a non-leaf is never compared.
            if (a.Blatt != b.Blatt || a.Kinder.Count != b.Kinder.Count) return false;
            if (a.Blatt) return Normalisiert(Wert(k, a)) == Normalisiert(Wert(k, b));
            for (int i = 0; i < a.Kinder.Count; i++)
                if (!Gleich(k, a.Kinder[i], b.Kinder[i])) return false;
            return true;
        }

        /// Element ohne Inhalt außerhalb seiner Kindelemente.
        public static bool IstLeerBisAufKinder(XmlKarte k, KartenElement e)
        {
            if (e.Attribute.Any(a => !a.IstDeklaration)) return false;
            if (e.Leer) return true;
            // Walks the gaps of the source text: from the end of the start tag, between
            // consecutive children, up to the start of the end tag. Any non-whitespace in a gap
            // means text outside the children.
            int pos = e.StartEnde;
            foreach (var kind in e.Kinder)
            {
                if (k.Text.Substring(pos, kind.Start - pos).Trim(' ', '\t', '\r', '\n').Length > 0) return false;
                pos = kind.Ende;
            }
            return k.Text.Substring(pos, e.EndeStart - pos).Trim(' ', '\t', '\r', '\n').Length == 0;
        }

        public static bool IstVorfahr(KartenElement a, KartenElement b)
        {
            // Starts at b's parent, so an element is not its own ancestor.
            for (var p = b.Eltern; p != null; p = p.Eltern) if (p == a) return true;
            return false;
        }

        /// <summary>Blatt ohne Text außer Leerraum.</summary>
        public static bool IstLeer(XmlKarte k, KartenElement e)
        {
            // An element with children never counts as empty here.
            return e.Blatt && Wert(k, e).Trim(' ', '\t', '\r', '\n').Length == 0;
        }

        public static XmlQualifiedName Name(string ns, string lokal)
        {
            // XmlQualifiedName takes the local name first, so the arguments are swapped.
            return new XmlQualifiedName(lokal, ns);
        }

        /// <summary>
        /// Ein Element ist entbehrlich, wenn seine Geschwister ohne es nach den Schemapositionen nicht unvollständig sind
        /// oder es in einer unvollständigen Folge mehrfach vorkommt.
        /// </summary>
        public static bool Entbehrlich(Kontext kx, KartenElement e)
        {
            // The root is never dispensable. Without schema positions, any other element is.
            if (e.Eltern == null) return false;
            if (kx.Positionen == null) return true;
            // mitOhne holds the sibling names without e; ohne holds the full list including e.
            var mitOhne = e.Eltern.Kinder.Where(x => x != e).Select(x => new XmlQualifiedName(x.Lokal, x.Ns)).ToList();
            var ohne = e.Eltern.Kinder.Select(x => new XmlQualifiedName(x.Lokal, x.Ns)).ToList();
            // A null from Vollstaendig also counts as dispensable, not only true. Otherwise e may
            // still go when the list including it is incomplete and its name occurs more than once
            // among its siblings.
            if (kx.Positionen.Vollstaendig(e.Eltern, mitOhne) != false) return true;
            return kx.Positionen.Vollstaendig(e.Eltern, ohne) == false
                && e.Eltern.Kinder.Count(x => x.Lokal == e.Lokal && x.Ns == e.Ns) > 1;
        }

        public static string Kurz(string s)
        {
            // Longer strings become their first 57 characters plus an ellipsis, 58 characters in
            // all.
            return s.Length <= 60 ? s : s.Substring(0, 57) + "…";
        }
    }
}
