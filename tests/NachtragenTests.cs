/*
 * Tests the steps for adding missing invoice details. Typed input is checked and normalised, and
 * remembered answers are kept per sender and customer in a JSON file. BT fields are written into
 * UBL invoices, with an Einfuegeposition built from a small schema set deciding where new elements
 * go. The same BT paths must read values back from UBL invoices, CII documents and UBL credit
 * notes, and a contradictory payment means must be resolvable by switching the code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Schema;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Kern.Xsd;
using Talrolor.ERechnung.Reparatur;
using Talrolor.ERechnung.Reparatur.Nachtragen;
using Xunit;

namespace Talrolor.ERechnung.Tests
{
    public class NachtragenTests
    {
        /// <summary>
        /// The UBL and CII namespace URIs are used both to build test documents and to look
        /// elements up by local name and namespace.
        /// </summary>
        private const string Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
        private const string Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        private const string Inv = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
        private const string Rsm = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
        private const string Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
        private const string Udt = "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100";

        /// <summary>
        /// Only the BT, the type, the level, the code list and the no-date flag vary. The path is
        /// what BtPfade gives for the BT with true, as the UBL tests below pass.
        /// </summary>
        private static Nachtragefeld Feld(string bt, Feldtyp typ, Merkebene ebene, IReadOnlyCollection<string> codes = null, bool ohneDatum = false) =>
            new Nachtragefeld("X", bt, bt, "", typ, true, null, ebene, null, codes, bt, BtPfade.Pfad(bt, true, null), null, null, ohneDatum);

        [Fact]
        public void EingabenWerdenGeprueftUndBereinigt()
        {
            // The IBAN is trimmed, freed of spaces and upper-cased. The standard mod-97 check
            // digits reject a changed last digit, and an IBAN that is too short fails.
            var iban = Eingabepruefung.Pruefe(Feldtyp.Iban, " de89 3704 0044 0532 0130 00 ", null);
            Assert.True(iban.Gueltig);
            Assert.Equal("DE89370400440532013000", iban.Wert);
            Assert.False(Eingabepruefung.Pruefe(Feldtyp.Iban, "DE89 3704 0044 0532 0130 01", null).Gueltig);
            Assert.False(Eingabepruefung.Pruefe(Feldtyp.Iban, "DE89 3704", null).Gueltig);

            // A mailto: prefix and outer spaces are dropped. A domain without a dot fails, and so
            // does a space inside the address.
            Assert.Equal("info@firma.de", Eingabepruefung.Email(" mailto:info@firma.de ").Wert);
            Assert.False(Eingabepruefung.Email("info@firma").Gueltig);
            Assert.False(Eingabepruefung.Email("in fo@firma.de").Gueltig);

            // Day.month.year, eight-digit and ISO input all become ISO dates. The impossible 31
            // February fails.
            Assert.Equal("2024-03-05", Eingabepruefung.Datum("5.3.2024").Wert);
            Assert.Equal("2024-03-15", Eingabepruefung.Datum("20240315").Wert);
            Assert.Equal("2024-03-15", Eingabepruefung.Datum("2024-03-15").Wert);
            Assert.False(Eingabepruefung.Datum("31.02.2024").Gueltig);

            // German grouping is read as thousands: '1.234,50' becomes '1234.50'. A dot without a
            // comma stays a decimal point, so '1.250' is kept, and text after the number fails.
            Assert.Equal("1234.50", Eingabepruefung.Pruefe(Feldtyp.Zahl, "1.234,50", null).Wert);
            Assert.Equal("1.250", Eingabepruefung.Pruefe(Feldtyp.Zahl, "1.250", null).Wert);
            Assert.False(Eingabepruefung.Pruefe(Feldtyp.Zahl, "12 Euro", null).Gueltig);

            // A code matches regardless of case and comes back in the spelling of the list. A code
            // outside the list fails, and so does blank text.
            var codes = new[] { "EM", "0204" };
            Assert.Equal("EM", Eingabepruefung.Pruefe(Feldtyp.Code, "em", codes).Wert);
            Assert.False(Eingabepruefung.Pruefe(Feldtyp.Code, "XX", codes).Gueltig);
            Assert.False(Eingabepruefung.Pruefe(Feldtyp.Text, "   ", null).Gueltig);
        }

        [Fact]
        public void MerklisteGibtGemerktesNurDemselbenAbsenderUndKunden()
        {
            // A unique temporary folder keeps runs apart. The finally block removes it even when
            // an assertion fails.
            string ordner = Path.Combine(Path.GetTempPath(), "nachtragen-" + Guid.NewGuid().ToString("N"));
            string datei = Path.Combine(ordner, "angaben.json");
            try
            {
                // The customer is given with a spaced VAT ID, a name and a postcode. The second
                // customer has only a different VAT ID.
                var kunde = Kundenkennung.Aus("DE 123 456 789", null, "Stadt Musterhausen", "12345");
                var anderer = Kundenkennung.Aus("DE999999999", null, null, null);
                var liste = new Merkliste(datei);
                // The sender address differs only in case between these calls, and the test
                // expects both answers under the same sender. BT-10 is kept per customer, and
                // BT-41 per sender.
                liste.Merke("Ich@Firma.de", kunde, Feld("BT-10", Feldtyp.Text, Merkebene.Kunde), "04011000-1234512345-06");
                liste.Merke("ich@firma.de", kunde, Feld("BT-41", Feldtyp.Text, Merkebene.Absender), "Eva \"Buchhaltung\"");
                // Ein Datum kommt nicht in die Liste, auch wenn der Katalog es wollte.
                liste.Merke("ich@firma.de", kunde, Feld("BT-9", Feldtyp.Text, Merkebene.Absender), "2024-03-15");

                // The lookup gives only the name, with a double space, and the postcode, but it
                // must still find the customer-level BT-10.
                var wieder = new Merkliste(datei).Lade("ich@firma.de", Kundenkennung.Aus(null, null, "Stadt  Musterhausen", "12345"));
                Assert.Equal("04011000-1234512345-06", wieder["BT-10"]);
                Assert.Equal("Eva \"Buchhaltung\"", wieder["BT-41"]);
                Assert.False(wieder.ContainsKey("BT-9"));

                // For another customer only the sender-level BT-41 remains. For another sender
                // nothing is returned.
                var fremd = new Merkliste(datei).Lade("ich@firma.de", anderer);
                Assert.False(fremd.ContainsKey("BT-10"));
                Assert.True(fremd.ContainsKey("BT-41"));
                Assert.Empty(new Merkliste(datei).Lade("du@firma.de", kunde));

                // Vorbelegen copies a remembered value into the matching field as its Vorbelegung.
                var felder = Merkliste.Vorbelegen(new[] { Feld("BT-41", Feldtyp.Text, Merkebene.Absender) }, wieder);
                Assert.Equal("Eva \"Buchhaltung\"", felder[0].Vorbelegung);

                // Remembering a customer-level value without a customer must throw.
                Assert.Throws<InvalidOperationException>(() =>
                    liste.Merke("ich@firma.de", null, Feld("BT-10", Feldtyp.Text, Merkebene.Kunde), "x"));

                // Eine kaputte Datei wird beiseitegelegt; die Liste fängt leer an.
                File.WriteAllText(datei, "{ \"ich@firma.de\": ");
                Assert.Empty(new Merkliste(datei).Lade("ich@firma.de", kunde));
                // The unreadable content is moved aside under the same name with the suffix
                // .unlesbar.
                Assert.True(File.Exists(datei + ".unlesbar"));
            }
            finally
            {
                if (Directory.Exists(ordner)) Directory.Delete(ordner, true);
            }
        }

        [Fact]
        public void NurTexteOhneDatumUndBetragDuerfenGemerktWerden()
        {
            // With the no-date flag set, plain text and text with bare numbers such as 14 or 2.00
            // may be remembered. A numeric date, an amount with a decimal comma, and a day
            // followed by a month name may not.
            var feld = Feld("BT-20", Feldtyp.Text, Merkebene.Kunde, null, ohneDatum: true);
            Assert.True(feld.DarfMerken("Zahlbar innerhalb von 14 Tagen ohne Abzug."));
            Assert.True(feld.DarfMerken("#SKONTO#TAGE=14#PROZENT=2.00#"));
            Assert.False(feld.DarfMerken("Zahlbar bis 15.03.2024."));
            Assert.False(feld.DarfMerken("Abzüglich Anzahlung 1.200,00 EUR"));
            Assert.False(feld.DarfMerken("Zahlbar bis 1. April"));
        }

        // Ein Schema gerade groß genug für Verkäufer, Kontakt und Endpunkt.
        private static Einfuegeposition UblPositionen()
        {
            // Xsd wraps elements in a qualified schema for one namespace. Import names another
            // namespace without a location, which the schema set resolves from the schemas added
            // alongside. Folge declares an element whose children are optional, repeatable
            // references in a fixed order, and the test expects inserted elements to follow that
            // order.
            string Xsd(string ns, string imports, string inhalt) =>
                "<xs:schema xmlns:xs='http://www.w3.org/2001/XMLSchema' xmlns:cbc='" + Cbc + "' xmlns:cac='" + Cac
                + "' targetNamespace='" + ns + "' elementFormDefault='qualified'>" + imports + inhalt + "</xs:schema>";
            string Import(string ns) => "<xs:import namespace='" + ns + "'/>";
            string Folge(string name, params string[] kinder) =>
                "<xs:element name='" + name + "'><xs:complexType><xs:sequence>"
                + string.Concat(kinder.Select(k => "<xs:element ref='" + k + "' minOccurs='0' maxOccurs='unbounded'/>")) + "</xs:sequence></xs:complexType></xs:element>";
            var set = new XmlSchemaSet();
            foreach (var text in new[]
            {
                Xsd(Cbc, "", "<xs:element name='ID' type='xs:string'/><xs:element name='Name' type='xs:string'/><xs:element name='CompanyID' type='xs:string'/>"
                    + "<xs:element name='Telephone' type='xs:string'/><xs:element name='ElectronicMail' type='xs:string'/>"
                    + "<xs:element name='EndpointID'><xs:complexType><xs:simpleContent><xs:extension base='xs:string'>"
                    + "<xs:attribute name='schemeID' type='xs:string'/></xs:extension></xs:simpleContent></xs:complexType></xs:element>"),
                Xsd(Cac, Import(Cbc), Folge("AccountingSupplierParty", "cac:Party") + Folge("Party", "cbc:EndpointID", "cac:PartyTaxScheme", "cac:Contact")
                    + Folge("PartyTaxScheme", "cbc:CompanyID", "cac:TaxScheme") + Folge("TaxScheme", "cbc:ID")
                    + Folge("Contact", "cbc:Name", "cbc:Telephone", "cbc:ElectronicMail")),
                Xsd(Inv, Import(Cbc) + Import(Cac), Folge("Invoice", "cbc:ID", "cac:AccountingSupplierParty")),
            })
                set.Add(XmlSchema.Read(new StringReader(text), null));
            // Compile resolves the references across the three namespaces, so it runs only after
            // all three schemas are in the set.
            set.Compile();
            return new Einfuegeposition(set);
        }

        [Fact]
        public void UblPfadeWerdenGeschriebenUndGelesen()
        {
            // The seller already has a PartyTaxScheme holding a tax number with ID FC, and a
            // Contact with only a Name. The writes below must add to this structure without
            // disturbing it.
            var ed = new XmlEditor(Encoding.UTF8.GetBytes(
                "<Invoice xmlns='" + Inv + "' xmlns:cac='" + Cac + "' xmlns:cbc='" + Cbc + "'>\n"
                + "  <cbc:ID>R1</cbc:ID>\n  <cac:AccountingSupplierParty>\n    <cac:Party>\n"
                + "      <cac:PartyTaxScheme><cbc:CompanyID>201/113/40209</cbc:CompanyID><cac:TaxScheme><cbc:ID>FC</cbc:ID></cac:TaxScheme></cac:PartyTaxScheme>\n"
                + "      <cac:Contact>\n        <cbc:Name>Eva</cbc:Name>\n      </cac:Contact>\n"
                + "    </cac:Party>\n  </cac:AccountingSupplierParty>\n</Invoice>"));
            var pos = UblPositionen();
            // Each write must report success. The scheme BT-34-1 is written before the endpoint
            // value BT-34, and the test expects both on the same EndpointID.
            Assert.True(Eintragen.Schreibe(ed, BtPfade.Pfad("BT-43", true, null), "eva@firma.de", null, pos, true));
            Assert.True(Eintragen.Schreibe(ed, BtPfade.Pfad("BT-34-1", true, null), "EM", null, pos, true));
            Assert.True(Eintragen.Schreibe(ed, BtPfade.Pfad("BT-34", true, null), "eva@firma.de", null, pos, true));
            // Die USt-IdNr. bekommt ein eigenes PartyTaxScheme; die Steuernummer bleibt.
            Assert.True(Eintragen.Schreibe(ed, BtPfade.Pfad("BT-31", true, null), "DE123456789", null, pos, true));

            var karte = ed.Karte;
            Assert.Equal("eva@firma.de", Vorbelegung.Wert(karte, "BT-43", null, true));
            Assert.Equal("EM", Vorbelegung.Wert(karte, "BT-34-1", null, true));
            // Kontakt: Name vor E-Mail, der Endpunkt vor dem Kontakt.
            var party = karte.Erstes("Party", Cac);
            // The EndpointID written after the Contact already existed still comes first, because
            // the position follows the schema sequence, not the order of writing.
            Assert.Equal(new[] { "EndpointID", "PartyTaxScheme", "PartyTaxScheme", "Contact" }, party.Kinder.Select(k => k.Lokal));
            // The VAT ID and the tax number sit in two PartyTaxScheme elements, and each BT must
            // read only its own.
            Assert.Equal("DE123456789", Vorbelegung.Wert(karte, "BT-31", null, true));
            Assert.Equal("201/113/40209", Vorbelegung.Wert(karte, "BT-32", null, true));
            // FeldAn maps an element back to its BT, the reverse of Pfad.
            Assert.Equal("BT-43", BtPfade.FeldAn(karte, karte.Erstes("ElectronicMail", Cbc), true, BtPfade.Felder));
            Assert.Equal("BT-34", BtPfade.FeldAn(karte, karte.Erstes("EndpointID", Cbc), true, BtPfade.Felder));
        }

        [Fact]
        public void CiiUndGutschriftPfadeTreffenDasRichtigeElement()
        {
            // The seller has two tax registrations that differ only in schemeID, FC and VA. The
            // document date is stored in format 102.
            var cii = XmlKarte.Lies("<rsm:CrossIndustryInvoice xmlns:rsm='" + Rsm + "' xmlns:ram='" + Ram + "' xmlns:udt='" + Udt + "'>"
                + "<rsm:ExchangedDocument><ram:IssueDateTime><udt:DateTimeString format='102'>20240315</udt:DateTimeString></ram:IssueDateTime></rsm:ExchangedDocument>"
                + "<rsm:SupplyChainTradeTransaction><ram:ApplicableHeaderTradeAgreement><ram:SellerTradeParty>"
                + "<ram:SpecifiedTaxRegistration><ram:ID schemeID='FC'>201/113/40209</ram:ID></ram:SpecifiedTaxRegistration>"
                + "<ram:SpecifiedTaxRegistration><ram:ID schemeID='VA'>DE123456789</ram:ID></ram:SpecifiedTaxRegistration>"
                + "</ram:SellerTradeParty></ram:ApplicableHeaderTradeAgreement></rsm:SupplyChainTradeTransaction></rsm:CrossIndustryInvoice>");
            // The date is returned as stored, without conversion to ISO.
            Assert.Equal("20240315", Vorbelegung.Wert(cii, "BT-2", null, false));
            Assert.Equal("DE123456789", Vorbelegung.Wert(cii, "BT-31", null, false));
            Assert.Equal("201/113/40209", Vorbelegung.Wert(cii, "BT-32", null, false));
            // The first ram:ID in document order is the FC one, so it must map to BT-32.
            Assert.Equal("BT-32", BtPfade.FeldAn(cii, cii.Alle("ID", Ram).First(), false, BtPfade.Felder));
            // The CII path for BT-74 selects the date string by its format attribute.
            Assert.EndsWith("/udt:DateTimeString[@format='102']", BtPfade.Pfad("BT-74", false, null));

            var gutschrift = XmlKarte.Lies("<CreditNote xmlns='urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2' xmlns:cac='" + Cac
                + "' xmlns:cbc='" + Cbc + "'><cac:PaymentMeans><cbc:PaymentDueDate>2024-04-01</cbc:PaymentDueDate></cac:PaymentMeans>"
                + "<cac:CreditNoteLine><cbc:CreditedQuantity unitCode='H87'>2</cbc:CreditedQuantity></cac:CreditNoteLine>"
                + "<cac:CreditNoteLine><cbc:CreditedQuantity unitCode='KGM'>3</cbc:CreditedQuantity></cac:CreditNoteLine></CreditNote>");
            Assert.Equal("2024-04-01", Vorbelegung.Wert(gutschrift, "BT-9", null, true));
            // Der Anker wählt die Position.
            var zweite = gutschrift.Alle("CreditedQuantity", Cbc).Last();
            // Anchored at the last line, the quantity is 3 and the unit is KGM, not the first
            // line's 2 and H87.
            Assert.Equal("3", Vorbelegung.Wert(gutschrift, "BT-129", zweite, true));
            Assert.Equal("KGM", Vorbelegung.Wert(gutschrift, "BT-130", zweite, true));
            // An unknown BT has no path.
            Assert.Null(BtPfade.Pfad("BT-999", true, null));
            // Jeder Pfad der Tabelle ist in der Schreibweise, die Eintragen zerlegt.
            foreach (var bt in BtPfade.Felder)
                foreach (var pfad in new[] { BtPfade.Pfad(bt, true, null), BtPfade.FuerGutschrift(BtPfade.Pfad(bt, true, null)), BtPfade.Pfad(bt, false, null) })
                    if (pfad != null) Assert.NotEmpty(Eintragen.Zerlege(pfad));
        }

        [Fact]
        public void ZahlungsartLoestDenWiderspruchAuf()
        {
            // The invoice holds code 58 with a payee account and also a payment mandate, which the
            // test treats as a contradiction.
            var ed = new XmlEditor(Encoding.UTF8.GetBytes("<Invoice xmlns='" + Inv + "' xmlns:cac='" + Cac + "' xmlns:cbc='" + Cbc + "'>\n"
                + "  <cac:PaymentMeans>\n    <cbc:PaymentMeansCode>58</cbc:PaymentMeansCode>\n"
                + "    <cac:PayeeFinancialAccount><cbc:ID>DE89370400440532013000</cbc:ID></cac:PayeeFinancialAccount>\n"
                + "    <cac:PaymentMandate><cbc:ID>M-1</cbc:ID></cac:PaymentMandate>\n  </cac:PaymentMeans>\n</Invoice>"));
            // The choices offered are 58 and then 59, the second described as SEPA-Lastschrift.
            var moeglich = Zahlungsart.Moeglichkeiten(ed.Karte, true);
            Assert.Equal(new[] { "58", "59" }, moeglich.Select(a => a.Wert));
            Assert.Equal("SEPA-Lastschrift", moeglich[1].Beschreibung);

            // Switching to 59 sets BT-81, removes the payee account and keeps the mandate M-1. A
            // second switch to the same code returns false because nothing changes.
            Assert.True(Zahlungsart.Wende(ed, "59", true));
            Assert.Equal("59", Vorbelegung.Wert(ed.Karte, "BT-81", null, true));
            Assert.Null(ed.Karte.Erstes("PayeeFinancialAccount", Cac));
            Assert.Equal("M-1", Vorbelegung.Wert(ed.Karte, "BT-89", null, true));
            Assert.False(Zahlungsart.Wende(ed, "59", true));
        }
    }
}
