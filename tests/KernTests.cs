using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Kern.Pdf;
using Talrolor.ERechnung.Kern.Schematron;
using Talrolor.ERechnung.Kern.XPath;
using Xunit;

namespace Talrolor.ERechnung.Tests
{
    public class KernTests
    {
        private const string Ubl = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
        private const string Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";

        // Der Text außerhalb der ersetzten Spanne bleibt Zeichen für Zeichen.
        private static void Bleibt(string vorher, XmlEditor ed, Aenderung a)
        {
            Assert.NotNull(a);
            // Everything before Start must be identical in the old and the new text.
            Assert.Equal(vorher.Substring(0, a.Start), ed.Text.Substring(0, a.Start));
            // The tail after the old span must reappear after the new span, so an edit only shifts
            // later offsets by NeuLaenge minus AltLaenge.
            Assert.Equal(vorher.Substring(a.Start + a.AltLaenge), ed.Text.Substring(a.Start + a.NeuLaenge));
        }

        [Fact]
        public void EditorAendertNurDieBearbeiteteStelle()
        {
            // The input mixes CRLF line ends, a character reference, a comment and single-quoted
            // attributes; the final comparison shows each of them survives unless an edit touched
            // it.
            string text = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n"
                + "<ubl:Invoice xmlns:ubl=\"" + Ubl + "\" xmlns:cbc=\"" + Cbc + "\">\r\n"
                + "  <cbc:ID>R&#x31;</cbc:ID>\r\n"
                + "  <!-- Kommentar -->\r\n"
                + "  <cbc:Note lang='de' typ='a'>alt</cbc:Note>\r\n"
                + "  <cbc:DocumentCurrencyCode>EUR</cbc:DocumentCurrencyCode>\r\n"
                + "</ubl:Invoice>";
            var ed = new XmlEditor(Encoding.UTF8.GetBytes(text));
            // Reads ed.Karte on every call, so each edit acts on an element taken from the map as
            // it stands after the previous edit.
            KartenElement Kind(string lokal) => ed.Karte.Erstes(lokal, Cbc);

            string vorher = ed.Text;
            // The ampersand is escaped on writing, giving R&amp;D in the final text.
            Bleibt(vorher, ed, ed.WertSetzen(Kind("ID"), "R&D"));
            // Gleicher Wert nach dem Entschlüsseln ist keine Änderung.
            Assert.Null(ed.WertSetzen(Kind("ID"), "R&D"));

            vorher = ed.Text;
            Bleibt(vorher, ed, ed.AttributSetzen(Kind("Note"), "", "lang", "en"));
            vorher = ed.Text;
            Bleibt(vorher, ed, ed.AttributEntfernen(Kind("Note").Attribut("typ")));
            vorher = ed.Text;
            Bleibt(vorher, ed, ed.AttributSetzen(Kind("DocumentCurrencyCode"), "", "listID", "ISO 4217"));

            vorher = ed.Text;
            // Index 1 places the element after cbc:ID and ahead of the comment, with the same
            // two-space indent and CRLF as its siblings.
            var ein = ed.ElementEinfuegen(ed.Karte.Wurzel, 1, new NeuesElement(new XmlQualifiedName("IssueDate", Cbc), "2024-01-31"));
            Bleibt(vorher, ed, ein);
            // Paths use expanded names and 1-based positions, so they do not depend on prefixes.
            Assert.Equal("/Q{" + Ubl + "}Invoice[1]/Q{" + Cbc + "}IssueDate[1]", ein.NeuerKnotenpfad);

            vorher = ed.Text;
            var weg = ed.ElementEntfernen(Kind("Note"));
            Bleibt(vorher, ed, weg);
            Assert.Equal(Aenderungsart.ElementEntfernt, weg.Art);
            Assert.Null(weg.NeuerKnotenpfad);

            // Removing Note also removed its whole line, line end included.
            Assert.Equal("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n"
                + "<ubl:Invoice xmlns:ubl=\"" + Ubl + "\" xmlns:cbc=\"" + Cbc + "\">\r\n"
                + "  <cbc:ID>R&amp;D</cbc:ID>\r\n"
                + "  <cbc:IssueDate>2024-01-31</cbc:IssueDate>\r\n"
                + "  <!-- Kommentar -->\r\n"
                + "  <cbc:DocumentCurrencyCode listID=\"ISO 4217\">EUR</cbc:DocumentCurrencyCode>\r\n"
                + "</ubl:Invoice>", ed.Text);
            // Six edits count; the WertSetzen that changed nothing returned null and was not
            // recorded.
            Assert.Equal(6, ed.Aenderungen.Count);
        }

