using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Talrolor.ERechnung.Programm;
using Xunit;

namespace Talrolor.ERechnung.Tests
{
    /// <summary>Das Fenster, wie Programm.Main es baut, und die Helfer darunter.</summary>
    public class ProgrammTests
    {
        private static string Ordner()
        {
            var o = Path.Combine(Path.GetTempPath(), "programmtests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(o);
            return o;
        }

        private static void Warten(Func<bool> fertig)
        {
            var bis = DateTime.UtcNow.AddSeconds(30);
            while (!fertig() && DateTime.UtcNow < bis)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            Assert.True(fertig());
        }

        // J12: --beispiele wie in Main; die Liste füllt sich mit Urteilen, der Kopf zeigt das gewählte,
        // reparieren lässt sich nichts, der Prüfbericht enthält das Urteil (J4).
        [Fact]
        public void BeispieleZeigenUrteileUndSchreibenDenBericht()
        {
            var optionen = Startoptionen.Lesen(new[] { "--beispiele" });
            using (var f = new Hauptfenster(optionen, optionen.Quelle(), 1f, null, Programm.Programm.Berechtigung(optionen)))
            {
                f.Show();
                Warten(() => f.Liste.Eintraege.Count == 10 && !f.PruefungLaeuft);
                Assert.DoesNotContain(f.Liste.Eintraege, e => Darstellung.InArbeit(e.Urteil));
                Assert.Equal(new[] { "4 gültig", "2 mit Hinweisen", "3 ungültig", "1 ohne E-Rechnung" }, f.Bilanz.Chips.Select(c => c.Text));

                var kopf = f.Urteilskopf;
                var erstes = f.Liste.Ausgewaehlt;
                Assert.Equal(Urteil.Ungueltig, erstes.Urteil);
                Assert.Same(erstes, kopf.Ergebnis);
                Assert.Equal("3 Fehler reparieren", kopf.Reparieren.Text);
                Assert.False(kopf.Bericht.Gesperrt);

                kopf.Reparieren.PerformClickIntern();
                Assert.Equal(Hauptfenster.MeldungKeineReparatur, f.Meldung);

                f.Liste.Auswahl = f.Liste.Eintraege.ToList().FindIndex(e => e.Urteil == Urteil.Gueltig);
                Assert.False(kopf.Reparieren.Visible);

                var ordner = Ordner();
                try
                {
                    var html = File.ReadAllText(f.BerichtSchreiben(erstes, ordner));
                    Assert.Contains("<h1>" + Pruefbericht.E(Darstellung.Titel(Urteil.Ungueltig)) + "</h1>", html);
                    Assert.Contains("src=\"data:image/png;base64,", html);
                }
                finally { Directory.Delete(ordner, true); }
            }
        }

        // J1-J3: das Fenster mit der echten Quelle aus Main (Regeln neben der EXE) prüft einen ganzen Ordner;
        // die gültige PDF zeigt Urteil und Rechnungskarte, die fehlerhaften Dateien Befunde.
        [Fact]
        public void EchteRegelnPruefenEinenOrdner()
        {
            var quelle = Regelquelle.Erzeugen();
            Assert.Null(quelle.Stoerung);
            var daten = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Daten");
            using (var f = new Hauptfenster(Startoptionen.Lesen(new string[0]), quelle, 1f))
            {
                f.Show();
                f.Hinzufuegen(new[] { daten });
                int anzahl = Directory.GetFiles(daten).Length;
                Warten(() => f.Liste.Eintraege.Count == anzahl && !f.PruefungLaeuft);

                Ansichtsergebnis Datei(string name) => f.Liste.Eintraege.Single(e => e.Name == name);
                Assert.Equal(Urteil.Gueltig, Datei("cii-gueltig.xml").Urteil);
                Assert.Equal(Urteil.Ungueltig, Datei("ubl-regelfehler.xml").Urteil);
                Assert.Equal(Urteil.Ungueltig, Datei("ubl-schemafehler.xml").Urteil);

                f.Liste.Auswahl = f.Liste.Eintraege.ToList().IndexOf(Datei("cii-gueltig.pdf"));
                Assert.Equal(Urteil.Gueltig, f.Urteilskopf.Ergebnis.Urteil);
                Assert.NotNull(f.Karte.Angaben);

                var fehler = Datei("cii-regelfehler.xml");
                Assert.Equal(Urteil.Ungueltig, fehler.Urteil);
                Assert.Contains(fehler.Befunde, b => b.Schwere == Schwere.Fehler && b.Code != null);
            }
        }

        // Die Einstellungen gehen über JsonDaten hin und zurück; eine kaputte Datei gibt die Vorgaben.
        [Fact]
        public void EinstellungenUeberstehenSpeichernUndKaputteDatei()
        {
            var ordner = Ordner();
            try
            {
                var datei = Path.Combine(ordner, "einstellungen.json");
                new Einstellungen { Ausgabeordner = ordner, HilfeGezeigt = true }.Speichern(datei);
                var gelesen = Einstellungen.Laden(datei);
                Assert.Equal(ordner, gelesen.GueltigerAusgabeordner);
                Assert.True(gelesen.HilfeGezeigt);

                File.WriteAllText(datei, "{\"ausgabeordner\":");
                Assert.Null(Einstellungen.Laden(datei).Ausgabeordner);
                Assert.True(Einstellungen.ErsteHilfe(datei));
                Assert.False(Einstellungen.ErsteHilfe(datei));
            }
            finally { Directory.Delete(ordner, true); }
        }

        [Theory]
        [InlineData("{\"ausgabeordner\":")]
        [InlineData("null")]
        [InlineData("{\"hilfe_gezeigt\":\"ja\"}")]
        public void UnlesbaresJsonIstInvalidData(string json)
        {
            Assert.Throws<InvalidDataException>(() => JsonDaten.Lesen<Einstellungen>(json));
        }

        // Ein gekürzter Text bleibt in seinem Rahmen: unter Mono kürzt GDI+ eine Zeile mit NoWrap nicht.
        [Fact]
        public void GekuerzterTextBleibtImRahmen()
        {
            using (var g = new Gestaltung())
            using (var bild = new Bitmap(300, 30))
            using (var gr = Graphics.FromImage(bild))
            {
                gr.Clear(Color.White);
                Zeichnen.Glatt(gr);
                var schrift = g.Schrift(12);
                Zeichnen.Text(gr, "ZUGFeRD EN 16931 · Müller Haustechnik GmbH und Söhne", schrift, Color.Black,
                    new Rectangle(0, 0, 100, schrift.Height), TextFormatFlags.EndEllipsis);
                bool innen = false;
                for (int x = 0; x < bild.Width; x++)
                    for (int y = 0; y < bild.Height; y++)
                        if (bild.GetPixel(x, y).R < 128)
                        {
                            Assert.True(x < 102, "Text bei x=" + x);
                            innen = true;
                        }
                Assert.True(innen);
            }
        }

        // Kopfleiste und Fliesstext setzen Abstände aus Leerzeichen am Rand: sie müssen mitgemessen werden.
        [Fact]
        public void LeerzeichenZaehlenBeimMessen()
        {
            using (var g = new Gestaltung())
            {
                var f = g.Schrift(12);
                Assert.True(Zeichnen.Messen("Version   ", f).Width > Zeichnen.Messen("Version", f).Width);
                Assert.True(Zeichnen.Messen("a a", f).Width > Zeichnen.Messen("aa", f).Width);
            }
        }

        // J10: die Hilfe bringt die eingebetteten Lizenztexte mit.
        [Fact]
        public void HilfeEnthaeltDieLizenztexte()
        {
            Assert.Contains(Hilfetexte.Abschnitte, a => a.Lizenztext && a.Titel == "Lizenztext: .NET Framework");
        }
    }
}
