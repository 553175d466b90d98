/*
 * Checks the checking core against the shipped rules folder next to the test binaries, the sample
 * invoices under Daten and the self-test invoice embedded in the core's assembly. One core
 * instance is built from that folder and shared by all tests here, except the test that needs a
 * damaged copy of the rules. Each test passes invoice bytes to Pruefe and asserts on the result,
 * whose fields are Ergebnis, Befunde, Syntax, Profil, Szenario and Quelle. Variants are built by
 * plain text substitution, so a test needs no extra sample files. The last two tests also drive
 * the repair planner and read the rule set's version data.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Programm;
using Talrolor.ERechnung.Reparatur;
using Xunit;

namespace Talrolor.ERechnung.Tests
{
    /// <summary>Die Aufträge des Prüfkerns mit dem ausgelieferten Regelordner und den Beispielrechnungen.</summary>
    public class PruefkernTests
    {
        /// <summary>
        /// Used to build expected node paths, which name each element as
        /// Q{namespace}local[position].
        /// </summary>
        private const string Ubl = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
        private const string Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";

        // Der Regelordner liegt neben der Programmdatei, die Beispiele unter Daten.
        internal static readonly string Regeln = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "regeln");
        /// <summary>
        /// Built once from the shipped rules folder and shared by every test of this class, so no
        /// test may change that folder.
        /// </summary>
        private static readonly Pruefkern Kern = new Pruefkern(Regeln);

        /// <summary>
        /// File.ReadAllBytes throws if a sample is missing, so a missing file makes the test fail
        /// instead of checking nothing.
        /// </summary>
        private static byte[] Datei(string name) => File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Daten", name));

        /// <summary>
        /// Reads the self-test invoice through a manifest resource name with no namespace prefix;
        /// if the resource is absent the stream is null and CopyTo throws.
        /// </summary>
        private static byte[] Selbsttest()
        {
            using (var s = typeof(Pruefkern).Assembly.GetManifestResourceStream("selbsttest.xml"))
            using (var m = new MemoryStream())
            {
                s.CopyTo(m);
                return m.ToArray();
            }
        }

        /// <summary>
        /// Assert.Contains runs first, so a substitution that matches nothing fails the test
        /// instead of checking an unchanged invoice; Replace changes every occurrence, not just the
        /// first.
        /// </summary>
        private static byte[] Ersetzt(byte[] xml, string alt, string neu)
        {
            string text = Encoding.UTF8.GetString(xml);
            Assert.Contains(alt, text);
            return Encoding.UTF8.GetBytes(text.Replace(alt, neu));
        }

        // Die gültige UBL-Rechnung ist die des Selbsttests, das PDF trägt die gültige CII-Rechnung als factur-x.xml.
        [Theory]
        [InlineData("selbsttest.xml", "ubl", "XRechnung 3.0 (UBL-Rechnung)", "xml")]
        [InlineData("cii-gueltig.xml", "cii", "XRechnung 3.0 (CII)", "xml")]
        [InlineData("cii-gueltig.pdf", "cii", "XRechnung 3.0 (CII)", "pdf")]
        public void GueltigeRechnung(string datei, string syntax, string szenario, string quelle)
        {
            // The self-test invoice comes from the embedded resource; every other name is read
            // from Daten.
            var r = Kern.Pruefe(datei == "selbsttest.xml" ? Selbsttest() : Datei(datei));
            Assert.Equal("gueltig", r.Ergebnis);
            Assert.Empty(r.Befunde);
            Assert.Equal(syntax, r.Syntax);
            Assert.Equal("xrechnung", r.Profil);
            Assert.Equal(szenario, r.Szenario);
            Assert.Equal(quelle, r.Quelle);
            // For the PDF the extracted attachment must equal the standalone CII sample byte for
            // byte, which ties the two sample files together.
            if (quelle == "pdf")
            {
                Assert.Equal("factur-x.xml", r.AnhangName);
                Assert.Equal(Datei("cii-gueltig.xml"), r.XmlBytes);
                Assert.NotNull(r.Pdf);
            }
        }

        [Fact]
        public void SchemafehlerOhneRegelpruefung()
        {
            var r = Kern.Pruefe(Datei("ubl-schemafehler.xml"));
            Assert.Equal("ungueltig", r.Ergebnis);
            // Nur die Schemameldungen zum Datum: die fehlende Käuferreferenz (BR-DE-15) meldet erst die
            // Regelprüfung, und die läuft bei einem Schemafehler nicht.
            Assert.All(r.Befunde, b => Assert.StartsWith("cvc-", b.Code));
            // Positions in the node path are 1-based, so IssueDate[1] is the first IssueDate under
            // the first Invoice.
            Assert.Contains(r.Befunde, b => b.Code.StartsWith("cvc-datatype-valid", StringComparison.Ordinal)
                && b.Knotenpfad == "/Q{" + Ubl + "}Invoice[1]/Q{urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2}IssueDate[1]");
        }

        [Fact]
        public void RegelverstossMitFundstelle()
        {
            var r = Kern.Pruefe(Datei("ubl-regelfehler.xml"));
            Assert.Equal("ungueltig", r.Ergebnis);
            // Sorting the codes ordinally makes the order of findings irrelevant, while the
            // equality still demands exactly these three codes and no others.
            Assert.Equal(new[] { "BR-CO-10", "BR-DE-15", "BR-S-08" }, r.Befunde.Select(b => b.Code).OrderBy(c => c, StringComparer.Ordinal));
            var summe = r.Befunde.Single(b => b.Code == "BR-CO-10");
            Assert.Equal(ERechnung.Kern.Schwere.Fehler, summe.Schwere);
            Assert.Equal("/Q{" + Ubl + "}Invoice[1]/Q{" + Cac + "}LegalMonetaryTotal[1]", summe.Knotenpfad);
            // Fundstelle is the readable form of Knotenpfad: the local names joined by ›, with no
            // namespaces or positions.
            Assert.Equal("Invoice › LegalMonetaryTotal", summe.Fundstelle);
            // Der Code steht vorn im Regeltext und wird dort abgetrennt.
            Assert.StartsWith("Die Summe der Nettobeträge", summe.Meldung);
        }

        [Fact]
        public void CiiRegelnMitCodeliste()
        {
            var r = Kern.Pruefe(Datei("cii-regelfehler.xml"));
            Assert.Equal("ungueltig", r.Ergebnis);
            Assert.Contains(r.Befunde, b => b.Code == "BR-DE-1");
            // The code-list message ends with the value actually found, here the invalid currency
            // EURO.
            Assert.Contains(r.Befunde, b => b.Code == "BR-CL-04" && b.Meldung.EndsWith("gefunden: EURO", StringComparison.Ordinal));
            // Dieselbe Liste liest die Reparatur aus den Regeln.
            var waehrungen = Codelisten.AusRegeln(Regeln).Liste("BR-CL-04");
            Assert.Contains("EUR", waehrungen);
            Assert.DoesNotContain("EURO", waehrungen);
            Assert.Contains("DE", Codelisten.AusRegeln(Regeln).Liste("BR-CL-14"));
        }

        [Fact]
        public void KeineERechnung()
        {
            // Ein einzelnes MINIMUM-Profil ist keine E-Rechnung.
            var r = Kern.Pruefe(Ersetzt(Datei("cii-gueltig.xml"), "urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0", "urn:factur-x.eu:1p0:minimum"));
            Assert.Equal("keine_erechnung", r.Ergebnis);
            // Assert.Single also proves that exactly one finding is reported, and returns it.
            Assert.Equal("IC-PROFILE-MINIMUM", Assert.Single(r.Befunde).Code);
            // Fremdes XML ist keine Rechnung und nicht prüfbar.
            r = Kern.Pruefe(Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><Bestellung><Nummer>1</Nummer></Bestellung>"));
            Assert.Equal("nicht_pruefbar", r.Ergebnis);
            Assert.Equal("IC-XML-UNKNOWN", Assert.Single(r.Befunde).Code);
        }

        [Fact]
        public void AndereKennungenNachSzenario()
        {
            // Ältere XRechnung: nur die Regeln der EN 16931, die nationalen Regeln laufen nicht.
            var r = Kern.Pruefe(Ersetzt(Selbsttest(), "urn:xeinkauf.de:kosit:xrechnung_3.0", "urn:xoev-de:kosit:standard:xrechnung_2.3"));
            // The outdated identifier costs only a hint, so the result is valid with hints rather
            // than invalid.
            Assert.Equal("gueltig_hinweise", r.Ergebnis);
            Assert.Equal("EN 16931 (UBL-Rechnung)", r.Szenario);
            Assert.Equal("IC-XR-OLD", Assert.Single(r.Befunde).Code);
            // Für eine unbekannte Kennung gibt es kein Szenario.
            r = Kern.Pruefe(Ersetzt(Selbsttest(), "urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0", "urn:example:rechnung"));
            Assert.Equal("nicht_pruefbar", r.Ergebnis);
            Assert.Equal("IC-PROFILE-UNKNOWN", Assert.Single(r.Befunde).Code);
        }

        [Fact]
        public void BeschaedigteRegelnSindRegelfehler()
        {
            // A GUID in the folder name keeps parallel or repeated runs from sharing a copy.
            string kopie = Path.Combine(Path.GetTempPath(), "pruefkern-regeln-" + Guid.NewGuid().ToString("N"));
            try
            {
                foreach (string d in Directory.GetFiles(Regeln, "*", SearchOption.AllDirectories))
                {
                    // Cutting the rules path and one separator off each file name gives the
                    // relative path, so the copy has the same layout.
                    string ziel = Path.Combine(kopie, d.Substring(Regeln.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(ziel));
                    File.Copy(d, ziel);
                }
                string xsl = Path.Combine(kopie, "resources", "xrechnung", "xrechnung-ubl.xsl");
                // Keeping only the first 2000 characters leaves the UBL stylesheet as incomplete
                // XML that cannot be loaded.
                File.WriteAllText(xsl, File.ReadAllText(xsl).Substring(0, 2000));
                var kern = new Pruefkern(kopie);
                // The damage must surface as a Regelfehler with the standard message, not as a raw
                // parser exception.
                var fehler = Assert.Throws<Regelfehler>(() => kern.Pruefe(Selbsttest()));
                Assert.Equal(Regelfehler.Standardmeldung, fehler.Message);
                // Die andere Syntax berührt die beschädigte Datei nicht.
                Assert.Equal("gueltig", kern.Pruefe(Datei("cii-gueltig.xml")).Ergebnis);
                // Preloading touches every rule file, so the damaged UBL stylesheet fails here as
                // well.
                Assert.Throws<Regelfehler>(() => kern.Vorladen());
            }
            finally
            {
                // Runs even when an assertion fails; the recursive delete removes the whole copied
                // tree.
                Directory.Delete(kopie, true);
            }
        }

        // Zahlungsanweisung (BR-DE-1) und Verkäuferkontakt (BR-DE-2) fehlen; die Reparatur trägt sie nach und
        // findet ihren Platz in der Folge, die die Schemas des Regelordners deklarieren.
        [Theory]
        [InlineData("selbsttest.xml", "cac:Contact", "cac:PaymentMeans", "Party")]
        [InlineData("cii-gueltig.xml", "ram:DefinedTradeContact", "ram:SpecifiedTradeSettlementPaymentMeans", "SellerTradeParty")]
        public void FehlendeAngabenWerdenNachgetragen(string datei, string kontakt, string zahlung, string partei)
        {
            byte[] gueltig = datei == "selbsttest.xml" ? Selbsttest() : Datei(datei);
            string text = Encoding.UTF8.GetString(gueltig);
            // The non-greedy pattern with Singleline removes every matching element across lines,
            // together with the whitespace before it; it matches only start tags written without
            // attributes.
            foreach (string e in new[] { kontakt, zahlung })
                text = Regex.Replace(text, @"\s*<" + e + ">.*?</" + e + ">", "", RegexOptions.Singleline);
            var planer = new Reparaturplaner(Kern);
            var plan = planer.Plane(Encoding.UTF8.GetBytes(text), default);
            // Each of these five BT numbers must occur exactly once among the plan's questions, or
            // Single throws.
            var werte = new[] { ("BT-81", "58"), ("BT-84", "DE02120300000000202051"), ("BT-41", "Jana Berger"), ("BT-42", "+49 561 123456"), ("BT-43", "jana@example.de") };
            var antworten = new Reparaturantworten();
            // Answers are keyed by the question's Schluessel from the plan, not by the BT number.
            foreach (var (bt, wert) in werte) antworten.Angabe(plan.Angaben.Single(a => a.Bt == bt).Schluessel, wert);
            var ergebnis = new Reparateur(planer).Wende(plan, antworten, default);

            Assert.True(ergebnis.Erfolgreich, ergebnis.Meldung);
            Assert.Equal("gueltig", ergebnis.Danach.Ergebnis);
            // Der Kontakt steht, wo er in der gültigen Rechnung stand.
            Func<byte[], string> folge = xml => string.Join(" ", new XmlEditor(xml).Karte.Elemente.First(x => x.Lokal == partei).Kinder.Select(x => x.Lokal));
            Assert.Equal(folge(gueltig), folge(ergebnis.NeueXmlBytes));
        }

        [Fact]
        public void RegelangabenAusDemRegelordner()
        {
            // The expected values describe the shipped rules folder and must change whenever that
            // folder is replaced.
            var a = Regelangaben.Lesen(Regeln);
            Assert.Equal("3.0.2", a.XRechnung);
            Assert.Equal("1.3.13", a.Cen);
            Assert.Equal("31.01.2025", a.Datum);
        }
    }
}