        [Fact]
        public void ZeichenWieDerXmlLeser()
        {
            // Entschlüsseln ergibt, was ein XML-Leser aus Text und Attribut macht.
            string roh = "<a b=\"x&#9;y&#x1F600;\r\n z\t&lt;&quot;\">t&amp;<![CDATA[<c>\r\n]]><!-- k --><?pi x?>&#13;e\r\nf</a>";
            var karte = XmlKarte.Lies(roh);
            var x = XElement.Parse(roh);
            // True applies attribute normalisation: a literal tab, CR or LF becomes a space, while
            // &#9; stays a tab.
            Assert.Equal(x.Attribute("b").Value, XmlZeichen.Entschluessele(karte.Inhalt(karte.Wurzel.Attribut("b")), true));
            // In content, CRLF becomes LF, &#13; keeps its CR, CDATA is taken literally, and the
            // comment and processing instruction add nothing.
            Assert.Equal(x.Value, XmlZeichen.Entschluessele(karte.Inhalt(karte.Wurzel), false));

            // Maskiert gelesen gibt jeder Wert sich selbst zurück.
            foreach (char q in new[] { '"', '\'' })
            {
                // To come back unchanged, the tab and line end must be written as references in
                // the attribute, the CR at least in the text, and ]]> may not stand literally in
                // content.
                string wert = "x\ty\r\nz \"'<&>]]>";
                var y = XElement.Parse("<a b=" + q + XmlZeichen.Attribut(wert, q) + q + ">" + XmlZeichen.Text(wert) + "</a>");
                Assert.Equal(wert, y.Attribute("b").Value);
                Assert.Equal(wert, y.Value);
            }
        }

        // Ein PDF mit factur-x.xml: kleine Grunddatei mit Xref-Tabelle, der Anhang als Nachtrag der gewählten Art.
        internal static byte[] PdfMitXml(byte[] xml, XrefArt art, bool signiert)
        {
            var sb = new StringBuilder("%PDF-1.7\n");
            var offsets = new List<int>();
            foreach (string o in new[] { "<</Type/Catalog/Pages 2 0 R>>", "<</Type/Pages/Kids[]/Count 0>>" })
            {
                // The offset is taken before the object header; the builder length equals the byte
                // position only because the text is ASCII.
                offsets.Add(sb.Length);
                sb.Append(offsets.Count).Append(" 0 obj\n").Append(o).Append("\nendobj\n");
            }
            int xref = sb.Length;
            // Each xref entry is exactly 20 bytes: a ten-digit offset, a five-digit generation,
            // the type letter and a two-byte line end. Entry 0 heads the free list.
            sb.Append("xref\n0 3\n0000000000 65535 f\r\n");
            foreach (int o in offsets) sb.Append(o.ToString("D10")).Append(" 00000 n\r\n");
            // Size 3 counts objects 0 to 2. The ID reappears later as IdErstes.
            sb.Append("trailer\n<</Size 3/Root 1 0 R/ID[<0102><0102>]>>\nstartxref\n").Append(xref).Append("\n%%EOF\n");

            var n = new PdfNachtrag(Encoding.ASCII.GetBytes(sb.ToString()), 0);
            // #2F is the PDF name escape for the slash.
            n.Strom(3, 0, "/Type/EmbeddedFile/Subtype/text#2Fxml", xml);
            n.Objekt(4, 0, "<</Type/Filespec/F(factur-x.xml)/UF(factur-x.xml)/AFRelationship/Alternative/EF<</F 3 0 R/UF 3 0 R>>>>");
            // The catalog is rewritten in the increment; the signed variant adds a signature field
            // with a ByteRange, which Entnahme reports as Signiert.
            n.Objekt(1, 0, "<</Type/Catalog/Pages 2 0 R/AF[4 0 R]/Names<</EmbeddedFiles<</Names[(factur-x.xml) 4 0 R]>>>>"
                + (signiert ? "/AcroForm<</Fields[<</FT/Sig/V<</ByteRange[0 1 2 3]>>>>]>>" : "") + ">>");
            return n.Schliesse(art, 6, "/Root 1 0 R/ID[<0102><0102>]", xref, 5);
        }

