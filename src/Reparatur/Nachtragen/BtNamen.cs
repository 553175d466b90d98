/*
 * Looks up German display names and help texts for invoice field codes such as "BT-1" or group
 * codes such as "BG-4". Everything lives in one static dictionary that is filled once by its
 * initializer and only read afterwards. Name and Hilfe each make a single lookup and differ only
 * in what they return when the code is missing. Felder exposes the known codes, and Bekannt tells
 * a caller whether a code is in the table at all, which Name alone cannot show.
 */
using System;
using System.Collections.Generic;

namespace Talrolor.ERechnung.Reparatur.Nachtragen
{
    /// <summary>
    /// A static class with no instances: every member reads the same shared table, so a code added
    /// there becomes visible to Felder, Name, Hilfe and Bekannt at once.
    /// </summary>
    public static class BtNamen
    {
        /// <summary>
        /// The ordinal comparer matches keys exactly, character for character and case-sensitive.
        /// So "bt-1" or "BT-1 " with a trailing space is not found, and Name then returns that
        /// input unchanged. Suffixed codes such as "BT-34-1" or "BT-DEX-001" are separate keys of
        /// their own; none is derived from a shorter code, so each needs its own entry. The tuple's
        /// first element is the short label and the second is the longer help sentence, which is
        /// why Name and Hilfe read eintrag.Name and eintrag.Hilfe respectively.
        /// </summary>
        private static readonly Dictionary<string, (string Name, string Hilfe)> Tabelle =
            new Dictionary<string, (string, string)>(StringComparer.Ordinal)
            {
                // These entries use index initializers, which call the dictionary's indexer setter
                // rather than Add. A duplicated key therefore does not throw at startup: the later
                // line silently replaces the earlier entry. When adding a code, check that it is
                // not already listed further down. The help texts address the reader informally
                // and carry their own examples, so they are shown to the user as written.
                ["BT-1"] = ("Rechnungsnummer", "Die eindeutige Nummer dieser Rechnung."),
                ["BT-2"] = ("Rechnungsdatum", "Das Datum, an dem die Rechnung ausgestellt wurde."),
                ["BT-3"] = ("Rechnungsart", "Code der Rechnungsart, meist 380 (Rechnung) oder 381 (Gutschrift)."),
                ["BT-5"] = ("Rechnungswährung", "Die Währung aller Beträge, etwa EUR."),
                ["BT-6"] = ("Währung der Umsatzsteuer", "Die Währung, in der die Umsatzsteuer abgerechnet wird."),
                ["BT-9"] = ("Fälligkeitsdatum", "Bis wann die Rechnung bezahlt sein muss."),
                ["BT-10"] = ("Käuferreferenz (Leitweg-ID)", "Bei öffentlichen Auftraggebern die Leitweg-ID, sonst die Referenz, die dein Kunde vorgibt."),
                ["BT-12"] = ("Vertragsnummer", "Die Nummer des Vertrags, auf den sich die Rechnung bezieht."),
                ["BT-17"] = ("Ausschreibungs- oder Losnummer", "Die Kennung der Ausschreibung oder des Loses."),
                ["BT-20"] = ("Zahlungsbedingungen", "Text zu den Zahlungsbedingungen, etwa „Zahlbar innerhalb von 14 Tagen ohne Abzug“."),
                ["BT-25"] = ("Nummer der vorausgegangenen Rechnung", "Die Nummer der Rechnung, auf die sich diese Rechnung oder Gutschrift bezieht."),
                ["BT-27"] = ("Name des Verkäufers", "Der vollständige Name deines Unternehmens, wie im Register eingetragen."),
                ["BT-29"] = ("Kennung des Verkäufers", "Eine Kennung deines Unternehmens, etwa die GLN."),
                ["BT-30"] = ("Registernummer des Verkäufers", "Die Handelsregisternummer deines Unternehmens."),
                ["BT-31"] = ("Umsatzsteuer-Identifikationsnummer des Verkäufers", "Deine USt-IdNr. mit Ländercode, etwa DE123456789."),
                ["BT-32"] = ("Steuernummer des Verkäufers", "Die Steuernummer deines Unternehmens beim Finanzamt."),
                ["BT-34"] = ("Elektronische Adresse des Verkäufers", "Die Adresse, unter der dein Unternehmen E-Rechnungen empfängt, meist eine E-Mail-Adresse."),
                ["BT-34-1"] = ("Schema der elektronischen Adresse des Verkäufers", "Art der elektronischen Adresse, etwa EM für E-Mail."),
                ["BT-35"] = ("Straße des Verkäufers", "Straße und Hausnummer deines Unternehmens."),
                ["BT-37"] = ("Ort des Verkäufers", "Der Ort deines Unternehmens."),
                ["BT-38"] = ("Postleitzahl des Verkäufers", "Die Postleitzahl deines Unternehmens."),
                ["BT-40"] = ("Ländercode des Verkäufers", "Das Land deines Unternehmens als Code, etwa DE."),
                ["BT-41"] = ("Kontaktstelle des Verkäufers", "Name einer Ansprechperson oder Abteilung."),
                ["BT-42"] = ("Telefonnummer des Verkäufers", "Telefonnummer der Ansprechperson."),
                ["BT-43"] = ("E-Mail-Adresse des Verkäufers", "E-Mail-Adresse der Ansprechperson."),
                ["BT-44"] = ("Name des Käufers", "Der vollständige Name deines Kunden."),
                ["BT-47"] = ("Registernummer des Käufers", "Die Handelsregisternummer deines Kunden."),
                ["BT-48"] = ("Umsatzsteuer-Identifikationsnummer des Käufers", "Die USt-IdNr. deines Kunden mit Ländercode."),
                ["BT-49"] = ("Elektronische Adresse des Käufers", "Die Adresse, unter der dein Kunde E-Rechnungen empfängt."),
                ["BT-49-1"] = ("Schema der elektronischen Adresse des Käufers", "Art der elektronischen Adresse, etwa EM für E-Mail oder 0204 für eine Leitweg-ID."),
                ["BT-50"] = ("Straße des Käufers", "Straße und Hausnummer deines Kunden."),
                ["BT-52"] = ("Ort des Käufers", "Der Ort deines Kunden."),
                ["BT-53"] = ("Postleitzahl des Käufers", "Die Postleitzahl deines Kunden."),
                ["BT-55"] = ("Ländercode des Käufers", "Das Land deines Kunden als Code, etwa DE."),
                ["BT-59"] = ("Name des Zahlungsempfängers", "Wer das Geld erhält, wenn das nicht du selbst bist."),
                ["BT-62"] = ("Name des Steuervertreters", "Der Name deines Steuervertreters."),
                ["BT-63"] = ("Umsatzsteuer-Identifikationsnummer des Steuervertreters", "Die USt-IdNr. des Steuervertreters mit Ländercode."),
                ["BT-64"] = ("Straße des Steuervertreters", "Straße und Hausnummer des Steuervertreters."),
                ["BT-66"] = ("Ort des Steuervertreters", "Der Ort des Steuervertreters."),
                ["BT-67"] = ("Postleitzahl des Steuervertreters", "Die Postleitzahl des Steuervertreters."),
                ["BT-69"] = ("Ländercode des Steuervertreters", "Das Land des Steuervertreters als Code."),
                ["BT-72"] = ("Liefer- oder Leistungsdatum", "Wann geliefert oder geleistet wurde."),
                ["BT-73"] = ("Beginn des Abrechnungszeitraums", "Der erste Tag des Zeitraums, für den die Rechnung gilt."),
                ["BT-74"] = ("Ende des Abrechnungszeitraums", "Der letzte Tag des Zeitraums, für den die Rechnung gilt."),
                ["BT-77"] = ("Ort der Lieferanschrift", "Der Ort, an den geliefert wurde."),
                ["BT-78"] = ("Postleitzahl der Lieferanschrift", "Die Postleitzahl der Lieferanschrift."),
                ["BT-80"] = ("Ländercode der Lieferanschrift", "Das Land der Lieferanschrift als Code."),
                ["BT-81"] = ("Zahlungsart", "Code der Zahlungsart, etwa 58 für SEPA-Überweisung."),
                ["BT-82"] = ("Zahlungsart (Text)", "Die Zahlungsart in Worten."),
                ["BT-83"] = ("Verwendungszweck", "Der Text, den der Kunde bei der Zahlung angeben soll."),
                ["BT-84"] = ("IBAN des Zahlungskontos", "Die IBAN des Kontos, auf das gezahlt werden soll."),
                ["BT-87"] = ("Kartennummer", "Nur die letzten vier Ziffern der Zahlungskarte."),
                ["BT-89"] = ("Mandatsreferenz", "Die Referenz des SEPA-Lastschriftmandats."),
                ["BT-90"] = ("Gläubiger-Identifikationsnummer", "Deine Gläubiger-ID für SEPA-Lastschriften."),
                ["BT-91"] = ("IBAN des belasteten Kontos", "Die IBAN des Kontos, das per Lastschrift belastet wird."),
                ["BT-97"] = ("Grund des Nachlasses", "Warum der Nachlass gewährt wird, als Text."),
                ["BT-98"] = ("Code des Nachlassgrunds", "Der Grund des Nachlasses als Code."),
                ["BT-104"] = ("Grund des Zuschlags", "Warum der Zuschlag berechnet wird, als Text."),
                ["BT-105"] = ("Code des Zuschlagsgrunds", "Der Grund des Zuschlags als Code."),
                ["BT-111"] = ("Umsatzsteuerbetrag in der Abrechnungswährung", "Die gesamte Umsatzsteuer in der Währung der Umsatzsteuer."),
                ["BT-120"] = ("Befreiungsgrund", "Warum keine Umsatzsteuer berechnet wird, als Text."),
                ["BT-121"] = ("Code des Befreiungsgrunds", "Der Befreiungsgrund als Code, etwa VATEX-EU-AE."),
                ["BT-122"] = ("Kennung des Belegs", "Nummer oder Name des beigefügten Belegs."),
                ["BT-124"] = ("Externe Adresse des Belegs", "Die Internetadresse, unter der der Beleg liegt (mit https://)."),
                ["BT-129"] = ("Menge", "Die berechnete Menge der Position."),
                ["BT-130"] = ("Einheit", "Die Einheit der Menge als Code, etwa H87 für Stück."),
                ["BT-134"] = ("Beginn des Positionszeitraums", "Der erste Tag des Zeitraums dieser Position."),
                ["BT-135"] = ("Ende des Positionszeitraums", "Der letzte Tag des Zeitraums dieser Position."),
                ["BT-139"] = ("Grund des Nachlasses der Position", "Warum der Nachlass auf die Position gewährt wird."),
                ["BT-140"] = ("Code des Nachlassgrunds der Position", "Der Grund des Positionsnachlasses als Code."),
                ["BT-144"] = ("Grund des Zuschlags der Position", "Warum der Zuschlag auf die Position berechnet wird."),
                ["BT-145"] = ("Code des Zuschlagsgrunds der Position", "Der Grund des Positionszuschlags als Code."),
                ["BT-153"] = ("Artikelname", "Die Bezeichnung des Artikels oder der Leistung."),
                ["BT-154"] = ("Artikelbeschreibung", "Eine Beschreibung des Artikels oder der Leistung."),
                ["BT-158"] = ("Artikelklassifizierung", "Der Code der Klassifizierung des Artikels."),
                ["BT-158-1"] = ("Schema der Artikelklassifizierung", "Das Schema der Klassifizierung als Code."),
                ["BT-160"] = ("Name des Artikelmerkmals", "Wie das Merkmal heißt, etwa Farbe."),
                ["BT-161"] = ("Wert des Artikelmerkmals", "Der Wert des Merkmals, etwa Blau."),
                ["BT-DEX-001"] = ("Art der Drittzahlung", "Wofür ein Dritter zahlt."),
                ["BT-DEX-002"] = ("Betrag der Drittzahlung", "Der Betrag, den ein Dritter zahlt."),
                ["BT-DEX-003"] = ("Beschreibung der Drittzahlung", "Eine Beschreibung der Drittzahlung."),
                ["BG-3"] = ("Vorausgegangene Rechnung", "Angaben zur Rechnung, auf die sich diese bezieht."),
                ["BG-4"] = ("Verkäufer", "Angaben zu deinem Unternehmen."),
                ["BG-5"] = ("Anschrift des Verkäufers", "Die Anschrift deines Unternehmens."),
                ["BG-6"] = ("Kontakt des Verkäufers", "Ansprechperson, Telefon und E-Mail."),
                ["BG-7"] = ("Käufer", "Angaben zu deinem Kunden."),
                ["BG-8"] = ("Anschrift des Käufers", "Die Anschrift deines Kunden."),
                ["BG-12"] = ("Anschrift des Steuervertreters", "Die Anschrift des Steuervertreters."),
                ["BG-14"] = ("Abrechnungszeitraum", "Der Zeitraum, für den die Rechnung gilt."),
                ["BG-16"] = ("Zahlungsanweisungen", "Wie bezahlt werden soll."),
                ["BG-17"] = ("Überweisung", "Kontoangaben für die Überweisung."),
                ["BG-18"] = ("Zahlungskarte", "Angaben zur Zahlungskarte."),
                ["BG-19"] = ("Lastschrift", "Angaben zum Lastschriftmandat."),
                ["BG-26"] = ("Positionszeitraum", "Der Zeitraum einer Position."),
            };

