/*
 * Drives Hauptfenster as Programm.Main builds it: the built-in examples, a real rule folder, and
 * an embedded rule package that is either intact or damaged. Checking runs while the test waits,
 * so Warten pumps the message loop until the list is complete and no check is running. Further
 * tests cover settings stored as JSON, text drawing and measuring, and the help texts. Ordner
 * gives each test its own temporary folder, and each test deletes it again.
 */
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
        /// <summary>Ein frischer Ordner unter %TEMP% für einen Test.</summary>
        internal static string Ordner() =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "programmtests-" + Guid.NewGuid().ToString("N").Substring(0, 8))).FullName;

        /// <summary>
        /// Polls for up to 30 seconds and pumps the message queue with DoEvents so the window can
        /// process queued work. The final assertion re-evaluates the condition, so a timeout fails
        /// the test.
        /// </summary>
        internal static void Warten(Func<bool> fertig)
        {
            var bis = DateTime.UtcNow.AddSeconds(30);
            while (!fertig() && DateTime.UtcNow < bis)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
            Assert.True(fertig());
        }

        // --beispiele wie in Main; die Liste füllt sich mit Urteilen, der Kopf zeigt das gewählte,
        // reparieren lässt sich nichts, der Prüfbericht enthält das Urteil.
        [Fact]
        public void BeispieleZeigenUrteileUndSchreibenDenBericht()
        {
            // The options come from '--beispiele' as on the command line, and the window receives
            // their source and the permission derived from them.
            var optionen = Startoptionen.Lesen(new[] { "--beispiele" });
            using (var f = new Hauptfenster(optionen, optionen.Quelle(), 1f, null, Programm.Programm.Berechtigung(optionen)))
            {
                f.Show();
                Warten(() => f.Liste.Eintraege.Count == 10 && !f.PruefungLaeuft);
                Assert.DoesNotContain(f.Liste.Eintraege, e => Darstellung.InArbeit(e.Urteil));
                // The chip counts add up to the ten entries.
                Assert.Equal(new[] { "4 gültig", "2 mit Hinweisen", "3 ungültig", "1 ohne E-Rechnung" }, f.Bilanz.Chips.Select(c => c.Text));

                var kopf = f.Urteilskopf;
                // The entry selected first is an invalid one, and the header must show it with a
                // repair button for its three errors.
                var erstes = f.Liste.Ausgewaehlt;
                Assert.Equal(Urteil.Ungueltig, erstes.Urteil);
                Assert.Same(erstes, kopf.Ergebnis);
                Assert.Equal("3 Fehler reparieren", kopf.Reparieren.Text);
                Assert.False(kopf.Bericht.Gesperrt);

                // The examples cannot be repaired, so clicking must only set the no-repair
                // message.
                kopf.Reparieren.PerformClickIntern();
                Assert.Equal(Hauptfenster.MeldungKeineReparatur, f.Meldung);

                // Selecting a valid entry hides the repair button.
                f.Liste.Auswahl = f.Liste.Eintraege.ToList().FindIndex(e => e.Urteil == Urteil.Gueltig);
                Assert.False(kopf.Reparieren.Visible);

                var ordner = Ordner();
                try
                {
                    // The HTML report must carry the escaped verdict title as its heading and an
                    // embedded PNG.
                    var html = File.ReadAllText(f.BerichtSchreiben(erstes, ordner));
                    Assert.Contains("<h1>" + Pruefbericht.E(Darstellung.Titel(Urteil.Ungueltig)) + "</h1>", html);
                    Assert.Contains("src=\"data:image/png;base64,", html);
                }
                finally { Directory.Delete(ordner, true); }
            }
        }

        // Das Fenster mit der echten Quelle aus Main (Regeln neben der EXE) prüft einen ganzen Ordner;
        // die gültige PDF zeigt Urteil und Rechnungskarte, die fehlerhaften Dateien Befunde.
        [Fact]
        public void EchteRegelnPruefenEinenOrdner()
        {
            // Without arguments the source loads the rules next to the executable, and a null
            // Stoerung means they loaded.
            var quelle = Regelquelle.Erzeugen();
            Assert.Null(quelle.Stoerung);
            var daten = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Daten");
            using (var f = new Hauptfenster(Startoptionen.Lesen(new string[0]), quelle, 1f))
            {
                f.Show();
                f.Hinzufuegen(new[] { daten });
                // The wait expects one list entry per file in the Daten folder.
                int anzahl = Directory.GetFiles(daten).Length;
                Warten(() => f.Liste.Eintraege.Count == anzahl && !f.PruefungLaeuft);

                // Single assumes every file name in the list is unique.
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

        // Das Regelpaket, wie es der Paketbau einbettet: der Regelordner mit der Hashliste HERKUNFT.md.
        private static byte[] Regelpaket(Func<string, byte[], byte[]> inhalt)
        {
            // Every file of the standard rule folder becomes an entry with a slash-separated
            // relative name. HERKUNFT lists SHA-256 hashes of the original bytes, while the entry
            // receives whatever inhalt returns, so an altering callback yields a package whose
            // hashes no longer match.
            var regeln = KernPruefquelle.StandardOrdner;
            var puffer = new MemoryStream();
            // leaveOpen keeps the buffer usable after the archive is disposed, and ToArray runs
            // only after disposal, once the archive has been fully written.
            using (var zip = new System.IO.Compression.ZipArchive(puffer, System.IO.Compression.ZipArchiveMode.Create, true))
            {
                var liste = new System.Text.StringBuilder("# Herkunft der Prüfregeln\n");
                foreach (var datei in Directory.GetFiles(regeln, "*", SearchOption.AllDirectories))
                {
                    // Removing the folder path plus one separator leaves the name relative to the
                    // rule folder.
                    var name = datei.Substring(regeln.Length + 1).Replace('\\', '/');
                    var bytes = File.ReadAllBytes(datei);
                    liste.Append("- `").Append(name).Append("` ").Append(Regelmanifest.Sha256(bytes)).Append('\n');
                    using (var s = zip.CreateEntry(name).Open())
                    {
                        var b = inhalt(name, bytes);
                        s.Write(b, 0, b.Length);
                    }
                }
                var herkunft = System.Text.Encoding.UTF8.GetBytes(liste.ToString());
                using (var s = zip.CreateEntry(Regelmanifest.Dateiname).Open()) s.Write(herkunft, 0, herkunft.Length);
            }
            return puffer.ToArray();
        }

        // Im Paket: das eingebettete Regelpaket wird in den Datenordner entpackt und geladen;
        // ein beschädigtes zeigt statt der Begrüßung die Störung, und jede Datei ist nicht prüfbar.
        [Fact]
        public void RegelpaketWirdEntpacktOderAlsBeschaedigtGemeldet()
        {
            var wurzel = Ordner();
            try
            {
                // An intact package is extracted under regeln/ in a folder named by Kurzwert of
                // the package bytes.
                var paket = Regelpaket((n, b) => b);
                var quelle = Regelquelle.Erzeugen(paket, wurzel);
                Assert.Null(quelle.Stoerung);
                Assert.True(File.Exists(Path.Combine(wurzel, "regeln", Regelablage.Kurzwert(paket), "scenarios.xml")));

                // One byte appended to scenarios.xml no longer matches its listed hash, so
                // Stoerung must be set.
                var kaputt = Regelquelle.Erzeugen(Regelpaket((n, b) => n == "scenarios.xml" ? b.Concat(new byte[] { 32 }).ToArray() : b), wurzel);
                Assert.NotNull(kaputt.Stoerung);
                using (var f = new Hauptfenster(Startoptionen.Lesen(new string[0]), kaputt, 1f))
                {
                    f.Show();
                    // With a damaged package, the welcome view stays up and shows the Stoerung
                    // instead of a normal greeting.
                    Assert.True(f.ZeigtBegruessung);
                    Assert.Equal(kaputt.Stoerung, f.Begruessung.Stoerung);
                    f.Hinzufuegen(new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Daten", "cii-gueltig.xml") });
                    Warten(() => f.Liste.Eintraege.Count == 1 && !f.PruefungLaeuft);
                    // Even a file that is valid elsewhere becomes NichtPruefbar.
                    Assert.Equal(Urteil.NichtPruefbar, f.Liste.Eintraege[0].Urteil);
                }
            }
            // The rules cleanup runs in the background and may still be inside the folder.
            finally { try { Directory.Delete(wurzel, true); } catch (IOException) { } }
        }

        // Die Einstellungen gehen über JsonDaten hin und zurück; eine kaputte Datei gibt die Vorgaben.
        [Fact]
        public void EinstellungenUeberstehenSpeichernUndKaputteDatei()
        {
            var ordner = Ordner();
            try
            {
                var datei = Path.Combine(ordner, "einstellungen.json");
                // A saved existing folder must come back as GueltigerAusgabeordner, along with the
                // help flag.
                new Einstellungen { Ausgabeordner = ordner, HilfeGezeigt = true }.Speichern(datei);
                var gelesen = Einstellungen.Laden(datei);
                Assert.Equal(ordner, gelesen.GueltigerAusgabeordner);
                Assert.True(gelesen.HilfeGezeigt);

                File.WriteAllText(datei, "{\"ausgabeordner\":");
                // A truncated file gives the defaults. ErsteHilfe then returns true once and false
                // after, so the first call records that help was shown.
                Assert.Null(Einstellungen.Laden(datei).Ausgabeordner);
                Assert.True(Einstellungen.ErsteHilfe(datei));
                Assert.False(Einstellungen.ErsteHilfe(datei));
            }
            finally { Directory.Delete(ordner, true); }
        }

        /// <summary>
        /// A truncated object, a bare null and a text where a boolean is expected must all raise
        /// InvalidDataException.
        /// </summary>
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
                // Every dark pixel must lie within 102 px of a 100 px frame on a 300 px canvas.
                // The flag ensures some text was drawn at all.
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
                // Trailing spaces and spaces between letters must both add width.
                Assert.True(Zeichnen.Messen("Version   ", f).Width > Zeichnen.Messen("Version", f).Width);
                Assert.True(Zeichnen.Messen("a a", f).Width > Zeichnen.Messen("aa", f).Width);
            }
        }

        // Die Hilfe bringt die eingebetteten Lizenztexte mit.
        [Fact]
        public void HilfeEnthaeltDieLizenztexte()
        {
            // At least one section must be a license text with this title.
            Assert.Contains(Hilfetexte.Abschnitte, a => a.Lizenztext && a.Titel == "Lizenztext: .NET Framework");
        }
    }
}
