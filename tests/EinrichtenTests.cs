using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Talrolor.ERechnung.Programm;
using Xunit;

namespace Talrolor.ERechnung.Tests
{
    /// <summary>Selbsttest, Einrichten und Entfernen.</summary>
    public class EinrichtenTests
    {
        private static string Ordner() => ProgrammTests.Ordner();

        private static string Exe => typeof(Selbsteinrichtung).Assembly.Location;

        /// <summary>Startet die EXE mit --selbsttest; der Datenordner liegt unter daten (XDG_DATA_HOME unter Mono).</summary>
        private static (int Code, string Ausgabe) Starten(string exe, string daten)
        {
            var start = new ProcessStartInfo("mono", "\"" + exe + "\" " + Programm.Selbsttest.Schalter)
                { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = new System.Text.UTF8Encoding(false) };
            // Under Mono this moves the data folder, so each run writes into its own temporary
            // directory.
            start.EnvironmentVariables["XDG_DATA_HOME"] = daten;
            using (var p = Process.Start(start))
            {
                // Reading to the end before WaitForExit keeps a full output pipe from blocking
                // both the child and the test.
                var aus = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, aus);
            }
        }

        // Die gebaute EXE besteht den Selbsttest, gibt ihn aus und legt selbsttest.txt in den Datenordner.
        [Fact]
        public void SelbsttestBesteht()
        {
            var daten = Ordner();
            try
            {
                var (code, aus) = Starten(Exe, daten);
                Assert.Equal(0, code);
                Assert.EndsWith("Selbsttest bestanden" + Environment.NewLine, aus);
                Assert.Contains("Reparaturkatalog: ", aus);
                Assert.Equal(aus, File.ReadAllText(Path.Combine(daten, "talrolor", "E-Rechnung", Programm.Selbsttest.Ergebnisdatei)));
            }
            finally { Directory.Delete(daten, true); }
        }

        // Fragt die Regel BR-DE-15 nach einem falschen Element, ist die Beispielrechnung ungültig: Code 1 und die Zeile dazu.
        [Fact]
        public void SelbsttestScheitertAnVerdorbenenRegeln()
        {
            var ordner = Ordner();
            try
            {
                var basis = Path.GetDirectoryName(Exe);
                // The copied EXE needs its native libraries and the rule files beside it to start
                // from the temporary folder.
                foreach (var f in Directory.GetFiles(basis, "talrolor-erechnung.exe*").Concat(Directory.GetFiles(basis, "lib*.so")))
                    File.Copy(f, Path.Combine(ordner, Path.GetFileName(f)));
                foreach (var f in Directory.GetFiles(Path.Combine(basis, "regeln"), "*", SearchOption.AllDirectories))
                {
                    // basis.Length + 1 strips the base folder and its separator, keeping the
                    // relative path under regeln.
                    var ziel = Path.Combine(ordner, f.Substring(basis.Length + 1));
                    Directory.CreateDirectory(Path.GetDirectoryName(ziel));
                    File.Copy(f, ziel);
                }
                var xsl = Path.Combine(ordner, "regeln", "resources", "xrechnung", "xrechnung-ubl.xsl");
                // The search text must occur in the file. Otherwise nothing changes and the
                // self-test passes.
                File.WriteAllText(xsl, File.ReadAllText(xsl).Replace("cbc:BuyerReference[", "cbc:Kaeuferreferenz["));

                var (code, aus) = Starten(Path.Combine(ordner, "talrolor-erechnung.exe"), Path.Combine(ordner, "daten"));
                Assert.Equal(1, code);
                Assert.Contains("FEHLER: Beispielrechnung nicht gültig: BR-DE-15 ", aus);
                Assert.EndsWith("Selbsttest FEHLGESCHLAGEN" + Environment.NewLine, aus);
            }
            finally { Directory.Delete(ordner, true); }
        }

        // Einrichten in einen Ordner ohne Startmenü und ohne COM kopiert die EXE und trägt sie ein;
        // Entfernen nimmt Kopie, Eintrag, Arbeitsordner und die Daten des Programms weg, fremde Dateien nicht.
        [Fact]
        public void EinrichtenUndEntfernen()
        {
            var t = Ordner();
            // A GUID in the registry key keeps aborted or parallel runs from sharing entries. The
            // empty argument means no start-menu folder.
            var o = new Einrichtungsorte(Path.Combine(t, "Programs", "talrolor E-Rechnung"), "", Path.Combine(t, "Desktop"),
                @"Software\talrolor-erechnung-test-" + Guid.NewGuid().ToString("N"), @"Software\talrolor-erechnung-test-lizenz");
            try
            {
                Selbsteinrichtung.Einrichten(o, Exe, desktop: true);
                Assert.Equal(File.ReadAllBytes(Exe), File.ReadAllBytes(o.Zieldatei));
                using (var k = Registry.CurrentUser.OpenSubKey(o.Schluessel))
                {
                    Assert.Equal("\"" + o.Zieldatei + "\" /entfernen", k.GetValue("UninstallString"));
                    Assert.Equal(Programm.Programm.Version, k.GetValue("DisplayVersion"));
                }

                var wurzel = Path.Combine(t, "talrolor", "E-Rechnung");
                Directory.CreateDirectory(Path.Combine(wurzel, "regeln", "abc"));
                foreach (var n in new[] { "einstellungen.json", "selbsttest.txt", "fremd.txt" })
                    File.WriteAllText(Path.Combine(wurzel, n), "x");

                // True here goes together with the program folder, the registry entry and the
                // program's own data being gone.
                Assert.True(Selbsteinrichtung.Entfernen(o, wurzel, true, Exe, nachlaufStarten: false));
                Assert.False(Directory.Exists(o.Programmordner));
                Assert.Null(Registry.CurrentUser.OpenSubKey(o.Schluessel));
                // Only the foreign file survives. The regeln folder, the settings and the
                // self-test result are removed.
                Assert.Equal(new[] { Path.Combine(wurzel, "fremd.txt") }, Directory.GetFileSystemEntries(wurzel));
            }
            finally
            {
                // False means no exception when the key is already gone after a successful
                // removal.
                Registry.CurrentUser.DeleteSubKeyTree(o.Schluessel, false);
                Directory.Delete(t, true);
            }
        }

        // Ein Datenordner, der nicht auf talrolor/E-Rechnung endet, bleibt unberührt, und Entfernen meldet false.
        [Fact]
        public void FremderDatenordnerBleibt()
        {
            var t = Ordner();
            var o = new Einrichtungsorte(Path.Combine(t, "prog"), "", "", @"Software\talrolor-erechnung-test-" + Guid.NewGuid().ToString("N"), @"Software\talrolor-erechnung-test-lizenz");
            try
            {
                Directory.CreateDirectory(Path.Combine(t, "regeln"));
                File.WriteAllText(Path.Combine(t, "einstellungen.json"), "x");
                // Nothing inside t is deleted, so the refusal happens before any file is touched.
                Assert.False(Selbsteinrichtung.Entfernen(o, t, true, Exe, nachlaufStarten: false));
                Assert.True(Directory.Exists(Path.Combine(t, "regeln")));
                Assert.True(File.Exists(Path.Combine(t, "einstellungen.json")));
            }
            finally { Directory.Delete(t, true); }
        }
    }
}
