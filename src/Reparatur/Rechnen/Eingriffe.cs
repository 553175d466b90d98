/*
 * Builds the edits the arithmetic check applies to a UBL or CII invoice file. Summenblock
 * recreates a missing CII summation block or a missing UBL TaxTotal from the target amounts in the
 * Rechenergebnis. Betrag overwrites a wrong amount in place or adds a missing one under its
 * parent. Gruppe adds a missing tax breakdown under the tax element. Each edit carries a German
 * message text, and a null result means the edit could not be built; GruppenElement, Mit and Q are
 * the shared helpers for the new element trees.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Xml.XPath;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Kern.Xsd;

namespace Talrolor.ERechnung.Reparatur.Rechnen
{
    /// <summary>
    /// Die Eingriffe der Rechenprüfung: Sie bilden die Änderungen an der Rechnungsdatei.
    /// </summary>
    public static class Eingriffe
    {
        /// <summary>
        /// Namespace URIs of UBL basic components, UBL aggregate components and CII reusable
        /// aggregates, used with Q to name new elements.
        /// </summary>
        private const string Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
        private const string Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        private const string Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";

        /// <summary>
        /// Ein fehlender Summenblock (CII) oder eine fehlende Umsatzsteuersumme (UBL) wird aus den
        /// Sollwerten neu angelegt.
        /// </summary>
        public static (Eingriff, string)? Summenblock(Rechenergebnis erg, Rechnungszahlen z,
            Einfuegeposition positionen, XmlKarte karte)
        {
            // A target value that is missing from erg.Soll becomes 0, so a field absent from the
            // result is written as a zero amount rather than causing a failure.
            decimal S(string bt) => erg.Soll.TryGetValue(bt, out var w) ? w : 0m;
            // In der CII: Der Summenblock fehlt, der Steuerblock ist da.
            if (!z.Ubl && z.Summenelement == null && z.Steuerelement != null)
            {
                var s = new NeuesElement(Q(Ram, "SpecifiedTradeSettlementHeaderMonetarySummation")) { };
                // The amounts are added in the order of these calls, starting with the line total
                // (BT-106).
                s.MitKind(new NeuesElement(Q(Ram, "LineTotalAmount"),
                    Rundung.Text(S("BT-106"))));
                // Zuschlags- und Abschlagssumme nur, wenn es Zuschläge bzw. Abschläge gibt.
                if (z.Abschlaege.Any(a => a.IstZuschlag))
                    s.MitKind(new NeuesElement(Q(Ram, "ChargeTotalAmount"),
                        Rundung.Text(S("BT-108"))));
                // Each total appears only if the file has at least one entry of its kind, so an
                // invoice with only allowances gets AllowanceTotalAmount but no ChargeTotalAmount.
                if (z.Abschlaege.Any(a => !a.IstZuschlag))
                    s.MitKind(new NeuesElement(Q(Ram, "AllowanceTotalAmount"),
                        Rundung.Text(S("BT-107"))));
                s.MitKind(new NeuesElement(Q(Ram, "TaxBasisTotalAmount"),
                    Rundung.Text(S("BT-109"))));
                // In CII only the tax total gets a currency attribute, with surrounding whitespace
                // trimmed from the currency.
                var ust = new NeuesElement(Q(Ram, "TaxTotalAmount"), Rundung.Text(S("BT-110")));
                if (z.Waehrung != null)
                    ust.MitAttribut(Waehrung, z.Waehrung.Trim());
                s.MitKind(ust);
                s.MitKind(new NeuesElement(Q(Ram, "GrandTotalAmount"),
                    Rundung.Text(S("BT-112"))));
                // The payable amount copies BT-112 because prepayment is not considered; for a
                // BT-112 of 119.00 both GrandTotalAmount and DuePayableAmount read 119.00.
                s.MitKind(new NeuesElement(Q(Ram, "DuePayableAmount"),
                    Rundung.Text(S("BT-112"))));
                // The tax element's path is the insertion target, and the second item of the tuple
                // is the readable report.
                return (Eingriff.ElementEinfuegen(z.Steuerelement.Knotenpfad, s, positionen,
                        "Summenblock angelegt"),
                    $"Summenblock fehlt, neu angelegt: Nettosumme {Rundung.Anzeige(S("BT-106"))}, " +
                    $"Umsatzsteuer {Rundung.Anzeige(S("BT-110"))}, Gesamtbetrag und Zahlbetrag " +
                    $"{Rundung.Anzeige(S("BT-112"))} (ohne Vorauszahlung)");
            }
            // In der UBL: TaxTotal der Wurzel fehlt.
            if (z.Ubl && z.Steuerelement == null && erg.Gruppen.Count > 0)
            {
                // The UBL case is reached only when groups exist, so the new TaxTotal always has
                // at least one TaxSubtotal.
                var t = new NeuesElement(Q(Cac, "TaxTotal"))
                    .MitKind(Mit(new NeuesElement(Q(Cbc, "TaxAmount"),
                        Rundung.Text(S("BT-110"))), z));
                // One TaxSubtotal per group, in the order of erg.Gruppen.
                foreach (var g in erg.Gruppen) t.MitKind(GruppenElement(g, z));
                // For a group in category S with rate 19 the report lists "S 19 % (Basis …)", and
                // a group without a rate lists only its category.
                return (Eingriff.ElementEinfuegen(karte.Wurzel.Knotenpfad, t, positionen,
                        "Umsatzsteuersumme angelegt"),
                    $"Umsatzsteuersumme fehlt, neu angelegt: {Rundung.Anzeige(S("BT-110"))} mit " +
                    string.Join(", ", erg.Gruppen.Select(g =>
                        $"{g.Kategorie}{(g.Satz is decimal a ? " " + a + " %" : "")} (Basis " +
                        Rundung.Anzeige(g.Basis) + ")")));
            }
            // The result is null when neither case applies, such as CII with a summation block
            // already present or UBL without tax groups.
            return null;
        }

        /// <summary>Ein fehlender oder falscher Betrag. Die Umsatzsteuerkategorie lässt er unangetastet.</summary>
        public static Eingriff Betrag(Korrektur w, Rechnungszahlen z, Einfuegeposition positionen)
        {
            // The new value is rounded once and used for both the XML text and the message.
            var wert = Rundung.Text(w.Neu);
            // The message reads "eingetragen: X" for an insertion and "geändert: old → X" for a
            // change.
            var melde = RechenStrategie.Name(w.Feld) + " " +
                (w.Einfuegen ? "eingetragen: " : "geändert: " + w.Ziel.Text + " → ") + wert;
            // An existing element is rewritten in place; only a missing element leads to an
            // insertion.
            if (w.Ziel.Element != null)
                return Eingriff.WertSetzen(w.Ziel.Element.Knotenpfad, wert, melde);
            // Ein fehlender Betrag wird im Elternelement neu eingetragen.
            if (w.Ziel.Eltern == null) return null;
            // If the parent is also missing the method returns null, so callers must handle a null
            // edit.
            var ergänzt = new NeuesElement(w.Ziel.Name, wert);
            // In der UBL und bei der Umsatzsteuersumme gehört die Währung an den Betrag.
            if (z.Ubl || w.Ziel.Name.Name == "TaxTotalAmount")
            {
                if (z.Waehrung != null)
                    ergänzt.MitAttribut(Waehrung, z.Waehrung);
            }
            return Eingriff.ElementEinfuegen(w.Ziel.Eltern.Knotenpfad, ergänzt, positionen, melde);
        }

        /// <summary>
        /// Der Ausnahmegrund-Code zur Umsatzsteuerkategorie, oder null, wenn es keinen gibt.
        /// </summary>
        public static string VatexFuer(string kategorie) =>
            Vatex.TryGetValue(kategorie, out var grund) ? grund : null;

        /// <summary>
        /// Die Ausnahmegrund-Codes je Umsatzsteuerkategorie.
        /// </summary>
        private static readonly Dictionary<string, string> Vatex =
            new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["AE"] = "VATEX-EU-AE", ["K"] = "VATEX-EU-IC", ["G"] = "VATEX-EU-G", ["O"] = "VATEX-EU-O",
        };

        /// <summary>
        /// Eine fehlende Steueraufschlüsselung. Sie wird am Steuerblock ergänzt.
        /// </summary>
        public static Eingriff Gruppe(NeueGruppe g, Rechnungszahlen z, Einfuegeposition positionen)
        {
            // Without a tax block there is nowhere to attach the breakdown, so null is returned.
            if (z.Steuerelement == null) return null;
            return Eingriff.ElementEinfuegen(z.Steuerelement.Knotenpfad, GruppenElement(g, z), positionen,
                $"Steueraufschlüsselung {g.Kategorie} ergänzt: Basis {Rundung.Text(g.Basis)}, " +
                $"Steuer {Rundung.Text(g.Steuer)}");
        }

        // Das Element einer Steueraufschlüsselung, mit Ausnahmegrund-Code, wo die Kategorie einen hat.
        private static NeuesElement GruppenElement(NeueGruppe g, Rechnungszahlen z)
        {
            // Only AE, K, G and O have a code, matched exactly by case, so "K" gives VATEX-EU-IC
            // and "S" gives null. A null category would make the dictionary lookup throw.
            var begründung = VatexFuer(g.Kategorie);
            // Der Satz in invarianter Schreibweise.
            string satz = g.Satz is decimal s ? s.ToString(CultureInfo.InvariantCulture) : null;
            // The format of the file decides between the UBL and CII forms. Both use the same
            // rounding for amounts and the invariant culture for the rate, so 7.5 is written as
            // "7.5" under any culture.
            if (z.Ubl)
            {
                // Die UBL-Form der Steueraufschlüsselung.
                var zeile = new NeuesElement(Q(Cac, "TaxCategory"))
                    .MitKind(new NeuesElement(Q(Cbc, "ID"), g.Kategorie));
                // Percent and the exemption code are left out when there is no rate or no code,
                // and the ID, Percent, code, TaxScheme order is kept.
                if (satz != null) zeile.MitKind(new NeuesElement(Q(Cbc, "Percent"), satz));
                if (begründung != null) zeile.MitKind(new NeuesElement(Q(Cbc, "TaxExemptionReasonCode"), begründung));
                zeile.MitKind(new NeuesElement(Q(Cac, "TaxScheme")).MitKind(new NeuesElement(Q(Cbc, "ID"), "VAT")));
                // Both UBL amounts get the currency attribute, while the CII form below adds none.
                return new NeuesElement(Q(Cac, "TaxSubtotal"))
                    .MitKind(Mit(new NeuesElement(Q(Cbc, "TaxableAmount"), Rundung.Text(g.Basis)), z))
                    .MitKind(Mit(new NeuesElement(Q(Cbc, "TaxAmount"), Rundung.Text(g.Steuer)), z))
                    .MitKind(zeile);
            }
            // Dieselbe Steueraufschlüsselung in der CII-Form.
            var steuerCii = new NeuesElement(Q(Ram, "ApplicableTradeTax"))
                .MitKind(new NeuesElement(Q(Ram, "CalculatedAmount"), Rundung.Text(g.Steuer)))
                .MitKind(new NeuesElement(Q(Ram, "TypeCode"), "VAT"))
                .MitKind(new NeuesElement(Q(Ram, "BasisAmount"), Rundung.Text(g.Basis)))
                .MitKind(new NeuesElement(Q(Ram, "CategoryCode"), g.Kategorie));
            // The exemption code comes after CategoryCode and before the rate, following the order
            // of the MitKind calls.
            if (begründung != null)
                steuerCii.MitKind(new NeuesElement(Q(Ram, "ExemptionReasonCode"), begründung));
            if (satz != null)
                steuerCii.MitKind(new NeuesElement(Q(Ram, "RateApplicablePercent"), satz));
            return steuerCii;
        }

        /// <summary>Trägt die Währung des Belegs an ein geldbetragtes Element ein.</summary>
        private static NeuesElement Mit(NeuesElement e, Rechnungszahlen z) =>
            z.Waehrung != null ? e.MitAttribut(Waehrung, z.Waehrung) : e;

        /// <summary>
        /// Das Währungsattribut der Beträge.
        /// </summary>
        private static readonly XmlQualifiedName Waehrung = new XmlQualifiedName("currencyID");

        /// <summary>
        /// The parameters are namespace first and local name second, the reverse of the
        /// XmlQualifiedName constructor.
        /// </summary>
        public static XmlQualifiedName Q(string ns, string lokal) => new XmlQualifiedName(lokal, ns);
    }
}
