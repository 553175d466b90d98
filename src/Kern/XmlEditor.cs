using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Talrolor.ERechnung.Kern.Xsd;

namespace Talrolor.ERechnung.Kern
{
    /// <summary>
    /// Bearbeitet ein XML-Dokument auf Textebene, damit Leerraum, Anführungszeichen und Zeichenreferenzen
    /// des Dokuments erhalten bleiben. Jede Änderung läuft über <see cref="Ersetze"/>, die den Text neu
    /// zusammensetzt und ablehnt, wenn das Ergebnis nicht wohlgeformt ist.
    /// </summary>
    public sealed class XmlEditor
    {
        /// <summary>
        /// Reads the encoding pseudo-attribute only from an XML declaration at the very start,
        /// optionally after a BOM and whitespace; quoting may be single or double.
        /// </summary>
        private static readonly Regex RxKodierung = new Regex(
            "^\\uFEFF?[ \\t\\r\\n]*<\\?xml[^>]*?[ \\t\\r\\n]encoding[ \\t\\r\\n]*=[ \\t\\r\\n]*[\"']([^\"']*)[\"']",
            RegexOptions.CultureInvariant);

        // Übliche Präfixe der Namensräume von UBL und CII.
        private static readonly IReadOnlyDictionary<String, String> UeblichePraefixe = new Dictionary<String, String>(StringComparer.Ordinal)
        {
            ["urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2"] = "cbc",
            ["urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2"] = "cac",
            ["urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2"] = "ext",
            ["urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100"] = "ram",
            ["urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100"] = "rsm",
            ["urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100"] = "udt",
            ["urn:un:unece:uncefact:data:standard:QualifiedDataType:100"] = "qdt"
        };

        private readonly List<Aenderung> aenderungen;

        /// <summary>Das bearbeitete Dokument mit allen gespeicherten Änderungen.</summary>
        public String Text { get; private set; }
        /// <summary>Die Karte zu <see cref="Text"/>.</summary>
        public XmlKarte Karte { get; private set; }
        /// <summary>Alle Änderungen seit dem Laden, samt altem und neuem Text für den Audit-Eintrag.</summary>
        public IReadOnlyList<Aenderung> Aenderungen { get { return aenderungen; } }

        private const String XmlNs = "http://www.w3.org/XML/1998/namespace";
        private String schritt;     // Schritt der Einrückung der Datei, einmal je Textstand bestimmt.

