using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Talrolor.ERechnung.Programm;
using Xunit;

namespace Talrolor.ERechnung.Tests
{
    /// <summary>Startet einen Stand-in aus stubs/ auf einem freien Port von 127.0.0.1 und beendet ihn wieder.</summary>
    internal sealed class Standin : IDisposable
    {
        private readonly Process _prozess;

        public Standin(string name)
        {
            var ordner = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(ordner, "stubs"))) ordner = Path.GetDirectoryName(ordner);
            // Port 0 lets the server pick a free port, and the server must print that port as its
            // first output line. ReadLine blocks until then, and a server that exits silently
            // makes int.Parse fail.
            _prozess = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(ordner, "stubs", name, "server.py") + "\" 0")
                { UseShellExecute = false, RedirectStandardOutput = true });
            Adresse = new Uri("http://127.0.0.1:" + int.Parse(_prozess.StandardOutput.ReadLine()) + "/");
        }

        public Uri Adresse { get; }

        public void Dispose()
        {
            // WaitForExit after Kill makes sure the process is gone before the next test starts
            // its own server.
            _prozess.Kill();
            _prozess.WaitForExit();
            _prozess.Dispose();
        }
    }

    public class AktualisierungTests
    {
        [Fact]
        public void VersionenWerdenDreiteiligVerglichen()
        {
            Assert.Equal(new Version(1, 1, 0), Aktualisierung.Vergleichbar(new Version(1, 1)));
            Assert.Equal(Aktualisierung.Vergleichbar(new Version(1, 0, 0, 7)), Aktualisierung.Vergleichbar(new Version(1, 0)));
            Assert.True(Aktualisierung.Vergleichbar(new Version(1, 10)) > Aktualisierung.Vergleichbar(new Version(1, 9, 9, 9)));
        }

        [Fact]
        public void SauberNimmtSteuerzeichenUndKuerzt()
        {
            // The right-to-left override and the line-break characters disappear, and the result
            // stays within the limit of 4. Null yields an empty string.
            Assert.Equal("a b", Aktualisierung.Sauber("a\u202E b\r\n\t c", 4));
            Assert.Equal("", Aktualisierung.Sauber(null, 10));
        }

        [Fact]
        public void MeldungUndChangelogVomStandin()
        {
            using (var server = new Standin("updateserver"))
            {
                var a = new Aktualisierung(server.Adresse, new Version(1, 0, 0), new Authenticode());
                var f = a.Abrufen(a.ZeitDialog);
                Assert.Equal(new Version(1, 1, 0), f.Nummer);
                Assert.Equal("Probefassung vom Stand-in-Server auf diesem Rechner.", f.Hinweise);

                var liste = a.Changelog(a.ZeitDialog);
                Assert.Equal(new[] { new Version(1, 1, 0), new Version(1, 0, 0) }, new[] { liste[0].Nummer, liste[1].Nummer });
                Assert.Equal("14.12.2026", liste[0].Datum);
                Assert.Equal("Probefassung vom Stand-in-Server", liste[0].Highlight);
                Assert.Equal(2, liste[0].Aenderungen.Count);
            }
        }

        [Fact]
        public void UpdateAdresseAusDerUmgebung()
        {
            try
            {
                using (var server = new Standin("updateserver"))
                {
                    // The variable is process-wide. The finally block clears it so later tests see
                    // the built-in address again.
                    Environment.SetEnvironmentVariable(Aktualisierung.Umgebung, server.Adresse.AbsoluteUri);
                    var a = Aktualisierung.Standard();
                    Assert.Equal(new Version(1, 1, 0), a.Abrufen(a.ZeitDialog).Nummer);
                }
                // Eine Adresse, die der Updater nicht nimmt, lässt das Programm mit der eingebauten starten.
                foreach (var falsch in new[] { "abc", "http://example.com/" })
                {
                    Environment.SetEnvironmentVariable(Aktualisierung.Umgebung, falsch);
                    Assert.NotNull(Aktualisierung.Standard());
                }
            }
            finally { Environment.SetEnvironmentVariable(Aktualisierung.Umgebung, null); }
        }

        [Fact]
        public void HintergrundMeldetNurNeuere()
        {
            using (var server = new Standin("updateserver"))
            using (var gemeldet = new ManualResetEventSlim())
            {
                Fassung neu = null;
                new Aktualisierung(server.Adresse, new Version(1, 0, 0), new Authenticode())
                    .ImHintergrundPruefen(f => { neu = f; gemeldet.Set(); });
                // The wait is bounded, so a check that never reports fails the test instead of
                // hanging it.
                Assert.True(gemeldet.Wait(20000));
                Assert.Equal(new Version(1, 1, 0), neu.Nummer);
                Assert.Equal("Version 1.1.0 ist da: Probefassung vom Stand-in-Server auf diesem Rechner.", Hauptfenster.Balkentext(neu));
            }
        }

        [Fact]
        public void NachDemUpdateNenntDerBalkenDieInstallierteVersion()
        {
            var a = new Aktualisierung(new Uri("http://127.0.0.1:1/"), new Version(1, 2, 0), new Authenticode());
            using (var f = new Hauptfenster(Startoptionen.Lesen(new[] { "--update" }), new Beispieldaten(false), 1f, a))
                Assert.Equal("Version 1.2.0 ist jetzt installiert.", f.Updatebalken.Meldung);
        }

        [Fact]
        public void UnsigniertesUpdateWirdAbgelehnt()
        {
            using (var server = new Standin("updateserver"))
            {
                var a = new Aktualisierung(server.Adresse, new Version(1, 0, 0), new Authenticode());
                var fehler = Assert.Throws<UpdateFehler>(() => a.Laden(a.Abrufen(a.ZeitDialog)));
                Assert.Equal(Aktualisierung.TextNichtVertraut, fehler.Nutzertext);
                Assert.Contains("nicht signiert", fehler.Message);
                Assert.False(File.Exists(Path.Combine(Ablageorte.Wurzel, "update", "talrolor-erechnung.exe")));
            }
        }

        [Fact]
        public void ErsetzenKopiertSichUeberDasZiel()
        {
            var ordner = Path.Combine(Path.GetTempPath(), "ersetzen-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ordner);
            try
            {
                var ziel = Path.Combine(ordner, "alt.exe");
                File.WriteAllText(ziel, "alte Fassung");
                int pid;
                // Supplies the PID of a process that has already exited.
                using (var beendet = Process.Start(new ProcessStartInfo("true") { UseShellExecute = false }))
                {
                    beendet.WaitForExit();
                    pid = beendet.Id;
                }

                // Gestartet wird danach die Kopie des laufenden Testläufers; ihre Fehlermeldung in der Ausgabe ist erwartet.
                Assert.Equal(0, Aktualisierung.Ersetzen(new[] { "/ersetzen", ziel, pid.ToString() }));
                Assert.Equal(File.ReadAllBytes(Selbsteinrichtung.EigenerPfad), File.ReadAllBytes(ziel));
            }
            finally { Directory.Delete(ordner, true); }
        }

        [Fact]
        public void KopierenGibtDenLetztenFehlerZurueck()
        {
            var quelle = Path.GetTempFileName();
            try
            {
                // The target folder does not exist, so every attempt fails. The test expects the
                // last exception to be returned, not thrown.
                var fehler = Aktualisierung.Kopieren(quelle, Path.Combine(quelle + ".fehlt", "ziel.exe"), 2, 1);
                Assert.IsAssignableFrom<IOException>(fehler);
            }
            finally { File.Delete(quelle); }
        }
    }
}
