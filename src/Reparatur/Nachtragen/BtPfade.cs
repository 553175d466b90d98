using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Talrolor.ERechnung.Kern;

namespace Talrolor.ERechnung.Reparatur.Nachtragen
{
    /// <summary>
    /// Wo ein BT in der Rechnung steht: der Pfad ab der Wurzel in UBL (Invoice) und in CII,
    /// in der Schreibweise, die <see cref="Eintragen"/> liest und schreibt.
    /// </summary>
    public static class BtPfade
    {
        // UBL-Teilstücke
        private const string Vk = "cac:AccountingSupplierParty/cac:Party/";
        private const string Kf = "cac:AccountingCustomerParty/cac:Party/";
        private const string Sv = "cac:TaxRepresentativeParty/";
        /// <summary>
        /// Unlike the other party prefixes, this one already ends at the address, so Anschrift gets
        /// it without a "cac:PostalAddress/" suffix.
        /// </summary>
        private const string Lf = "cac:Delivery/cac:DeliveryLocation/cac:Address/";
        private const string Zm = "cac:PaymentMeans/";
        /// <summary>
        /// The "!" follows directly after the element name, and the word boundary before it is what
        /// lets the credit-note rewrite turn this into cac:CreditNoteLine.
        /// </summary>
        private const string Pz = "cac:InvoiceLine!/";
        /// <summary>
        /// Used both in the party fields and for BT-63, so a change here moves the VAT numbers of
        /// seller, buyer and tax representative together.
        /// </summary>
        private const string UstU = "cac:PartyTaxScheme[cac:TaxScheme/cbc:ID='VAT']/cbc:CompanyID";

        // CII-Teilstücke
        private const string Ve = "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeAgreement/";
        private const string Li = "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeDelivery/";
        private const string Ab = "rsm:SupplyChainTradeTransaction/ram:ApplicableHeaderTradeSettlement/";
        private const string VkC = Ve + "ram:SellerTradeParty/";
        private const string KfC = Ve + "ram:BuyerTradeParty/";
        private const string SvC = Ve + "ram:SellerTaxRepresentativeTradeParty/";
        private const string LfC = Li + "ram:ShipToTradeParty/";
        private const string ZmC = Ab + "ram:SpecifiedTradeSettlementPaymentMeans/";
        private const string PzC = "rsm:SupplyChainTradeTransaction/ram:IncludedSupplyChainTradeLineItem!/";
        private const string UstC = "ram:SpecifiedTaxRegistration[ram:ID/@schemeID='VA']/ram:ID";
        /// <summary>
        /// Appended to the CII date paths, which therefore end at the format-102 string rather than
        /// at the date element.
        /// </summary>
        private const string Datum = "/udt:DateTimeString[@format='102']";

        // Vor der Tabelle, die sie beim Anlegen schon braucht.
        private static readonly string[] AnschriftUbl = { "cbc:StreetName", "cbc:AdditionalStreetName", "cac:AddressLine/cbc:Line",
            "cbc:CityName", "cbc:PostalZone", "cbc:CountrySubentity", "cac:Country/cbc:IdentificationCode" };
        /// <summary>
        /// Index i here belongs to index i of AnschriftUbl. Both arrays must keep seven entries in
        /// the same order, since every Anschrift call passes seven BTs and reads the two arrays
        /// pairwise; this is why BT-162 and its siblings sit third.
        /// </summary>
        private static readonly string[] AnschriftCii = { "ram:LineOne", "ram:LineTwo", "ram:LineThree",
            "ram:CityName", "ram:PostcodeCode", "ram:CountrySubDivisionName", "ram:CountryID" };
        /// <summary>
        /// ParteiUbl[i] and ParteiCii[i] describe the same BT, and Partei indexes both with the
        /// position of each BT argument. More than ten BTs in a call throws at type initialization,
        /// and a reordered entry maps every later BT to the wrong element.
        /// </summary>
        private static readonly string[] ParteiUbl = { "cac:PartyLegalEntity/cbc:RegistrationName", "cac:PartyName/cbc:Name",
            "cac:PartyIdentification/cbc:ID", "cac:PartyLegalEntity/cbc:CompanyID", UstU, "cbc:EndpointID", "cbc:EndpointID/@schemeID",
            "cac:Contact/cbc:Name", "cac:Contact/cbc:Telephone", "cac:Contact/cbc:ElectronicMail" };
        private static readonly string[] ParteiCii = { "ram:Name", "ram:SpecifiedLegalOrganization/ram:TradingBusinessName",
            "ram:ID", "ram:SpecifiedLegalOrganization/ram:ID", UstC, "ram:URIUniversalCommunication/ram:URIID",
            "ram:URIUniversalCommunication/ram:URIID/@schemeID", "ram:DefinedTradeContact/ram:PersonName",
            "ram:DefinedTradeContact/ram:TelephoneUniversalCommunication/ram:CompleteNumber",
            "ram:DefinedTradeContact/ram:EmailURIUniversalCommunication/ram:URIID" };

