/*
 * Reads the amounts, lines, allowances and tax groups of a UBL or CII invoice from an XmlKarte,
 * once, in the constructor. The root namespace decides the format. LiesUbl or LiesCii then fill
 * Positionen, Abschlaege and Gruppen. The constructor locates the totals block, currency and tax
 * block, and keys each document total by its BT code in Summen. PruefeEindeutig runs last because
 * it reads the filled lists. The helpers K, T and Z return null for missing or empty elements, so
 * lookup chains tolerate absent parents.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Talrolor.ERechnung.Kern;

namespace Talrolor.ERechnung.Reparatur.Rechnen
{
    /// <summary>
    /// Die Rechnungsbeträge einer Rechnung <b>nach der Reparatur</b>, in datei-flachen
    /// Karten den Geschäftsbegriffen des Unterbaus zugeordnet und ohne erneutes Lesen.
    /// </summary>
    public sealed class Rechnungszahlen
    {
        /// <summary>
        /// Namespace for the UBL field names built in the constructor and readers; each Betrag gets
        /// the qualified name of its field in the detected format.
        /// </summary>
        private const string Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
        private const string Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
        /// <summary>
        /// Set from the root namespace; false means every lookup follows the CII paths.
        /// </summary>
        public bool Ubl { get; }
        public string Waehrung { get; }
        public List<Position> Positionen { get; }
        public List<Abschlag> Abschlaege { get; }
        public List<Steuergruppe> Gruppen { get; }
        /// <summary>
        /// Null when the document has no totals block; every tb call then finds no element.
        /// </summary>
        public KartenElement Summenelement { get; }
        /// <summary>
        /// For UBL, the TaxTotal chosen by SteuerTotal; for CII, the header settlement element.
        /// </summary>
        public KartenElement Steuerelement { get; }
        public Dictionary<string, Betrag> Summen { get; }

        /// <summary>Die zulässigen Codes der Umsatzsteuerkategorie.</summary>
        public static readonly IReadOnlyCollection<string> Kategorien =
            new HashSet<string>(new[] { "S", "Z", "E", "AE", "K", "G", "O", "L", "M", "B" }, StringComparer.Ordinal);

        /// <summary>Ob der Indikator eines Abschlags genau <c>true</c> oder <c>false</c> lautet.</summary>
        internal static bool IndikatorGueltig(Abschlag a) => a.Indikator == "true" || a.Indikator == "false";

        /// <summary>
        /// True only when the category check holds for every line, every line allowance, every
        /// document allowance and every tax group, and every indicator passes IndikatorGueltig; with no entries
        /// at all it is true.
        /// </summary>
        bool AlleKategorienErfuellen(Func<string, bool> kat) =>
            Positionen.All(p => kat(p.Kategorie) && p.Abschlaege.All(IndikatorGueltig))
            && Abschlaege.All(a => kat(a.Kategorie) && IndikatorGueltig(a))
            && Gruppen.All(g => kat(g.Kategorie));

        /// <summary>
        /// True only if every category checked by AlleKategorienErfuellen is present and a known
        /// code, and every indicator is valid.
        /// </summary>
        public bool Eindeutig { get; private set; }

        /// <summary>
        /// Like Eindeutig, but a missing or blank category passes; only a present, unknown code or
        /// a bad indicator makes it false.
        /// </summary>
        public bool OhneUngueltigeCodes { get; private set; }

        void PruefeEindeutig()
        {
            // A blank category fails here because it is not in Kategorien, while the next line
            // lets it pass.
            Eindeutig = AlleKategorienErfuellen(k => k != null && Kategorien.Contains(k));
            OhneUngueltigeCodes = AlleKategorienErfuellen(k => string.IsNullOrWhiteSpace(k) || Kategorien.Contains(k));
        }

        /// <summary>
        /// Accepts only an optional sign and a point as decimal separator, after trimming. "-12.50"
        /// gives -12.50, while "1,5", "1e3" and null give null.
        /// </summary>
        public static decimal? Zahl(string text) =>
            text != null && decimal.TryParse(text.Trim(),
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var z)
                ? z : (decimal?)null;

        /// <summary>
        /// Returns the first child with that local name; a null parent yields null, so chained
        /// paths never throw.
        /// </summary>
        static KartenElement K(KartenElement e, string lokal) =>
            e?.Kinder.FirstOrDefault(x => x.Lokal == lokal);

        /// <summary>
        /// Walks the path one step at a time. Once a step finds nothing, e stays null to the end.
        /// </summary>
        static KartenElement K(KartenElement e, params string[] pfad)
        {
            foreach (var c in pfad) e = K(e, c);
            return e;
        }

        /// <summary>Der Betragsinhalt eines Feldes: entschlüsselt, ohne Rand; <c>null</c>, wenn das Feld fehlt.</summary>
        public static string Wert(XmlKarte k, KartenElement e) =>
            e == null ? null : e.Leer ? "" : XmlZeichen.Entschluessele(k.Inhalt(e), false).Trim();

        /// <summary>
        /// Unlike Wert, an empty element also gives null, so Z treats empty and missing alike.
        /// </summary>
        static string T(XmlKarte k, KartenElement e) =>
            e != null && !e.Leer ? Wert(k, e) : null;

        static decimal? Z(XmlKarte k, KartenElement e) => Zahl(T(k, e));

        /// <summary>
        /// Removes all whitespace from the raw content, so elements that differ only in layout get
        /// the same fingerprint.
        /// </summary>
        internal static string Abdruck(XmlKarte k, KartenElement e) =>
            e.Leer ? "" : Regex.Replace(k.Inhalt(e), @"\s+", "");

        /// <param name="karte">Die bereinigte Fassung der Rechnung.</param>
        public Rechnungszahlen(XmlKarte karte)
        {
            Positionen = new List<Position>();
            Abschlaege = new List<Abschlag>();
            Gruppen = new List<Steuergruppe>();
            Summen = new Dictionary<string, Betrag>(StringComparer.Ordinal);

            var w = karte.Wurzel;
            // Any namespace outside the UBL prefix is read as CII.
            Ubl = w.Ns.StartsWith("urn:oasis:names:specification:ubl:", StringComparison.Ordinal);
            if (Ubl)
                LiesUbl(karte, w);
            else
                LiesCii(karte, w);

            Summenelement = Ubl
                ? K(w, "LegalMonetaryTotal")
                : K(w, "SupplyChainTradeTransaction", "ApplicableHeaderTradeSettlement", "SpecifiedTradeSettlementHeaderMonetarySummation");
            Waehrung = Ubl
                ? T(karte, K(w, "DocumentCurrencyCode"))
                : T(karte, K(w, "SupplyChainTradeTransaction", "ApplicableHeaderTradeSettlement", "InvoiceCurrencyCode"));
            Steuerelement = Ubl ? SteuerTotal(karte, w) : K(w, "SupplyChainTradeTransaction", "ApplicableHeaderTradeSettlement");

            // Builds one Summen entry. In CII, BT-110 is chosen by TaxTotalCii among several
            // TaxTotalAmount elements. Other totals take the named child of Summenelement, and the
            // parent defaults to Summenelement.
            void tb(string bt, string ubl, string cii, KartenElement eltern = null, KartenElement element = null)
            {
                var name = Ubl ? ubl : cii;
                var e = element ?? (!Ubl && bt == "BT-110" ? TaxTotalCii(karte, Summenelement) : K(Summenelement, name));
                Summen[bt] = new Betrag(bt, e, karte, eltern ?? Summenelement, new XmlQualifiedName(name, Ubl ? Cbc : Ram));
            }
            tb("BT-106", "LineExtensionAmount", "LineTotalAmount");
            tb("BT-107", "AllowanceTotalAmount", "AllowanceTotalAmount");
            tb("BT-108", "ChargeTotalAmount", "ChargeTotalAmount");
            tb("BT-109", "TaxExclusiveAmount", "TaxBasisTotalAmount");
            // In UBL the tax total lies in the chosen TaxTotal, not in LegalMonetaryTotal, so its
            // parent is Steuerelement.
            if (Ubl)
                Summen["BT-110"] = new Betrag("BT-110", K(Steuerelement, "TaxAmount"), karte, Steuerelement, new XmlQualifiedName("TaxAmount", Cbc));
            else
                tb("BT-110", "", "TaxTotalAmount");
            tb("BT-112", "TaxInclusiveAmount", "GrandTotalAmount");
            tb("BT-113", "PrepaidAmount", "TotalPrepaidAmount");
            tb("BT-114", "PayableRoundingAmount", "RoundingAmount");
            tb("BT-115", "PayableAmount", "DuePayableAmount");
            // Must follow LiesUbl or LiesCii, since it reads the filled lists.
            PruefeEindeutig();
        }

        /// <summary>Der Steuerblock des UBL-Dokuments.</summary>
        KartenElement SteuerTotal(XmlKarte karte, KartenElement w)
        {
            // Picks the TaxTotal with subtotals. Failing that, it takes the first whose TaxAmount
            // currency is not the tax currency BT-6.
            var alle = w.Kinder.Where(x => x.Lokal == "TaxTotal").ToList();
            var bt5 = T(karte, K(w, "DocumentCurrencyCode"))?.Trim();
            var bt6 = T(karte, K(w, "TaxCurrencyCode"))?.Trim();
            string wAttribut(KartenElement x)
            {
                var a = K(x, "TaxAmount")?.Attribut("currencyID");
                return a == null ? null : XmlZeichen.Entschluessele(karte.Inhalt(a), true).Trim();
            }
            // With BT-5 EUR and BT-6 USD, a TaxTotal in USD is skipped and one in EUR or with no
            // currency is taken. With no BT-6, or BT-6 equal to BT-5, the first TaxTotal
            // qualifies.
            bool ungleich(KartenElement x) => bt6 == null || bt6 == bt5 || wAttribut(x) != bt6;
            // Null if the document has no TaxTotal or every one is in the separate tax currency.
            return alle.FirstOrDefault(x => x.Kinder.Any(k => k.Lokal == "TaxSubtotal")) ?? alle.FirstOrDefault(ungleich);
        }

        KartenElement TaxTotalCii(XmlKarte karte, KartenElement s)
        {
            // A missing totals block yields an empty list, so the result is null.
            var alle = s?.Kinder.Where(x => x.Lokal == "TaxTotalAmount").ToList() ?? new List<KartenElement>();
            var settl = K(karte.Wurzel, "SupplyChainTradeTransaction", "ApplicableHeaderTradeSettlement");
            var w = T(karte, K(settl, "InvoiceCurrencyCode"))?.Trim();
            var bt6 = T(karte, K(settl, "TaxCurrencyCode"))?.Trim();
            string wAttribut(KartenElement x)
            {
                var a = x.Attribut("currencyID");
                return a == null ? null : XmlZeichen.Entschluessele(karte.Inhalt(a), true).Trim();
            }
            // Prefers the amount in the invoice currency. For invoice currency EUR, tax currency
            // USD and amounts [USD, EUR], the EUR one wins. If none matches, the first amount not
            // in USD is taken.
            return alle.FirstOrDefault(x => wAttribut(x) == w)
                ?? alle.FirstOrDefault(x => bt6 == null || bt6 == w || wAttribut(x) != bt6);
        }

        void LiesUbl(XmlKarte k, KartenElement w)
        {
            // Credit notes use CreditNoteLine and CreditedQuantity, so both variants are read in
            // the same pass.
            foreach (var l in w.Kinder.Where(x => x.Lokal == "InvoiceLine" || x.Lokal == "CreditNoteLine"))
            {
                var c = K(l, "Item", "ClassifiedTaxCategory");
                var p = new Position
                {
                    Element = l,
                    Netto = new Betrag("BT-131", K(l, "LineExtensionAmount"), k, l, new XmlQualifiedName("LineExtensionAmount", Cbc)),
                    Menge = Z(k, K(l, "InvoicedQuantity") ?? K(l, "CreditedQuantity")),
                    Preis = K(l, "Price") is var pr && pr != null ? new Betrag("BT-146", K(pr, "PriceAmount"), k, pr, new XmlQualifiedName("PriceAmount", Cbc)) : null,
                    Basismenge = Z(k, K(l, "Price", "BaseQuantity")),
                    Kategorie = T(k, K(c, "ID")),
                    Satz = Z(k, K(c, "Percent")),
                    Nummer = T(k, K(l, "ID"))?.Trim(),
                    KategorieElement = K(c, "ID"),
                    SatzElement = K(c, "Percent"),
                    Fingerabdruck = Abdruck(k, l),
                };
                foreach (var a in l.Kinder.Where(x => x.Lokal == "AllowanceCharge"))
                    p.Abschlaege.Add(AbschlagUbl(k, a));
                // Line allowances stay with their line; the later loop over document children
                // collects only document-level allowances.
                Positionen.Add(p);
            }
            foreach (var a in w.Kinder.Where(x => x.Lokal == "AllowanceCharge"))
                Abschlaege.Add(AbschlagUbl(k, a));
            // Uses the same selection as Steuerelement, so the groups come from the TaxTotal that
            // supplies BT-110.
            var st = SteuerTotal(k, w);
            foreach (var g in st?.Kinder.Where(x => x.Lokal == "TaxSubtotal") ?? Enumerable.Empty<KartenElement>())
            {
                var c = K(g, "TaxCategory");
                Gruppen.Add(new Steuergruppe
                {
                    Element = g,
                    Basis = new Betrag("BT-116", K(g, "TaxableAmount"), k, g, new XmlQualifiedName("TaxableAmount", Cbc)),
                    Steuer = new Betrag("BT-117", K(g, "TaxAmount"), k, g, new XmlQualifiedName("TaxAmount", Cbc)),
                    Kategorie = T(k, K(c, "ID")),
                    Satz = Z(k, K(c, "Percent")),
                    Fingerabdruck = Abdruck(k, g),
                });
            }
        }

        /// <summary>
        /// Reads one UBL allowance or charge; its tax category is read from TaxCategory.
        /// </summary>
        static Abschlag AbschlagUbl(XmlKarte k, KartenElement a)
        {
            var c = K(a, "TaxCategory");
            var indikator = T(k, K(a, "ChargeIndicator"));
            return new Abschlag
            {
                Element = a,
                Indikator = indikator,
                IstZuschlag = string.Equals(indikator, "true", StringComparison.Ordinal),
                Betrag = new Betrag("BT-92", K(a, "Amount"), k, a, new XmlQualifiedName("Amount", Cbc)),
                Grundbetrag = Z(k, K(a, "BaseAmount")),
                Prozent = Z(k, K(a, "MultiplierFactorNumeric")),
                Kategorie = T(k, K(c, "ID")),
                Satz = Z(k, K(c, "Percent")),
            };
        }

        /// <summary>
        /// If the transaction or header settlement is missing, the lists stay empty.
        /// </summary>
        void LiesCii(XmlKarte k, KartenElement w)
        {
            var t = K(w, "SupplyChainTradeTransaction");
            foreach (var l in t?.Kinder.Where(x => x.Lokal == "IncludedSupplyChainTradeLineItem") ?? Enumerable.Empty<KartenElement>())
            {
                var s = K(l, "SpecifiedLineTradeSettlement");
                var m = K(s, "SpecifiedTradeSettlementLineMonetarySummation");
                var g = K(s, "ApplicableTradeTax");
                var pr = K(l, "SpecifiedLineTradeAgreement", "NetPriceProductTradePrice");
                var p = new Position
                {
                    Element = l,
                    Netto = new Betrag("BT-131", K(m, "LineTotalAmount"), k, m, new XmlQualifiedName("LineTotalAmount", Ram)),
                    Menge = Z(k, K(l, "SpecifiedLineTradeDelivery", "BilledQuantity")),
                    Preis = pr == null ? null : new Betrag("BT-146", K(pr, "ChargeAmount"), k, pr, new XmlQualifiedName("ChargeAmount", Ram)),
                    Basismenge = Z(k, K(pr, "BasisQuantity")),
                    Kategorie = T(k, K(g, "CategoryCode")),
                    Satz = Z(k, K(g, "RateApplicablePercent")),
                    Nummer = T(k, K(l, "AssociatedDocumentLineDocument", "LineID"))?.Trim(),
                    KategorieElement = K(g, "CategoryCode"),
                    SatzElement = K(g, "RateApplicablePercent"),
                    Fingerabdruck = Abdruck(k, l),
                };
                foreach (var a in s?.Kinder.Where(x => x.Lokal == "SpecifiedTradeAllowanceCharge") ?? Enumerable.Empty<KartenElement>())
                    p.Abschlaege.Add(AbschlagCii(k, a));
                Positionen.Add(p);
            }
            var settl = K(t, "ApplicableHeaderTradeSettlement");
            foreach (var a in settl?.Kinder.Where(x => x.Lokal == "SpecifiedTradeAllowanceCharge") ?? Enumerable.Empty<KartenElement>())
                Abschlaege.Add(AbschlagCii(k, a));
            // Each header ApplicableTradeTax is one tax group. Line-level ApplicableTradeTax
            // elements only supply the line's category and rate.
            foreach (var g in settl?.Kinder.Where(x => x.Lokal == "ApplicableTradeTax") ?? Enumerable.Empty<KartenElement>())
            {
                Gruppen.Add(new Steuergruppe
                {
                    Element = g,
                    Basis = new Betrag("BT-116", K(g, "BasisAmount"), k, g, new XmlQualifiedName("BasisAmount", Ram)),
                    Steuer = new Betrag("BT-117", K(g, "CalculatedAmount"), k, g, new XmlQualifiedName("CalculatedAmount", Ram)),
                    Kategorie = T(k, K(g, "CategoryCode")),
                    Satz = Z(k, K(g, "RateApplicablePercent")),
                    Fingerabdruck = Abdruck(k, g),
                });
            }
        }

        static Abschlag AbschlagCii(XmlKarte k, KartenElement a)
        {
            var c = K(a, "CategoryTradeTax");
            // In CII the indicator text sits one level deeper, inside Indicator under
            // ChargeIndicator.
            var indikator = T(k, K(a, "ChargeIndicator", "Indicator"));
            return new Abschlag
            {
                Element = a,
                Indikator = indikator,
                IstZuschlag = string.Equals(indikator, "true", StringComparison.Ordinal),
                Betrag = new Betrag("BT-92", K(a, "ActualAmount"), k, a, new XmlQualifiedName("ActualAmount", Ram)),
                Grundbetrag = Z(k, K(a, "BasisAmount")),
                Prozent = Z(k, K(a, "CalculationPercent")),
                Kategorie = T(k, K(c, "CategoryCode")),
                Satz = Z(k, K(c, "RateApplicablePercent")),
            };
        }

    }
}
