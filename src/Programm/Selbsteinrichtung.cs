using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Talrolor.ERechnung.Lizenz;
using Microsoft.Win32;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// Programm ohne Installer dauerhaft einrichten.
    ///
    /// Genutzt werden der Programmordner, der Eintrag unter HKCU\...\Uninstall, den Apps und
    /// Features voraussetzt, und die Verknüpfung im Startmenü. Dafür ist keine
    /// Administratorfreigabe nötig. Die Einrichtung bleibt bei diesem Nutzer.
    /// </summary>
    internal static class Selbsteinrichtung
    {
        public const string SchalterEntfernen = "/entfernen";
        public const string Anzeigename = "talrolor E-Rechnung";
        public const string Herausgeber = "talrolor-systems";

        public const string FrageNeu =
            "Möchtest du " + Anzeigename + " dauerhaft auf diesem Rechner einrichten?\r\n\r\n" +
            "Dann findest du das Programm im Startmenü, und es meldet sich, " +
            "sobald eine neue Version bereitsteht. Administratorrechte brauchst du dafür nicht.";

        public const string FrageDesktop = "Soll auch eine Verknüpfung auf dem Desktop angelegt werden?";

        public const string TextGescheitert =
            "Das Programm ließ sich nicht dauerhaft einrichten. Es läuft trotzdem, " +
            "nur eben von hier aus.";

        public const string TextStartGescheitert =
            "Das Programm ist eingerichtet, aber der Start hat nicht geklappt. " +
            "Öffne es bitte über das Startmenü.";

        public const string FrageEntfernen = "Möchtest du " + Anzeigename + " von diesem Rechner entfernen?";

        public const string FrageDaten =
            "Sollen auch deine Einstellungen, die gemerkten Angaben für Reparaturen, " +
            "die bestätigten E-Mail-Adressen, der gespeicherte Lizenzschlüssel und das " +
            "Protokoll gelöscht werden?\r\n\r\nDeine Jahreslizenz und der Stand deiner " +
            "kostenlosen Reparaturen bleiben in jedem Fall erhalten. Wählst du „Nein“, " +
            "bleibt alles für eine spätere Installation erhalten.";

        public const string TextLaeuftNoch =
            Anzeigename + " ist noch geöffnet. Schließ bitte zuerst alle Fenster des " +
            "Programms und versuch es dann noch einmal.";

        public const string TextEntfernt = Anzeigename + " ist entfernt.";

        public const string TextEntfernenGescheitert =
            "Das Entfernen hat nicht ganz geklappt. Starte den Rechner neu und " +
            "versuch es dann noch einmal.";

        /// <summary>Die Datenwurzel endet immer so. Eine abweichende Wurzel löschen wir nicht.</summary>
        public const string DatenwurzelEnde = "\\talrolor\\E-Rechnung";

        public static string FrageErsetzen(Version vorhanden, Version neu)
        {
            return "Auf diesem Rechner ist schon Version " + vorhanden.ToString(3)
                + " eingerichtet. Soll sie durch Version " + neu.ToString(3) + " ersetzt werden?"
                + "\r\n\r\nDeine Einstellungen bleiben dabei erhalten.";
        }

        /// <summary>Der Pfad des laufenden Programms.</summary>
        public static string EigenerPfad => Application.ExecutablePath;

        public static bool LaeuftAmZielort(Einrichtungsorte o)
        {
            return GleicherPfad(EigenerPfad, o.Zieldatei);
        }

        /// <summary>
        /// Vergleicht zwei Pfade nach ihrer vollen Fassung aus Path.GetFullPath, ohne Rücksicht
        /// auf Groß- und Kleinschreibung.
        /// </summary>
        internal static bool GleicherPfad(string a, string b)
        {
            try { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException)
            {
                // Im Zweifel als verschiedene Pfade zaehlen.
                return false;
            }
        }

        /// <summary>Version eines Programms aus ihren Eigenschaften. Ohne Version oder ohne Datei: keine.</summary>
        internal static Version VersionVon(string datei)
        {
            try
            {
                if (!File.Exists(datei)) return null;
                // An empty FileVersion goes to TryParse as "" and fails, giving null rather than
                // an exception.
                return Version.TryParse(FileVersionInfo.GetVersionInfo(datei).FileVersion ?? "", out var v)
                    ? Aktualisierung.Vergleichbar(v) : null;
            }
            catch (FileNotFoundException) { return null; }
        }

        /// <summary>
        /// Beim Start aufgerufen. Gibt true, wenn das Programm eingerichtet und aus dem
        /// Programmordner gestartet wurde: dann öffnet es sich hier nicht ein zweites Mal.
        /// Fragt nur, wenn im Programmordner nichts oder eine ältere Version liegt.
        /// </summary>
        public static bool BeimStartAnbieten()
        {
            var o = Einrichtungsorte.Standard;
            try
            {
                // When started from the program folder, only the Apps & Features entry is
                // refreshed and false is returned, so this instance keeps running normally.
                if (LaeuftAmZielort(o))
                {
                    EintragAktualisieren(o.Zieldatei);
                    return false;
                }

                var neu = Aktualisierung.EigeneVersion;
                var vorhanden = VersionVon(o.Zieldatei);
                // An installed version equal to or newer than this one is never replaced, so
                // starting an older copy later asks nothing.
                if (vorhanden != null && vorhanden >= neu) return false;

                var frage = vorhanden != null ? FrageErsetzen(vorhanden, neu) : FrageNeu;
                // Doppelklick ist für ein Programm, das den Nutzer anspricht, kein Einverständnis in eine Dauerinstallation.
                if (MessageBox.Show(frage, Anzeigename, MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                    != DialogResult.Yes) return false;

                // Beim Ersetzen gilt der Stand der Desktopverknüpfung als Antwort.
                var desktop = vorhanden == null
                    ? MessageBox.Show(FrageDesktop, Anzeigename, MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                        == DialogResult.Yes
                    : File.Exists(o.Desktopverknuepfung);

                // Copy errors surface here as IOException and reach the outer catch, which shows
                // TextGescheitert and lets this copy keep running.
                Einrichten(o, EigenerPfad, desktop);

                try
                {
                    // The copy is started from the program folder; returning true afterwards tells
                    // the caller to close this instance so the program is not open twice.
                    Process.Start(new ProcessStartInfo(o.Zieldatei) { UseShellExecute = false, WorkingDirectory = o.Programmordner });
                }
                catch (Exception e) when (e is System.ComponentModel.Win32Exception || e is InvalidOperationException)
                {
                    Protokoll.Fehler("Start nach der Einrichtung gescheitert", e);
                    MessageBox.Show(TextStartGescheitert, Anzeigename, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }

                // True is returned even when the start failed, because the installation itself
                // succeeded and the user was told to use the Start menu.
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is System.Security.SecurityException)
            {
                Protokoll.Fehler("Selbsteinrichtung gescheitert", e);
                MessageBox.Show(TextGescheitert, Anzeigename, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }
        }

        /// <summary>
        /// Kopiert das Programm an seinen Platz, legt die Verknüpfungen an und trägt es unter
        /// Apps und Features ein. Regeln und Einstellungen fasst die Einrichtung nicht an.
        /// </summary>
        public static void Einrichten(Einrichtungsorte o, string quelle, bool desktop)
        {
            // CreateDirectory does nothing when the folder already exists, so a replacement needs
            // no separate branch.
            Directory.CreateDirectory(o.Programmordner);

            // Aktualisierung.Kopieren reports failure by returning an Exception, which is rethrown
            // here so the caller's IOException handling applies.
            var fehler = Aktualisierung.Kopieren(quelle, o.Zieldatei, 3, 300);
            if (fehler is Exception) throw new IOException("Kopieren in den Programmordner gescheitert", fehler);

            // Shortcut failures are only logged inside Verknuepfen, so the registry entry is still
            // written without them.
            Verknuepfen(o.Startmenueverknuepfung, o);
            if (desktop) Verknuepfen(o.Desktopverknuepfung, o);

            Eintragen(o);
            Protokoll.Info("Programm eingerichtet, Version " + (VersionVon(o.Zieldatei)?.ToString(3) ?? "?")
                           + (desktop ? ", mit Desktop-Verknüpfung" : ""));
        }

        /// <summary>
        /// Kopiert eine Datei so, dass der Zielpfad immer eine vollständige Fassung zeigt.
        /// Die neue Fassung wird gelesen, bevor etwas am Ziel geändert wird: so bleibt am
        /// Zielpfad entweder die alte EXE oder die vollständige neue.
        /// </summary>
        public static void DateiKopieren(string quelle, string ziel)
        {
            // The whole source is read into memory first, so a source that cannot be read fails
            // before anything at the target changes.
            var bytes = File.ReadAllBytes(quelle);
            DateiErsetzen(bytes, ziel, (neu, z, alt) => File.Replace(neu, z, alt, ignoreMetadataErrors: true));
        }

        /// <summary>
        /// Schreibt den Inhalt neben das Ziel und ersetzt das Ziel damit. Fehlt das Ziel nach
        /// einem gescheiterten Ersetzen, wird die Sicherung zurückgeholt. Sicherungen früherer
        /// Läufe werden vorher gelöscht, soweit sie nicht gesperrt sind.
        /// </summary>
        internal static void DateiErsetzen(byte[] inhalt, string ziel, Action<string, string, string> ersetzen)
        {
            // The ".neu" name is fixed, so a leftover from an interrupted run is overwritten by
            // WriteAllBytes.
            var neu = ziel + ".neu";
            // Each run gets its own backup name, e.g. "x.exe.1a2b3c4d.alt", so a locked backup
            // from an earlier run never blocks this one.
            var alt = ziel + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".alt";

            // Backups that cannot be deleted, for example because they are still locked, are
            // skipped and tried again on the next run.
            foreach (var f in Directory.GetFiles(Path.GetDirectoryName(Path.GetFullPath(ziel)), Path.GetFileName(ziel) + ".*.alt"))
                try { File.Delete(f); } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }

            File.WriteAllBytes(neu, inhalt);
            try
            {
                // With no existing target there is nothing to back up, so a plain move is enough.
                if (!File.Exists(ziel)) { File.Move(neu, ziel); return; }
                ersetzen(neu, ziel, alt);
            }
            catch
            {
                // The backup is restored only when the target is gone, so a target that the
                // replace left in place is never overwritten.
                if (!File.Exists(ziel) && File.Exists(alt)) File.Move(alt, ziel);
                try { if (File.Exists(neu)) File.Delete(neu); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
                // The original exception is rethrown after cleanup, so callers see the real cause.
                throw;
            }
            // The backup of a running old EXE may still be locked; it stays behind and is removed
            // by the next run.
            try { File.Delete(alt); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
        }

        /// <summary>Der Eintrag in Apps &amp; Features unter HKEY_CURRENT_USER. Keine Freigabe nötig.</summary>
        public static void Eintragen(Einrichtungsorte o)
        {
            using (var schluessel = Registry.CurrentUser.CreateSubKey(o.Schluessel))
            {
                var zieldatei = o.Zieldatei;
                schluessel.SetValue("DisplayName", Anzeigename);
                // Falls back to this program's own version when the target file has no readable
                // version.
                schluessel.SetValue("DisplayVersion", VersionVon(zieldatei)?.ToString(3) ?? Aktualisierung.EigeneVersion.ToString(3));
                schluessel.SetValue("Publisher", Herausgeber);
                schluessel.SetValue("DisplayIcon", zieldatei + ",0");
                schluessel.SetValue("InstallLocation", o.Programmordner);
                // The path is quoted so that a folder containing spaces still parses as one
                // command.
                schluessel.SetValue("UninstallString", "\"" + zieldatei + "\" " + SchalterEntfernen);
                schluessel.SetValue("QuietUninstallString", "\"" + zieldatei + "\" " + SchalterEntfernen);
                schluessel.SetValue("NoModify", 1, RegistryValueKind.DWord);
                schluessel.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // EstimatedSize is in kilobytes, e.g. a 5,242,880-byte EXE gives 5120; it is
                // capped at int.MaxValue to fit a DWORD.
                var groesse = File.Exists(zieldatei) ? new FileInfo(zieldatei).Length / 1024L : 0L;
                schluessel.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, groesse), RegistryValueKind.DWord);
            }
        }

        /// <summary>
        /// Läuft das Programm aus dem Programmordner, hält es seinen Eintrag in Apps &amp; Features
        /// (Version, Befehl zum Entfernen, Größe) auf dem aktuellen Stand.
        /// </summary>
        public static void EintragAktualisieren(string ziel)
        {
            var o = Einrichtungsorte.Standard;
            // Only the standard install location updates the entry, so a copy started from
            // elsewhere never rewrites it.
            if (!GleicherPfad(ziel, o.Zieldatei)) return;
            try { Eintragen(o); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is System.Security.SecurityException)
            {
                Protokoll.Info("Eintrag in Apps & Features nicht aktualisiert: " + Protokoll.Bereinige(e.Message));
            }
        }

        /// <summary>
        /// Legt eine Verknüpfung über WScript.Shell an, ohne COM-Referenz.
        /// Scheitert das, bleibt die restliche Einrichtung gültig.
        /// </summary>
        private static void Verknuepfen(string lnk, Einrichtungsorte o)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(lnk));
                // Binding late by ProgID avoids a COM reference; if WScript.Shell is not
                // registered, the shortcut is skipped silently.
                var typ = Type.GetTypeFromProgID("WScript.Shell");
                if (typ == null) return;
                var shell = Activator.CreateInstance(typ);
                var verknuepfung = typ.InvokeMember("CreateShortcut", System.Reflection.BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
                if (verknuepfung == null) return;
                var vt = verknuepfung.GetType();
                vt.InvokeMember("TargetPath", System.Reflection.BindingFlags.SetProperty, null, verknuepfung, new object[] { o.Zieldatei });
                vt.InvokeMember("WorkingDirectory", System.Reflection.BindingFlags.SetProperty, null, verknuepfung, new object[] { o.Programmordner });
                vt.InvokeMember("Description", System.Reflection.BindingFlags.SetProperty, null, verknuepfung, new object[] { "E-Rechnungen prüfen und reparieren" });
                vt.InvokeMember("IconLocation", System.Reflection.BindingFlags.SetProperty, null, verknuepfung, new object[] { o.Zieldatei + ",0" });
                vt.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, verknuepfung, null);
            }
            // Ohne Startmenüordner (leerer Pfad) oder ohne COM (NotImplementedException) fehlt nur die Verknüpfung.
            catch (Exception e) when (e is System.Reflection.TargetInvocationException || e is System.Runtime.InteropServices.COMException
                                      || e is IOException || e is UnauthorizedAccessException
                                      || e is ArgumentException || e is NotImplementedException)
            {
                Protokoll.Info("Verknüpfung nicht angelegt: " + Protokoll.Bereinige(e.Message));
            }
        }

        /// <summary>Die Benutzeroberfläche, gestartet aus der EXE mit dem Schalter /entfernen in Apps &amp; Features.</summary>
        public static void EntfernenFragen()
        {
            // Läuft dieses oder ein anderes Programmfenster noch, sind dessen Dateien gesperrt und das Löschen schlüge
            // mit nicht erkennbarem Ergebnis fehl. Darum stoppt das Programm früher.
            var name = Path.GetFileNameWithoutExtension(EigenerPfad);
            int laufend;
            using (var ich = Process.GetCurrentProcess())
                laufend = Process.GetProcessesByName(name).Count(p => { using (p) return p.Id != ich.Id; });
            if (laufend > 0)
            {
                MessageBox.Show(TextLaeuftNoch, Anzeigename, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (MessageBox.Show(FrageEntfernen, Anzeigename, MessageBoxButtons.YesNo, MessageBoxIcon.Question)
                != DialogResult.Yes) return;

            // Button2 makes "No" the default, so pressing Enter keeps the user's data.
            var antwort = MessageBox.Show(FrageDaten, Anzeigename, MessageBoxButtons.YesNoCancel,
                MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            // Cancel stops before anything is removed; only Yes and No go on.
            if (antwort == DialogResult.Cancel) return;

            var ja = Entfernen(Einrichtungsorte.Standard, Ablageorte.Wurzel, antwort == DialogResult.Yes,
                               EigenerPfad, nachlaufStarten: true);
            MessageBox.Show(ja ? TextEntfernt : TextEntfernenGescheitert,
                Anzeigename, MessageBoxButtons.OK, ja ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        }

        /// <summary>Was das Programm im Datenordner anlegt; nur diese Namen löscht es.</summary>
        internal static readonly string[] Arbeitsordner = { "regeln", "update" };
        internal static readonly string[] Datendateien =
        {
            "einstellungen.json", "einstellungen.json.neu",
            "angaben.json", "angaben.json.neu", "angaben.json.unlesbar",
            "protokoll.txt", "protokoll.1.txt", "protokoll.2.txt",
            "selbsttest.txt",
        };

        /// <summary>Als Datenwurzel gilt nur ein Ordner, der auf <see cref="DatenwurzelEnde"/> endet.</summary>
        internal static bool IstDatenwurzel(string wurzel)
        {
            // Der Vergleich läuft mit \ als Trenner, auch wo das System / nimmt.
            try { return Path.GetFullPath(wurzel).Replace(Path.DirectorySeparatorChar, '\\').TrimEnd('\\').EndsWith(DatenwurzelEnde, StringComparison.OrdinalIgnoreCase); }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException)
            {
                // Ohne aufloesbaren Pfad weiss das Programm nicht, wo es schreibt; den Ordner lassen, den Rest aufräumen.
                return false;
            }
        }

        /// <summary>
        /// Entfernt Verknüpfungen, den Eintrag in Apps &amp; Features, die Arbeitsordner und auf Wunsch
        /// die Daten des Nutzers. Gibt false, wenn ein Schritt nicht geklappt hat.
        /// </summary>
        public static bool Entfernen(Einrichtungsorte o, string wurzel, bool datenLoeschen,
                                     string laufendeExe, bool nachlaufStarten)
        {
            // Each step runs even after an earlier one failed; ja only gathers whether all of them
            // succeeded.
            bool ja = true;
            Protokoll.Info("Programm wird entfernt" + (datenLoeschen ? ", mit Daten" : ""));

            ja &= Loeschen(o.Startmenueverknuepfung);
            ja &= Loeschen(o.Desktopverknuepfung);

            // throwOnMissingSubKey is false, so a key that is already missing counts as success.
            try { Registry.CurrentUser.DeleteSubKeyTree(o.Schluessel, false); }
            catch (Exception e) when (e is UnauthorizedAccessException || e is System.Security.SecurityException || e is IOException)
            {
                Protokoll.Info("Eintrag in Apps & Features nicht entfernt: " + Protokoll.Bereinige(e.Message));
                ja = false;
            }

            if (datenLoeschen)
            {
                try { new LizenzAblage(new RegistrySpeicher(o.Lizenzpfad)).DatenDesNutzersLoeschen(); }
                catch (Exception e) when (e is UnauthorizedAccessException || e is System.Security.SecurityException || e is IOException)
                {
                    Protokoll.Info("Bestätigungen und Lizenzschlüssel nicht entfernt: " + Protokoll.Bereinige(e.Message));
                    ja = false;
                }
            }

            // A root that does not end in DatenwurzelEnde is never touched, so a bad path cannot
            // delete a foreign folder; this still counts as a failure.
            if (!IstDatenwurzel(wurzel))
            {
                Protokoll.Info("Datenordner nicht angefasst: er endet nicht auf \\talrolor\\E-Rechnung");
                ja = false;
            }
            else
            {
                foreach (var n in Arbeitsordner) ja &= OrdnerLoeschen(Path.Combine(wurzel, n));
                // Only the listed file names are deleted, so unknown files in the data folder
                // survive even when deleting data.
                if (datenLoeschen) foreach (var n in Datendateien) ja &= Loeschen(Path.Combine(wurzel, n));
            }

            // Programmordner: steht der Prozess selbst darin, nachlaufen.
            var im = Path.GetFullPath(o.Programmordner).TrimEnd('\\') + "\\";
            // A running EXE inside the folder locks it, so the folder is deleted directly only
            // when the process runs from elsewhere.
            if (!Path.GetFullPath(laufendeExe).StartsWith(im, StringComparison.OrdinalIgnoreCase))
                ja &= OrdnerLoeschen(o.Programmordner);
            else if (nachlaufStarten)
                ja &= Nachlauf(o.Programmordner, datenLoeschen ? wurzel : null);

            return ja;
        }

        /// <summary>
        /// Befehl des Nachlaufs für cmd.exe: wartet einige Sekunden, bis das Programm beendet ist,
        /// und löscht dann den Programmordner. Mit einer Wurzel werden auch sie und ihr
        /// Elternordner entfernt, sofern sie leer sind.
        /// </summary>
        internal static string NachlaufBefehl(string programmordner, string wurzel)
        {
            // ping -n 4 waits about three seconds, one second between each of the four echoes,
            // giving the program time to exit before rd runs.
            var b = "ping -n 4 127.0.0.1 >nul & rd /s /q \"" + programmordner.TrimEnd('\\') + "\" 2>nul";
            if (wurzel != null)
            {
                var w = Path.GetFullPath(wurzel).TrimEnd('\\');
                // rd without /s removes only an empty folder, so the root and its parent go only
                // once nothing else is left in them.
                b += " & rd \"" + w + "\" 2>nul";
                var elternteil = Path.GetDirectoryName(w);
                if (elternteil != null) b += " & rd \"" + elternteil + "\" 2>nul";
            }
            // /d skips AutoRun commands and /s keeps the outer quotes around the whole chained
            // command.
            return "/d /s /c \"" + b + "\"";
        }

        private static bool Nachlauf(string programmordner, string wurzel)
        {
            try
            {
                var cmd = new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "cmd.exe"),
                    NachlaufBefehl(programmordner, wurzel))
                { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden,
                  WorkingDirectory = Path.GetTempPath() };
                // The process handle is not needed; the command runs on after this program exits.
                Process.Start(cmd)?.Dispose();
                return true;
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception || e is InvalidOperationException)
            {
                Protokoll.Fehler("Nachlauf zum Löschen des Programmordners gescheitert", e);
                return false;
            }
        }

        private static bool Loeschen(string datei)
        {
            try { if (File.Exists(datei)) File.Delete(datei); return true; }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Protokoll.Info("Nicht gelöscht: " + Path.GetFileName(datei) + ": " + Protokoll.Bereinige(e.Message));
                return false;
            }
        }

        private static bool OrdnerLoeschen(string ordner)
        {
            try { if (Directory.Exists(ordner)) Directory.Delete(ordner, true); return true; }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                Protokoll.Info("Ordner nicht gelöscht: " + Path.GetFileName(ordner) + ": " + Protokoll.Bereinige(e.Message));
                return false;
            }
        }
    }
}