        /// <summary>Öffnet ein Dokument. Fremde Kodierungen und nicht wohlgeformte Dokumente lehnt die Klasse ab.</summary>
        public XmlEditor(String text)
        {
            var deklariert = RxKodierung.Match(text ?? throw new ArgumentNullException("text"));
            // A document without a declaration is accepted; as XML defaults to UTF-8, only an
            // explicit different name is refused.
            if (deklariert.Success && !String.Equals(deklariert.Groups[1].Value, "UTF-8", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Der Editor bearbeitet nur UTF-8, die Datei ist als " + deklariert.Groups[1].Value + " deklariert.");

            var mangel = Wohlgeformt(text);
            if (mangel != null) throw new FormatException("Die XML-Datei ist nicht wohlgeformt: " + mangel);

            Text = text;
            Karte = XmlKarte.Lies(text);
            aenderungen = new List<Aenderung>();
        }

        /// <summary>Öffnet ein Dokument aus seinen Bytes. Der Zeichensatz wird dekodiert, bevor die Kodierungsdeklaration gelesen wird.</summary>
        public XmlEditor(Byte[] bytes) : this(Dekodiere(bytes)) { }

        private XmlEditor(String text, XmlKarte karte, List<Aenderung> aenderungen)
        {
            Text = text;
            Karte = karte;
            this.aenderungen = aenderungen;
        }

        /// <summary>Ein unabhängiger Bearbeitungsstand mit eigener Änderungsliste.</summary>
        public XmlEditor Kopie()
        {
            return new XmlEditor(Text, Karte, new List<Aenderung>(aenderungen));
        }

        /// <summary>Das Dokument als Bytefolge in UTF-8 ohne Byte-Order-Mark.</summary>
        public Byte[] Bytes()
        {
            return new UTF8Encoding(false).GetBytes(Text);
        }

        /// <summary>Der Knoten am Pfad aus <see cref="KartenElement.Knotenpfad"/>, sonst <c>null</c>.</summary>
        public KartenElement Element(String knotenpfad)
        {
            return Karte.FindeElement(knotenpfad);
        }

        private static String Dekodiere(Byte[] bytes)
        {
            if (bytes == null) throw new ArgumentNullException("bytes");
            // A UTF-16 BOM in either byte order is refused before decoding, because text decoded
            // as UTF-8 would no longer show it.
            if (bytes.Length >= 2 && ((bytes[0] == 0xFF && bytes[1] == 0xFE) || (bytes[0] == 0xFE && bytes[1] == 0xFF)))
                throw new NotSupportedException("Der Editor bearbeitet nur UTF-8, die Datei ist UTF-16 oder UTF-32.");

            // A zero byte among the first four indicates UTF-16 or UTF-32 without a BOM, since a
            // well-formed UTF-8 XML start contains no NUL.
            for (Int32 i = 0; i < 4 && i < bytes.Length; i++)
                if (bytes[i] == 0) throw new NotSupportedException("Der Editor bearbeitet nur UTF-8, die Datei ist UTF-16 oder UTF-32.");

            // A throwing decoder turns invalid bytes into an error instead of replacement
            // characters, which would silently change the text on saving.
            try { return new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException) { throw new FormatException("Die Datei enthält ungültige UTF-8-Bytes."); }
        }

        /// <summary>Schiebt die Prüfung auf Wohlgeformtheit je Änderung auf; der Aufrufer prüft dann selbst am Ende.</summary>
        public Boolean PruefungAufgeschoben { get; set; }

        /// <summary>Ist der aktuelle Text wohlgeformt? <c>null</c> heißt ja, sonst die Meldung des Lesers.</summary>
        public String PruefeWohlgeformt()
        {
            return Wohlgeformt(Text);
        }

        // DTDs werden abgewiesen; jede andere Unvollkommenheit fängt der Leser mit seiner Meldung ab.
        private static String Wohlgeformt(String text)
        {
            var einstellung = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, CloseInput = true };
            var kultur = Thread.CurrentThread.CurrentUICulture;
            // The UI culture is switched to invariant for the reader so its error messages do not
            // depend on the user's language; the finally block restores it even on exceptions.
            Thread.CurrentThread.CurrentUICulture = CultureInfo.InvariantCulture;
            try
            {
                // The reader checks a normalised copy; Text itself is never changed by the check.
                using (XmlReader leser = XmlReader.Create(new StringReader(XmlLaden.Normalisiere(text)), einstellung))
                    while (leser.Read()) { }
                return null;
            }
            catch (XmlException ausnahme) { return ausnahme.Message; }
            finally { Thread.CurrentThread.CurrentUICulture = kultur; }
        }

        private void Pruefe(KartenElement e)
        {
            if (e == null) throw new ArgumentNullException("e");
            // The element must be the very object in the current map; elements from an earlier
            // state carry stale offsets and are refused even when the path still exists.
            if (!Object.ReferenceEquals(Karte.FindeElement(e.Knotenpfad), e))
                throw new ArgumentException("Das Element stammt nicht aus der aktuellen Karte des Editors.", "e");
        }

        private void Pruefe(KartenAttribut a)
        {
            if (a == null) throw new ArgumentNullException("a");
            Pruefe(a.Element);
            if (!a.Element.Attribute.Contains(a)) throw new ArgumentException("Das Attribut gehört nicht zum Element.", "a");
        }

        // Die zentrale Mutation: null heißt, die Ersetzung ändert den Text nicht; sonst bekommt der
        // Editor den neuen Stand oder der Aufrufer eine Ausnahme, und der alte Stand gilt fort.
        private Aenderung Ersetze(Int32 start, Int32 laenge, String einsatz, Aenderungsart art,
            String pfad, String alt, String neu, Int32? elementStart = null, Boolean entfernt = false,
            String attribut = null)
        {
            // An identical replacement returns null without checking or recording anything, so
            // callers see null for "nothing changed" and the change list only holds real edits.
            if (laenge == einsatz.Length && String.CompareOrdinal(Text, start, einsatz, 0, laenge) == 0) return null;

            // The new text is built and checked in full before any field is touched; if the reader
            // or the map rejects it, Text, Karte and the change list keep their old state.
            var text = Text.Substring(0, start) + einsatz + Text.Substring(start + laenge);
            // Aufgeschoben entfällt die Nachprüfung mit dem XmlReader; das Urteil fällt beim Aufrufer.
            var mangel = PruefungAufgeschoben ? null : Wohlgeformt(text);
            if (mangel != null) throw new InvalidOperationException("Die Änderung ergäbe kein wohlgeformtes XML: " + mangel);
            XmlKarte neueKarte;
            try { neueKarte = XmlKarte.Lies(text); }
            catch (FormatException ausnahme) { throw new InvalidOperationException("Die Änderung ergäbe kein wohlgeformtes XML: " + ausnahme.Message); }

            // A removed element has no path afterwards, so the change records null as the new
            // path.
            var nachher = entfernt ? null : pfad;
            if (elementStart != null)
            {
                // An inserted or moved element is found again in the new map by its start offset,
                // because its node path can differ from the parent's path given by the caller.
                var eingefuegt = neueKarte.Elemente.FirstOrDefault(x => x.Start == elementStart.Value)
                    ?? throw new InvalidOperationException("Eingefügtes Element nicht gefunden.");
                nachher = eingefuegt.Knotenpfad;
            }
            var aenderung = new Aenderung(art, pfad, nachher, alt, neu, start, laenge, einsatz.Length, attribut);

            Text = text;
            // The indentation step was learned from the old text and is cleared so the next
            // Schritt() call measures the new one.
            schritt = null;
            Karte = neueKarte;
            aenderungen.Add(aenderung);
            return aenderung;
        }

        /// <summary>Setzt den Wert eines blättrigen Elements: null bei unverändertem Wert.</summary>
        public Aenderung WertSetzen(KartenElement e, String wert)
        {
            Pruefe(e);
            if (wert == null) throw new ArgumentNullException("wert");
            if (!e.Blatt) throw new InvalidOperationException("Das Element " + e.QName + " hat Kindelemente, sein Wert lässt sich nicht setzen.");

            // The comparison is made on decoded text, so a value that differs only in its
            // character references counts as unchanged.
            var inhalt = e.Leer ? "" : XmlZeichen.Entschluessele(Karte.Inhalt(e), false);
            if (inhalt == wert) return null;
            var sichtbar = XmlZeichen.Text(wert);

            return e.Leer
                ? Ersetze(e.StartEnde - 2, 2, ">" + sichtbar + "</" + e.QName + ">", Aenderungsart.WertGesetzt, e.Knotenpfad, inhalt, wert)
                : Ersetze(e.StartEnde, e.EndeStart - e.StartEnde, sichtbar, Aenderungsart.WertGesetzt, e.Knotenpfad, inhalt, wert);
        }

        /// <summary>Setzt ein Attribut: ändern ersetzt den Wert in der vorhandenen Anführung; null bei gleichem Wert.</summary>
        public Aenderung AttributSetzen(KartenElement e, String ns, String lokal, String wert)
        {
            Pruefe(e);
            if (wert == null) throw new ArgumentNullException("wert");
            if (String.IsNullOrEmpty(lokal)) throw new ArgumentException("Name fehlt.", "lokal");
            if (ns == null) ns = "";

            var vorhanden = e.Attribut(lokal, ns);
            if (vorhanden != null)
            {
                var alt = XmlZeichen.Entschluessele(Karte.Inhalt(vorhanden), true);
                if (alt == wert) return null;
                // Only the text between the quotes is replaced, so the existing quote character is
                // kept and the value is escaped for exactly that character.
                return Ersetze(vorhanden.WertStart, vorhanden.WertEnde - vorhanden.WertStart,
                    XmlZeichen.Attribut(wert, vorhanden.Anfuehrung), Aenderungsart.AttributGesetzt, e.Knotenpfad, alt, wert,
                    attribut: vorhanden.QName);
            }

            // Neues Attribut nach dem letzten, sonst nach dem Elementnamen; Anführung und Trenner nach der Datei.
            var letztes = e.Attribute.Count > 0 ? e.Attribute[e.Attribute.Count - 1] : null;
            var anf = letztes?.Anfuehrung ?? DokumentAnfuehrung();
            var vor = letztes == null ? " " : LeerraumVor(letztes.Start);
            // An attribute that follows directly with no whitespace still gets a separating space.
            if (vor.Length == 0) vor = " ";

            var bereich = new Dictionary<String, String>(
                e.Namensraeume.ToDictionary(kv => kv.Key, kv => kv.Value), StringComparer.Ordinal);
            var deklarationen = new List<String>();
            var name = AttributName(new XmlQualifiedName(lokal, ns), bereich, deklarationen, anf);
            var einsatz = new StringBuilder();
            // Namespace declarations needed for the name are written before the attribute, with
            // the same separator.
            foreach (var d in deklarationen) einsatz.Append(vor).Append(d);
            einsatz.Append(vor).Append(name).Append('=').Append(anf).Append(XmlZeichen.Attribut(wert, anf)).Append(anf);

            // Without attributes the insertion point is just after "<" and the element name.
            var stelle = letztes?.Ende ?? e.Start + 1 + e.QName.Length;
            return Ersetze(stelle, 0, einsatz.ToString(), Aenderungsart.AttributGesetzt,
                e.Knotenpfad, null, wert, attribut: name);
        }

        /// <summary>Entfernt ein Attribut samt seinem Leerraum; Namensraumdeklarationen entfernt der Editor nicht.</summary>
        public Aenderung AttributEntfernen(KartenAttribut a)
        {
            Pruefe(a);
            // Removing a declaration could unbind prefixes still in use; this check is done only
            // by UnbenutzteDeklarationEntfernen.
            if (a.IstDeklaration) throw new InvalidOperationException("Namensraumdeklarationen entfernt der Editor nicht.");

            var vorn = a.Start;  // Leerraum vor dem Attribut mit weg
            while (vorn > 0 && XmlKarte.IstLeerraum(Text[vorn - 1])) vorn--;

            return Ersetze(vorn, a.Ende - vorn, "", Aenderungsart.AttributEntfernt,
                a.Element.Knotenpfad, XmlZeichen.Entschluessele(Karte.Inhalt(a), true), null,
                attribut: a.QName);
        }

        // Entfernt die Deklaration eines im Element nicht mehr benutzten Namensraumpräfixes
        // samt dem Leerraum, der vor ihr steht.
        public Aenderung UnbenutzteDeklarationEntfernen(KartenElement e, String praefix)
        {
            Pruefe(e);
            if (String.IsNullOrEmpty(praefix)) return null;
            var decl = e.Attribute.FirstOrDefault(a => a.QName == "xmlns:" + praefix);
            if (decl == null) return null;
            // The element's own tag is searched with the declaration itself cut out, so its own
            // "xmlns:p" does not count as a use.
            var innen = Text.Substring(e.Start, decl.Start - e.Start) + Text.Substring(decl.Ende, e.Ende - decl.Ende);
            // The lookbehind rejects matches inside a longer name, so for prefix "ns" the text
            // "xns:" does not count as a use.
            if (Regex.IsMatch(innen, "(?<![\\w.:-])" + Regex.Escape(praefix) + ":")) return null;
            var vorn = decl.Start;
            while (vorn > 0 && XmlKarte.IstLeerraum(Text[vorn - 1])) vorn--;
            return Ersetze(vorn, decl.Ende - vorn, "", Aenderungsart.AttributEntfernt,
                e.Knotenpfad, XmlZeichen.Entschluessele(Karte.Inhalt(decl), true), null, attribut: decl.QName);
        }

        // Der Leerraum vor einer Stelle, mit dem neue Attribute angehängt werden.
        private String LeerraumVor(Int32 stelle)
        {
            var vorn = stelle;
            while (vorn > 0 && XmlKarte.IstLeerraum(Text[vorn - 1])) vorn--;
            return Text.Substring(vorn, stelle - vorn);
        }

        // Anführungszeichen des ersten Attributs der Datei, sonst das doppelte.
        private Char DokumentAnfuehrung()
        {
            // With no attribute in the whole file the double quote is used.
            return Karte.Elemente.SelectMany(e => e.Attribute).FirstOrDefault()?.Anfuehrung ?? '"';
        }

        /// <summary>Entfernt ein Element samt Leerraum nebst einer frei gewordenen Zeile; der bisherige Inhalt steht in der Änderung.</summary>
        public Aenderung ElementEntfernen(KartenElement e)
        {
            Pruefe(e);
            if (e.Eltern == null) throw new InvalidOperationException("Die Wurzel lässt sich nicht entfernen.");

            var anfang = e.Start;  // Einzug davor kommt mit
            while (anfang > 0 && (Text[anfang - 1] == ' ' || Text[anfang - 1] == '\t')) anfang--;
            var start = anfang;
            var ende = e.Ende;
            // The line is only removed when the element started its line; otherwise only the
            // element itself goes and the indentation before it stays.
            if (anfang > 0 && (Text[anfang - 1] == '\n' || Text[anfang - 1] == '\r'))
            {
                var weit = ende;
                while (weit < Text.Length && (Text[weit] == ' ' || Text[weit] == '\t')) weit++;
                // Bleibt die Zeile leer, geht sie samt dem Zeilenende davor weg
                if (weit == Text.Length || Text[weit] == '\r' || Text[weit] == '\n')
                {
                    // A CRLF before the indentation is removed as a pair so no lone CR is left;
                    // for "\r\n  <a/>\r\n" the range starts at the first CR and ends before the
                    // second, leaving one line ending.
                    start = Text[anfang - 1] == '\n' && anfang >= 2 && Text[anfang - 2] == '\r' ? anfang - 2 : anfang - 1;
                    // Trailing spaces or tabs after the element go too, otherwise they would stay
                    // at the end of the previous line.
                    ende = weit;   // auch der Leerraum dahinter, sonst bleibt er am Zeilenende zurück
                }
                else start = e.Start;  // weiterer Inhalt in der Zeile: nur das Element entfernen
            }

            return Ersetze(start, ende - start, "", Aenderungsart.ElementEntfernt,
                e.Knotenpfad, Text.Substring(e.Start, e.Ende - e.Start), null, entfernt: true);
        }

        /// <summary>Fügt ein neues Element nach Vorschrift des Schemas ein: null, wo die Position keinen Index ergibt.</summary>
        public Aenderung ElementEinfuegen(KartenElement eltern, NeuesElement neu, Einfuegeposition position)
        {
            Pruefe(eltern);
            var index = position.Index(eltern, neu.Name);
            return index == null ? null : ElementEinfuegen(eltern, index.Value, neu);
        }

        /// <summary>Fügt ein neues Element an der bezeichneten Stelle unter dem Elternknoten ein.</summary>
        public Aenderung ElementEinfuegen(KartenElement eltern, Int32 index, NeuesElement neu)
        {
            Pruefe(eltern);
            if (neu == null) throw new ArgumentNullException("neu");
            var kinder = eltern.Kinder;
            if (index < 0 || index > kinder.Count) throw new ArgumentOutOfRangeException("index");

            var nl = Zeilenende();
            Int32 einfuegestelle, zuLoeschen = 0;
            String vor, nachher = "", absatz;
            if (kinder.Count > 0)
            {
                // Einrückung des Geschwisters, nach dem eingefügt wird, sonst des ersten
                var muster = index > 0 ? kinder[index - 1] : kinder[0];
                absatz = nl == null ? null : Einzug(muster.Start);
                // With a previous sibling the new element goes right after it, otherwise right
                // after the parent's start tag, before the first child.
                einfuegestelle = index > 0 ? kinder[index - 1].Ende : eltern.StartEnde;
                if (absatz != null) vor = nl + absatz;
                else
                {
                    // Geschwister stehen in einer gemeinsamen Zeile: das Element kommt daran, sein
                    // Leerraum nebendran; vor dem ersten das, was bisher an seiner Statt dort stand
                    var abstand = kinder.Count > 1 ? LeerraumVor(kinder[1].Start) : "";
                    if (index > 0) vor = abstand;
                    else { einfuegestelle = kinder[0].Start; vor = ""; nachher = abstand; }
                }
            }
            else
            {
                var inhalt = eltern.Leer ? "" : Karte.Inhalt(eltern);
                // Any non-whitespace text would make mixed content, which the editor refuses to
                // create.
                if (XmlZeichen.Entschluessele(inhalt, false).Trim(' ', '\t', '\r', '\n').Length > 0)
                    throw new InvalidOperationException("Das Element " + eltern.QName + " hat Text und bekommt keine Kindelemente.");

                // Without line endings in the file, or when the parent does not start its line,
                // absatz stays null and the child is written inline.
                var vater = nl == null ? null : Einzug(eltern.Start);
                absatz = vater == null ? null : vater + Schritt();
                vor = absatz == null ? "" : nl + absatz;
                var zurueck = absatz == null ? "" : nl + vater;
                if (eltern.Leer)
                {
                    // A self-closing parent loses its "/>" (two characters) and gets ">" plus the
                    // content plus a closing tag on the parent's indentation.
                    einfuegestelle = eltern.StartEnde - 2;
                    zuLoeschen = 2;
                    vor = ">" + vor;
                    nachher = zurueck + "</" + eltern.QName + ">";
                }
                else if (inhalt.Trim(' ', '\t', '\r', '\n').Length == 0)
                {
                    einfuegestelle = eltern.StartEnde;
                    // Content made only of whitespace is replaced, so the new child does not end
                    // up between old blank lines.
                    zuLoeschen = inhalt.Length;
                    nachher = zurueck;
                }
                else
                {
                    // Inhalt ohne Text, etwa Kommentare: an dessen Ende, aber vor dem abschließenden Leerraum
                    einfuegestelle = eltern.EndeStart;
                    while (einfuegestelle > eltern.StartEnde && XmlKarte.IstLeerraum(Text[einfuegestelle - 1])) einfuegestelle--;
                }
            }

            // Die Namensräume der Eltern sind der Ausgangsbereich für die Präfixe.
            var bereich = eltern.Namensraeume.ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.Ordinal);
            var abbild = Schreibe(neu, absatz, nl, bereich, eltern.Kinder, DokumentAnfuehrung());
            return Ersetze(einfuegestelle, zuLoeschen, vor + abbild + nachher, Aenderungsart.ElementEingefuegt,
                eltern.Knotenpfad, null, abbild, elementStart: einfuegestelle + vor.Length);
        }

