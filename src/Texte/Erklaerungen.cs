using System;
using System.Collections.Generic;
using Talrolor.ERechnung.Kern;

namespace Talrolor.ERechnung.Texte
{
    /// <summary>
    /// Der Katalog der Befundtexte: Schemabefunde erklärt <see cref="SchemaErklaerung"/>, Regel- und
    /// Programmcodes stehen in der Tabelle. Ein unbekannter Code behält die Meldung der Prüfung.
    /// </summary>
    public static class Erklaerungen
    {
        /// <summary>
        /// Carries its own German quotation marks so it can follow "Verwende die Kennung " directly
        /// in the solution texts. As a const it is folded into the table at compile time, so its
        /// position relative to Tabelle does not matter.
        /// </summary>
        private const string Kennung30 = "„urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0“";
        /// <summary>
        /// Appended as the closing sentence of several solutions. The text before it must end with
        /// ". " or the sentences run together. As a const it is available to the static table
        /// initializer regardless of declaration order.
        /// </summary>
        private const string Erzeuger = "Das stellt das Programm ein, das die Rechnung erzeugt.";

        // Titel, Erklärung, Lösung. {0} in der Erklärung steht für die Meldung der Prüfung.
        private static readonly Dictionary<string, string[]> Tabelle = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            ["BR-16"] = new[] { "Rechnung hat keine Positionen",
                "Eine Rechnung muss mindestens eine Rechnungsposition (BG-25) enthalten. In dieser Rechnung steht keine.",
                "Lass die Rechnung mit allen berechneten Leistungen als Positionen neu erzeugen." },
            ["BR-CO-10"] = new[] { "Summe der Positionen stimmt nicht",
                "Die Summe der Nettobeträge der Positionen (BT-106) muss genau die Summe aller Positionsbeträge (BT-131) sein. In der Rechnung steht ein anderer Wert.",
                "Rechne die Positionen nach und trag die richtige Summe ein. Meist rundet das Programm, das die Rechnung erzeugt, an der falschen Stelle." },
            ["BR-CO-15"] = new[] { "Gesamtbetrag mit Steuer stimmt nicht",
                "Der Gesamtbetrag mit Umsatzsteuer (BT-112) muss der Betrag ohne Umsatzsteuer (BT-109) plus die Umsatzsteuer (BT-110) sein. In der Rechnung steht ein anderer Wert.",
                "Prüf Nettobetrag, Steuer und Bruttobetrag und korrigiere den Betrag, der nicht passt. " + Erzeuger },
            ["BR-DE-15"] = new[] { "Käuferreferenz (Leitweg-ID) fehlt",
                "Eine XRechnung braucht eine Käuferreferenz (BT-10). Bei Behörden ist das die Leitweg-ID, bei Firmen reicht eine Referenz des Kunden, zum Beispiel seine Bestellnummer.",
                "Frag deinen Kunden nach seiner Leitweg-ID oder Referenz und trag sie in der Rechnung ein." },
            ["BR-DE-21"] = new[] { "Kennung der Spezifikation weicht ab",
                "Die Kennung in BT-24 soll der Kennung des Standards XRechnung entsprechen. Das ist nur eine Warnung, die Rechnung wurde trotzdem als XRechnung geprüft.",
                "Verwende die Kennung " + Kennung30 + ". " + Erzeuger },
            ["BR-CL-04"] = new[] { "Währungscode ist ungültig",
                "Die Rechnungswährung (BT-5) muss als dreistelliger Code nach ISO 4217 stehen, zum Beispiel EUR. Der Wert in der Rechnung ist kein solcher Code.",
                "Trag den Code der Währung ein, etwa EUR statt „Euro“ oder „€“. " + Erzeuger },
            ["BR-CL-14"] = new[] { "Ländercode ist ungültig",
                "Länder stehen in der Rechnung als zweistelliger Code nach ISO 3166-1, zum Beispiel DE. {0}",
                "Trag den Code des Landes ein, etwa DE statt „Deutschland“. " + Erzeuger },
            ["BR-CO-14"] = new[] { "Summe der Umsatzsteuer stimmt nicht",
                "Die Umsatzsteuer der Rechnung (BT-110) muss die Summe der Steuerbeträge je Steuersatz (BT-117) sein. In der Rechnung steht ein anderer Wert.",
                "Rechne die Steuer je Satz nach und trag die richtige Summe ein. " + Erzeuger },
            ["BR-CO-18"] = new[] { "Aufschlüsselung der Umsatzsteuer fehlt",
                "Eine Rechnung braucht mindestens eine Aufschlüsselung der Umsatzsteuer (BG-23): Steuersatz, Kategorie, Nettobetrag und Steuer je Satz.",
                "Lass die Rechnung mit der Umsatzsteuer je Steuersatz neu erzeugen. " + Erzeuger },
            ["BR-S-08"] = new[] { "Nettobetrag je Steuersatz stimmt nicht",
                "Für jeden Steuersatz der Kategorie S muss der steuerpflichtige Betrag (BT-116) die Summe der Positionen dieses Satzes sein, zuzüglich Zuschlägen und abzüglich Nachlässen. In der Rechnung steht ein anderer Wert.",
                "Rechne den Nettobetrag je Steuersatz nach und trag ihn ein. " + Erzeuger },
            ["BR-DE-1"] = new[] { "Zahlungsangaben fehlen",
                "Eine XRechnung braucht Zahlungsanweisungen (BG-16): mindestens die Zahlungsart, bei Überweisung auch die IBAN.",
                "Trag die Zahlungsart und deine Bankverbindung in der Rechnung ein." },
            ["BR-DE-2"] = new[] { "Kontakt des Verkäufers fehlt",
                "Eine XRechnung braucht einen Ansprechpartner des Verkäufers (BG-6) mit Name, Telefon und E-Mail.",
                "Trag Name, Telefonnummer und E-Mail-Adresse eines Ansprechpartners ein." },

