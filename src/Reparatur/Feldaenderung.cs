/*
 * Reports repair changes in plain language and carries the user's answers and the outcome of a
 * repair. A Feldaenderung renders one change as text, and Feldtabelle supplies its business-term
 * number and readable label from the element's chain of local names. Feldtabelle also decides
 * which elements count as amount-like, from a fixed suffix table, a name pattern and a few parent
 * rules. Reparaturantworten gathers accepted preliminary steps, confirmed proposals or
 * alternatives, and entered field values through chained calls that each return the same instance.
 * Reparaturergebnis bundles the new bytes, the change list and the check run after the repair, and
 * derives the remaining non-info findings from that check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Reparatur.Nachtragen;

namespace Talrolor.ERechnung.Reparatur
{
    /// <summary>
    /// Eine namentliche Änderung: WELCHES Element ist WIE geändert worden, in Klartext.
    /// </summary>
    public sealed class Feldaenderung
    {
        /// <summary>
        /// Removal and reordering print only the label; every other kind prints the old and the new
        /// value.
        /// </summary>
        public Aenderungsart Art { get; }
        public string Bt { get; }
        public string Bezeichnung { get; }
        public string Alt { get; }
        public string Neu { get; }
        public string Knotenpfad { get; }
        /// <summary>
        /// Marks changes to amounts, tax categories, currencies and similar values, as judged by
        /// Feldtabelle.Betragsartig.
        /// </summary>
        public bool Betragsartig { get; }

        internal Feldaenderung(Aenderungsart art, string bt, string bezeichnung, string alt,
                               string neu, string knotenpfad, bool betragsartig)
        {
            Art = art; Bt = bt; Bezeichnung = bezeichnung; Alt = alt; Neu = neu;
            Knotenpfad = knotenpfad; Betragsartig = betragsartig;
        }

        /// <summary>
        /// A missing or empty side prints as a dash, so a value set for the first time reads, for
        /// example, "Währung (BT-5): – → EUR".
        /// </summary>
        public string Text => Bezeichnung
            + (Art == Aenderungsart.ElementEntfernt ? " entfernt"
             : Art == Aenderungsart.Verschoben ? " umsortiert"
             : ": " + (string.IsNullOrEmpty(Alt) ? "–" : Kurz(Alt)) + " → " + (string.IsNullOrEmpty(Neu) ? "–" : Kurz(Neu)));

        private static string Kurz(string s)
        {
            // Runs of whitespace, including line breaks from indented XML, collapse to one space
            // first, so the length check counts visible text.
            s = Regex.Replace(s, @"\s+", " ").Trim();
            // A 100-character value becomes its first 77 characters plus "…", which is 78
            // characters; up to 80 characters stay whole.
            return s.Length <= 80 ? s : s.Substring(0, 77) + "…";
        }

        public override string ToString() => Text;
    }

    /// <summary>
    /// Der BUSINESS TERM und sein Klartextname je Element.
    /// </summary>
    internal static class Feldtabelle
    {
        /// <summary>Das Element ist betragsartig.</summary>
        public static bool Betragsartig(string lokal, string eltern)
        {
            // An ID counts only as a tax category code, so invoice numbers and party IDs are never
            // treated as amount-like.
            if (lokal == "ID") return eltern == "TaxCategory" || eltern == "ClassifiedTaxCategory"
                                   || eltern == "CategoryTradeTax";
            // Only the CII document type code counts here; longer names such as InvoiceTypeCode
            // reach the suffix pattern below and match through its TypeCode ending.
            if (lokal == "TypeCode") return eltern == "ExchangedDocument";
            if (lokal == "currencyID") return true;   // currencyCode je Geldgröße
            // Suffix test on the local name, for example PayableAmount and BilledQuantity match,
            // PartyName does not.
            return RxBetrag.IsMatch(lokal);
        }

        /// <summary>Enthält die Anordnung ein betragsartiges Element?</summary>
        public static bool EnthaeltBetrag(string xml)
        {
            // Null or empty markup has no elements and so nothing amount-like.
            if (string.IsNullOrEmpty(xml)) return false;
            // Only opening tags match, because a closing tag's "/" cannot start a name;
            // "<cbc:PayableAmount currencyID=…>" yields PayableAmount, which is amount-like.
            foreach (Match m in RxTag.Matches(xml))
            {
                // No parent is known here, so a bare ID or TypeCode would test false in
                // Betragsartig anyway; tax category containers are caught instead by the pattern
                // after the loop.
                string lokal = m.Groups[1].Value;
                if (lokal == "TypeCode" || lokal == "ID") continue;   // Artcode/Codeliste, nicht Geld
                if (Betragsartig(lokal, null)) return true;
            }
            // Steuerkategorien zählen zum Betragsartigen.
            return Regex.IsMatch(xml, @"<(?:\w+:)?(TaxCategory|ClassifiedTaxCategory|CategoryTradeTax)[\s>]");
        }

        /// <summary>Die lokalen Namen der Schritte eines Knotenpfads.</summary>
        public static List<string> Namen(string knotenpfad)
            => Regex.Matches(knotenpfad, @"(?:Q\{[^}]*\})?([A-Za-z_][\w.-]*)\[\d+\]")
                    .Cast<Match>()
                    .Select(m => m.Groups[1].Value)
                    .ToList();

        /// <summary>
        /// Der BT zum Pfad; null bei einem Element außerhalb der Tabelle.
        /// 
        /// Gruppen werden als Ganzes beschrieben ("BT-92 / BT-99"), nicht auf ein Element reduziert.
        /// </summary>
        public static string Bt(IReadOnlyList<string> namen, XmlKarte karte, KartenElement element, bool ubl)
        {
            // Namespaces are already stripped, so UBL and CII paths are matched by local names
            // alone, for example "Invoice/LegalMonetaryTotal/PayableAmount".
            string pfad = string.Join("/", namen);
            // The first matching entry wins, so table order matters where suffixes overlap.
            foreach (var par in Tabelle)
            {
                // The "/" in front keeps a suffix from matching inside a longer name; the example
                // path ends in "/LegalMonetaryTotal/PayableAmount" and yields BT-115.
                if (pfad == par.Item1 || pfad.EndsWith("/" + par.Item1, StringComparison.Ordinal)) return par.Item2;
            }
            // Nachlass/Zuschlag: der Eltern-Container entscheidet die Nummer.
            if (namen.Count >= 2 && (namen[namen.Count - 2] == "AllowanceCharge"
                                  || namen[namen.Count - 2] == "SpecifiedTradeAllowanceCharge"))
            {
                // Rechnungs-/Gutschriftszeile vs. Kopf
                bool zeile = namen.Contains("InvoiceLine") || namen.Contains("CreditNoteLine")
                             || namen.Contains("IncludedSupplyChainTradeLineItem");
                // The path Invoice/InvoiceLine/AllowanceCharge/Amount is a line allowance or
                // charge, so it yields "BT-136 / BT-141"; any other last name falls through to the
                // element lookup.
                switch (namen[namen.Count - 1])
                {
                    case "Amount": case "ActualAmount": return zeile ? "BT-136 / BT-141" : "BT-92 / BT-99";
                    case "BaseAmount": case "BasisAmount": return zeile ? "BT-137 / BT-142" : "BT-93 / BT-100";
                    case "MultiplierFactorNumeric": case "CalculationPercent": return zeile ? "BT-138 / BT-143" : "BT-94 / BT-101";
                }
            }
            // Sonst entscheiden die Feldpfade am Element.
            if (element != null) return BtPfade.FeldAn(karte, element, ubl, BtPfade.Felder);

            // With no table hit, no allowance or charge parent and no element, the element stays
            // without a business term.
            return null;
        }

        /// <summary>Der Klartextname eines Elements, mit BT sofern bekannt.</summary>
        public static string Bezeichnung(string bt, string lokal)
        {
            // Precedence: fixed label first, then a label derived from the first business term of
            // a group, and last the bare local name.
            string text;
            // Fixed labels win even when a business term is known; currencyID with BT-5 gives
            // "Währung (BT-5)".
            if (Lesbar.TryGetValue(lokal, out text)) return text + (bt != null ? " (" + bt + ")" : "");
            // Without a business term only the local name remains, for example "Angabe PartyName".
            if (bt == null) return "Angabe " + lokal;

            // For a group such as "BT-92 / BT-99" the name is looked up for BT-92 alone, but the
            // full group is still shown in parentheses.
            string erster = bt.Split('/')[0].Trim();
            if (BtNamen.Bekannt(erster)) return BtNamen.Name(erster) + " (" + bt + ")";
            // A name that differs from the number itself counts as found; a "(BT-92)" inside it is
            // widened to "(BT-92 / BT-99)" when the term is a group.
            string name = Rechnen.RechenStrategie.Name(erster);
            if (name != erster)
                return bt.Contains("/") ? name.Replace("(" + erster + ")", "(" + bt + ")") : name;
            return "Angabe " + lokal + " (" + bt + ")";
        }

        // Lokale Namen betragsartiger Elemente.
        private static readonly Regex RxBetrag = new Regex(
            @"(Amount|Quantity|Percent|Price|Rate|Numeric|Indicator|CategoryCode|CurrencyCode|TypeCode)$",
            RegexOptions.CultureInvariant);

        // Öffnende Tags; Gruppe 1 ist der lokale Name.
        private static readonly Regex RxTag = new Regex(
            @"<(?:[A-Za-z_][\w.-]*:)?([A-Za-z_][\w.-]*)[\s/>]", RegexOptions.CultureInvariant);

        // (Pfad-Suffix → BT); der erste Treffer gilt.
        private static readonly (string, string)[] Tabelle =
        {
            ("LegalMonetaryTotal/LineExtensionAmount", "BT-106"),
            ("LegalMonetaryTotal/AllowanceTotalAmount", "BT-107"),
            ("LegalMonetaryTotal/ChargeTotalAmount", "BT-108"),
            ("LegalMonetaryTotal/TaxExclusiveAmount", "BT-109"),
            ("LegalMonetaryTotal/TaxInclusiveAmount", "BT-112"),
            ("LegalMonetaryTotal/PrepaidAmount", "BT-113"),
            ("LegalMonetaryTotal/PayableRoundingAmount", "BT-114"),
            ("LegalMonetaryTotal/PayableAmount", "BT-115"),
            ("TaxSubtotal/TaxableAmount", "BT-116"),
            ("TaxSubtotal/TaxAmount", "BT-117"),
            ("TaxSubtotal/TaxCategory/ID", "BT-118"),
            ("TaxSubtotal/TaxCategory/Percent", "BT-119"),
            ("TaxTotal/TaxAmount", "BT-110"),
            ("InvoiceLine/LineExtensionAmount", "BT-131"),
            ("CreditNoteLine/LineExtensionAmount", "BT-131"),
            ("InvoiceLine/InvoicedQuantity", "BT-129"),
            ("CreditNoteLine/CreditedQuantity", "BT-129"),
            ("Price/PriceAmount", "BT-146"),
            ("ClassifiedTaxCategory/ID", "BT-151"),
            ("ClassifiedTaxCategory/Percent", "BT-152"),
            ("Invoice/DocumentCurrencyCode", "BT-5"),
            ("CreditNote/DocumentCurrencyCode", "BT-5"),
            ("Invoice/TaxCurrencyCode", "BT-6"),
            // cii
            ("SpecifiedTradeSettlementHeaderMonetarySummation/LineTotalAmount", "BT-106"),
            ("SpecifiedTradeSettlementHeaderMonetarySummation/AllowanceTotalAmount", "BT-107"),
            ("SpecifiedTradeSettlementHeaderMonetarySummation/ChargeTotalAmount", "BT-108"),
            ("SpecifiedTradeSettlementHeaderMonetarySummation/TaxBasisTotalAmount", "BT-109"),
            ("SpecifiedTradeSettlementHeaderMonetarySummation/TaxTotalAmount", "BT-110"),
            ("SpecifiedTradeSettlementHeaderMonetarySummation/GrandTotalAmount", "BT-112"),
            ("SpecifiedTradeSettlementHeaderMonetarySummation/TotalPrepaidAmount", "BT-113"),
            ("SpecifiedTradeSettlementHeaderMonetarySummation/RoundingAmount", "BT-114"),
            ("SpecifiedTradeSettlementHeaderMonetarySummation/DuePayableAmount", "BT-115"),
            ("ApplicableHeaderTradeSettlement/ApplicableTradeTax/BasisAmount", "BT-116"),
            ("ApplicableHeaderTradeSettlement/ApplicableTradeTax/CalculatedAmount", "BT-117"),
            ("ApplicableHeaderTradeSettlement/ApplicableTradeTax/CategoryCode", "BT-118"),
            ("ApplicableHeaderTradeSettlement/ApplicableTradeTax/RateApplicablePercent", "BT-119"),
            ("SpecifiedTradeSettlementLineMonetarySummation/LineTotalAmount", "BT-131"),
            ("SpecifiedLineTradeDelivery/BilledQuantity", "BT-129"),
            ("NetPriceProductTradePrice/ChargeAmount", "BT-146"),
            ("SpecifiedLineTradeSettlement/ApplicableTradeTax/CategoryCode", "BT-151"),
            ("SpecifiedLineTradeSettlement/ApplicableTradeTax/RateApplicablePercent", "BT-152"),
            ("ApplicableHeaderTradeSettlement/InvoiceCurrencyCode", "BT-5"),
            ("ApplicableHeaderTradeSettlement/TaxCurrencyCode", "BT-6"),
            ("Invoice/InvoiceTypeCode", "BT-3"),
            ("CreditNote/CreditNoteTypeCode", "BT-3"),
            ("ExchangedDocument/TypeCode", "BT-3"),
        };

        /// <summary>
        /// Lokaler Name oder Attribut → fester Klartext.
        /// </summary>
        private static readonly Dictionary<string, string> Lesbar = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["ChargeIndicator"] = "Art des Abschlags (true = Zuschlag, false = Nachlass)",
            ["Indicator"] = "Art des Abschlags (true = Zuschlag, false = Nachlass)",
            ["currencyID"] = "Währung",
            ["unitCode"] = "Einheit",
            ["MultiplierFactorNumeric"] = "Prozentsatz des Abschlags",
        };
    }

    /// <summary>
    /// Die Antworten des Nutzers auf die Rückfragen.
    /// </summary>
    public sealed class Reparaturantworten
    {
        /// <summary>
        /// Preliminary steps the user accepted, compared by reference as Vorschlag defines
        /// equality.
        /// </summary>
        private readonly HashSet<Vorschlag> vorstufen = new HashSet<Vorschlag>();
        /// <summary>
        /// A null value means the proposal was confirmed with its own operations; otherwise it
        /// holds the chosen alternative.
        /// </summary>
        private readonly Dictionary<Vorschlag, Alternative> bestaetigt = new Dictionary<Vorschlag, Alternative>();
        /// <summary>
        /// Entered field values; keys compare ordinally, so case differences make separate entries.
        /// </summary>
        private readonly Dictionary<string, string> angaben = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Starting point when the user answered nothing; every further call adds to the same
        /// instance.
        /// </summary>
        public static Reparaturantworten Keine() => new Reparaturantworten();

        /// <summary>Ob eine vorhandene Signatur überschrieben werden darf.</summary>
        public bool SignaturUeberschreiben { get; set; }

        /// <summary>Die erfassten Angabewerte.</summary>
        public IReadOnlyDictionary<string, string> Angaben => angaben;

        /// <summary>Eine vorgeschlagene Vorstufe annehmen.</summary>
        public Reparaturantworten Vorstufe(Vorschlag vorstufe)
        {
            if (vorstufe == null) throw new ArgumentNullException("vorstufe");
            // Only proposals flagged as preliminary steps may be accepted here; others fail at
            // once instead of being ignored.
            if (!vorstufe.Vorstufe)
                throw new ArgumentException("Der Vorschlag ist keine Vorstufe.", "vorstufe");
            // Accepting the same step twice leaves one entry, since the set ignores duplicates.
            vorstufen.Add(vorstufe);
            return this;
        }

        /// <summary>Einen Vorschlag mit seinen eigenen Eingriffen bestätigen.</summary>
        public Reparaturantworten Bestaetige(Vorschlag vorschlag)
        {
            if (vorschlag == null) throw new ArgumentNullException("vorschlag");
            // A proposal without operations can only be confirmed through Waehle with one of its
            // alternatives.
            if (vorschlag.Operationen.Count == 0)
                throw new ArgumentException("Der Vorschlag hat keine Eingriffe; bitte eine Alternative wählen.", "vorschlag");
            // Bestaetige and Waehle write the same dictionary entry, so the later call for a
            // proposal replaces the earlier choice.
            bestaetigt[vorschlag] = null;
            return this;
        }

        /// <summary>Eine konkrete Alternative bestätigen.</summary>
        public Reparaturantworten Waehle(Vorschlag vorschlag, Alternative alternative)
        {
            if (vorschlag == null) throw new ArgumentNullException("vorschlag");
            if (alternative == null) throw new ArgumentNullException("alternative");
            // The alternative must belong to this proposal's own list, which stops a choice from
            // one proposal being applied to another.
            if (!vorschlag.Alternativen.Contains(alternative))
                throw new ArgumentException("Die Alternative gehört nicht zu diesem Vorschlag.", "alternative");
            bestaetigt[vorschlag] = alternative;
            return this;
        }

        /// <summary>Einen Angabewert setzen; leer entfernt.</summary>
        public Reparaturantworten Angabe(string schluessel, string wert)
        {
            if (schluessel == null) throw new ArgumentNullException("schluessel");
            // Blank input counts as withdrawing the value: "  " deletes an earlier entry rather
            // than storing spaces.
            if (string.IsNullOrWhiteSpace(wert)) angaben.Remove(schluessel);
            else angaben[schluessel] = wert;
            return this;
        }

        /// <summary>Das Überschreiben der Signatur erlauben.</summary>
        public Reparaturantworten MitSignaturUeberschreiben() { SignaturUeberschreiben = true; return this; }

        /// <summary>
        /// Tells whether a preliminary step was accepted through Vorstufe.
        /// </summary>
        public bool IstGewaehlt(Vorschlag vorstufe) => vorstufen.Contains(vorstufe);
        /// <summary>
        /// True with a null alternative means confirmed with the proposal's own operations; false
        /// means not confirmed at all.
        /// </summary>
        public bool IstBestaetigt(Vorschlag vorschlag, out Alternative alternative) =>
            bestaetigt.TryGetValue(vorschlag, out alternative);
    }

    /// <summary>
    /// Ergebnis der Reparatur: die neuen Dokumente, die Änderungen und die Prüfung danach.
    /// </summary>
    public sealed class Reparaturergebnis
    {
        public byte[] NeueXmlBytes { get; }

        /// <summary>Null bei reinen XML-Reparaturen – die XML ist dann das Dokument.</summary>
        public byte[] NeuePdfBytes { get; }

        /// <summary>
        /// When a PDF was produced it is the document to hand out; otherwise the XML bytes are the
        /// whole file.
        /// </summary>
        public byte[] NeueDateiBytes => NeuePdfBytes ?? NeueXmlBytes;

        /// <summary>Die Änderungsliste vorher/nachher.</summary>
        public Aenderungsliste Aenderungen { get; }

        /// <summary>Die Prüfung NACH der Reparatur.</summary>
        public Pruefergebnis Danach { get; }

        /// <summary>Die Folgerunde, falls es eine gibt.</summary>
        public Reparaturplan Folgeplan { get; internal set; }

        /// <summary>
        /// Ist die neue Rechnung nach der Prüfung gültig (höchstens mit Hinweisen) und ohne Fehler?
        /// </summary>
        public bool Gueltig =>
            Danach != null && Danach.Pruefbar
            && (Danach.Ergebnis == "gueltig" || Danach.Ergebnis == "gueltig_hinweise")
            && !Danach.Befunde.Any(b => b.Schwere == Schwere.Fehler);

        /// <summary>Der Ausgangstext vor den Textänderungen.</summary>
        public string Ausgangstext { get; }
        /// <summary>Die angewendeten Textänderungen (in Anwendungsreihenfolge).</summary>
        public IReadOnlyList<Aenderung> Textaenderungen { get; }

        internal Reparaturergebnis(byte[] xml, byte[] pdf, Aenderungsliste aenderungen,
                                   Pruefergebnis danach, bool erfolgreich, string meldung,
                                   int durchlaeufe, int zurueckgenommen, bool nurWarnungen,
                                   string ausgangstext = null,
                                   IReadOnlyList<Aenderung> textaenderungen = null)
        {
            // A missing list of text changes becomes an empty list, so callers can iterate without
            // a null check; a missing check result likewise leaves no remaining findings.
            Ausgangstext = ausgangstext;
            Textaenderungen = textaenderungen ?? new List<Aenderung>();
            NeueXmlBytes = xml;
            NeuePdfBytes = pdf;
            Aenderungen = aenderungen;
            Danach = danach;
            // Info-Befunde zählen nicht zu den verbleibenden.
            VerbleibendeBefunde = danach == null ? new List<Befund>()
                : danach.Befunde.Where(b => b.Schwere != Schwere.Info).ToList();
            Erfolgreich = erfolgreich;
            Meldung = meldung;
            Durchlaeufe = durchlaeufe;
            Zurueckgenommen = zurueckgenommen;
            NurWarnungen = nurWarnungen;
        }

        public IReadOnlyList<Befund> VerbleibendeBefunde { get; }

        /// <summary>
        /// Set by the caller and not derived here, so it can differ from Gueltig, which reads only
        /// the later check.
        /// </summary>
        public bool Erfolgreich { get; }
        /// <summary>Warum die Reparatur endete.</summary>
        public string Meldung { get; }
        /// <summary>
        /// Number of passes the repair ran, as passed in by the caller.
        /// </summary>
        public int Durchlaeufe { get; }
        /// <summary>
        /// Number of changes that were undone, as passed in by the caller.
        /// </summary>
        public int Zurueckgenommen { get; }

        /// <summary>Nur verbleibende Warnungen.</summary>
        public bool NurWarnungen { get; }

        /// <summary>
        /// Reads, for example, "erfolgreich, 3 Änderungen, 2 Durchläufe, 0 zurückgenommen, danach
        /// gueltig"; a missing check prints a dash.
        /// </summary>
        public override string ToString() => (Erfolgreich ? "erfolgreich" : "nicht erfolgreich: " + Meldung)
            + ", " + Aenderungen.Anzahl + " Änderungen, " + Durchlaeufe + " Durchläufe, "
            + Zurueckgenommen + " zurückgenommen, danach " + (Danach?.Ergebnis ?? "–");
    }
}