        /// <summary>Ordnet die Kinder eines Elements in der übergebenen Reihenfolge.</summary>
        public Aenderung Umsortieren(KartenElement eltern, IReadOnlyList<KartenElement> reihenfolge)
        {
            return Sortiere(eltern, reihenfolge, null);
        }

        /// <summary>Verschiebt ein Kind an den neuen Index und ordnet die übrigen Geschwister um den Text herum neu.</summary>
        public Aenderung Verschieben(KartenElement e, Int32 neuerIndex)
        {
            Pruefe(e);
            var eltern = e.Eltern ?? throw new InvalidOperationException("Die Wurzel lässt sich nicht verschieben.");
            if (neuerIndex < 0 || neuerIndex >= eltern.Kinder.Count) throw new ArgumentOutOfRangeException("neuerIndex");

            // The element is taken out first and then inserted at neuerIndex, so the index refers
            // to the list after removal; neuerIndex = Count - 1 puts it last.
            var liste = eltern.Kinder.Where(k => !Object.ReferenceEquals(k, e)).ToList();
            liste.Insert(neuerIndex, e);
            return Sortiere(eltern, liste, e);
        }

        private Aenderung Sortiere(KartenElement eltern, IReadOnlyList<KartenElement> reihenfolge, KartenElement verfolgt)
        {
            Pruefe(eltern);
            var kinder = eltern.Kinder;
            // Count, Distinct and Contains together require a permutation of the current children:
            // none missing, none twice, none foreign.
            if (reihenfolge == null || reihenfolge.Count != kinder.Count
                || reihenfolge.Distinct().Count() != kinder.Count || reihenfolge.Any(k => !kinder.Contains(k)))
                throw new ArgumentException("Die Reihenfolge muss jedes Kind genau einmal enthalten.", "reihenfolge");
            // The same order gives null, just as any other change that leaves the text unchanged
            // does.
            if (reihenfolge.SequenceEqual(kinder)) return null;

            // Die Kinder bleiben wörtlich und wechseln die Plätze; der Leerraum zwischen ihnen bleibt,
            // wo er stand.
            var anfang = kinder[0].Start;
            var neu = new StringBuilder();
            Int32? wohin = null;
            for (var i = 0; i < kinder.Count; i++)
            {
                var kind = reihenfolge[i];
                // The moved element's new start offset is recorded so Ersetze can find it again in
                // the new map and report its new path.
                if (Object.ReferenceEquals(kind, verfolgt)) wohin = anfang + neu.Length;
                // Each child is copied verbatim in the requested order, while the gap after slot i
                // is always taken from the original gap after child i, so whitespace stays at its
                // position rather than moving with the element.
                neu.Append(Text, kind.Start, kind.Ende - kind.Start);
                if (i + 1 < kinder.Count) neu.Append(Text, kinder[i].Ende, kinder[i + 1].Start - kinder[i].Ende);
            }

            var ende = kinder[kinder.Count - 1].Ende;
            return Ersetze(anfang, ende - anfang, neu.ToString(), Aenderungsart.Verschoben, eltern.Knotenpfad,
                String.Join(", ", kinder.Select(k => k.QName)), String.Join(", ", reihenfolge.Select(k => k.QName)),
                elementStart: wohin ?? eltern.Start);
        }