            ["IC-PDF-NONE"] = new[] { "In der PDF steckt keine E-Rechnung",
                "Die PDF-Datei hat keinen XML-Anhang. Eine ZUGFeRD-Rechnung besteht aus einem PDF mit eingebetteter XML-Datei. Ist das ein Lieferschein oder ein anderes Begleitpapier, ist alles in Ordnung.",
                "Ist es eine Rechnung, lass sie im ZUGFeRD-Format (Profil EN 16931 oder höher) oder als XRechnung erzeugen." },
            ["IC-PDF-NOTXML"] = new[] { "Anhang enthält keine XML-Rechnung",
                "{0} Der Anhang trägt den Namen einer E-Rechnung, aber keine Rechnungsdaten.",
                "Lass die Rechnung neu erzeugen; das Programm, das die PDF erstellt, bettet die Rechnungsdaten fehlerhaft ein." },
            ["IC-PDF-NAME"] = new[] { "Anhang heißt nicht factur-x.xml",
                "{0} Manche Empfänger finden ihn dann nicht.",
                "Der Anhang muss „factur-x.xml“ heißen. Das stellt das Programm ein, das die PDF erzeugt." },
            ["IC-PDF-MULTI"] = new[] { "Mehrere XML-Anhänge in der PDF",
                "{0} Empfänger lesen meist nur einen davon.",
                "Lass die PDF mit nur einer XML-Rechnung erzeugen, wenn die übrigen Anhänge nicht dazugehören." },
            ["IC-PDF-REL"] = new[] { "Verknüpfung des Anhangs fehlt oder stimmt nicht",
                "{0} Die Angabe sagt, wie der XML-Anhang zur Rechnung steht. Strenge Empfänger und Prüfprogramme bemängeln das.",
                "In Deutschland üblich ist „Alternative“. Das stellt das Programm ein, das die PDF erzeugt." },
            ["IC-ZEIT"] = new[] { "Prüfung dauerte zu lange",
                "{0} Über die Rechnung lässt sich deshalb nichts sagen.",
                "Prüf die Datei noch einmal allein. Bleibt es dabei, ist sie ungewöhnlich groß oder verschachtelt." },
            ["IC-XML-UNKNOWN"] = new[] { "Datei ist keine bekannte E-Rechnung",
                "Die XML-Datei ist weder eine XRechnung noch eine ZUGFeRD-Rechnung. Geprüft werden Rechnungen in UBL oder CII.",
                "Prüf, ob du die richtige Datei gewählt hast. Ist es eine Rechnung, lass sie als XRechnung oder im ZUGFeRD-Format erzeugen." },
            ["IC-VALIDATION-ERROR"] = new[] { "Prüfregeln ließen sich nicht anwenden",
                "{0} Ohne vollständige Prüfung gibt es kein verlässliches Ergebnis.",
                "Lass die Rechnung neu erzeugen. Bleibt der Fehler, ist die Datei ungewöhnlich aufgebaut." },
            ["IC-PROFILE-XRECHNUNG-ALT"] = new[] { "Kennung mischt alte und neue Schreibweise",
                "{0} Für diese Schreibweise gibt es keine Prüfregeln.",
                "Verwende die Kennung " + Kennung30 + ". " + Erzeuger },
            ["IC-PROFILE-MISMATCH"] = new[] { "Kennung der Spezifikation ist anders geschrieben",
                "{0} Die Rechnung ließ sich deshalb keinem Regelwerk zuordnen.",
                "Trag die Kennung genau so ein, wie der Standard sie vorgibt. " + Erzeuger },
            ["IC-PROFILE-UNKNOWN"] = new[] { "Kennung der Spezifikation unbekannt",
                "{0} Ohne bekannte Kennung lässt sich die Rechnung nicht prüfen.",
                "Lass die Rechnung mit der Kennung von XRechnung oder eines ZUGFeRD-Profils erzeugen." },
            ["IC-PROFILE-MINIMUM"] = new[] { "Profil MINIMUM ist keine E-Rechnung",
                "Das Profil MINIMUM enthält nur Kopfdaten und ist keine vollständige E-Rechnung.",
                "Lass die Rechnung mit dem Profil EN 16931 oder EXTENDED neu erzeugen." },
            ["IC-PROFILE-BASICWL"] = new[] { "Profil BASIC WL ist keine E-Rechnung",
                "Das Profil BASIC WL enthält keine Rechnungspositionen und ist keine vollständige E-Rechnung.",
                "Lass die Rechnung mit dem Profil EN 16931 oder EXTENDED neu erzeugen." },
            ["IC-ZUGFERD1"] = new[] { "ZUGFeRD 1.0 ist veraltet",
                "ZUGFeRD 1.0 entspricht nicht der europäischen Norm EN 16931 und ist keine E-Rechnung in diesem Sinn.",
                "Lass die Rechnung mit ZUGFeRD 2.1 oder neuer erzeugen." },
            ["IC-XR-OLD"] = new[] { "Ältere Fassung von XRechnung",
                "Die Rechnung nutzt eine ältere Fassung: {0}. Empfänger erwarten XRechnung 3.0.",
                "Lass die Rechnung als XRechnung 3.0 erzeugen." },
            ["IC-PEPPOL"] = new[] { "Rechnung im Peppol-Format",
                "Die Rechnung folgt {0}.",
                "" },
            ["IC-REPORT-TRUNCATED"] = new[] { "Nicht alle Meldungen angezeigt",
                "{0} Gezeigt werden zuerst die Fehler, dann die Hinweise.",
                "Behebe zuerst die gezeigten Fehler und prüf die Rechnung dann neu." },
            ["IC-XML-SIZE"] = new[] { "Datei ist zu groß",
                "{0} So große Dateien prüft das Programm nicht.",
                "Prüf, ob die Datei nur die Rechnung enthält und keine eingebetteten Anhänge." },
            ["IC-XML-INVALID"] = new[] { "XML-Datei ist beschädigt",
                "{0} Die Datei lässt sich deshalb nicht lesen.",
                "Lass die Rechnung neu erzeugen. Wurde sie von Hand bearbeitet, sieh dir die genannte Stelle an." },
            ["IC-XML-DOCTYPE"] = new[] { "DOCTYPE-Angabe in der Datei",
                "Die XML-Datei enthält eine DOCTYPE-Angabe. E-Rechnungen haben keine, und eine solche Datei wird nicht gelesen.",
                "Entferne die DOCTYPE-Zeile am Anfang der Datei. " + Erzeuger },
            ["IC-XML-ENCODING"] = new[] { "Datei ist nicht in UTF-8 kodiert",
                "E-Rechnungen müssen UTF-8 verwenden. Diese Datei nutzt eine andere Zeichenkodierung, Umlaute kommen dann falsch an.",
                "Lass die Rechnung in UTF-8 speichern. " + Erzeuger },