        /// <summary>
        /// This returns the dictionary's live key collection typed as IEnumerable, with BT and BG
        /// codes mixed together. Dictionary makes no promise about enumeration order, so callers
        /// that need the codes in the listed order, or sorted numerically, must sort them
        /// themselves. A plain string sort would put "BT-10" before "BT-2".
        /// </summary>
        public static IEnumerable<string> Felder => Tabelle.Keys;

        /// <summary>
        /// The lookup falls back to the code itself, so the result is always something printable
        /// for any non-null input. For example, Name("BT-1") yields "Rechnungsnummer", while
        /// Name("BT-999") yields "BT-999". Because of this fallback, a returned string never proves
        /// the code was known; use Bekannt for that. A null argument is not caught here:
        /// Dictionary.TryGetValue throws ArgumentNullException for a null key.
        /// </summary>
        public static string Name(string feld) => Tabelle.TryGetValue(feld, out var eintrag) ? eintrag.Name : feld;

        /// <summary>
        /// Unlike Name, the fallback here is null rather than the code, since there is no sensible
        /// help text to invent. Hilfe("BG-4") returns the sentence about the seller, but
        /// Hilfe("BG-99") returns null, so callers must check for null before showing or
        /// concatenating the result. A null argument throws ArgumentNullException from TryGetValue,
        /// just as in Name.
        /// </summary>
        public static string Hilfe(string feld) => Tabelle.TryGetValue(feld, out var eintrag) ? eintrag.Hilfe : null;

        // Ein Feld muss in der Tabelle stehen, bevor es einen Namen mit auf den Weg bekommt:
        // sonst wäre ein Tippfehler nicht von einer schlichten Lücke zu unterscheiden.
        public static bool Bekannt(string feld) => Tabelle.ContainsKey(feld);
    }
}