        // Zeilenende und Einzug der Datei.
        private String Zeilenende()
        {
            var lf = Text.IndexOf('\n');
            var cr = Text.IndexOf('\r');
            // The first line ending in the file decides: CRLF, a lone CR or LF; null means the
            // file is a single line.
            if (cr >= 0 && (lf < 0 || cr < lf)) return cr + 1 < Text.Length && Text[cr + 1] == '\n' ? "\r\n" : "\r";
            return lf < 0 ? null : "\n";
        }

        private String Einzug(Int32 stelle)
        {
            var vorn = stelle;
            while (vorn > 0 && (Text[vorn - 1] == ' ' || Text[vorn - 1] == '\t')) vorn--;
            // A position counts as start of line also directly after a leading BOM; otherwise
            // Einzug returns null for elements that share a line.
            var leer = vorn == 0 || Text[vorn - 1] == '\n' || Text[vorn - 1] == '\r' || (vorn == 1 && Text[0] == '\uFEFF');
            return leer ? Text.Substring(vorn, stelle - vorn) : null;
        }

        // Häufigster Einzugsunterschied zwischen Kind und Eltern; fehlt er, ein Tabulator bei
        // tabulatoreingerückten Dateien, sonst zwei Leerzeichen
        private String Schritt()
        {
            return schritt ?? (schritt = BestimmeSchritt());
        }

