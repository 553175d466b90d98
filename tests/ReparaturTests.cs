/*
 * Tests the repair layer: the catalog and mapping tables, the change list and its text, path
 * helpers, a currency strategy, the full plan–answer–apply cycle, DOCTYPE removal, PDF
 * re-embedding, and rollback of a change that adds a new error. Most tests start from one UBL
 * template whose line sum is wrong (690.00 where the lines give 520.00 + 160.00 = 680.00) and
 * whose buyer reference is missing. A planner is built lazily on first use from the core with the
 * shared rules folder and is reused by several tests. The helpers B and Ergebnis build synthetic
 * findings and results, so strategies and change lists can be tested without running a real check.
 * Applying a plan re-checks the invoice and reports the result in Danach.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Reparatur;
using Talrolor.ERechnung.Reparatur.Strategien;
using Xunit;

namespace Talrolor.ERechnung.Tests
{
    public class ReparaturTests
    {
        // Eine Rechnung mit falscher Summe der Positionen (BR-CO-10: 690 statt 520 + 160) und ohne
        // Käuferreferenz (BR-DE-15). {0} nimmt zusätzliche Kopfangaben auf.
        private const string Rechnung = @"<?xml version=""1.0"" encoding=""UTF-8""?>
<ubl:Invoice xmlns:ubl=""urn:oasis:names:specification:ubl:schema:xsd:Invoice-2"" xmlns:cac=""urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2"" xmlns:cbc=""urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2"">
  <cbc:CustomizationID>urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0</cbc:CustomizationID>
  <cbc:ProfileID>urn:fdc:peppol.eu:2017:poacc:billing:01:1.0</cbc:ProfileID>
  <cbc:ID>RE-2025-0142</cbc:ID>
  <cbc:IssueDate>2025-03-14</cbc:IssueDate>
  <cbc:DueDate>2025-04-13</cbc:DueDate>
  <cbc:InvoiceTypeCode>380</cbc:InvoiceTypeCode>
  <cbc:DocumentCurrencyCode>EUR</cbc:DocumentCurrencyCode>{0}
  <cac:AccountingSupplierParty><cac:Party>
    <cbc:EndpointID schemeID=""EM"">rechnung@tischlerei-berger.de</cbc:EndpointID>
    <cac:PartyName><cbc:Name>Tischlerei Berger</cbc:Name></cac:PartyName>
    <cac:PostalAddress><cbc:StreetName>Werkstattweg 12</cbc:StreetName><cbc:CityName>Kassel</cbc:CityName><cbc:PostalZone>34117</cbc:PostalZone><cac:Country><cbc:IdentificationCode>DE</cbc:IdentificationCode></cac:Country></cac:PostalAddress>
    <cac:PartyTaxScheme><cbc:CompanyID>DE123456789</cbc:CompanyID><cac:TaxScheme><cbc:ID>VAT</cbc:ID></cac:TaxScheme></cac:PartyTaxScheme>
    <cac:PartyLegalEntity><cbc:RegistrationName>Tischlerei Berger GmbH</cbc:RegistrationName></cac:PartyLegalEntity>
    <cac:Contact><cbc:Name>Jana Berger</cbc:Name><cbc:Telephone>+49 561 123456</cbc:Telephone><cbc:ElectronicMail>jana.berger@tischlerei-berger.de</cbc:ElectronicMail></cac:Contact>
  </cac:Party></cac:AccountingSupplierParty>
  <cac:AccountingCustomerParty><cac:Party>
    <cbc:EndpointID schemeID=""EM"">eingang@stadt-musterhausen.de</cbc:EndpointID>
    <cac:PartyName><cbc:Name>Stadt Musterhausen</cbc:Name></cac:PartyName>
    <cac:PostalAddress><cbc:StreetName>Rathausplatz 1</cbc:StreetName><cbc:CityName>Musterhausen</cbc:CityName><cbc:PostalZone>34260</cbc:PostalZone><cac:Country><cbc:IdentificationCode>DE</cbc:IdentificationCode></cac:Country></cac:PostalAddress>
    <cac:PartyLegalEntity><cbc:RegistrationName>Stadt Musterhausen</cbc:RegistrationName></cac:PartyLegalEntity>
  </cac:Party></cac:AccountingCustomerParty>
  <cac:PaymentMeans><cbc:PaymentMeansCode>58</cbc:PaymentMeansCode><cac:PayeeFinancialAccount><cbc:ID>DE02120300000000202051</cbc:ID></cac:PayeeFinancialAccount></cac:PaymentMeans>
  <cac:TaxTotal>
    <cbc:TaxAmount currencyID=""EUR"">129.20</cbc:TaxAmount>
    <cac:TaxSubtotal><cbc:TaxableAmount currencyID=""EUR"">680.00</cbc:TaxableAmount><cbc:TaxAmount currencyID=""EUR"">129.20</cbc:TaxAmount>
      <cac:TaxCategory><cbc:ID>S</cbc:ID><cbc:Percent>19</cbc:Percent><cac:TaxScheme><cbc:ID>VAT</cbc:ID></cac:TaxScheme></cac:TaxCategory></cac:TaxSubtotal>
  </cac:TaxTotal>
  <cac:LegalMonetaryTotal>
    <cbc:LineExtensionAmount currencyID=""EUR"">690.00</cbc:LineExtensionAmount>
    <cbc:TaxExclusiveAmount currencyID=""EUR"">680.00</cbc:TaxExclusiveAmount>
    <cbc:TaxInclusiveAmount currencyID=""EUR"">809.20</cbc:TaxInclusiveAmount>
    <cbc:PayableAmount currencyID=""EUR"">809.20</cbc:PayableAmount>
  </cac:LegalMonetaryTotal>
  <cac:InvoiceLine><cbc:ID>1</cbc:ID><cbc:InvoicedQuantity unitCode=""HUR"">8</cbc:InvoicedQuantity><cbc:LineExtensionAmount currencyID=""EUR"">520.00</cbc:LineExtensionAmount>
    <cac:Item><cbc:Name>Montage</cbc:Name><cac:ClassifiedTaxCategory><cbc:ID>S</cbc:ID><cbc:Percent>19</cbc:Percent><cac:TaxScheme><cbc:ID>VAT</cbc:ID></cac:TaxScheme></cac:ClassifiedTaxCategory></cac:Item>
    <cac:Price><cbc:PriceAmount currencyID=""EUR"">65.00</cbc:PriceAmount></cac:Price></cac:InvoiceLine>
  <cac:InvoiceLine><cbc:ID>2</cbc:ID><cbc:InvoicedQuantity unitCode=""C62"">4</cbc:InvoicedQuantity><cbc:LineExtensionAmount currencyID=""EUR"">160.00</cbc:LineExtensionAmount>
    <cac:Item><cbc:Name>Beschlagsatz</cbc:Name><cac:ClassifiedTaxCategory><cbc:ID>S</cbc:ID><cbc:Percent>19</cbc:Percent><cac:TaxScheme><cbc:ID>VAT</cbc:ID></cac:TaxScheme></cac:ClassifiedTaxCategory></cac:Item>
    <cac:Price><cbc:PriceAmount currencyID=""EUR"">40.00</cbc:PriceAmount></cac:Price></cac:InvoiceLine>
</ubl:Invoice>";

        /// <summary>
        /// Fills {0} with extra header elements; Datei() leaves it empty, which gives the invoice
        /// with both errors named above.
        /// </summary>
        private static byte[] Datei(string kopf = "") => Encoding.UTF8.GetBytes(string.Format(Rechnung, kopf));

        /// <summary>
        /// Lazy builds the core and planner only on first use and then shares them; the default
        /// Lazy mode also makes this first creation thread-safe.
        /// </summary>
        private static readonly Lazy<Reparaturplaner> Planer = new Lazy<Reparaturplaner>(() => new Reparaturplaner(new Pruefkern(PruefkernTests.Regeln)));

        /// <summary>
        /// The message starts with the code in brackets; the node path is the last argument and the
        /// three nulls are left unset.
        /// </summary>
        private static Befund B(string code, string pfad = null) => new Befund(code, Schwere.Fehler, "[" + code + "] Meldung", null, null, null, pfad);

        /// <summary>
        /// Wraps one finding in an "ungueltig" result with syntax ubl and source xml, optionally
        /// carrying the invoice bytes that a strategy's context needs.
        /// </summary>
        private static Pruefergebnis Ergebnis(Befund befund, byte[] xml = null) =>
            new Pruefergebnis("ungueltig", true, "ubl", null, null, null, null, false, "xml", null, null, null, new[] { befund }, xml);

        [Fact]
        public void KatalogUndTabellenLadenAusDenRessourcen()
        {
            var katalog = Reparaturkatalog.Lade();
            Assert.Contains("BR-CO-10", katalog.Eintraege.Keys);
            foreach (var e in katalog.Eintraege.Values)
            {
                // Every catalog entry must pass parameter checking with no problems and must name
                // a strategy that the standard register resolves.
                Assert.Empty(Katalogparameter.Pruefe(e));
                Assert.NotNull(Strategieregister.Standard.Strategie(e.Strategie));
            }
            // Each mapping table must yield at least one entry.
            foreach (var tabelle in new[] { Abbildungen.Laender, Abbildungen.Einheiten, Abbildungen.Waehrungen, Abbildungen.Mime })
                Assert.NotEmpty(Abbildungen.Alle(tabelle));
        }

        [Fact]
        public void AenderungslisteAlsTextUndNurNochOffene()
        {
            var liste = new Aenderungsliste();
            var v = new Vorschlag(B("BR-DE-15", "/a"), "BR-DE-15", Reparaturklasse.Nachtragen, "Nachtragen", "Bitte trag nach.");
            liste.Dazu(new Aenderungseintrag(v, Aenderungsherkunft.Nachgetragen, null, "04011000-1234512345-06", new List<string>(), "BT-10"));
            liste.Nicht(new NichtRepariert(B("BR-16", "/a"), "Nicht reparierbar.", null));
            liste.Nicht(new NichtRepariert(B("BR-CO-10", "/a"), "Nicht bestätigt.", null));

            var folge = new Aenderungsliste();
            // Taking over another list copies the applied changes but not the unrepaired findings:
            // one entry and an empty NichtRepariert.
            folge.Uebernimm(liste);
            Assert.Equal(1, folge.Anzahl);
            Assert.Empty(folge.NichtRepariert);

            // BR-CO-10 ist in der letzten Prüfung weg, BR-16 steht noch da.
            liste.NurNochOffene(Ergebnis(B("BR-16", "/a")));
            // NurNochOffene keeps only the unrepaired findings that still appear in the given
            // result; BR-CO-10 is absent there and is dropped.
            Assert.Equal(new[] { "BR-16" }, liste.NichtRepariert.Select(n => n.Befund.Code));

            // Mehrere Feldänderungen: jede einmal, mit ihrem eigenen Namen.
            var summe = new Vorschlag(B("BR-CO-14", "/a"), "BR-CO-14", Reparaturklasse.Bestaetigen, "Rechnen", "Neu berechnet.");
            // One entry with two field changes; the text must show both on one line, joined by ";
            // ", each with its own field name.
            liste.Dazu(new Aenderungseintrag(summe, Aenderungsherkunft.BestaetigtNachgezeigt, "1296.00", "1305.00", new List<string>(), "BT-116")
            {
                Aenderungen = new[] {
                    new Feldaenderung(Aenderungsart.WertGesetzt, "BT-116", "Steuerbasis der Kategorie (BT-116)", "1296.00", "1305.00", "/a", true),
                    new Feldaenderung(Aenderungsart.WertGesetzt, "BT-117", "Steuerbetrag der Kategorie (BT-117)", "246.24", "247.95", "/b", true) }
            });
            // The arguments are a file name, a timestamp, a function giving a display name for a
            // code (null for none) and a flag; the function names BR-16 "Keine Position", which
            // then appears before the bracketed code.
            var zeilen = liste.AlsText("r.xml", new DateTime(2025, 3, 14, 9, 5, 0), c => c == "BR-16" ? "Keine Position" : null, false)
                .Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            Assert.Equal("Änderungen an der Rechnung", zeilen[0]);
            // A field that had no value is shown with "–" as its old value.
            Assert.Contains(zeilen, z => z.StartsWith("- ") && z.Contains("(BT-10): – → 04011000-1234512345-06 (von dir nachgetragen)"));
            Assert.Contains("- Keine Position [BR-16]: Nicht reparierbar.", zeilen);
            Assert.Contains("- Steuerbasis der Kategorie (BT-116): 1296.00 → 1305.00; Steuerbetrag der Kategorie (BT-117): 246.24 → 247.95 (nach deiner Bestätigung neu berechnet)", zeilen);
        }

        [Fact]
        public void PfadeTrennenAttributUndFindenAlleTreffer()
        {
            var karte = new XmlEditor(Datei()).Karte;
            // Trenne splits a path into element part and attribute; a bare attribute gives an
            // empty element part.
            Assert.Equal(("cbc:ID", "schemeID"), Pfade.Trenne("cbc:ID/@schemeID"));
            Assert.Equal(("", "currencyID"), Pfade.Trenne("@currencyID"));
            // With a null start the path is resolved from the root and every match is returned:
            // two invoice lines, each with one cbc:ID, while the root's own cbc:ID does not match.
            Assert.Equal(2, Pfade.Elemente(karte, null, "cac:InvoiceLine/cbc:ID").Count);
            // An unknown prefix gives no match rather than an exception.
            Assert.Empty(Pfade.Elemente(karte, null, "xx:InvoiceLine"));
            var zeile = karte.Wurzel.Kinder.First(k => k.Lokal == "InvoiceLine");
            // An empty path returns the start element itself.
            Assert.Same(zeile, Pfade.Elemente(karte, zeile, "").Single());
        }

        [Theory]
        [InlineData("Euro", Reparaturklasse.Automatisch)]
        // „Dollar“ steht für mehrere Codes der Liste: kein Code geraten, die Währung der Beträge wird vorgeschlagen.
        [InlineData("Dollar", Reparaturklasse.Bestaetigen)]
        public void WaehrungsnameWirdZumCodeDerRegelliste(string name, Reparaturklasse klasse)
        {
            // Puts a currency name where the code belongs, which the check reports as BR-CL-04.
            byte[] xml = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Datei()).Replace(">EUR</cbc:DocumentCurrencyCode>", ">" + name + "</cbc:DocumentCurrencyCode>"));
            var pfad = new XmlEditor(xml).Karte.Wurzel.Kinder.First(k => k.Lokal == "DocumentCurrencyCode").Knotenpfad;
            var ergebnis = Ergebnis(B("BR-CL-04", pfad), xml);
            // "Euro" maps to a single code and is repaired automatically; either way the proposed
            // value is EUR.
            var v = Strategieregister.Standard.Plane(Planer.Value.Kontext(ergebnis, xml), ergebnis.Befunde[0]);
            Assert.Equal("EUR", v.Neu);
            Assert.Equal(klasse, v.Klasse);
        }

        [Fact]
        public void PlanenBestaetigenNachtragenUndNachpruefen()
        {
            var planer = Planer.Value;
            // The template gives BR-CO-10 (690.00 against 520.00 + 160.00 = 680.00) and BR-DE-15
            // (no BT-10).
            var plan = planer.Plane(Datei(), default);
            var summe = plan.Bestaetigen.Single(v => v.Code == "BR-CO-10");
            Assert.Equal("BT-106", summe.Feld);
            var feld = plan.Angaben.Single(a => a.Bt == "BT-10");

            var antworten = new Reparaturantworten().Angabe(feld.Schluessel, "04011000-1234512345-06");
            // Takes an alternative marked as repairing if there is one; otherwise the proposal
            // itself is confirmed.
            var wahl = summe.Alternativen.FirstOrDefault(a => a.Repariert);
            if (wahl != null) antworten.Waehle(summe, wahl); else antworten.Bestaetige(summe);
            var ergebnis = new Reparateur(planer).Wende(plan, antworten, default);

            Assert.True(ergebnis.Erfolgreich, ergebnis.Meldung);
            Assert.DoesNotContain(ergebnis.Danach.Befunde, b => b.Code == "BR-CO-10" || b.Code == "BR-DE-15");
            // Checks the new value and that the newline and four-space indent before the next
            // element survive, so only the value text was changed.
            Assert.Contains(">680.00</cbc:LineExtensionAmount>\n    <cbc:TaxExclusiveAmount", Encoding.UTF8.GetString(ergebnis.NeueXmlBytes));
            // OrderBy sorts the origins by the enum's underlying value; the string then joins
            // their names.
            Assert.Equal("Bestaetigt Nachgetragen", string.Join(" ", ergebnis.Aenderungen.Eintraege.Select(e => e.Herkunft).OrderBy(h => h)));
            var text = ergebnis.Aenderungen.AlsText("r.xml", DateTime.Now, c => null, ergebnis.Gueltig);
            Assert.StartsWith("Änderungen an der Rechnung", text);
            Assert.Contains("- Summe der Nettobeträge der Positionen (BT-106): 690.00 → 680.00 (von dir bestätigt)", text);
        }

        [Fact]
        public void DoctypeFaelltVorDemPlanen()
        {
            // The DOCTYPE is inserted right after the XML declaration; planning must remove it in
            // an automatic preliminary step before checking.
            var plan = Planer.Value.Plane(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Datei()).Replace("?>", "?>\n<!DOCTYPE ubl:Invoice>")), default);
            Assert.Equal(Reparaturklasse.Automatisch, plan.Vorstufen.Single(v => v.Code == "IC-XML-DOCTYPE").Klasse);
            Assert.DoesNotContain("DOCTYPE", Encoding.UTF8.GetString(plan.GrundlageBytes));
            // Die übrigen Befunde kommen aus der Prüfung ohne DOCTYPE.
            Assert.Contains(plan.Bestaetigen, v => v.Code == "BR-CO-10");
        }

        [Fact]
        public void PdfBekommtDieReparierteXmlZurueck()
        {
            // Das PDF mit eingebetteter Rechnung baut die Hilfe der Kern-Tests.
            var pdf = KernTests.PdfMitXml(Datei(), Talrolor.ERechnung.Kern.Pdf.XrefArt.Tabelle, false);
            var planer = Planer.Value;
            var plan = planer.Plane(pdf, default);
            // Sperrgrund serves as the assertion message, so a blocked PDF shows why it was
            // blocked.
            Assert.True(plan.IstPdf, plan.Sperrgrund);
            var antworten = new Reparaturantworten().Angabe(plan.Angaben.Single(a => a.Bt == "BT-10").Schluessel, "04011000-1234512345-06");
            // Every proposal to confirm takes its first repairing alternative; First throws if a
            // proposal has none.
            foreach (var v in plan.Bestaetigen) antworten.Waehle(v, v.Alternativen.First(a => a.Repariert));
            var ergebnis = new Reparateur(planer).Wende(plan, antworten, default);

            Assert.True(ergebnis.Erfolgreich, ergebnis.Meldung);
            // The XML read back from the new PDF must equal the repaired XML.
            Assert.Equal(ergebnis.NeueXmlBytes, Entnahme.Lies(ergebnis.NeuePdfBytes).XmlBytes);
            // The new file starts with the untouched original PDF bytes, so the repair appends to
            // the PDF instead of rewriting it.
            Assert.Equal(pdf, ergebnis.NeueDateiBytes.Take(pdf.Length));
        }

        /// <summary>Setzt das Land des Verkäufers auf einen Code, den die Regeln nicht kennen.</summary>
        private sealed class Verschlimmern : IStrategie
        {
            public Vorschlag Plane(Kontext kontext, Befund befund, Katalogeintrag eintrag)
            {
                // Takes the first IdentificationCode that Karte.Elemente yields and sets it to XX,
                // a code the country list BR-CL-14 does not contain.
                var land = kontext.Karte.Elemente.First(k => k.Lokal == "IdentificationCode");
                return Vorschlag.Aus(befund, eintrag, "Land gesetzt.", new[] { Eingriff.WertSetzen(land.Knotenpfad, "XX", "Land setzen") });
            }
        }

        [Fact]
        public void AenderungMitNeuemFehlerWirdZurueckgenommen()
        {
            // A one-entry catalog makes BR-DE-15 an automatic repair with the strategy named
            // "Keine", which the register below binds to Verschlimmern.
            var katalog = Reparaturkatalog.LadeJson("{ \"BR-DE-15\": { \"klasse\": \"automatisch\", \"strategie\": \"Keine\" } }");
            var planer = new Reparaturplaner(Planer.Value.Kern, register: Strategieregister.Standard.Mit("Keine", new Verschlimmern()), katalog: katalog);
            var plan = planer.Plane(Datei(), default);
            Assert.Contains(plan.Automatisch, v => v.Code == "BR-DE-15");

            // Empty answers suffice because the only repair is automatic.
            var ergebnis = new Reparateur(planer).Wende(plan, new Reparaturantworten(), default);
            // The re-check finds the new BR-CL-14, so the change is taken back: one rollback, the
            // message for only-new-errors, and BR-DE-15 listed as unrepaired with a reason that
            // names BR-CL-14.
            Assert.Equal(1, ergebnis.Zurueckgenommen);
            Assert.Equal(Reparateur.MeldungNurNeueFehler, ergebnis.Meldung);
            Assert.Contains(ergebnis.Aenderungen.NichtRepariert, n => n.Befund.Code == "BR-DE-15" && n.Grund.Contains("BR-CL-14"));
        }
    }
}