        /// <summary>(BT, UBL, CII); null, wo die Syntax das Feld nicht kennt. Wo zwei Pfade dasselbe Element
        /// treffen, steht der engere zuerst (<see cref="FeldAn"/> nimmt den ersten).</summary>
        private static readonly (string Bt, string Ubl, string Cii)[] Tabelle = new (string, string, string)[]
        {
            ("BT-1", "cbc:ID", "rsm:ExchangedDocument/ram:ID"),
            ("BT-2", "cbc:IssueDate", "rsm:ExchangedDocument/ram:IssueDateTime" + Datum),
            ("BT-3", "cbc:InvoiceTypeCode", "rsm:ExchangedDocument/ram:TypeCode"),
            ("BT-5", "cbc:DocumentCurrencyCode", Ab + "ram:InvoiceCurrencyCode"),
            ("BT-6", "cbc:TaxCurrencyCode", Ab + "ram:TaxCurrencyCode"),
            // In CII ein udt:DateString, das Eintragen nicht umformt: dort kein Pfad.
            ("BT-7", "cbc:TaxPointDate", null),
            ("BT-9", "cbc:DueDate", Ab + "ram:SpecifiedTradePaymentTerms/ram:DueDateDateTime" + Datum),
            ("BT-10", "cbc:BuyerReference", Ve + "ram:BuyerReference"),
            ("BT-12", "cac:ContractDocumentReference/cbc:ID", Ve + "ram:ContractReferencedDocument/ram:IssuerAssignedID"),
            ("BT-13", "cac:OrderReference/cbc:ID", Ve + "ram:BuyerOrderReferencedDocument/ram:IssuerAssignedID"),
            ("BT-17", "cac:OriginatorDocumentReference/cbc:ID", Ve + "ram:AdditionalReferencedDocument[ram:TypeCode='50']/ram:IssuerAssignedID"),
            ("BT-19", "cbc:AccountingCost", Ab + "ram:ReceivableSpecifiedTradeAccountingAccount/ram:ID"),
            ("BT-20", "cac:PaymentTerms/cbc:Note", Ab + "ram:SpecifiedTradePaymentTerms/ram:Description"),
            ("BT-23", "cbc:ProfileID", "rsm:ExchangedDocumentContext/ram:BusinessProcessSpecifiedDocumentContextParameter/ram:ID"),
            ("BT-24", "cbc:CustomizationID", "rsm:ExchangedDocumentContext/ram:GuidelineSpecifiedDocumentContextParameter/ram:ID"),
            ("BT-25", "cac:BillingReference/cac:InvoiceDocumentReference/cbc:ID", Ab + "ram:InvoiceReferencedDocument/ram:IssuerAssignedID"),
            // Die Gläubiger-ID steht in UBL ebenfalls in einer PartyIdentification des Verkäufers.
            ("BT-90", Vk + "cac:PartyIdentification[cbc:ID/@schemeID='SEPA']/cbc:ID", Ab + "ram:CreditorReferenceID"),
            ("BT-32", Vk + "cac:PartyTaxScheme[cac:TaxScheme/cbc:ID='FC']/cbc:CompanyID", VkC + "ram:SpecifiedTaxRegistration[ram:ID/@schemeID='FC']/ram:ID"),
            ("BT-33", Vk + "cac:PartyLegalEntity/cbc:CompanyLegalForm", VkC + "ram:Description"),
            ("BT-59", "cac:PayeeParty/cac:PartyName/cbc:Name", Ab + "ram:PayeeTradeParty/ram:Name"),
            ("BT-60", "cac:PayeeParty/cac:PartyIdentification/cbc:ID", Ab + "ram:PayeeTradeParty/ram:ID"),
            ("BT-61", "cac:PayeeParty/cac:PartyLegalEntity/cbc:CompanyID", Ab + "ram:PayeeTradeParty/ram:SpecifiedLegalOrganization/ram:ID"),
            ("BT-62", Sv + "cac:PartyName/cbc:Name", SvC + "ram:Name"),
            ("BT-63", Sv + UstU, SvC + UstC),
            ("BT-70", "cac:Delivery/cac:DeliveryParty/cac:PartyName/cbc:Name", LfC + "ram:Name"),
            ("BT-71", "cac:Delivery/cac:DeliveryLocation/cbc:ID", LfC + "ram:ID"),
            ("BT-72", "cac:Delivery/cbc:ActualDeliveryDate", Li + "ram:ActualDeliverySupplyChainEvent/ram:OccurrenceDateTime" + Datum),
            ("BT-73", "cac:InvoicePeriod/cbc:StartDate", Ab + "ram:BillingSpecifiedPeriod/ram:StartDateTime" + Datum),
            ("BT-74", "cac:InvoicePeriod/cbc:EndDate", Ab + "ram:BillingSpecifiedPeriod/ram:EndDateTime" + Datum),
            ("BT-81", Zm + "cbc:PaymentMeansCode", ZmC + "ram:TypeCode"),
            ("BT-82", Zm + "cbc:PaymentMeansCode/@name", ZmC + "ram:Information"),
            ("BT-83", Zm + "cbc:PaymentID", Ab + "ram:PaymentReference"),
            ("BT-84", Zm + "cac:PayeeFinancialAccount/cbc:ID", ZmC + "ram:PayeePartyCreditorFinancialAccount/ram:IBANID"),
            ("BT-85", Zm + "cac:PayeeFinancialAccount/cbc:Name", ZmC + "ram:PayeePartyCreditorFinancialAccount/ram:AccountName"),
            ("BT-86", Zm + "cac:PayeeFinancialAccount/cac:FinancialInstitutionBranch/cbc:ID", ZmC + "ram:PayeeSpecifiedCreditorFinancialInstitution/ram:BICID"),
            ("BT-87", Zm + "cac:CardAccount/cbc:PrimaryAccountNumberID", ZmC + "ram:ApplicableTradeSettlementFinancialCard/ram:ID"),
            ("BT-88", Zm + "cac:CardAccount/cbc:HolderName", ZmC + "ram:ApplicableTradeSettlementFinancialCard/ram:CardholderName"),
            ("BT-89", Zm + "cac:PaymentMandate/cbc:ID", Ab + "ram:SpecifiedTradePaymentTerms/ram:DirectDebitMandateID"),
            ("BT-91", Zm + "cac:PaymentMandate/cac:PayerFinancialAccount/cbc:ID", ZmC + "ram:PayerPartyDebtorFinancialAccount/ram:IBANID"),
            ("BT-111", "cac:TaxTotal[cbc:TaxAmount/@currencyID='{BT-6}']/cbc:TaxAmount[@currencyID='{BT-6}']",
                Ab + "ram:SpecifiedTradeSettlementHeaderMonetarySummation/ram:TaxTotalAmount[@currencyID='{BT-6}']"),
            ("BT-120", "cac:TaxTotal/cac:TaxSubtotal!/cac:TaxCategory/cbc:TaxExemptionReason", Ab + "ram:ApplicableTradeTax!/ram:ExemptionReason"),
            ("BT-121", "cac:TaxTotal/cac:TaxSubtotal!/cac:TaxCategory/cbc:TaxExemptionReasonCode", Ab + "ram:ApplicableTradeTax!/ram:ExemptionReasonCode"),
            ("BT-122", "cac:AdditionalDocumentReference!/cbc:ID", Ve + "ram:AdditionalReferencedDocument![ram:TypeCode='916']/ram:IssuerAssignedID"),
            ("BT-124", "cac:AdditionalDocumentReference!/cac:Attachment/cac:ExternalReference/cbc:URI",
                Ve + "ram:AdditionalReferencedDocument![ram:TypeCode='916']/ram:URIID"),
            // Positionen
            ("BT-126", Pz + "cbc:ID", PzC + "ram:AssociatedDocumentLineDocument/ram:LineID"),
            ("BT-129", Pz + "cbc:InvoicedQuantity", PzC + "ram:SpecifiedLineTradeDelivery/ram:BilledQuantity"),
            ("BT-130", Pz + "cbc:InvoicedQuantity/@unitCode", PzC + "ram:SpecifiedLineTradeDelivery/ram:BilledQuantity/@unitCode"),
            ("BT-134", Pz + "cac:InvoicePeriod/cbc:StartDate", PzC + "ram:SpecifiedLineTradeSettlement/ram:BillingSpecifiedPeriod/ram:StartDateTime" + Datum),
            ("BT-135", Pz + "cac:InvoicePeriod/cbc:EndDate", PzC + "ram:SpecifiedLineTradeSettlement/ram:BillingSpecifiedPeriod/ram:EndDateTime" + Datum),
            ("BT-153", Pz + "cac:Item/cbc:Name", PzC + "ram:SpecifiedTradeProduct/ram:Name"),
            ("BT-154", Pz + "cac:Item/cbc:Description", PzC + "ram:SpecifiedTradeProduct/ram:Description"),
            ("BT-155", Pz + "cac:Item/cac:SellersItemIdentification/cbc:ID", PzC + "ram:SpecifiedTradeProduct/ram:SellerAssignedID"),
            ("BT-158", Pz + "cac:Item/cac:CommodityClassification/cbc:ItemClassificationCode",
                PzC + "ram:SpecifiedTradeProduct/ram:DesignatedProductClassification/ram:ClassCode"),
            ("BT-158-1", Pz + "cac:Item/cac:CommodityClassification/cbc:ItemClassificationCode/@listID",
                PzC + "ram:SpecifiedTradeProduct/ram:DesignatedProductClassification/ram:ClassCode/@listID"),
            ("BT-160", Pz + "cac:Item/cac:AdditionalItemProperty!/cbc:Name", PzC + "ram:SpecifiedTradeProduct/ram:ApplicableProductCharacteristic!/ram:Description"),
            ("BT-161", Pz + "cac:Item/cac:AdditionalItemProperty!/cbc:Value", PzC + "ram:SpecifiedTradeProduct/ram:ApplicableProductCharacteristic!/ram:Value"),
            // Drittzahlung (XRechnung-Erweiterung), nur UBL.
            ("BT-DEX-001", "cac:PrepaidPayment!/cbc:ID", null),
            ("BT-DEX-002", "cac:PrepaidPayment!/cbc:PaidAmount[@currencyID='{BT-5}']", null),
            ("BT-DEX-003", "cac:PrepaidPayment!/cbc:InstructionID", null),
        }
            .Concat(Partei(Vk, VkC, "BT-27", "BT-28", "BT-29", "BT-30", "BT-31", "BT-34", "BT-34-1", "BT-41", "BT-42", "BT-43"))
            .Concat(Partei(Kf, KfC, "BT-44", "BT-45", "BT-46", "BT-47", "BT-48", "BT-49", "BT-49-1", "BT-56", "BT-57", "BT-58"))
            .Concat(Anschrift(Vk + "cac:PostalAddress/", VkC + "ram:PostalTradeAddress/", "BT-35", "BT-36", "BT-162", "BT-37", "BT-38", "BT-39", "BT-40"))
            .Concat(Anschrift(Kf + "cac:PostalAddress/", KfC + "ram:PostalTradeAddress/", "BT-50", "BT-51", "BT-163", "BT-52", "BT-53", "BT-54", "BT-55"))
            .Concat(Anschrift(Sv + "cac:PostalAddress/", SvC + "ram:PostalTradeAddress/", "BT-64", "BT-65", "BT-164", "BT-66", "BT-67", "BT-68", "BT-69"))
            .Concat(Anschrift(Lf, LfC + "ram:PostalTradeAddress/", "BT-75", "BT-76", "BT-165", "BT-77", "BT-78", "BT-79", "BT-80"))
            .Concat(Nachlass("", Ab, "BT-97", "BT-98", "BT-104", "BT-105"))
            .Concat(Nachlass(Pz, PzC + "ram:SpecifiedLineTradeSettlement/", "BT-139", "BT-140", "BT-144", "BT-145"))
            .ToArray();

