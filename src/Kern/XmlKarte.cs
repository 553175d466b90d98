/*
 * Builds an offset map of an XML text without changing it: the nested Leser class scans the string
 * once, records where each element's start tag, end tag and attribute values lie, resolves
 * prefixes against inherited namespace bindings, and numbers children per name. The resulting
 * XmlKarte keeps the original text and the element list in document order. It converts between
 * offsets and 1-based line and column, finds the element whose tag begins at a position, and
 * follows paths of the form /Q{ns}local[n]/... to elements or attributes. Lies is the only way to
 * create a map, and the scanner throws FormatException on structure it cannot follow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Talrolor.ERechnung.Kern
{
    /// <summary>
    /// Eine geparste XML-Karte: Start- und Endstelle (UTF-16-Stelle, bei 0 beginnend) jedes Tags
    /// und jedes Attributwerts. So kann die Bearbeitung Text an Ort und Stelle ersetzen, ohne die Datei neu
    /// zu formen.
    /// </summary>
    public sealed class XmlKarte
    {
        /// <summary>
        /// URI bound to the xml prefix; it seeds the root's namespace table and is the fallback in
        /// Praefix.
        /// </summary>
        private const string XmlNs = "http://www.w3.org/XML/1998/namespace";

        public string Text { get; }

        public KartenElement Wurzel { get; }

        /// <summary>
        /// Offset at which each line begins, in ascending order; entry 0 is always 0, so line k
        /// starts at entry k-1. It is filled once in the constructor and searched by Zeile.
        /// </summary>
        private readonly List<int> zeilenAnfaenge = new List<int>{ 0 };
        private readonly List<KartenElement> elemente;

        /// <summary>Alle Elemente in Dokumentordnung.</summary>
        public IReadOnlyList<KartenElement> Elemente => elemente;

        private XmlKarte(string text, KartenElement wurzel, List<KartenElement> elemente)
        {
            Text = text;
            Wurzel = wurzel;
            this.elemente = elemente;
            // Nur \n, \r\n und \r beenden eine Zeile; U+2028 und U+0085 zählen nicht.
            for (int i = 0; i < text.Length; i++)
            {
                // A lone \r counts as a break only when no \n follows, so \r\n yields a single
                // entry, placed after the \n. Example: a\r\nb gives line starts 0 and 3.
                if (text[i] == '\n') zeilenAnfaenge.Add(i + 1);
                else if (text[i] == '\r' && (i + 1 >= text.Length || text[i + 1] != '\n')) zeilenAnfaenge.Add(i + 1);
            }
        }

        /// <summary>Alle Attribute außer den Namensraum-Deklarationen, in Dokumentordnung.</summary>
        public IEnumerable<KartenAttribut> Attribute => elemente.SelectMany(e => e.Attribute).Where(a => !a.IstDeklaration);

        /// <summary>Zeile (1-basiert) der angegebenen Stelle.</summary>
        public int Zeile(int stelle)
        {
            int i = zeilenAnfaenge.BinarySearch(stelle);
            return (i >= 0 ? i : ~i - 1) + 1;
        }

        /// <summary>Spalte (1-basiert) der angegebenen Stelle; das BOM am Anfang zählt nicht.</summary>
        public int Spalte(int stelle)
        {
            int zeile = Zeile(stelle), spalte = stelle - zeilenAnfaenge[zeile - 1] + 1;
            return zeile == 1 && Text.Length > 0 && Text[0] == '\uFEFF' ? spalte - 1 : spalte;
        }

        /// <summary>Stelle (0-basiert) der angegebenen Zeile und Spalte oder -1, wenn es sie nicht gibt.</summary>
        public int Stelle(int zeile, int spalte)
        {
            // Inverse of Zeile and Spalte: lines outside the table and columns below 1 are
            // rejected.
            if (zeile < 1 || zeile > zeilenAnfaenge.Count || spalte < 1) return -1;
            int s = zeilenAnfaenge[zeile - 1] + spalte - 1;
            if (zeile == 1 && Text.Length > 0 && Text[0] == '\uFEFF') s++;
            // A column may reach the line's own terminator characters but not the start of the
            // next line; on the last line the text end is the limit.
            int ende = zeile < zeilenAnfaenge.Count ? zeilenAnfaenge[zeile] : Text.Length;
            return s >= ende ? -1 : s;
        }

        /// <summary>Das innerste Element, dessen Start- oder Endtag an der angegebenen Stelle beginnt; sonst <c>null</c>.</summary>
        public KartenElement? ElementBei(int zeile, int spalte)
        {
            int stelle = Stelle(zeile, spalte);
            if (stelle < 0) return null;
            // Letztes Element, das an oder vor der Stelle beginnt.
            int lo = 0, hi = elemente.Count - 1, kandidat = -1;
            while (lo <= hi)
            {
                int mitte = (lo + hi) / 2;
                if (elemente[mitte].Start <= stelle) { kandidat = mitte; lo = mitte + 1; }
                else hi = mitte - 1;
            }
            // Only the candidate and its ancestors can enclose the offset, so walking up via
            // Eltern checks each for a start tag, or for non-empty elements an end tag, beginning
            // exactly there. Example: in <r><a/></r> the offset of </r> first finds a, which does
            // not match, then r via EndeStart.
            for (var e = kandidat >= 0 ? elemente[kandidat] : null; e != null; e = e.Eltern)
                if (e.Start == stelle || !e.Leer && e.EndeStart == stelle) return e;
            return null;
        }

        /// <summary>Der unveränderte Text zwischen Start- und Endtag.</summary>
        public string Inhalt(KartenElement e) => Text.Substring(e.StartEnde, e.EndeStart - e.StartEnde);

        /// <summary>Der unveränderte Attributwert.</summary>
        public string Inhalt(KartenAttribut a) => Text.Substring(a.WertStart, a.WertEnde - a.WertStart);

        /// <summary>Ist das Element ein Blatt mit Inhalt ohne Tags?</summary>
        public bool EinfacherText(KartenElement e) => e.Blatt && Inhalt(e).IndexOf('<') < 0;

        /// <summary>Die Zahl der Leerraumzeichen direkt vor der Stelle, wenn davor ein Tag-Ende steht; sonst 0.</summary>
        public int EinzugLaenge(int stelle)
        {
            // Walks back over XML whitespace; the count applies only when a tag end precedes it,
            // so indentation after text content or at the file start yields 0. Example: at the <
            // in >\n  <b the result is 3.
            int p = stelle;
            while (p > 0 && IstLeerraum(Text[p - 1])) p--;
            return p > 0 && Text[p - 1] == '>' ? stelle - p : 0;
        }

        /// <summary>Die Elemente mit dem angegebenen lokalen Namen, in Dokumentordnung. <paramref name="ns"/>, falls gegeben, muss passen.</summary>
        public IEnumerable<KartenElement> Alle(string lokal, string? ns = null) => elemente.Where(e => e.Lokal == lokal && (ns == null || e.Ns == ns));

        /// <summary>Das erste Element mit dem angegebenen lokalen Namen oder <c>null</c>.</summary>
        public KartenElement? Erstes(string lokal, string? ns = null) => Alle(lokal, ns).FirstOrDefault();

        /// <summary>Der am Element gültige Präfix für den Namensraum; der Standard-Namensraum ergibt <c>""</c>, der XML-Namensraum <c>xml</c>. <c>null</c>, wenn kein Präfix gefunden wurde.</summary>
        public static string? Praefix(KartenElement e, string ns)
        {
            // The default namespace takes precedence and yields the empty prefix.
            if (e.Namensraeume.TryGetValue("", out var vor) && vor == ns) return "";
            // Ordinal ordering makes the choice stable when several prefixes bind the same URI;
            // the reserved xml prefix is skipped here and only returned by the fallback below.
            foreach (var kv in e.Namensraeume.OrderBy(x => x.Key, StringComparer.Ordinal))
                if (kv.Key.Length > 0 && kv.Value == ns && kv.Key != "xml") return kv.Key;
            return ns == XmlNs ? "xml" : null;
        }

        /// <summary>Ist das Zeichen ein Leerraumzeichen der XML?</summary>
        public static bool IstLeerraum(char c) => c == ' ' || c == '\t' || c == '\r' || c == '\n';

        /// <summary>Folgt dem Knotenpfad in der Karte und liefert das zuletzt erreichte Element; <c>null</c>, wenn der Pfad nicht passt.</summary>
        public KartenElement? FindeElement(string knotenpfad) { return Folge(knotenpfad, out var rest); }

        /// <summary>Folgt dem Knotenpfad bis zum Element und liefert das im letzten Schritt (<c>@Q{ns}name</c>) benannte Attribut; sonst <c>null</c>.</summary>
        public KartenAttribut? FindeAttribut(string knotenpfad)
        {
            // The remainder must be an attribute step @Q{ns}name; text, comment and
            // processing-instruction steps give null here.
            var element = Folge(knotenpfad, out var rest);
            if (element == null || rest == null || !rest.StartsWith("@Q{", StringComparison.Ordinal)) return null;
            int e = rest.IndexOf('}');
            if (e < 0) return null;
            // The text after } is passed as the name and the text between @Q{ and } as the
            // namespace to Attribut on the element.
            return element.Attribut(rest.Substring(e + 1), rest.Substring(3, e - 3));
        }

        /// <summary>Folgt den Elementschritten des Pfads der Reihe nach und gibt einen verbleibenden letzten Schritt (<c>@Q{}</c>, <c>text()[N]</c>, <c>comment()[N]</c>, <c>processing-instruction(...)[N]</c>) in <paramref name="rest"/> zurück; <c>null</c>, wenn ein Schritt nicht passt.</summary>
        private KartenElement? Folge(string pfad, out string? rest)
        {
            rest = null;
            // Paths must be absolute; null, empty or relative input gives null.
            if (string.IsNullOrEmpty(pfad) || pfad[0] != '/') return null;
            KartenElement? element = null;
            // Example: /Q{urn:a}R[1]/Q{urn:a}P[2]/@Q{}id selects the root R, then its second P
            // child in urn:a, and leaves @Q{}id in rest.
            int p = 1;
            while (p < pfad.Length)
            {
                // Any step not starting with Q{ is treated as the final non-element step.
                if (string.CompareOrdinal(pfad, p, "Q{", 0, 2) != 0)
                {
                    var rest2 = pfad.Substring(p);
                    // A non-element step needs an element before it and must be one of the four
                    // known kinds.
                    if (element == null || (!rest2.StartsWith("@Q{", StringComparison.Ordinal) && !rest2.StartsWith("text()[", StringComparison.Ordinal)
                        && !rest2.StartsWith("comment()[", StringComparison.Ordinal) && !rest2.StartsWith("processing-instruction(", StringComparison.Ordinal))) return null;
                    // It must also be last, so no / may follow; for an attribute the search starts
                    // after }, so slashes inside its namespace URI are allowed.
                    if (rest2.StartsWith("@", StringComparison.Ordinal) ? rest2.IndexOf('/', rest2.IndexOf('}') + 1) >= 0 : rest2.IndexOf('/') >= 0) return null;
                    rest = rest2; return element;
                }
                // Element step Q{ns}local[n]: the namespace runs to the first }, so it may contain
                // slashes but not }; the name runs to the next [.
                int e = pfad.IndexOf('}', p + 2);
                if (e < 0) return null;
                string ns = pfad.Substring(p + 2, e - p - 2);
                int l = pfad.IndexOf('[', e + 1);
                if (l < 0) return null;
                int r = pfad.IndexOf(']', l + 1);
                if (r < 0) return null;
                string lokal = pfad.Substring(e + 1, l - e - 1);
                // NumberStyles.None accepts digits only, so a sign, spaces or an empty index fail;
                // 0 never matches because the counters start at 1.
                if (!int.TryParse(pfad.Substring(l + 1, r - l - 1), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int n)) return null;
                // Below the root, n is matched against Nummer, which counts siblings by namespace
                // and local name regardless of prefix.
                KartenElement? zu = null;
                if (element == null)
                {
                    // The first step must name the root, with index 1.
                    if (Wurzel.Lokal == lokal && Wurzel.Ns == ns && n == 1) zu = Wurzel;
                }
                else foreach (var kind in element.Kinder) if (kind.Nummer == n && kind.Lokal == lokal && kind.Ns == ns) { zu = kind; break; }
                if (zu == null) return null;
                element = zu;
                p = r + 1;
                // Steps are separated by exactly one /; a trailing / ends the loop and is
                // accepted.
                if (p < pfad.Length)
                {
                    if (pfad[p] != '/') return null;
                    p++;
                }
            }
            return element;
        }

        /// <summary>Liest den Text als Karte.</summary>
        public static XmlKarte Lies(string text) => new Leser(text).Lies();

        /// <summary>
        /// Single-pass scanner that produces the map, keeping the element list and the open-element
        /// stack in fields for the whole scan.
        /// </summary>
        private sealed class Leser
        {
            private readonly string t;
            private readonly List<KartenElement> elemente = new List<KartenElement>();
            // Offene Elemente mit den Zählern ihrer Kinder nach QName und nach {ns}lokal.
            private readonly Stack<(KartenElement element, Dictionary<string, int> pfad, Dictionary<string, int> geschw)> stapel
                = new Stack<(KartenElement, Dictionary<string, int>, Dictionary<string, int>)>();

            public Leser(string text) { t = text; }

            /// <summary>
            /// Jumps from &lt; to &lt;. Character data between tags is never inspected, and
            /// Starttag steps over attribute values, so a &lt; inside a value does not start a tag.
            /// </summary>
            public XmlKarte Lies()
            {
                KartenElement? wurzel = null;
                int p = 0;
                while (true)
                {
                    int lt = t.IndexOf('<', p);
                    if (lt < 0) break;
                    // Comments, CDATA and processing instructions, including the XML declaration,
                    // are skipped to their terminators. They must be tested before the generic <!
                    // case, which ends at the first > and would cut short a comment containing >.
                    if (Beginnt(lt, "<!--")) p = Bis(lt + 4, "-->");
                    else if (Beginnt(lt, "<![CDATA[")) p = Bis(lt + 9, "]]>");
                    else if (Beginnt(lt, "<?")) p = Bis(lt + 2, "?>");
                    else if (Beginnt(lt, "<!")) p = Bis(lt + 2, ">");
                    else if (Beginnt(lt, "</"))
                    {
                        // ausserhalb is the offset just past >; the name between </ and >, with
                        // trailing whitespace removed, must equal the open element's QName, prefix
                        // included.
                        int ausserhalb = Bis(lt + 2, ">");
                        if (stapel.Count == 0) throw new FormatException("Endtag ohne Start bei " + lt);
                        var offen = stapel.Pop().element;
                        if (t.Substring(lt + 2, ausserhalb - 1 - (lt + 2)).TrimEnd(' ', '\t', '\r', '\n') != offen.QName)
                            throw new FormatException("Endtag passt nicht zu " + offen.QName + " bei " + lt);
                        // EndeStart marks the < of the end tag, and Ende the offset after it.
                        offen.EndeStart = lt;
                        offen.Ende = ausserhalb;
                        p = ausserhalb;
                    }
                    else
                    {
                        // An element without an open parent is a root; a second one, even after
                        // the first has closed, is an error.
                        var element = Starttag(lt, stapel.Count > 0 ? stapel.Peek().element : null);
                        if (element.Eltern == null)
                        {
                            if (wurzel != null) throw new FormatException("zweite Wurzel bei " + lt);
                            wurzel = element;
                            element.Nummer = 1;
                        }
                        else
                        {
                            var (eltern, pfadZ, geschwZ) = stapel.Peek();
                            // There are two counters: pfadNummer counts siblings with the same
                            // QName, and Nummer counts those with the same namespace and local
                            // name. Example: <x:a/><y:a/>, with both prefixes bound to one URI,
                            // give pfadNummer 1 and 1 but Nummer 1 and 2.
                            element.pfadNummer = Zaehle(pfadZ, element.QName);
                            element.Nummer = Zaehle(geschwZ, "{" + element.Ns + "}" + element.Lokal);
                            eltern.kinder.Add(element);
                        }
                        elemente.Add(element);
                        // Self-closing elements are already complete and are not pushed; each
                        // pushed element gets fresh counters for its own children.
                        if (!element.Leer) stapel.Push((element, new Dictionary<string, int>(StringComparer.Ordinal), new Dictionary<string, int>(StringComparer.Ordinal)));
                        // Scanning resumes after the start tag so that attribute values are not
                        // rescanned.
                        p = element.StartEnde;
                    }
                }
                // Reaching the end with open elements, or without any element, is an error.
                if (wurzel == null || stapel.Count > 0) throw new FormatException("Wurzel fehlt oder ist nicht geschlossen");
                return new XmlKarte(t, wurzel, elemente);
            }

            /// <summary>
            /// Increments the count for the key and returns the new value, so the first occurrence
            /// gets 1.
            /// </summary>
            private static int Zaehle(Dictionary<string, int> zaehler, string schluessel)
            {
                zaehler.TryGetValue(schluessel, out int n);
                return zaehler[schluessel] = n + 1;
            }

            private bool Beginnt(int i, string s) => string.CompareOrdinal(t, i, s, 0, s.Length) == 0;

            /// <summary>
            /// Returns the offset just past the first occurrence of the terminator at or after ab;
            /// a missing terminator throws.
            /// </summary>
            private int Bis(int ab, string ende)
            {
                int i = t.IndexOf(ende, ab, StringComparison.Ordinal);
                if (i < 0) throw new FormatException("'" + ende + "' fehlt");
                return i + ende.Length;
            }

            // Namenszeichen (laxer als XML 1.0)
            private static bool NamensZeichen(char c) =>
                !IstLeerraum(c) && c != '/' && c != '>' && c != '=' && c != '<';

            /// <summary>
            /// Parses one start tag beginning at lt: the name, then attributes until &gt; or /&gt;,
            /// then namespace resolution. Offsets point into the raw text, with entities left
            /// undecoded.
            /// </summary>
            private KartenElement Starttag(int lt, KartenElement? eltern)
            {
                var element = new KartenElement { Start = lt, Eltern = eltern };
                int i = lt + 1;
                while (i < t.Length && NamensZeichen(t[i])) i++;
                element.QName = t.Substring(lt + 1, i - lt - 1);
                if (element.QName.Length == 0) throw new FormatException("Elementname fehlt bei " + lt);
                while (true)
                {
                    while (i < t.Length && IstLeerraum(t[i])) i++;
                    // Text that ends inside the tag throws.
                    if (i >= t.Length) throw new FormatException("Starttag offen bei " + lt);
                    if (t[i] == '>') { element.StartEnde = i + 1; break; }
                    // A / counts only when > follows directly.
                    if (t[i] == '/' && i + 1 < t.Length && t[i + 1] == '>') { element.StartEnde = i + 2; element.Leer = true; break; }
                    var a = new KartenAttribut { Start = i, Element = element };
                    while (i < t.Length && NamensZeichen(t[i])) i++;
                    a.QName = t.Substring(a.Start, i - a.Start);
                    while (i < t.Length && IstLeerraum(t[i])) i++;
                    // Each attribute needs a name, an = and a quoted value; whitespace around = is
                    // allowed.
                    if (a.QName.Length == 0 || i >= t.Length || t[i] != '=') throw new FormatException("Attribut ohne Wert bei " + i);
                    i++;
                    while (i < t.Length && IstLeerraum(t[i])) i++;
                    if (i >= t.Length || (t[i] != '"' && t[i] != '\'')) throw new FormatException("Attributwert ohne Anführungszeichen bei " + i);
                    a.Anfuehrung = t[i];
                    a.WertStart = i + 1;
                    // The value ends at the next matching quote character. WertStart and WertEnde
                    // exclude the quotes, and Ende lies past the closing one.
                    int ende = t.IndexOf(a.Anfuehrung, a.WertStart);
                    if (ende < 0) throw new FormatException("Attributwert offen bei " + i);
                    a.WertEnde = ende;
                    a.Ende = ende + 1;
                    i = a.Ende;
                    element.attribute.Add(a);
                }
                // An empty element has no content and no end tag, so both end offsets collapse
                // onto the end of its start tag and Inhalt returns an empty string.
                if (element.Leer) element.EndeStart = element.Ende = element.StartEnde;

                // Namensraumdeklarationen gelten schon für das Element selbst und seine Attribute.
                var traeger = eltern?.Namensraeume ?? new Dictionary<string, string> { ["xml"] = XmlNs };
                // Without declarations the parent's table is shared rather than copied, so the
                // tables must not be modified after reading; with declarations a copy is extended.
                var bereich = traeger;
                if (element.attribute.Any(a => a.IstDeklaration))
                {
                    var neu = traeger.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
                    foreach (var k in element.attribute.Where(x => x.IstDeklaration))
                        neu[k.QName == "xmlns" ? "" : k.QName.Substring(6)] = WebUtility.HtmlDecode(t.Substring(k.WertStart, k.WertEnde - k.WertStart));
                    bereich = neu;
                }
                element.Namensraeume = bereich;
                element.Lokal = Lokal(element.QName, out string praefix);
                element.Praefix = praefix;
                // An unprefixed element takes the default namespace; an unknown prefix gives the
                // empty namespace.
                element.Ns = bereich.TryGetValue(praefix, out var n) ? n : "";
                foreach (var a in element.attribute)
                {
                    a.Lokal = Lokal(a.QName, out string ap);
                    // Unprefixed attributes never take the default namespace and stay in the empty
                    // namespace.
                    a.Ns = ap.Length > 0 && bereich.TryGetValue(ap, out var an) ? an : "";
                }
                return element;
            }

            /// <summary>
            /// Splits at the first colon; without one, the prefix is empty and the whole name is
            /// local.
            /// </summary>
            private static string Lokal(string qname, out string praefix)
            {
                int d = qname.IndexOf(':');
                praefix = d < 0 ? "" : qname.Substring(0, d);
                return d < 0 ? qname : qname.Substring(d + 1);
            }
        }
    }
}
