/*
 * Tests how invoice XML is read into Rechnungsdaten, the tax-rate plausibility checks that run on
 * that data, the MiniJson reader and rate table, and the explanations attached to findings. Two
 * inline invoices, one UBL and one CII, act as fixtures. Tests build variants of them with
 * String.Replace on a single element, so a replacement target that does not occur in the fixture
 * would silently leave the original unchanged. Several tests go through program-side entry points
 * (KernPruefquelle.Umsetzen, Befundgruppen.Bilden), so they check the whole path from a raw check
 * result to the cards the user sees.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Texte;
using Xunit;

namespace Talrolor.ERechnung.Tests
{
    public class TexteTests
    {
        /// <summary>
        /// UBL XRechnung with one line of 2 HUR × 50.00 = 100.00 at 19 % category S, giving tax
        /// 19.00 and totals of 100 + 19 = 119. The buyer has a postcode and country but no street,
        /// and there is no delivery address, so checks fall back to buyer data. The element
        /// &lt;cbc:Percent&gt;19&lt;/cbc:Percent&gt; appears twice, in the tax subtotal and in the
        /// line item, and a Replace changes both.
        /// </summary>
        const string Ubl = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<Invoice xmlns=""urn:oasis:names:specification:ubl:schema:xsd:Invoice-2""
 xmlns:cac=""urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2""
 xmlns:cbc=""urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2"">
 <cbc:CustomizationID>urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0</cbc:CustomizationID>
 <cbc:ID>RE-1</cbc:ID><cbc:IssueDate>2025-03-10</cbc:IssueDate><cbc:DueDate>2025-04-09</cbc:DueDate>
 <cbc:InvoiceTypeCode>380</cbc:InvoiceTypeCode><cbc:DocumentCurrencyCode>EUR</cbc:DocumentCurrencyCode>
 <cbc:BuyerReference>04011000-1234512345-06</cbc:BuyerReference>
 <cac:AccountingSupplierParty><cac:Party>
  <cac:PostalAddress><cbc:StreetName>Ringstraße 12</cbc:StreetName><cbc:CityName>Kassel</cbc:CityName><cbc:PostalZone>34117</cbc:PostalZone><cac:Country><cbc:IdentificationCode>DE</cbc:IdentificationCode></cac:Country></cac:PostalAddress>
  <cac:PartyTaxScheme><cbc:CompanyID>DE123456789</cbc:CompanyID><cac:TaxScheme><cbc:ID>VAT</cbc:ID></cac:TaxScheme></cac:PartyTaxScheme>
  <cac:PartyLegalEntity><cbc:RegistrationName>Müller Haustechnik GmbH</cbc:RegistrationName></cac:PartyLegalEntity>
 </cac:Party></cac:AccountingSupplierParty>
 <cac:AccountingCustomerParty><cac:Party>
  <cac:PartyName><cbc:Name>Landkreis Fulda</cbc:Name></cac:PartyName>
  <cac:PostalAddress><cbc:CityName>Fulda</cbc:CityName><cbc:PostalZone>36037</cbc:PostalZone><cac:Country><cbc:IdentificationCode>DE</cbc:IdentificationCode></cac:Country></cac:PostalAddress>
 </cac:Party></cac:AccountingCustomerParty>
 <cac:PaymentMeans><cbc:PaymentMeansCode>58</cbc:PaymentMeansCode><cbc:PaymentID>RE-1</cbc:PaymentID>
  <cac:PayeeFinancialAccount><cbc:ID>DE02120300000000202051</cbc:ID></cac:PayeeFinancialAccount></cac:PaymentMeans>
 <cac:TaxTotal><cbc:TaxAmount currencyID=""EUR"">19.00</cbc:TaxAmount>
  <cac:TaxSubtotal><cbc:TaxableAmount currencyID=""EUR"">100.00</cbc:TaxableAmount><cbc:TaxAmount currencyID=""EUR"">19.00</cbc:TaxAmount>
   <cac:TaxCategory><cbc:ID>S</cbc:ID><cbc:Percent>19</cbc:Percent></cac:TaxCategory></cac:TaxSubtotal></cac:TaxTotal>
 <cac:LegalMonetaryTotal><cbc:LineExtensionAmount currencyID=""EUR"">100.00</cbc:LineExtensionAmount>
  <cbc:TaxExclusiveAmount currencyID=""EUR"">100.00</cbc:TaxExclusiveAmount><cbc:TaxInclusiveAmount currencyID=""EUR"">119.00</cbc:TaxInclusiveAmount>
  <cbc:PayableAmount currencyID=""EUR"">119.00</cbc:PayableAmount></cac:LegalMonetaryTotal>
 <cac:InvoiceLine><cbc:ID>1</cbc:ID><cbc:InvoicedQuantity unitCode=""HUR"">2</cbc:InvoicedQuantity>
  <cbc:LineExtensionAmount currencyID=""EUR"">100.00</cbc:LineExtensionAmount>
  <cac:Item><cbc:Name>Wartung</cbc:Name><cac:ClassifiedTaxCategory><cbc:ID>S</cbc:ID><cbc:Percent>19</cbc:Percent></cac:ClassifiedTaxCategory></cac:Item>
  <cac:Price><cbc:PriceAmount currencyID=""EUR"">50.00</cbc:PriceAmount></cac:Price></cac:InvoiceLine>
</Invoice>";

        /// <summary>
        /// CII invoice with one line of 20 H87 × 0.50 = 10.00 at 7 %, giving tax 0.70 and a grand
        /// total of 10.70. It holds two TaxTotalAmount elements with USD 0.75 first, so a reader
        /// that takes the first one by position would get the wrong value. Dates use format 102 and
        /// are expected back in ISO form.
        /// </summary>
        const string Cii = @"<rsm:CrossIndustryInvoice xmlns:rsm=""urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100""
 xmlns:ram=""urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100""
 xmlns:udt=""urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100"">
 <rsm:ExchangedDocumentContext><ram:GuidelineSpecifiedDocumentContextParameter><ram:ID>urn:cen.eu:en16931:2017</ram:ID></ram:GuidelineSpecifiedDocumentContextParameter></rsm:ExchangedDocumentContext>
 <rsm:ExchangedDocument><ram:ID>RE-2</ram:ID><ram:TypeCode>380</ram:TypeCode>
  <ram:IssueDateTime><udt:DateTimeString format=""102"">20250310</udt:DateTimeString></ram:IssueDateTime>
  <ram:IncludedNote><ram:Content>Danke für den Auftrag.</ram:Content></ram:IncludedNote></rsm:ExchangedDocument>
 <rsm:SupplyChainTradeTransaction>
  <ram:IncludedSupplyChainTradeLineItem>
   <ram:AssociatedDocumentLineDocument><ram:LineID>1</ram:LineID></ram:AssociatedDocumentLineDocument>
   <ram:SpecifiedTradeProduct><ram:Name>Brötchen</ram:Name></ram:SpecifiedTradeProduct>
   <ram:SpecifiedLineTradeAgreement><ram:NetPriceProductTradePrice><ram:ChargeAmount>0.50</ram:ChargeAmount></ram:NetPriceProductTradePrice></ram:SpecifiedLineTradeAgreement>
   <ram:SpecifiedLineTradeDelivery><ram:BilledQuantity unitCode=""H87"">20</ram:BilledQuantity></ram:SpecifiedLineTradeDelivery>
   <ram:SpecifiedLineTradeSettlement><ram:ApplicableTradeTax><ram:CategoryCode>S</ram:CategoryCode><ram:RateApplicablePercent>7</ram:RateApplicablePercent></ram:ApplicableTradeTax>
    <ram:SpecifiedTradeSettlementLineMonetarySummation><ram:LineTotalAmount>10.00</ram:LineTotalAmount></ram:SpecifiedTradeSettlementLineMonetarySummation></ram:SpecifiedLineTradeSettlement>
  </ram:IncludedSupplyChainTradeLineItem>
  <ram:ApplicableHeaderTradeAgreement><ram:BuyerReference>K-77</ram:BuyerReference>
   <ram:SellerTradeParty><ram:Name>Bäckerei Rauch</ram:Name>
    <ram:PostalTradeAddress><ram:PostcodeCode>36037</ram:PostcodeCode><ram:LineOne>Lindenstraße 4</ram:LineOne><ram:CityName>Fulda</ram:CityName><ram:CountryID>DE</ram:CountryID></ram:PostalTradeAddress>
    <ram:SpecifiedTaxRegistration><ram:ID schemeID=""VA"">DE987654321</ram:ID></ram:SpecifiedTaxRegistration></ram:SellerTradeParty>
   <ram:BuyerTradeParty><ram:Name>Kühn GmbH</ram:Name><ram:PostalTradeAddress><ram:CountryID>DE</ram:CountryID></ram:PostalTradeAddress></ram:BuyerTradeParty>
  </ram:ApplicableHeaderTradeAgreement>
  <ram:ApplicableHeaderTradeDelivery><ram:ActualDeliverySupplyChainEvent><ram:OccurrenceDateTime><udt:DateTimeString format=""102"">20250307</udt:DateTimeString></ram:OccurrenceDateTime></ram:ActualDeliverySupplyChainEvent></ram:ApplicableHeaderTradeDelivery>
  <ram:ApplicableHeaderTradeSettlement><ram:PaymentReference>RE-2</ram:PaymentReference><ram:InvoiceCurrencyCode>EUR</ram:InvoiceCurrencyCode>
   <ram:SpecifiedTradeSettlementPaymentMeans><ram:TypeCode>58</ram:TypeCode><ram:PayeePartyCreditorFinancialAccount><ram:IBANID>DE02500105170137075030</ram:IBANID></ram:PayeePartyCreditorFinancialAccount></ram:SpecifiedTradeSettlementPaymentMeans>
   <ram:ApplicableTradeTax><ram:CalculatedAmount>0.70</ram:CalculatedAmount><ram:BasisAmount>10.00</ram:BasisAmount><ram:CategoryCode>S</ram:CategoryCode><ram:RateApplicablePercent>7</ram:RateApplicablePercent></ram:ApplicableTradeTax>
   <ram:SpecifiedTradePaymentTerms><ram:DueDateDateTime><udt:DateTimeString format=""102"">20250409</udt:DateTimeString></ram:DueDateDateTime></ram:SpecifiedTradePaymentTerms>
   <ram:SpecifiedTradeSettlementHeaderMonetarySummation><ram:LineTotalAmount>10.00</ram:LineTotalAmount><ram:TaxBasisTotalAmount>10.00</ram:TaxBasisTotalAmount>
    <ram:TaxTotalAmount currencyID=""USD"">0.75</ram:TaxTotalAmount><ram:TaxTotalAmount currencyID=""EUR"">0.70</ram:TaxTotalAmount>
    <ram:GrandTotalAmount>10.70</ram:GrandTotalAmount><ram:DuePayableAmount>10.70</ram:DuePayableAmount></ram:SpecifiedTradeSettlementHeaderMonetarySummation>
  </ram:ApplicableHeaderTradeSettlement>
 </rsm:SupplyChainTradeTransaction>
</rsm:CrossIndustryInvoice>";

        // As KernPruefquelle reads the invoice for the card.
        static Rechnungsdaten Lies(string xml) => Rechnungsdaten.Lies(XmlLaden.Lade(xml).CreateNavigator());

        [Fact]
        public void UblRechnungWirdGelesen()
        {
            var d = Lies(Ubl);
            Assert.Equal("RE-1", d.Nummer);
            // Faelligkeit is taken from cbc:DueDate and kept as the literal string.
            Assert.Equal("2025-04-09", d.Faelligkeit);
            Assert.Equal("Müller Haustechnik GmbH", d.Verkaeufer.Name);
            Assert.Equal("DE123456789", d.Verkaeufer.UstId);
            Assert.Equal("Landkreis Fulda", d.Kaeufer.Name);
            // Both parties carry a PostalZone (seller 34117, buyer 36037), so this checks that the
            // reader stays inside AccountingCustomerParty.
            Assert.Equal("36037", d.Kaeufer.Plz);
            var p = Assert.Single(d.Positionen);
            // Quantities and amounts stay strings exactly as written, for example "50.00" and not
            // 50, along with the unit code.
            Assert.Equal(new[] { "Wartung", "2", "HUR", "50.00", "19", "100.00" }, new[] { p.Name, p.Menge, p.Einheit, p.Preis, p.Steuersatz, p.Betrag });
            Assert.Equal("S", Assert.Single(d.Steuern).Kategorie);
            // LineExtensionAmount and TaxExclusiveAmount are both 100.00 here, so this does not
            // show which of the two Netto comes from.
            Assert.Equal(new[] { "100.00", "19.00", "119.00", "119.00" }, new[] { d.Summen.Netto, d.Summen.Umsatzsteuer, d.Summen.Brutto, d.Summen.Zahlbetrag });
            // Verwendung comes from PaymentID, which here repeats the invoice number.
            Assert.Equal(new[] { "58", "DE02120300000000202051", "RE-1" }, new[] { d.Zahlung.Zahlart, d.Zahlung.Iban, d.Zahlung.Verwendung });
        }

        [Fact]
        public void CiiRechnungWirdGelesen()
        {
            var d = Lies(Cii);
            // The format-102 strings 20250310, 20250307 and 20250409 come back as 2025-03-10,
            // 2025-03-07 and 2025-04-09. The delivery date comes from
            // ActualDeliverySupplyChainEvent.
            Assert.Equal(new[] { "RE-2", "2025-03-10", "2025-03-07", "2025-04-09" }, new[] { d.Nummer, d.Rechnungsdatum, d.Lieferdatum, d.Faelligkeit });
            Assert.Equal("Bäckerei Rauch", d.Verkaeufer.Name);
            Assert.Equal("DE987654321", d.Verkaeufer.UstId);
            Assert.Equal("Kühn GmbH", d.Kaeufer.Name);
            var p = Assert.Single(d.Positionen);
            // Same shape as the UBL line: H87 as the unit, 7 as the rate string, and 20 × 0.50 =
            // 10.00 as the line amount.
            Assert.Equal(new[] { "Brötchen", "20", "H87", "0.50", "7", "10.00" }, new[] { p.Name, p.Menge, p.Einheit, p.Preis, p.Steuersatz, p.Betrag });
            // Of two tax totals the one in the invoice currency wins.
            Assert.Equal(new[] { "10.00", "0.70", "10.70", "10.70" }, new[] { d.Summen.Netto, d.Summen.Umsatzsteuer, d.Summen.Brutto, d.Summen.Zahlbetrag });
            // The IBAN comes from PayeePartyCreditorFinancialAccount and Verwendung from
            // PaymentReference.
            Assert.Equal(new[] { "58", "DE02500105170137075030", "RE-2" }, new[] { d.Zahlung.Zahlart, d.Zahlung.Iban, d.Zahlung.Verwendung });
            // The single IncludedNote content becomes the only entry in Notizen.
            Assert.Equal("Danke für den Auftrag.", Assert.Single(d.Notizen));
        }

        [Fact]
        public void FalscherSteuersatzGibtHinweis()
        {
            // As the program turns a check result into its view: the invoice is read, the note
            // added, and the verdict lowered to "Hinweise".
            var xml = Ubl.Replace("<cbc:Percent>19</cbc:Percent>", "<cbc:Percent>20</cbc:Percent>");
            // A check result that already says "gueltig" with no findings, carrying the modified
            // XML text so that Umsetzen can read the invoice itself.
            var r = new Pruefergebnis("gueltig", true, "ubl", "xrechnung", "3.0", null, "XRechnung", true, "xml", xml, null, null, new Befund[0]);
            var ansicht = Talrolor.ERechnung.Programm.KernPruefquelle.Umsetzen("re.xml", r, Talrolor.ERechnung.Programm.Regelangaben.Lesen(""));
            Assert.Equal(Talrolor.ERechnung.Programm.Urteil.Hinweise, ansicht.Urteil);
            // Partner is the seller's registration name from the XML, not the buyer.
            Assert.Equal("Müller Haustechnik GmbH", ansicht.Partner);
            // A German seller, a German buyer and no delivery address: the foreign rate lacks its
            // delivery country.
            var karte = Assert.Single(ansicht.Befunde);
            Assert.Equal(Plausibilitaet.LieferlandFehlt, karte.Code);
            Assert.Equal("Lieferland fehlt beim ausländischen Steuersatz", karte.Titel);
            // StartsWith because the explanation goes on after this first sentence.
            Assert.StartsWith("Steuersatz 20 % (Kategorie S), keine Lieferanschrift, Käuferland DE.", karte.Erklaerung);
            // The invoice with its right rate stays as it is.
            var richtig = new Pruefergebnis("gueltig", true, "ubl", "xrechnung", "3.0", null, "XRechnung", true, "xml", Ubl, null, null, new Befund[0]);
            // With the correct rate no finding arises, and Ergaenze hands back the very same
            // object rather than a new one.
            Assert.Same(richtig, Plausibilitaet.Ergaenze(richtig, Lies(Ubl)));
        }

        [Fact]
        public void SatzGiltNurInSeinemZeitraum()
        {
            // 16 % was the German rate only in the second half of 2020 (the embedded table).
            var d = Lies(Ubl.Replace("<cbc:Percent>19</cbc:Percent>", "<cbc:Percent>16</cbc:Percent>"));
            // The fixture has no delivery date and dates in 2025. Setting the fields after reading
            // shows that Pruefe works on the Rechnungsdaten values, not on the XML.
            d.Lieferdatum = "2020-09-01";
            d.Rechnungsdatum = "2020-09-15";
            // In September 2020 a 16 % rate is valid for DE, so no finding.
            Assert.Empty(Plausibilitaet.Pruefe(d));
            // In 2021 no state of the table has 16 %: a typo, not a foreign rate.
            d.Lieferdatum = d.Rechnungsdatum = "2021-02-01";
            var befund = Assert.Single(Plausibilitaet.Pruefe(d));
            Assert.Equal(Plausibilitaet.SatzUnbekannt, befund.Code);
            // The message names the rate, the category and the country that was checked.
            Assert.StartsWith("Steuersatz 16 % (Kategorie S) gibt es in DE nicht", befund.Meldung);
        }

        [Fact]
        public void LieferortAusserhalbBleibtGueltig()
        {
            // Without a delivery address the buyer's postcode decides; an Info note alone keeps
            // the valid verdict.
            var xml = Ubl.Replace("<cbc:PostalZone>36037</cbc:PostalZone>", "<cbc:PostalZone>27498</cbc:PostalZone>");
            // Only the buyer's postcode is 36037, so the Replace moves just the buyer. The data is
            // read from the same modified XML that goes into the result.
            var r = Plausibilitaet.Ergaenze(new Pruefergebnis("gueltig", true, "ubl", "xrechnung", "3.0", null, "XRechnung", true, "xml", xml, null, null, new Befund[0]), Lies(xml));
            Assert.Equal("gueltig", r.Ergebnis);
            var befund = Assert.Single(r.Befunde);
            // Schwere.Info, unlike the Hinweise verdict of the 20 % case above, leaves Ergebnis at
            // "gueltig".
            Assert.Equal((Plausibilitaet.GebietAusserhalb, Schwere.Info), (befund.Code, befund.Schwere));
            // The message names the place derived from the postcode and keeps the unchanged 19 %
            // rate.
            Assert.Equal("Lieferort Helgoland (DE 27498), Steuersatz 19 % (Kategorie S).", befund.Meldung);
        }

        [Fact]
        public void VorbehaltOhneEndeGiltWeiter()
        {
            // A minimal table: DE is complete, with only 19 % from 2007. The reservation under
            // "pruefen" has a start ("von") but no end, so it covers every date from 2025-01-01
            // onward.
            var tabelle = Steuersaetze.AusJson(@"{ ""datenAb"": ""2007-01-01"",
                ""laender"": { ""DE"": { ""vollstaendig"": true, ""saetze"": [ { ""von"": ""2007-01-01"", ""satz"": ""19"" } ] } },
                ""pruefen"": [ { ""land"": ""DE"", ""satz"": ""7.8"", ""von"": ""2025-01-01"", ""hinweis"": ""Nur f\u00fcr Land- und Forstwirte."" } ] }");
            // The period is a pair of start and end dates, both on the invoice day here.
            var zeitraum = new[] { new KeyValuePair<string, string>("2025-03-10", "2025-03-10") };
            Assert.Equal(new[] { "Nur für Land- und Forstwirte." }, tabelle.Vorbehalte("7.8", new[] { "DE" }, zeitraum));
            // 2024-03-10 lies before the start, so there is no reservation.
            Assert.Empty(tabelle.Vorbehalte("7.8", new[] { "DE" }, new[] { new KeyValuePair<string, string>("2024-03-10", "2024-03-10") }));
        }

        [Fact]
        public void MiniJsonLiestAlleWertarten()
        {
            var o = (Dictionary<string, object>)MiniJson.Lies("{\"a\":[1.5,-2e1,true,false,null,\"x\\\"\\u00e4\\n\"],\"b\":{}}");
            Assert.Equal(new object[] { 1.5, -20.0, true, false, null, "x\"ä\n" }, (List<object>)o["a"]);
            Assert.Empty((Dictionary<string, object>)o["b"]);
            // Text after a complete value is rejected, not ignored.
            Assert.Throws<FormatException>(() => MiniJson.Lies("{\"a\":1} x"));
            // A key with no value after the colon is a FormatException as well.
            Assert.Throws<FormatException>(() => MiniJson.Lies("{\"a\":}"));
        }

        [Fact]
        public void SchemabefundWirdErklaert()
        {
            // A schema-parser finding whose code is the parser's rule name and whose message holds
            // the element and the expected child.
            var t = Erklaerungen.Erklaere(new Befund("cvc-complex-type.2.4.b", Schwere.Fehler,
                "Content des Elements 'cac:AccountingSupplierParty' ist nicht vollständig. '{\"urn:x\":Party}' wird erwartet."));
            Assert.True(t.Bekannt);
            Assert.Equal("Pflichtfeld fehlt", t.Titel);
            // The prefix cac: is dropped from the element name, and the namespace in
            // {"urn:x":Party} is dropped from the expected name.
            Assert.Equal("Im Abschnitt „AccountingSupplierParty“ fehlt ein Feld. Erwartet wird: Party.", t.Erklaerung);
        }

        [Fact]
        public void RegelcodeWirdErklaert()
        {
            // As the result view builds its cards: equal codes make one card, an unknown code
            // keeps the rule's own message and offers no fix.
            const string meldung = "[BR-DE-15] Das Element „Buyer reference“ (BT-10) muss übermittelt werden.";
            var karten = Talrolor.ERechnung.Programm.Befundgruppen.Bilden(new[] {
                new Befund("BR-DE-15", Schwere.Fehler, meldung), new Befund("BR-DE-15", Schwere.Fehler, meldung),
                new Befund("BR-99", Schwere.Fehler, "[BR-99]-Etwas fehlt.") });
            // The two identical BR-DE-15 findings merge into one card and BR-99 gets its own, so
            // three findings make two cards.
            Assert.Equal(2, karten.Count);
            // A merged card shows its count in the title as "(2×)".
            Assert.Equal("Käuferreferenz (Leitweg-ID) fehlt (2×)", karten[0].Titel);
            Assert.StartsWith("Eine XRechnung braucht eine Käuferreferenz (BT-10).", karten[0].Erklaerung);
            Assert.NotNull(karten[0].Loesung);
            // For an unknown code the rule's message is kept verbatim, including its bracketed
            // code.
            Assert.Equal("[BR-99]-Etwas fehlt.", karten[1].Erklaerung);
            Assert.Null(karten[1].Loesung);
        }

        [Fact]
        public void ProgrammbefundNenntSeineMeldung()
        {
            var t = Erklaerungen.Erklaere(new Befund("IC-PDF-NAME", Schwere.Warnung, "Der XML-Anhang heißt \"rechnung.xml\"."));
            // For this program code, the explanation is the finding's own message followed by a
            // fixed sentence.
            Assert.Equal("Der XML-Anhang heißt \"rechnung.xml\". Manche Empfänger finden ihn dann nicht.", t.Erklaerung);
        }
    }
}