        /// <summary>Die Felder, die Verkäufer und Käufer gleich haben, in der Reihenfolge von <see cref="ParteiUbl"/>.</summary>
        private static IEnumerable<(string, string, string)> Partei(string ubl, string cii, params string[] bts) =>
            bts.Select((bt, i) => (bt, ubl + ParteiUbl[i], cii + ParteiCii[i]));

        /// <summary>Die sieben Felder einer Anschrift, in der Reihenfolge von <see cref="AnschriftUbl"/>.</summary>
        private static IEnumerable<(string, string, string)> Anschrift(string ubl, string cii, params string[] bts) =>
            bts.Select((bt, i) => (bt, ubl + AnschriftUbl[i], cii + AnschriftCii[i]));

        /// <summary>Grund und Code eines Nachlasses, dann eines Zuschlags: nur an einem vorhandenen, welchem, sagt der Anker.</summary>
        private static IEnumerable<(string, string, string)> Nachlass(string ubl, string cii, params string[] bts) =>
            bts.Select((bt, i) =>
            {
                // The first two BTs of a call are the allowance (ChargeIndicator false) and the
                // last two the charge, and odd positions get the "Code" suffix. For "BT-104" (i =
                // 2) at document level this gives
                // "cac:AllowanceCharge![cbc:ChargeIndicator='true']/cbc:AllowanceChargeReason".
                string zuschlag = i < 2 ? "false" : "true";
                return (bt, ubl + "cac:AllowanceCharge![cbc:ChargeIndicator='" + zuschlag + "']/cbc:AllowanceChargeReason" + (i % 2 == 1 ? "Code" : ""),
                    cii + "ram:SpecifiedTradeAllowanceCharge![ram:ChargeIndicator/udt:Indicator='" + zuschlag + "']/ram:Reason" + (i % 2 == 1 ? "Code" : ""));
            });