        private String BestimmeSchritt()
        {
            var zaehler = new Dictionary<String, Int32>(StringComparer.Ordinal);
            String haeufigster = null;
            var bisher = 0;
            foreach (var e in Karte.Elemente)
            {
                if (e.Eltern == null) continue;
                // Only the first 5000 non-root elements are counted, so a large document costs the
                // same as a medium one.
                if (++bisher > 5000) break; // ein übergroßes Dokument lernt den Schritt nur aus den ersten
                var innen = Einzug(e.Start);
                var aussen = Einzug(e.Eltern.Start);
                // Only pairs where the child's indentation extends the parent's count; for parent
                // "  " and child "    " the step is "  ".
                if (innen == null || aussen == null || innen.Length <= aussen.Length || !innen.StartsWith(aussen, StringComparison.Ordinal)) continue;

                var schritt = innen.Substring(aussen.Length);
                zaehler.TryGetValue(schritt, out var anzahl);
                zaehler[schritt] = ++anzahl;
                if (haeufigster == null || anzahl > zaehler[haeufigster]) haeufigster = schritt;
            }
            // A step that occurs equally often does not replace the earlier one, so ties go to the
            // step seen first.
            return haeufigster ?? (Text.IndexOf("\n\t", StringComparison.Ordinal) < 0 ? "  " : "\t");
        }