            [Plausibilitaet.SatzUnbekannt] = new[] { "Steuersatz passt nicht zum Land",
                "{0} Vielleicht ist der Satz vertippt oder gehört zu einem anderen Zeitraum.",
                "Prüf den Steuersatz und das Liefer- oder Leistungsdatum. Stimmt der Satz nicht, lass die Rechnung berichtigen." },
            [Plausibilitaet.LieferlandInland] = new[] { "Ausländischer Steuersatz bei Lieferung im Inland",
                "{0} Bei einer Lieferung innerhalb Deutschlands gilt die deutsche Umsatzsteuer.",
                "Prüf Steuersatz und Lieferanschrift. Geht die Lieferung ins Ausland (OSS-Verfahren), trag das Lieferland ein." },
            [Plausibilitaet.LieferlandFehlt] = new[] { "Lieferland fehlt beim ausländischen Steuersatz",
                "{0} Einen ausländischen Steuersatz, etwa im OSS-Verfahren, erklärt erst das Lieferland.",
                "Trag die Lieferanschrift mit dem Land ein, in das geliefert wird (BG-15, BT-80)." },
            [Plausibilitaet.GebietAusserhalb] = new[] { "Lieferort außerhalb des Steuergebiets",
                "{0} Für dieses Gebiet gilt die Umsatzsteuer des Landes nicht.",
                "Prüf, ob für diese Lieferung Umsatzsteuer anfällt." },
        };