        /// <summary>
        /// Built from the whole table, so each BT may appear only once across the literal rows and
        /// the generated ones; a duplicate makes ToDictionary throw during type initialization and
        /// the class becomes unusable. This field must also stay below Tabelle, because static
        /// initializers run in textual order and would otherwise see null.
        /// </summary>
        private static readonly Dictionary<string, (string Ubl, string Cii)> Nach =
            Tabelle.ToDictionary(t => t.Bt, t => (t.Ubl, t.Cii), StringComparer.Ordinal);

        /// <summary>Alle BTs mit einem Pfad, in der Reihenfolge der Tabelle.</summary>
        public static IReadOnlyCollection<string> Felder { get; } = Tabelle.Select(t => t.Bt).ToList();

        /// <summary>Der Pfad des BT in UBL (Invoice) oder CII; null, wenn er unbekannt ist.</summary>
        public static string Pfad(string bt, bool ubl, string code)
        {
            // An unknown or null BT gives null, just as a BT the chosen syntax lacks does (BT-7 in
            // CII, the BT-DEX rows), so callers cannot tell the two apart.
            if (bt == null || !Nach.TryGetValue(bt, out var p)) return null;
            return ubl ? p.Ubl : p.Cii;
        }

        /// <summary>
        /// Applied in this order to every rewritten path. DueDate is anchored with ^ and $, so only
        /// the bare header path of BT-9 moves under cac:PaymentMeans. The others use word
        /// boundaries and also hit the middle of longer paths.
        /// </summary>
        private static readonly (Regex Muster, string Ersatz)[] Gutschrift =
        {
            (new Regex(@"^cbc:DueDate$"), "cac:PaymentMeans/cbc:PaymentDueDate"),
            (new Regex(@"\bcac:InvoiceLine\b"), "cac:CreditNoteLine"),
            (new Regex(@"\bcbc:InvoicedQuantity\b"), "cbc:CreditedQuantity"),
            (new Regex(@"\bcbc:InvoiceTypeCode\b"), "cbc:CreditNoteTypeCode"),
        };