        // Ein Element samt Kindern und Inhalt, Namensraum auf dem Stand der Eltern (Kopie)
        private String Schreibe(NeuesElement neu, String einzug, String nl, Dictionary<String, String> bereich, IReadOnlyList<KartenElement> geschwister, Char q)
        {
            var eigener = new Dictionary<String, String>(bereich, StringComparer.Ordinal);
            var deklarationen = new List<String>();
            var praefix = ElementPraefix(neu.Name.Namespace, eigener, geschwister, deklarationen, q);
            var name = praefix.Length == 0 ? neu.Name.Name : praefix + ":" + neu.Name.Name;

            // Zuerst die Attribute mit ihren Deklarationen, dann erst die Deklarationen ins Tag
            var attribut = neu.Attribute.Select(a =>
                (Name: AttributName(a.Item1, eigener, deklarationen, q), Wert: a.Item2)).ToList();

            var tag = new StringBuilder();
            tag.Append('<').Append(name);
            foreach (var d in deklarationen) tag.Append(' ').Append(d);
            foreach (var (anAttrName, anAttrWert) in attribut) tag.Append(' ').Append(anAttrName).Append('=').Append(q).Append(XmlZeichen.Attribut(anAttrWert, q)).Append(q);

            if (neu.Kinder.Count > 0)
            {
                tag.Append('>');
                var eigen = einzug == null ? null : einzug + Schritt();
                foreach (var kind in neu.Kinder)
                {
                    if (eigen != null) tag.Append(nl).Append(eigen);
                    // Child elements get no sibling list, because their siblings are also new and
                    // not in the map yet.
                    tag.Append(Schreibe(kind, eigen, nl, eigener, null, q));
                }
                if (einzug != null) tag.Append(nl).Append(einzug);
                tag.Append("</").Append(name).Append('>');
            }
            else if (neu.Text == null) tag.Append("/>");
            else tag.Append('>').Append(XmlZeichen.Text(neu.Text)).Append("</").Append(name).Append('>');
            return tag.ToString();
        }

