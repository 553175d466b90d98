using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using Talrolor.ERechnung.Kern;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>Wie das Programm gestartet wurde. Die Schalter stehen hier und sonst nirgends.</summary>
    internal sealed class Startoptionen
    {
        /// <summary>Der vom Updater gestartete Lauf.</summary>
        public const string SchalterUpdate = "--update";

        /// <summary>Einmal direkt nach der Einrichtung: die Hilfe beim Start zeigen.</summary>
        public const string SchalterErststart = "--erststart";

        /// <summary>Beispieldaten statt der echten Prüfung — nur zum Vorführen.</summary>
        public const string SchalterBeispiele = "--beispiele";

        /// <summary>
        /// Recognised as a constant only; Lesen never sets Entwickler from the command line.
        /// </summary>
        public const string SchalterEntwickler = "--entwickler";

        /// <summary>
        /// Sample update notice, paired with the demo run started by the examples switch.
        /// </summary>
        public const string BeispielUpdate =
            "Version 1.1.0 ist da: neue Prüfregeln für XRechnung 3.0.3. Jetzt aktualisieren.";

        public bool Update { get; private set; }
        public bool Erststart { get; private set; }
        public bool Beispiele { get; private set; }
        public bool Entwickler { get; private set; }

        /// <summary>
        /// Matching ignores case and position; unknown arguments are skipped, a null array yields
        /// all options false.
        /// </summary>
        public static Startoptionen Lesen(string[] args)
        {
            var o = new Startoptionen();
            foreach (var arg in args ?? Array.Empty<string>())
            {
                if (string.Equals(arg, SchalterUpdate, StringComparison.OrdinalIgnoreCase)) o.Update = true;
                else if (string.Equals(arg, SchalterErststart, StringComparison.OrdinalIgnoreCase)) o.Erststart = true;
                else if (string.Equals(arg, SchalterBeispiele, StringComparison.OrdinalIgnoreCase)) o.Beispiele = true;
            }
            return o;
        }

        /// <summary>
        /// The examples switch swaps in the sample source, so no real rule check runs in that mode.
        /// </summary>
        public IPruefquelle Quelle()
        {
            if (Beispiele) return new Beispieldaten(true);
            return Regelquelle.Erzeugen();
        }
    }

    internal static class Programm
    {
        public const string Titel = "talrolor E-Rechnung";
        public const string Fehlermeldung =
            "Da ist etwas schiefgelaufen. Das Programm läuft weiter. Passiert es wieder, starte es bitte neu.";
        public const string Absturzmeldung =
            "Da ist etwas schiefgelaufen, das Programm muss sich beenden. Bitte starte es neu.";

        /// <summary>Zeigt gerade schon eine Meldung ein Fenster?</summary>
        private static int _meldet;

        /// <summary>Die Version aus der Assembly.</summary>
        public static string Version =>
            (typeof(Programm).Assembly.GetName().Version ?? new Version(1, 0, 0)).ToString(3);

        /// <summary>
        /// Windows Forms needs a single-threaded apartment for dialogs, clipboard and drag and
        /// drop.
        /// </summary>
        [STAThread]
        static int Main(string[] args) => Starten(args ?? Array.Empty<string>());

        /// <summary>
        /// Kept out of Main so Main itself stays a single call.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static int Starten(string[] args)
        {
            // Der Selbsttest läuft ohne Fenster.
            if (Schalter(args, "--selbsttest", 1))
                return Selbsttest.Ausfuehren();

            // Visual styles and the text rendering default must be set before the first window is
            // created, or they throw.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // With CatchException, exceptions on the window thread go to ThreadException and the
            // program keeps running.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

            Application.ThreadException += (s, e) =>
            {
                Protokoll.Fehler("Unerwarteter Fehler im Fenster", e.Exception);
                Melden(Fehlermeldung);
            };
            // This handler cannot stop the process; it only logs and shows the closing message
            // before shutdown.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                Protokoll.Fehler("Absturz", e.ExceptionObject as Exception);
                Melden(Absturzmeldung);
            };

            // Zweiter Teil des Austausches: Übernahme der neuen Datei. Einstieg nur mit genau
            // diesem Schalter, damit kein normaler Start aus Versehen zum Ersetzen wird.
            if (Schalter(args, Aktualisierung.SchalterErsetzen, 3))
                return Aktualisierung.Ersetzen(args);

            // Entfernen aus Apps & Features, ohne das Fenster zu öffnen.
            if (Schalter(args, "/entfernen", 1))
            {
                // Removal returns 0 whatever the user chooses, so callers cannot tell whether
                // anything was removed.
                Selbsteinrichtung.EntfernenFragen();
                return 0;
            }

            var optionen = Startoptionen.Lesen(args);

            // The demo run never offers installation, even from the packaged build.
            if (Einbettung.IstPaket && !optionen.Beispiele
                && Selbsteinrichtung.BeimStartAnbieten())
                return 0;
            // The examples mode passes no updater and a placeholder permission, so the demo
            // reaches no update or licence check.
            Application.Run(new Hauptfenster(optionen, optionen.Quelle(), null,
                    optionen.Beispiele ? null : Aktualisierung.Standard(), Berechtigung(optionen))
                { HilfeBeimStart = optionen.Erststart
                    || (!optionen.Beispiele && Einstellungen.ErsteHilfe()) });
            return 0;
        }

        internal static IBerechtigung Berechtigung(Startoptionen optionen)
        {
            if (optionen.Beispiele) return new Platzhalterberechtigung();
            return Freischaltung.Standard();
        }

        /// <summary>
        /// Only the first argument counts as the switch; mindestens also guarantees args[0] exists,
        /// because Length is checked first.
        /// </summary>
        private static bool Schalter(string[] args, string schalter, int mindestens) =>
            args.Length >= mindestens && string.Equals(args[0], schalter, StringComparison.OrdinalIgnoreCase);

        // Nur eine Meldung zur Zeit zeigen, auch wenn ein Absturz und ein unerwarteter Fehler
        // gleichzeitig anlaufen.
        private static void Melden(string text)
        {
            // Exchange sets the flag and returns the old value in one step, so of two racing
            // callers only one opens a box; the other message is dropped, not queued.
            if (Interlocked.Exchange(ref _meldet, 1) == 1) return;
            try { MessageBox.Show(text, Titel, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { Interlocked.Exchange(ref _meldet, 0); }
        }
    }
}