        [Theory]
        [InlineData(XrefArt.Tabelle)]
        [InlineData(XrefArt.Stream)]
        public void PdfAustauschSchreibtNeuesXmlHinein(XrefArt art)
        {
            byte[] pdf = PdfMitXml(Encoding.UTF8.GetBytes("<Invoice>alt</Invoice>"), art, false);
            var vorher = Entnahme.Lies(pdf);
            Assert.Equal(art, vorher.Pdf.XrefArt);

            // The dash and the umlaut make the byte length differ from the character count.
            byte[] xml = Encoding.UTF8.GetBytes("<Invoice>neu – ü</Invoice>");
            byte[] aus = PdfAustausch.Ersetze(pdf, xml, vorher.Pdf, false);

            // The update is appended, so the original file stays an unchanged prefix.
            Assert.Equal(pdf, aus.Take(pdf.Length));
            var nachher = Entnahme.Lies(aus);
            Assert.Equal(xml, nachher.XmlBytes);
            Assert.Equal("factur-x.xml", nachher.Name);
            Assert.Empty(nachher.Befunde);
            // Die Xref-Kette trägt ohne Suchlauf, sonst wäre ein zweiter Austausch gesperrt.
            Assert.False(nachher.Pdf.XrefNeuAufgebaut);
            Assert.Equal(new byte[] { 1, 2 }, nachher.Pdf.IdErstes);
            // Die Fakten der alten Datei passen nicht mehr zur neuen.
            Assert.Throws<PdfNichtErsetzbar>(() => PdfAustausch.Ersetze(aus, xml, vorher.Pdf, false));
        }

        [Fact]
        public void PdfAustauschVerweigertSigniertesPdf()
        {
            byte[] pdf = PdfMitXml(Encoding.UTF8.GetBytes("<Invoice/>"), XrefArt.Tabelle, true);
            var fakten = Entnahme.Lies(pdf).Pdf;
            Assert.True(fakten.Signiert);
            Assert.Throws<PdfSigniert>(() => PdfAustausch.Ersetze(pdf, Encoding.UTF8.GetBytes("<Invoice>x</Invoice>"), fakten, false));
        }

        [Fact]
        public void RegeldokumenteNurAusDemRegelordner()
        {
            string wurzel = Path.Combine(Path.GetTempPath(), "kerntest-" + Guid.NewGuid().ToString("N"));
            string ordner = Path.Combine(wurzel, "regeln");
            Directory.CreateDirectory(ordner);
            try
            {
                File.WriteAllText(Path.Combine(wurzel, "draussen.xml"), "<a/>");
                File.WriteAllText(Path.Combine(ordner, "kaputt.xml"), "<a>");
                var dok = new Regeldokumente(ordner);
                // Relative references resolve against a stylesheet inside the rules folder.
                var basis = new Uri(Regeldokumente.BasisVon(Path.Combine(ordner, "regeln.xsl")));
                // Leaving the folder through .. yields null instead of an error.
                Assert.Null(dok.Lade(new Uri(basis, "../draussen.xml").AbsoluteUri));
                Assert.Null(dok.Lade("http://example.org/codes.xml"));
                // A file inside the folder that fails to parse throws, unlike a refused location.
                Assert.Throws<DynamischerFehler>(() => dok.Lade(new Uri(basis, "kaputt.xml").AbsoluteUri));
            }
            finally { Directory.Delete(wurzel, true); }
        }
    }
}
