/*
 * Validates XML text against compiled XML schemas and turns simple-type value failures into
 * Xerces-style messages. SchemaPruefung loads each schema file once per full path into a cached
 * XmlSchemaSet. Includes and imports may only come from files under a rule folder. It then passes
 * the set and the XML to SchemaLauf while the thread's UI culture is invariant. Wertpruefung
 * parses one value again against its resolved datatype and returns null if the value is accepted.
 * Otherwise it sorts the framework's English error text by prefix into a cvc-* code, with
 * arguments built from facets along the type's derivation chain, the whitespace-normalized value
 * and the type name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Schema;

namespace Talrolor.ERechnung.Kern.Xsd
{
    /// <summary>
    /// Holds the process-wide schema cache and the path-restricted resolver used while loading
    /// schemas.
    /// </summary>
    internal static class SchemaPruefung
    {
        /// <summary>
        /// Keys are full paths compared case-insensitively, so "a.xsd" and "A.XSD" share one entry.
        /// The Lazy wrapper makes each path load once, even when threads race in GetOrAdd and a
        /// spare Lazy is created and thrown away.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Lazy<XmlSchemaSet>> Zwischenspeicher =
            new ConcurrentDictionary<string, Lazy<XmlSchemaSet>>(StringComparer.OrdinalIgnoreCase);

        public static IReadOnlyList<SchemaMeldung> Pruefe(string xsdPfad, string xml)
        {
            // Loads the schema set, or reuses the cached one, before validating. A broken schema
            // therefore throws here rather than returning messages.
            return Pruefe(Schemas(xsdPfad), xml);
        }

        /// <summary>Ohne Dateizugriff.</summary>
        public static IReadOnlyList<SchemaMeldung> Pruefe(XmlSchemaSet schemas, string xml)
        {
            // The current thread's UI culture is switched to invariant for the run and restored in
            // finally, even when validation throws. This keeps framework message text independent
            // of the caller's culture, which matters because Wertpruefung.Pruefe matches English
            // message prefixes.
            var ui = Thread.CurrentThread;
            var kulturWert = ui.CurrentUICulture;
            ui.CurrentUICulture = CultureInfo.InvariantCulture;
            try
            {
                return new SchemaLauf(schemas).Pruefe(xml);
            }
            finally
            {
                ui.CurrentUICulture = kulturWert;
            }
        }

        internal static XmlSchemaSet Schemas(string xsdPfad)
        {
            // Normalizing to a full path means relative and absolute spellings of the same file
            // hit one cache entry.
            var schluessel = Path.GetFullPath(xsdPfad);
            var zelle = Zwischenspeicher.GetOrAdd(schluessel,
                p => new Lazy<XmlSchemaSet>(() => Lade(p), LazyThreadSafetyMode.ExecutionAndPublication));
            // A Lazy in ExecutionAndPublication mode caches a thrown exception, so a failed load
            // would fail forever. The pair-based Remove drops the entry only if it still holds
            // this exact cell, so a newer cell added by another thread survives. The exception is
            // then rethrown.
            try { return zelle.Value; }
            catch { ((ICollection<KeyValuePair<string, Lazy<XmlSchemaSet>>>)Zwischenspeicher).Remove(new KeyValuePair<string, Lazy<XmlSchemaSet>>(schluessel, zelle)); throw; }
        }

        private static XmlSchemaSet Lade(string pfad)
        {
            // Every include or import made during compilation goes through RegelResolver, which is
            // limited to the folder chosen by ErlaubterOrdner.
            var regeln = new RegelResolver(ErlaubterOrdner(pfad));
            var schemas = new XmlSchemaSet { XmlResolver = regeln };
            // Any schema error or warning reported during Add or Compile becomes an exception, so
            // a partly valid schema is never returned or cached.
            schemas.ValidationEventHandler += (s, e) => throw e.Exception;

            // The culture is switched for the same reason as in Pruefe, since schema loading also
            // produces framework messages that may be thrown.
            var ui = Thread.CurrentThread;
            var kulturWert = ui.CurrentUICulture;
            ui.CurrentUICulture = CultureInfo.InvariantCulture;
            try
            {
                // The reader parses an inline DTD but resolves no external DTD or entity itself,
                // because its XmlResolver is null. Entity expansion is capped at 100,000
                // characters.
                var einstellungen = new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Parse,
                    XmlResolver = null,
                    MaxCharactersFromEntities = 100_000L,
                };
                // A null target namespace lets the schema's own targetNamespace attribute decide.
                // The reader is disposed once the schema object has been read.
                using (var leser = XmlReader.Create(pfad, einstellungen))
                    schemas.Add(null, leser);
                // Compile resolves includes and imports through RegelResolver and builds the set.
                // Failures surface through the throwing event handler.
                schemas.Compile();
            }
            finally
            {
                ui.CurrentUICulture = kulturWert;
            }
            return schemas;
        }

        /// <summary>Der nächste Ordner oberhalb des Schemas, der scenarios.xml enthält; sonst der Ordner des Schemas.</summary>
        private static string ErlaubterOrdner(string xsdPfad)
        {
            // The search starts at the schema's own folder and climbs through each parent up to
            // the root. For example, with R/a/b/x.xsd and R/scenarios.xml present, the result is
            // R, so schemas anywhere under R can be included.
            var ordner = Path.GetDirectoryName(xsdPfad);
            for (var d = new DirectoryInfo(ordner); d != null; d = d.Parent)
            {
                if (File.Exists(Path.Combine(d.FullName, "scenarios.xml"))) return d.FullName;
            }
            // If no folder on the way up contains scenarios.xml, only files under the schema's own
            // folder are allowed.
            return ordner;
        }

        /// <summary>
        /// Resolves schema includes and imports only to local files inside one root folder.
        /// Anything else throws XmlException.
        /// </summary>
        private sealed class RegelResolver : XmlUrlResolver
        {
            private readonly string wurzel;

            public RegelResolver(string wurzel)
            {
                // Trailing separators are collapsed to exactly one. This way a root like
                // ".../regeln" does not also admit ".../regeln2/x.xsd" through the prefix test.
                this.wurzel = wurzel.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            }

            public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
            {
                // Non-file URIs, such as http locations, are rejected before any access.
                if (!absoluteUri.IsFile)
                    throw new XmlException("Schema außerhalb des Regelordners nicht erlaubt: " + absoluteUri);
                // GetFullPath resolves ".." segments first, so a path that climbs out of the root
                // fails the prefix test.
                var pfad = Path.GetFullPath(absoluteUri.LocalPath);
                if (!pfad.StartsWith(wurzel, StringComparison.OrdinalIgnoreCase))
                    throw new XmlException("Schema außerhalb des Regelordners nicht erlaubt: " + pfad);
                // The opened stream goes to the caller, the schema loader, which owns and disposes
                // it.
                return File.OpenRead(pfad);
            }
        }
    }

    /// <summary>Xerces' Meldungen für ungültige Werte einfacher Typen.</summary>
    internal static class Wertpruefung
    {
        /// <summary>
        /// These are the four whitespace characters XML defines; trimming with them leaves other
        /// Unicode spaces in place.
        /// </summary>
        private static readonly char[] XmlLeerraum = { ' ', '\t', '\n', '\r' };
        /// <summary>
        /// Matches an optional sign followed by digits only. Only values of this form are checked
        /// against built-in integer limits below.
        /// </summary>
        private static readonly Regex RxGanzzahl = new Regex(@"^[+-]?[0-9]+$", RegexOptions.CultureInvariant);

        /// <param name="datentyp">Der aufgelöste Typ.</param>
        /// <param name="typ">Der genannte Typ – daraus entstehen Xerces' „of type …“-Angaben.</param>
        /// <param name="roh">Der Text im XML; Leerraum wird darauf angewendet.</param>
        /// <param name="namen">Für die QName-Auflösung.</param>
        /// <param name="namensraeume">Für die QName-Auflösung.</param>
        /// <returns>Null, wenn der Datentyp den Wert annimmt.</returns>
        public static XercesMeldung Pruefe(XmlSchemaDatatype datentyp, XmlSchemaType typ, string roh,
            XmlNameTable namen, IXmlNamespaceResolver namensraeume)
        {
            string grund;
            try
            {
                // An accepted value returns null at once. A rejected one throws
                // XmlSchemaException, and its message is sorted into a category below.
                datentyp.ParseValue(roh, namen, namensraeume);
                return null;
            }
            catch (XmlSchemaException ausnahme)
            {
                // „ is not a valid value for QName.“ schachtelt die Ursache in der InnerException.
                grund = ausnahme.InnerException?.Message ?? ausnahme.Message;
            }

            // The facet collections are listed from the named type toward its bases. Facette and
            // Leerraum search them in this order.
            var ebenen = Ebenen(typ).ToList();
            var ws = Leerraum(datentyp, ebenen);
            var norm = Normalisiere(roh, ws);
            // When whitespace is collapsed, the echoed value is the raw text with only its ends
            // trimmed, so inner runs stay as written. In other modes it is the normalized text.
            var maskiert = ws == Leer.Zusammenfassen ? roh.Trim(XmlLeerraum) : norm;
            // For a complex type with simple content, the name comes from the first simple type in
            // its base chain.
            var wort = Typname(EinfacherTyp(typ) ?? typ);

            var code = datentyp.TypeCode;
            var ganzzahl = IstGanzzahl(code);
            // Pattern messages echo the raw, untrimmed value. They report the pattern found by
            // searching from the far end of the derivation chain first.
            if (grund.StartsWith("The Pattern constraint failed", StringComparison.Ordinal))
                return XercesCodes.Meldung("cvc-pattern-valid", roh, Facette<XmlSchemaPatternFacet>(ebenen, obersteZuerst: true) ?? "", wort);
            if (grund.StartsWith("The Enumeration constraint failed", StringComparison.Ordinal))
            {
                // Only the enumeration list of the nearest level that has any values is reported.
                // Each value is written in canonical form, for example "[1, 2]".
                var f = ebenen.Select(l => l.OfType<XmlSchemaEnumerationFacet>().ToList()).FirstOrDefault(l => l.Count > 0)
                        ?? new List<XmlSchemaEnumerationFacet>();
                return XercesCodes.Meldung("cvc-enumeration-valid", maskiert, "[" + string.Join(", ", f.Select(x => Wertform(x.Value, code, ganzzahl))) + "]");
            }
            // The length is measured on the normalized value, in bytes for binary types and in
            // characters otherwise.
            var laenge = Laenge(norm, code).ToString(CultureInfo.InvariantCulture);
            if (grund.StartsWith("The actual length is less than the MinLength value", StringComparison.Ordinal))
                return XercesCodes.Meldung("cvc-minLength-valid", maskiert, laenge, Facette<XmlSchemaMinLengthFacet>(ebenen) ?? "", wort);
            if (grund.StartsWith("The actual length is greater than the MaxLength value", StringComparison.Ordinal))
                return XercesCodes.Meldung("cvc-maxLength-valid", maskiert, laenge, Facette<XmlSchemaMaxLengthFacet>(ebenen) ?? "", wort);
            if (grund.StartsWith("The actual length is not equal to the specified length", StringComparison.Ordinal))
                return XercesCodes.Meldung("cvc-length-valid", maskiert, laenge, Facette<XmlSchemaLengthFacet>(ebenen) ?? "", wort);
            // Bound facets are searched from the named type outward, so a restriction's own bound
            // takes priority over an inherited one.
            if (grund.StartsWith("The MinInclusive constraint failed", StringComparison.Ordinal))
                return XercesCodes.Meldung("cvc-minInclusive-valid", maskiert, Wertform(Facette<XmlSchemaMinInclusiveFacet>(ebenen), code, ganzzahl), wort);
            if (grund.StartsWith("The MaxInclusive constraint failed", StringComparison.Ordinal))
                return XercesCodes.Meldung("cvc-maxInclusive-valid", maskiert, Wertform(Facette<XmlSchemaMaxInclusiveFacet>(ebenen), code, ganzzahl), wort);
            if (grund.StartsWith("The MinExclusive constraint failed", StringComparison.Ordinal))
                return XercesCodes.Meldung("cvc-minExclusive-valid", maskiert, Wertform(Facette<XmlSchemaMinExclusiveFacet>(ebenen), code, ganzzahl), wort);
            if (grund.StartsWith("The MaxExclusive constraint failed", StringComparison.Ordinal))
                return XercesCodes.Meldung("cvc-maxExclusive-valid", maskiert, Wertform(Facette<XmlSchemaMaxExclusiveFacet>(ebenen), code, ganzzahl), wort);
            // The digit count is taken from the normalized value, not counting the sign, leading
            // integer zeros or trailing fraction zeros.
            if (grund.StartsWith("The TotalDigits constraint failed", StringComparison.Ordinal))
                return XercesCodes.Meldung("cvc-totalDigits-valid", maskiert, Ziffern(norm, true), Facette<XmlSchemaTotalDigitsFacet>(ebenen) ?? "");
            if (grund.StartsWith("The FractionDigits constraint failed", StringComparison.Ordinal))
                return XercesCodes.Meldung("cvc-fractionDigits-valid", maskiert, Ziffern(norm, false), Facette<XmlSchemaFractionDigitsFacet>(ebenen) ?? "");

            // These are list or union values that failed without a recognized facet message.
            if (datentyp.Variety == XmlSchemaDatatypeVariety.List)
                return XercesCodes.Meldung("cvc-datatype-valid.1.2.2", maskiert, wort);
            if (datentyp.Variety == XmlSchemaDatatypeVariety.Union)
                return XercesCodes.Meldung("cvc-datatype-valid.1.2.3", maskiert, wort);

            // Ganzzahlen außerhalb der Grenzen ihres eingebauten Typs.
            if (ganzzahl && RxGanzzahl.IsMatch(norm))
            {
                // The leading plus is removed before parsing. For example, int "3000000000"
                // exceeds 2147483647 and yields cvc-maxInclusive-valid with "2147483647".
                var grenze = EingebauteGrenze(code, BigInteger.Parse(norm.TrimStart('+'), CultureInfo.InvariantCulture));
                if (grenze != null) return XercesCodes.Meldung(grenze.Value.Meldung, maskiert, grenze.Value.Wert, wort);
            }
            // A language value that fails to parse is reported as a pattern failure against the
            // fixed language pattern, using the raw value.
            if (code == XmlTypeCode.Language)
                return XercesCodes.Meldung("cvc-pattern-valid", roh, @"([a-zA-Z]{1,8})(-[a-zA-Z0-9]{1,8})*", wort);
            // This is the fallback for all other failures: a generic datatype message naming the
            // built-in base type.
            return XercesCodes.Meldung("cvc-datatype-valid.1.2.1", maskiert, DvName(code));
        }

        /// <summary>Die Facetten vom genannten Typ bis zum Fundament der Ableitungskette.</summary>
        private static IEnumerable<XmlSchemaObjectCollection> Ebenen(XmlSchemaType typ)
        {
            for (var t = typ; t != null; t = t.BaseXmlSchemaType)
            {
                // Levels without a restriction, such as lists, unions, extensions or built-in
                // types, yield nothing, but the walk still continues to their base.
                if (t is XmlSchemaSimpleType s && s.Content is XmlSchemaSimpleTypeRestriction r) yield return r.Facets;
                else if (t is XmlSchemaComplexType c && c.ContentModel?.Content is XmlSchemaSimpleContentRestriction cr) yield return cr.Facets;
            }
        }

        private static string Facette<T>(List<XmlSchemaObjectCollection> ebenen, bool obersteZuerst = false) where T : XmlSchemaFacet
        {
            // By default the level nearest the named type wins. With obersteZuerst the walk starts
            // at the far end of the chain. Null means no facet of type T exists.
            foreach (var ebene in obersteZuerst ? ebenen.AsEnumerable().Reverse() : ebenen)
                foreach (var f in ebene.OfType<T>()) return f.Value;
            return null;
        }

        private static Leer Leerraum(XmlSchemaDatatype datentyp, List<XmlSchemaObjectCollection> ebenen)
        {
            // The first whiteSpace facet found wins. Any value other than "preserve" or "replace"
            // counts as collapse.
            foreach (var ebene in ebenen)
                foreach (var ws in ebene.OfType<XmlSchemaWhiteSpaceFacet>())
                    return ws.Value == "preserve" ? Leer.Erhalten : ws.Value == "replace" ? Leer.Ersetzen : Leer.Zusammenfassen;
            // Lists and unions always collapse. Of the atomic types, only string preserves and
            // normalizedString replaces, so token and every other type collapses.
            if (datentyp.Variety != XmlSchemaDatatypeVariety.Atomic) return Leer.Zusammenfassen;
            switch (datentyp.TypeCode)
            {
                case XmlTypeCode.String: return Leer.Erhalten;
                case XmlTypeCode.NormalizedString: return Leer.Ersetzen;
                default: return Leer.Zusammenfassen;
            }
        }

        private enum Leer { Erhalten, Ersetzen, Zusammenfassen }

        private static string Normalisiere(string s, Leer art)
        {
            // In replace mode each whitespace character becomes one space. In collapse mode,
            // pending is set only after real content, which drops leading whitespace. A single
            // space is written only before the next non-space character, which drops trailing
            // whitespace. For example, "  a \t b  " becomes "a b".
            if (art == Leer.Erhalten) return s;
            var sb = new System.Text.StringBuilder(s.Length);
            var pending = false;
            foreach (var c in s)
            {
                var istLeer = c == ' ' || c == '\t' || c == '\n' || c == '\r';
                if (art == Leer.Ersetzen) sb.Append(istLeer ? ' ' : c);
                else if (istLeer) pending = sb.Length > 0;
                else { if (pending) sb.Append(' '); pending = false; sb.Append(c); }
            }
            return sb.ToString();
        }

        private static XmlSchemaSimpleType EinfacherTyp(XmlSchemaType typ)
        {
            // Returns the first simple type on the way to the root of the chain, or null if there
            // is none.
            for (var t = typ; t != null; t = t.BaseXmlSchemaType)
                if (t is XmlSchemaSimpleType s) return s;
            return null;
        }

        /// <summary>Xerces' Typname: der qualifizierte Name, sonst #AnonType_ mit den Namen der umgebenden Deklarationen.</summary>
        public static string Typname(XmlSchemaType typ)
        {
            // Named types report only their local name, without namespace.
            if (typ == null) return "null";
            if (!typ.QualifiedName.IsEmpty) return typ.QualifiedName.Name;
            var sb = new System.Text.StringBuilder("#AnonType_");
            // For an anonymous type, the names of enclosing elements, attributes, types and groups
            // are appended nearest first with no separator, until the schema itself. For example,
            // an anonymous type inside element Menge gives "#AnonType_Menge". Other parent
            // objects, such as restrictions and sequences, add nothing.
            for (var o = typ.Parent; o != null && !(o is XmlSchema); o = o.Parent)
            {
                switch (o)
                {
                    case XmlSchemaElement e: sb.Append(e.Name); break;
                    case XmlSchemaAttribute a1: sb.Append(a1.Name); break;
                    case XmlSchemaType t1: sb.Append(t1.Name); break;
                    case XmlSchemaAttributeGroup g1: sb.Append(g1.Name); break;
                    case XmlSchemaGroup g2: sb.Append(g2.Name); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// This relies on XmlTypeCode listing integer and all its built-in derived integer types as
        /// one contiguous range that ends with PositiveInteger.
        /// </summary>
        private static bool IstGanzzahl(XmlTypeCode c)
            => c >= XmlTypeCode.Integer && c <= XmlTypeCode.PositiveInteger;

        /// <summary>Xerces' Bezeichnung des Grundtyps.</summary>
        private static string DvName(XmlTypeCode c)
        {
            // All integer-derived types are named "integer", and ID, IDREF and ENTITY are named
            // "NCName".
            if (IstGanzzahl(c)) return "integer";
            switch (c)
            {
                case XmlTypeCode.AnyUri: return "anyURI";
                case XmlTypeCode.Base64Binary: return "base64Binary";
                case XmlTypeCode.HexBinary: return "hexBinary";
                case XmlTypeCode.Boolean: return "boolean";
                case XmlTypeCode.Date: return "date";
                case XmlTypeCode.DateTime: return "dateTime";
                case XmlTypeCode.Time: return "time";
                case XmlTypeCode.Duration: return "duration";
                case XmlTypeCode.GYear: return "gYear";
                case XmlTypeCode.GYearMonth: return "gYearMonth";
                case XmlTypeCode.GMonth: return "gMonth";
                case XmlTypeCode.GMonthDay: return "gMonthDay";
                case XmlTypeCode.GDay: return "gDay";
                case XmlTypeCode.Decimal: return "decimal";
                case XmlTypeCode.Double: return "double";
                case XmlTypeCode.Float: return "float";
                case XmlTypeCode.QName: return "QName";
                case XmlTypeCode.Notation: return "NOTATION";
                case XmlTypeCode.Name: return "Name";
                case XmlTypeCode.NCName: case XmlTypeCode.Id: case XmlTypeCode.Idref: case XmlTypeCode.Entity: return "NCName";
                case XmlTypeCode.NmToken: return "NMTOKEN";
                // Other codes use the enum name with a lowercase first letter, for example
                // NormalizedString becomes "normalizedString".
                default: return char.ToLowerInvariant(c.ToString()[0]) + c.ToString().Substring(1);
            }
        }

        /// <summary>Die Grenzen der eingebauten Ganzzahltypen.</summary>
        private static (string Meldung, string Wert)? EingebauteGrenze(XmlTypeCode c, BigInteger wert)
        {
            string min, max;
            switch (c)
            {
                // The bounds are kept as strings, so the reported value is exactly the text
                // written in the message. Integer itself has no bound and reaches the default
                // case.
                case XmlTypeCode.Long: (min, max) = ("-9223372036854775808", "9223372036854775807"); break;
                case XmlTypeCode.Int: (min, max) = ("-2147483648", "2147483647"); break;
                case XmlTypeCode.Short: (min, max) = ("-32768", "32767"); break;
                case XmlTypeCode.Byte: (min, max) = ("-128", "127"); break;
                case XmlTypeCode.NonNegativeInteger: (min, max) = ("0", null); break;
                case XmlTypeCode.PositiveInteger: (min, max) = ("1", null); break;
                case XmlTypeCode.NonPositiveInteger: (min, max) = (null, "0"); break;
                case XmlTypeCode.NegativeInteger: (min, max) = (null, "-1"); break;
                case XmlTypeCode.UnsignedLong: (min, max) = ("0", "18446744073709551615"); break;
                case XmlTypeCode.UnsignedInt: (min, max) = ("0", "4294967295"); break;
                case XmlTypeCode.UnsignedShort: (min, max) = ("0", "65535"); break;
                case XmlTypeCode.UnsignedByte: (min, max) = ("0", "255"); break;
                default: return null;
            }
            // The upper bound is checked first. For example, unsignedByte "300" gives
            // ("cvc-maxInclusive-valid", "255") and "-1" gives the minimum "0".
            if (max != null && wert > BigInteger.Parse(max, CultureInfo.InvariantCulture)) return ("cvc-maxInclusive-valid", max);
            if (min != null && wert < BigInteger.Parse(min, CultureInfo.InvariantCulture)) return ("cvc-minInclusive-valid", min);
            return null;
        }

        /// <summary>
        /// Grenzwerte in kanonischer Schreibung, nur für Ganzzahlen und decimal:
        /// „123.00“ wird in einer Ganzzahlgrenze zu „123“, „5.00“ in einer decimal-Grenze zu „5.0“.
        /// </summary>
        private static string Wertform(string wert, XmlTypeCode code, bool ganzzahl)
        {
            if (wert == null) return "";
            // Bounds of any type other than integer types and decimal are returned unchanged.
            if (!ganzzahl && code != XmlTypeCode.Decimal) return wert;
            var v = wert.Trim();
            var negativ = v.StartsWith("-", StringComparison.Ordinal);
            v = v.TrimStart('+', '-');
            var p = v.IndexOf('.');
            // Leading zeros of the integer part and trailing zeros of the fraction are removed.
            // For example, decimal "-007.50" becomes "-7.5".
            var ganz = (p >= 0 ? v.Substring(0, p) : v).TrimStart('0');
            var bruch = (p >= 0 ? v.Substring(p + 1) : "").TrimEnd('0');
            // A zero value loses its sign and becomes "0" or "0.0".
            if (ganz == "" && bruch == "") return ganzzahl ? "0" : "0.0";
            var r = (negativ ? "-" : "") + (ganz == "" ? "0" : ganz);
            // Integer bounds drop any fraction part. Decimal bounds always keep at least one
            // fraction digit.
            return ganzzahl ? r : r + "." + (bruch == "" ? "0" : bruch);
        }

        private static string Ziffern(string wert, bool gesamt)
        {
            var v = wert.TrimStart('+', '-');
            var p = v.IndexOf('.');
            var ganz = (p >= 0 ? v.Substring(0, p) : v).TrimStart('0');
            var bruch = (p >= 0 ? v.Substring(p + 1) : "").TrimEnd('0');
            // For example, "0012.3400" counts 4 total digits ("12" plus "34") and 2 fraction
            // digits.
            return (gesamt ? ganz.Length + bruch.Length : bruch.Length).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Längen binärer Typen sind Bytelängen: hexBinary halbiert, base64Binary dekodiert.</summary>
        private static int Laenge(string wert, XmlTypeCode code)
        {
            try
            {
                // Two hex characters make one byte, so "0A1B" has length 2.
                if (code == XmlTypeCode.HexBinary) return wert.Length / 2;
                // Base64 is decoded to count bytes. Text that is not valid base64 falls through to
                // the character count.
                if (code == XmlTypeCode.Base64Binary) return Convert.FromBase64String(wert).Length;
            }
            catch (FormatException) { }
            return wert.Length;
        }
    }
}