        /// <summary>Ein UBL-Invoice-Pfad, umgeschrieben für eine CreditNote.</summary>
        public static string FuerGutschrift(string pfad)
        {
            // A null path from Pfad passes through unchanged, so the two calls can be chained.
            if (pfad == null) return null;
            // Example: "cac:InvoiceLine!/cbc:InvoicedQuantity/@unitCode" becomes
            // "cac:CreditNoteLine!/cbc:CreditedQuantity/@unitCode".
            foreach (var (muster, ersatz) in Gutschrift) pfad = muster.Replace(pfad, ersatz);
            return pfad;
        }

        /// <summary>Der erste BT aus <paramref name="felder"/>, dessen Pfad (mit dem Element als Anker) auf das Element führt.</summary>
        public static string FeldAn(XmlKarte karte, KartenElement element, bool ubl, IEnumerable<string> felder)
        {
            // Only a UBL document rooted in CreditNote is rewritten; CII paths are never
            // rewritten.
            bool gutschrift = ubl && karte.Wurzel.Lokal == "CreditNote";
            // The order of felder decides ties, because the first BT whose path reaches the
            // element wins. This is why BT-90 stands in the literal rows, ahead of the generated
            // party rows, whose PartyIdentification path would reach the same element.
            foreach (var bt in felder)
            {
                string pfad = Pfad(bt, ubl, null);
                if (pfad == null) continue;
                if (gutschrift) pfad = FuerGutschrift(pfad);
                var ziel = Eintragen.Finde(karte, pfad, element, ubl);
                // Compared by start position, so a path that resolves to a different element, even
                // one of the same name, does not count.
                if (ziel != null && ziel.Start == element.Start) return bt;
            }
            return null;
        }
    }
}
