/*
 * Runs a self-check without a window and reports it as text lines. Ausfuehren redirects the data
 * storage first, then Laufen goes through the checks in a fixed order: loaded assemblies, the
 * embedded license key, package-only checks, the repair catalog, the check rules and finally the
 * verdict on an embedded sample invoice. The first failing check appends a FEHLER line and ends
 * the run with 1. Ausgeben writes all lines to a result file and to the parent console.
 * Signaturbefund is an immutable holder for the outcome of a signature check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Lizenz;
using Talrolor.ERechnung.Texte;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// Selbstprüfung des Pakets für Abnahme und Support: <c>--selbsttest</c>.
    /// </summary>
    internal static class Selbsttest
    {
        public const string Schalter = "--selbsttest";
        public const string Beispiel = "selbsttest.xml";
        public const string Ergebnisdatei = "selbsttest.txt";
        /// <summary>
        /// This prefix is followed by the key fingerprint when the key line is built in Laufen.
        /// </summary>
        public const string LizenzZeile = "Lizenzschlüssel: eingebettet, SHA-256 ";
        public const string EntwicklerZeile = "Entwicklerschalter: wirkungslos";

        /// <summary>
        /// With -1 the process attaches to the console of its parent process. The returned bool is
        /// ignored.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "AttachConsole")]
        private static extern bool AttachConsole(int prozess);

        /// <summary>
        /// Führt den Selbsttest ohne Fenster aus, gibt das Ergebnis in eine Datei und auf die Konsole
        /// aus und liefert 0, wenn er bestanden ist.
        /// </summary>
        public static int Ausfuehren()
        {
            // Die Datenablage für den Selbsttest umleiten, bevor irgendetwas geladen wird.
            Ablageorte.UmleitungFuerSelbsttest();
            // The verdict line is added after Laufen returns, so it always comes last, even after
            // a FEHLER line.
            var ausgabe = new List<string>();
            int ergebnis = Laufen(ausgabe);
            ausgabe.Add(ergebnis == 0 ? "Selbsttest bestanden" : "Selbsttest FEHLGESCHLAGEN");
            Ausgeben(ausgabe);
            return ergebnis;
        }

        /// <summary>
        /// Each passed check adds one line to aus. A failing check returns through Fehler, so later
        /// checks do not run. Any exception that escapes becomes a FEHLER line with result 1. The
        /// result is 0 only if every check passes.
        /// </summary>
        internal static int Laufen(List<string> aus)
        {
            try
            {
                aus.Add(Selbsteinrichtung.Anzeigename + " " + Programm.Version + (Einbettung.IstPaket ? " (Paket)" : " (Entwicklung)"));

                // Assembly, aus denen die Bestandteile kommen: Auslieferung ist genau die EXE.
                var exe = typeof(Selbsttest).Assembly;
                // The names are fixed strings paired with the assembly of one known type each.
                // They are not read from the assemblies.
                var bestandteile = new[] {
                    ("Talrolor.ERechnung.Kern", typeof(Pruefkern).Assembly),
                    ("Talrolor.ERechnung.Texte", typeof(Erklaerungen).Assembly),
                    ("Talrolor.ERechnung.Reparatur", typeof(ERechnung.Reparatur.Reparaturkatalog).Assembly),
                    ("Talrolor.ERechnung.Lizenz", typeof(Lizenzstand).Assembly) };
                // An assembly loaded from memory has an empty Location, so an empty Location is
                // also reported as "aus der EXE".
                foreach (var (name, a) in bestandteile)
                    aus.Add("geladen: " + name + " " + a.GetName().Version + (a == exe || a.Location.Length == 0
                        ? " aus der EXE" : " aus " + Path.GetFileName(a.Location)));

                // The reparieren feature depends on this key. Without one the run still continues,
                // and only the text of the line changes.
                var lizenzschluessel = Pruefschluessel.Eingebettet() != null;
                aus.Add(lizenzschluessel
                    ? LizenzZeile + Pruefschluessel.Fingerabdruck()
                    : "Lizenzschlüssel fehlt: Reparieren ist in dieser Fassung gesperrt");

                // In a development build the package checks are skipped, so separate assemblies
                // and a missing publisher do not fail the test there.
                if (Einbettung.IstPaket)
                {
                    // Jeder Bestandteil muss aus der EXE kommen; eine einzelne Abweichung genügt für den Fehler.
                    foreach (var (name, a) in bestandteile)
                        if (a != exe) return Fehler(aus, name + " kommt nicht aus der EXE");

                    // A null result means all developer-switch checks passed. Otherwise it holds
                    // the error text.
                    var fehler = EntwicklerschalterWirkungslos(lizenzschluessel);
                    if (fehler != null) return Fehler(aus, fehler);
                    aus.Add(EntwicklerZeile);
                    var herausgeber = Herausgeber.Eingebettet();
                    // A publisher that is missing or not complete fails the test.
                    if (herausgeber == null || !herausgeber.Vollstaendig)
                        return Fehler(aus, "Herausgeber für Updates fehlt oder ist unvollständig");
                    aus.Add("Updates nur signiert von: " + herausgeber.Subject + " (EKU " + herausgeber.Eku + ")");
                }

                var eintraege = ERechnung.Reparatur.Reparaturkatalog.Lade().Eintraege.Count;
                if (eintraege == 0)
                    return Fehler(aus, "Reparaturkatalog leer");
                aus.Add("Reparaturkatalog: " + eintraege + " Einträge");

                string ordner;
                // With no embedded rule package (null), the rules come from the folder next to the
                // EXE.
                var zip = Einbettung.RegelZip();
                if (zip != null)
                {
                    // Bereitstellen returns null on failure and then sets grund, which goes into
                    // the error line.
                    var entpackt = Regelquelle.Bereitstellen(zip, Ablageorte.Wurzel, out var grund);
                    if (entpackt == null) return Fehler(aus, "Prüfregeln beschädigt: " + grund);
                    ordner = entpackt;
                    aus.Add("Prüfregeln entpackt: Stand " + Path.GetFileName(ordner));
                }
                else
                {
                    // Ohne eingebettetes Regelpaket kommen die Regeldateien aus dem Ordner neben der EXE.
                    ordner = KernPruefquelle.StandardOrdner;
                    if (!Directory.Exists(ordner)) return Fehler(aus, "Ordner regeln fehlt neben der EXE");
                    aus.Add("Prüfregeln aus dem Ordner neben der EXE");
                }

                var bytes = Einbettung.Bytes(Beispiel);
                if (bytes == null) return Fehler(aus, "Beispielrechnung fehlt in der EXE");

                // Eight hex digits from a new GUID give a separate temporary file name for each
                // run.
                var pfad = Path.Combine(Path.GetTempPath(), "talrolor-erechnung-selbsttest-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".xml");
                File.WriteAllBytes(pfad, bytes);
                try
                {
                    var quelle = new KernPruefquelle(ordner);
                    aus.Add(quelle.Regelstand);
                    var v = quelle.Pruefe(pfad);
                    aus.Add("Beispielrechnung: " + Darstellung.Titel(v.Urteil) + (v.Profil != null ? " (" + v.Profil + ")" : ""));
                    // Only a verdict of Gueltig passes; every finding is listed in the error
                    // line.
                    if (v.Urteil != Urteil.Gueltig)
                        return Fehler(aus, "Beispielrechnung nicht gültig: " + string.Join("; ", v.Befunde.Select(b => b.Code + " " + b.Titel)));
                }
                finally
                {
                    // The temp file is deleted in every case. An exception from Pruefe reaches the
                    // outer catch only after this deletion.
                    File.Delete(pfad);
                }
                return 0;
            }
            catch (Exception e) { return Fehler(aus, Protokoll.Beschreibe(e)); }
        }

        /// <summary>
        /// Returns null if the developer switch has no effect. Otherwise it returns a short error
        /// text. It checks the parsed option, the kind of permission with and without the embedded
        /// key, and the switch together with --beispiele.
        /// </summary>
        internal static string EntwicklerschalterWirkungslos(bool schluessel)
        {
            // Im Paket darf --entwickler nicht gelesen werden.
            var optionen = Startoptionen.Lesen(new[] { "--entwickler" });
            if (optionen.Entwickler)
                return "--entwickler wird in dieser Fassung gelesen";

            // Mit Schlüssel muss eine Freischaltung entstehen, ohne Schlüssel eine Platzhalterberechtigung.
            var berechtigung = Programm.Berechtigung(optionen);
            if (berechtigung.Entwickler) return "--entwickler gibt Reparieren frei";
            // The conditional operator binds more loosely than ||. So the Grundsaetzlich() null
            // test applies only in the branch without a key. With a key, the only requirement is
            // that the permission is a Freischaltung.
            if (schluessel ? !(berechtigung is Freischaltung)
                           : !(berechtigung is Platzhalterberechtigung)
                             || berechtigung.Grundsaetzlich() == null)
                return "unerwartete Berechtigung mit --entwickler: " + berechtigung.GetType().Name;

            // Auch zusammen mit --beispiele darf nichts freigegeben werden.
            var temp = Programm.Berechtigung(Startoptionen.Lesen(new[] { "--beispiele", "--entwickler" }));
            // The same two conditions that count as a release here fail the test for the
            // combination with --beispiele.
            if (temp.Entwickler || temp.Grundsaetzlich() == null) return "--beispiele gibt Reparieren frei";

            return null;
        }

        /// <summary>
        /// It always returns 1, so callers can write return Fehler(...) in one step.
        /// </summary>
        private static int Fehler(List<string> aus, string text)
        {
            aus.Add("FEHLER: " + text);
            return 1;
        }

        /// <summary>
        /// Datei und Konsole: die GUI-EXE hat im Terminal kein eigenes Stdout.
        /// </summary>
        private static void Ausgeben(List<string> zeilen)
        {
            // The trailing newline ends the last line in both the file and the console.
            var text = string.Join(Environment.NewLine, zeilen) + Environment.NewLine;
            try
            {
                // A failure to write the result file is ignored, so the output still reaches the
                // console.
                // Das Ergebnis gehört in den echten Datenordner, wo es auch das Entfernen findet.
                Directory.CreateDirectory(Ablageorte.Datenordner);
                // UTF-8 ohne Signatur.
                File.WriteAllText(Path.Combine(Ablageorte.Datenordner, Ergebnisdatei), text, new UTF8Encoding(false));
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }

            // The result of AttachConsole is not checked. If no parent console exists, writing to
            // stdout can fail, and the following catch covers that case.
            AttachConsole(-1);
            // AutoFlush makes the text go out during Write itself. An IOException is swallowed,
            // because the file written above still holds the result.
            try { new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true }.Write(text); }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// Groups the result of a signature check. All values are set once in the constructor and
    /// cannot change later.
    /// </summary>
    internal sealed class Signaturbefund
    {
        public Signaturbefund(bool gueltig, string herausgeber, string beschreibung,
                              string aussteller = null, IReadOnlyList<string> ekus = null)
        {
            Gueltig = gueltig;
            Herausgeber = herausgeber;
            Beschreibung = beschreibung;
            Aussteller = aussteller;
            // A null ekus list becomes an empty array, so Ekus is never null. Aussteller and the
            // other strings may still be null.
            Ekus = ekus ?? Array.Empty<string>();
        }

        public bool Gueltig { get; }
        public string Herausgeber { get; }
        public string Aussteller { get; }
        public IReadOnlyList<string> Ekus { get; }
        public string Beschreibung { get; }
    }
}