        // Präfix des Knotens: das eines Geschwisters mit demselben Namensraum, sonst der Standard-Namensraum,
        // sonst ein vorhandenes oder neu deklariertes Präfix.
        // Element ohne Namensraum unter einem nichtleeren Standard-Namensraum: xmlns="" am Tag.
        private static String ElementPraefix(String ns, Dictionary<String, String> bereich, IReadOnlyList<KartenElement> geschwister, List<String> deklarationen, Char q)
        {
            // An element without namespace under a non-empty default namespace has to reset it
            // with xmlns="", otherwise it would inherit it.
            if (ns.Length == 0) { if (bereich.TryGetValue("", out var o) && o.Length > 0) { deklarationen.Add("xmlns=" + q + q); bereich[""] = ""; } return ""; }
            if (geschwister != null)
                foreach (var g in geschwister)
                    if (g.Ns == ns && bereich.TryGetValue(g.Praefix, out var cur) && cur == ns) return g.Praefix;
            if (bereich.TryGetValue("", out var standard) && standard == ns) return "";
            return AttributPraefix(ns, bereich) ?? Deklariere(ns, bereich, deklarationen, q);
        }

        // Attribute ohne Standard-Namensraum; der xml:-Namensraum kommt ohne Deklaration aus
        private static String AttributName(XmlQualifiedName name, Dictionary<String, String> bereich, List<String> deklarationen, Char q)
        {
            if (name.Namespace.Length == 0) return name.Name;
            var praefix = AttributPraefix(name.Namespace, bereich) ?? Deklariere(name.Namespace, bereich, deklarationen, q);
            return praefix + ":" + name.Name;
        }

