/*
 * Turns raw XML bytes into an XPathDocument only after a chain of checks: size, signs of UTF-16 or
 * UTF-32, an encoding declaration other than UTF-8, a DOCTYPE, and invalid UTF-8 sequences. The
 * decoded text is then read twice with the same XmlReader settings. PruefeAufbau enforces limits
 * on depth, namespace declarations and attributes, and the second pass builds the document. Every
 * rejection surfaces as XmlUngueltig with a code and, where known, a line; XmlException messages
 * are reduced to a German prefix, the parser text and the line.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.XPath;

namespace Talrolor.ERechnung.Kern
{
    /// <summary>
    /// Lädt XML-Dateien mit festen Grenzen: höchstens 3 MB, nur UTF-8, keine DOCTYPE-Angabe,
    /// kein Auflösen externer Verweise sowie Grenzen für Tiefe, Namensraum-Angaben und Attribute.
    /// </summary>
    public static class XmlLaden
    {
        /// <summary>Ist die Datei größer, wird sie verworfen.</summary>
        public const int MaxBytes = 3000000;
        /// <summary>Ab dieser Elementtiefe gilt die Datei als beschädigt.</summary>
        public const int MaxTiefe = 257;
        /// <summary>Höchstzahl der Namensraum-Angaben an einem Element.</summary>
        public const int MaxNamensraeumeJeElement = 1000;
        /// <summary>Höchstzahl der Namensraum-Angaben in der ganzen Datei.</summary>
        public const int MaxNamensraeumeGesamt = 10000;
        /// <summary>Höchstzahl der übrigen Attribute an einem Element.</summary>
        public const int MaxAttributeJeElement = 1000;
        public const string ZuVieleNamensraeume = "Die XML-Datei enthält ungewöhnlich viele Namensraum-Angaben.";
        public const string ZuVieleAttribute = "Die XML-Datei enthält ein Element mit ungewöhnlich vielen Attributen.";
        private const string XmlnsNs = "http://www.w3.org/2000/xmlns/";
        /// <summary>
        /// Matches an encoding pseudo-attribute inside a leading XML declaration and captures its
        /// value; because it is anchored at the start, the text must be normalized first.
        /// </summary>
        private static readonly Regex RxKodierung = new Regex("^<\\?xml[^>]*[ \\t\\n\\x0B\\f\\r]encoding[ \\t\\n\\x0B\\f\\r]*=[ \\t\\n\\x0B\\f\\r]*[\"']([^\"']+)[\"']", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        private static readonly Regex RxDoctype = new Regex("<!DOCTYPE", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        /// <summary>
        /// Removes the trailing line-and-position suffix of XmlException messages, in English or
        /// German wording, because the line is appended separately.
        /// </summary>
        private static readonly Regex RxZeilenangabe = new Regex("\\s*(?:Line|Zeile) \\d+, (?:position|Position) \\d+\\.?\\s*$", RegexOptions.CultureInvariant);

        /// <summary>Bereinigt XML-Text: das BOM am Anfang und führende Leerraumzeichen fallen weg; weitere Leerraumzeichen bleiben.</summary>
        public static string Normalisiere(string xml)
        {
            if (xml.Length > 0 && xml[0] == '\uFEFF') xml = xml.Substring(1);
            return xml.TrimStart(PhpText.Leerraum);
        }

        /// <summary>Lädt den Text als UTF-8-Dokument.</summary>
        public static XPathDocument Lade(string xml)
        {
            // Encodes without a BOM so that the string path runs through the same checks as a
            // file.
            return Lade(new UTF8Encoding(false).GetBytes(xml));
        }
        public static XPathDocument Lade(byte[] roh)
        {
            if (roh.Length > MaxBytes)
                throw new XmlUngueltig("Die XML-Datei ist größer als 3 MB.", "IC-XML-SIZE");
            // A zero byte among the first four indicates UTF-16 or UTF-32, since < or whitespace
            // encoded that way contains zero bytes.
            for (int i = 0; i < 4 && i < roh.Length; i++)
                if (roh[i] == 0) throw KeinUtf8();
            if (roh.Length >= 2
                && ((roh[0] == 0xFF && roh[1] == 0xFE) || (roh[0] == 0xFE && roh[1] == 0xFF))) throw KeinUtf8();
            // p skips a UTF-8 BOM.
            int p = roh.Length >= 3 && roh[0] == 0xEF && roh[1] == 0xBB && roh[2] == 0xBF ? 3 : 0;
            // This lenient decoding never throws on bad bytes; it serves only the declaration and
            // DOCTYPE checks, and strict decoding follows below.
            string decl = Normalisiere(new UTF8Encoding(false, false).GetString(roh, p, roh.Length - p));
            var kodierung = RxKodierung.Match(decl);
            if (kodierung.Success && !string.Equals(kodierung.Groups[1].Value, "UTF-8", StringComparison.OrdinalIgnoreCase))
                throw KeinUtf8();
            // The DOCTYPE test looks anywhere in the decoded text, ignoring case.
            if (RxDoctype.IsMatch(decl)) throw Doctype();
            // Führende Leerraum-Bytes nach dem BOM überspringen.
            while (p < roh.Length && Array.IndexOf(PhpText.Leerraum, (char)roh[p]) >= 0) p++;
            // Line numbers from here on count from the first byte after the skipped BOM and
            // whitespace.
            var inhalt = new byte[roh.Length - p];
            Buffer.BlockCopy(roh, p, inhalt, 0, inhalt.Length);

            string text;
            try { text = new UTF8Encoding(false, true).GetString(inhalt); }
            catch (DecoderFallbackException)
            {
                int zeile = 1;
                for (int i = ErsteUngueltigeStelle(inhalt), j = 0; j < i; j++)
                    if (inhalt[j] == 0x0A) zeile++;
                string ug = "Die XML-Datei ist beschädigt: Ungültige UTF-8-Bytes (Zeile " + zeile + ")";
                throw new XmlUngueltig(ug, "IC-XML-INVALID", zeile);
            }
            var einstellungen = new XmlReaderSettings
            {
                // Keine DTD, kein Auflösen externer Verweise.
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreWhitespace = false,
                CloseInput = true
            };

            // With the invariant UI culture, XmlException messages use the wording that
            // RxZeilenangabe expects; the finally block restores the culture even when an error is
            // thrown.
            var vor = Thread.CurrentThread.CurrentUICulture;
            Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
            try
            {
                // The limit pass runs first, so an oversized structure is rejected before a
                // document is built. XmlUngueltig from it is not an XmlException and passes the
                // catch below unchanged.
                PruefeAufbau(text, einstellungen);
                using (var leser = XmlReader.Create(Wache.Leser(text), einstellungen))
                    return new XPathDocument(leser, XmlSpace.Preserve);
            }
            catch (XmlException e)
            {
                string ug = RxZeilenangabe.Replace(e.Message, "").Trim();
                if (ug == "") ug = "unbekannter Fehler";
                string meldung = "Die XML-Datei ist beschädigt: " + ug + " (Zeile " + e.LineNumber + ")";
                // A LineNumber of 0 means unknown, so Zeile stays null.
                int? zeile = e.LineNumber > 0 ? e.LineNumber : (int?)null;
                throw new XmlUngueltig(meldung, "IC-XML-INVALID", zeile);
            }
            finally { Thread.CurrentThread.CurrentUICulture = vor; }
        }

        /// <summary>Prüft Tiefe, Namensraum-Angaben und Attribute; einen Leserfehler meldet erst das eigentliche Laden.</summary>
        private static void PruefeAufbau(string text, XmlReaderSettings einstellungen)
        {
            // Parse errors are swallowed in this pass so that the second pass in Lade reports them
            // with its own message and line.
            try
            {
                using (var l = XmlReader.Create(Wache.Leser(text), einstellungen))
                {
                    var zeileInfo = (IXmlLineInfo)l;
                    int deklarationen = 0;
                    while (l.Read())
                    {
                        Wache.Takt();
                        if (l.NodeType == XmlNodeType.Element)
                        {
                            // Depth is 0 for the root, so the first element rejected is one with
                            // 257 ancestors.
                            if (l.Depth >= MaxTiefe)
                                throw new XmlUngueltig("Die XML-Datei ist beschädigt: Excessive depth in document: 256 use XML_PARSE_HUGE option (Zeile " + zeileInfo.LineNumber + ")", "IC-XML-INVALID", zeileInfo.LineNumber);
                            int alle = l.AttributeCount;
                            if (alle > 0)
                            {
                                int zeile = zeileInfo.LineNumber; int n = 0;
                                if (l.MoveToFirstAttribute())
                                {
                                    // Namespace declarations appear as attributes in the xmlns
                                    // namespace and are counted separately from ordinary
                                    // attributes.
                                    do { if (l.NamespaceURI == XmlnsNs) n++; } while (l.MoveToNextAttribute());
                                    // Returns to the element so that Read continues from it.
                                    l.MoveToElement();
                                }
                                deklarationen += n;
                                // Declarations are limited per element and by a running total
                                // across the file; the other attributes are limited per element.
                                if (n > MaxNamensraeumeJeElement || deklarationen > MaxNamensraeumeGesamt)
                                    throw new XmlUngueltig(ZuVieleNamensraeume, "IC-XML-INVALID", zeile);
                                if (alle - n > MaxAttributeJeElement)
                                    throw new XmlUngueltig(ZuVieleAttribute, "IC-XML-INVALID", zeile);
                            }
                        }
                    }
                }
            }
            catch (XmlException) { }
        }

        /// <summary>Die Byte-Stelle der ersten ungültigen UTF-8-Folge oder die Länge, wenn alle gültig sind.</summary>
        private static int ErsteUngueltigeStelle(byte[] b)
        {
            // Walks the bytes one sequence at a time and returns the start of the first sequence
            // that is not well-formed.
            int a = 0;
            while (a < b.Length)
            {
                int c = b[a];
                if (c < 0x80) { a++; continue; }
                int weitere; int minimum; int ziel;
                // Lead bytes C2–DF, E0–EF and F0–F4 announce one, two or three continuation bytes;
                // C0, C1, F5 and above, and stray continuation bytes fail at once.
                if (c >= 0xC2 && c <= 0xDF) { weitere = 1; minimum = 0x80; ziel = c & 0x1F; }
                else if (c >= 0xE0 && c <= 0xEF) { weitere = 2; minimum = 0x800; ziel = c & 0x0F; }
                else if (c >= 0xF0 && c <= 0xF4) { weitere = 3; minimum = 0x10000; ziel = c & 0x07; }
                else return a;
                // A sequence cut off by the end of the array fails.
                if (a + weitere >= b.Length) return a;
                for (int i = 1; i <= weitere; i++)
                {
                    if ((b[a + i] & 0xC0) != 0x80) return a;
                    ziel = (ziel << 6) | (b[a + i] & 0x3F);
                }
                // Rejects overlong forms, values above U+10FFFF and surrogates. Example: E0 80 80
                // decodes to 0, which is below 0x800, so it fails.
                if (ziel < minimum || ziel > 0x10FFFF || (ziel >= 0xD800 && ziel < 0xE000)) return a;
                a += weitere + 1;
            }
            return b.Length;
        }

        /// <summary>Fehler für eine Datei mit DOCTYPE-Angabe.</summary>
        private static XmlUngueltig Doctype() =>
            new XmlUngueltig("Die XML-Datei enthält eine DOCTYPE-Angabe. E-Rechnungen haben keine.", "IC-XML-DOCTYPE");

        /// <summary>Fehler für eine Datei, die nicht in UTF-8 kodiert ist.</summary>
        private static XmlUngueltig KeinUtf8() =>
            new XmlUngueltig("Die XML-Datei ist nicht in UTF-8 kodiert. E-Rechnungen müssen UTF-8 verwenden.", "IC-XML-ENCODING");
    }

    /// <summary>Die XML-Datei ist ungültig; mit Fehlercode und, falls bekannt, Zeile.</summary>
    public sealed class XmlUngueltig : Exception
    {
        /// <summary>
        /// Short code such as IC-XML-INVALID, kept alongside the message.
        /// </summary>
        public string Code { get; }
        /// <summary>
        /// 1-based line when known, otherwise null.
        /// </summary>
        public int? Zeile { get; }

        public XmlUngueltig(string meldung, string code, int? zeile = null) : base(meldung)
        {
            Code = code;
            Zeile = zeile;
        }
    }
}