        /// <summary>
        /// Builds the three texts shown for a finding. befund and its Code must not be null,
        /// because Code goes through StartsWith before any lookup. The schema check runs first, so
        /// a table key starting with "cvc-" or equal to "generic-error" would never be reached. An
        /// unknown code falls back to a generic text and is never thrown.
        /// </summary>
        public static Befundtext Erklaere(Befund befund)
        {
            // Schema findings carry the Xerces code; "generic-error" is the undeclared prefix.
            if (befund.Code.StartsWith("cvc-", StringComparison.Ordinal) || befund.Code == "generic-error")
                return SchemaErklaerung.Erklaere(befund);
            // Lookup is ordinal and case-sensitive, so "br-16" falls through to the generic text.
            // The table is filled with indexer assignments, so a code listed twice silently
            // replaces the earlier entry instead of failing at type initialization, and that
            // includes a Plausibilitaet constant that equals a literal key. Each entry must hold
            // exactly three strings in the order title, explanation, solution; a shorter array
            // throws IndexOutOfRangeException here.
            if (Tabelle.TryGetValue(befund.Code, out string[] t))
                return new Befundtext(t[0], string.Format(t[1], befund.Meldung), t[2], true);
            // An unknown code keeps the check's message verbatim as its explanation, with a fixed
            // title and an empty solution, and this is the only path here that passes false.
            return new Befundtext("Prüfregel nicht erfüllt", befund.Meldung, "", false);
        }
    }
}