        private static String AttributPraefix(String ns, Dictionary<String, String> bereich)
        {
            if (ns == XmlNs) return "xml";
            // Prefixes are searched in ordinal order, so the chosen prefix is the same every run
            // when several map to one namespace.
            foreach (var kv in bereich.OrderBy(x => x.Key, StringComparer.Ordinal))
                if (kv.Key.Length > 0 && kv.Key != "xml" && kv.Value == ns) return kv.Key;
            return null;
        }

        // Konventionelles Präfix, sofern es in diesem Gültigkeitsbereich nicht schon belegt ist
        private static String Deklariere(String ns, Dictionary<String, String> bereich, List<String> deklarationen, Char q)
        {
            // The usual prefix is taken only when it is free in this scope, otherwise the first
            // free "ns1", "ns2", …; the new binding is entered at once so later names in the same
            // tag reuse it.
            var gestellt = UeblichePraefixe.TryGetValue(ns, out var u) && !bereich.ContainsKey(u) ? u : null;
            for (var i = 1; gestellt == null; i++) if (!bereich.ContainsKey("ns" + i)) gestellt = "ns" + i;
            bereich[gestellt] = ns;
            deklarationen.Add("xmlns:" + gestellt + "=" + q + XmlZeichen.Attribut(ns, q) + q);
            return gestellt;
        }

        /// <summary>Entfernt den Text zwischen den Kindelementen eines Elements; den alten Text hält die Änderung bereit.</summary>
        public Aenderung TextEntfernen(KartenElement e)
        {
            Pruefe(e);
            if (e.Blatt) throw new InvalidOperationException("Das Element " + e.QName + " hat keine Kindelemente; sein Text ist sein Wert.");

            var inhaltStart = e.StartEnde;
            var inhaltEnde = e.EndeStart;
            var neu = new StringBuilder(inhaltEnde - inhaltStart);  // der neue Inhalt
            var text = new StringBuilder();  // der entfernte Text, für den Audit-Eintrag
            var kind = 0;
            for (var stelle = inhaltStart; stelle < inhaltEnde;)
            {
                if (kind < e.Kinder.Count && stelle == e.Kinder[kind].Start)
                {
                    neu.Append(Text, stelle, e.Kinder[kind].Ende - stelle);
                    stelle = e.Kinder[kind].Ende;
                    kind++;
                    continue;
                }

                var zeichen = Text[stelle];
                if (zeichen == '<')
                {
                    // Comments, CDATA sections and processing instructions are copied whole; an
                    // unterminated one runs to the end of the content.
                    var ende = Text.Substring(stelle).StartsWith("<!--", StringComparison.Ordinal) ? "-->"
                        : Text.Substring(stelle, Math.Min(9, inhaltEnde - stelle)) == "<![CDATA[" ? "]]>" : "?>";
                    var bis = Text.IndexOf(ende, stelle, StringComparison.Ordinal);
                    bis = bis < 0 || bis + ende.Length > inhaltEnde ? inhaltEnde : bis + ende.Length;
                    neu.Append(Text, stelle, bis - stelle);
                    stelle = bis;
                    continue;
                }
                if (XmlKarte.IstLeerraum(zeichen)) { neu.Append(zeichen); stelle++; continue; }

                var ab = stelle;
                while (stelle < inhaltEnde && Text[stelle] != '<' && !XmlKarte.IstLeerraum(Text[stelle])) stelle++;
                text.Append(Text, ab, stelle - ab);
                // Stand der Text am Zeilenanfang, geht das folgende Zeilenende mit weg
                var zurueck = neu.Length;
                while (zurueck > 0 && (neu[zurueck - 1] == ' ' || neu[zurueck - 1] == '\t')) zurueck--;
                // When the removed text started its line, the following line ending goes too, so
                // no empty line is left behind.
                if (zurueck > 0 && neu[zurueck - 1] == '\n')
                {
                    if (stelle < inhaltEnde && Text[stelle] == '\n') stelle++;
                    else if (stelle + 1 < inhaltEnde && Text[stelle] == '\r' && Text[stelle + 1] == '\n') stelle += 2;
                }
            }

            // Content without text gives null and no change is recorded.
            if (text.Length == 0) return null;
            return Ersetze(inhaltStart, inhaltEnde - inhaltStart, neu.ToString(), Aenderungsart.WertGesetzt,
                e.Knotenpfad, text.ToString(), null);
        }
    }
}
