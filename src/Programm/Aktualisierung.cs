using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// Der Updater: fragt unseren Updateserver nach der neuesten Fassung und den Änderungen,
    /// lädt die neue EXE, nimmt sie nur mit der Signatur des Herausgebers an und übergibt an sie.
    ///
    /// Auf dem Server liegen <c>version.json</c> (Nummer, Hinweis, Dateiname),
    /// <c>changelog.json</c> (Liste der Versionen) und die EXE.
    /// </summary>
    internal sealed class Aktualisierung
    {
        public const string Adresse = "https://www.beispielanbieter.example/updates/erechnung/";

        /// <summary>Umgebungsvariable, die eine andere Adresse vorgibt, etwa die des Stand-ins auf 127.0.0.1.</summary>
        public const string Umgebung = "ERECHNUNG_UPDATE";

        public const string Meldungsdatei = "version.json";
        public const string Changelogdatei = "changelog.json";

        /// <summary>Der Schalter der zweiten Stufe: die neue EXE ersetzt die alte.</summary>
        public const string SchalterErsetzen = "/ersetzen";

        public const string TextNichtVertraut =
            "Die neue Version ließ sich nicht als unsere bestätigen, darum wird sie nicht eingespielt. " +
            "Bitte versuch es später noch einmal.";

        public const string TextErsetzenGescheitert =
            "Die neue Version ließ sich nicht einspielen, die bisherige bleibt. " +
            "Starte das Programm bitte neu und versuch es dann noch einmal.";

        private static readonly Regex RxLeer = new Regex(@"\s+", RegexOptions.CultureInvariant);

        private readonly Uri _basis;
        private readonly ISignaturpruefung _pruefung;

        public Aktualisierung(Uri basis, Version installiert, ISignaturpruefung pruefung)
        {
            // Wie bei der Lizenz-API: unverschlüsselt nur zum eigenen Rechner.
            _basis = LizenzClient.Basisadresse(basis, "Updates nur über HTTPS");
            Installiert = Vergleichbar(installiert);
            _pruefung = pruefung;
        }

        /// <summary>Der Updater des laufenden Programms; die Umgebungsvariable setzt eine andere Adresse,
        /// eine unbrauchbare lässt die eingebaute gelten.</summary>
        public static Aktualisierung Standard()
        {
            var umgebung = Environment.GetEnvironmentVariable(Umgebung);
            if (!string.IsNullOrEmpty(umgebung))
                try { return new Aktualisierung(new Uri(umgebung), EigeneVersion, new Authenticode()); }
                catch (Exception e) when (e is ArgumentException || e is UriFormatException)
                { Protokoll.Info(Umgebung + " ist keine brauchbare Update-Adresse, die eingebaute gilt: " + Protokoll.Bereinige(e.Message)); }
            return new Aktualisierung(new Uri(Adresse), EigeneVersion, new Authenticode());
        }

        /// <summary>Die Version, gegen die neuere Fassungen gemessen werden.</summary>
        public Version Installiert { get; }

        /// <summary>Wie lange der Dialog auf den Server wartet.</summary>
        public TimeSpan ZeitDialog => TimeSpan.FromSeconds(10);

        private static readonly TimeSpan ZeitHintergrund = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan ZeitLaden = TimeSpan.FromMinutes(5);

        public static Version EigeneVersion =>
            Vergleichbar(typeof(Aktualisierung).Assembly.GetName().Version ?? new Version(1, 0, 0));

        /// <summary>Nur Haupt-, Neben- und Buildnummer zählen; eine fehlende Buildnummer gilt als 0.</summary>
        public static Version Vergleichbar(Version v) => new Version(v.Major, v.Minor, Math.Max(v.Build, 0));

        /// <summary>Text vom Server für die Anzeige: ohne Steuer- und Richtungszeichen, Leerraum zusammengefasst, höchstens so lang.</summary>
        public static string Sauber(string text, int laenge)
        {
            var s = RxLeer.Replace(Kartenformat.Sauber(text), " ").Trim();
            return s.Length > laenge ? s.Substring(0, laenge).TrimEnd() : s;
        }

        /// <summary>
        /// Kopiert mit Wiederholungen, solange das Ziel noch gesperrt ist. Gibt null bei Erfolg,
        /// sonst den letzten Fehler.
        /// </summary>
        public static Exception Kopieren(string quelle, string ziel, int versuche, int wartezeitMs)
        {
            Exception letzter = null;
            for (int i = 0; i < versuche; i++)
            {
                if (i > 0) Thread.Sleep(wartezeitMs);
                try { Selbsteinrichtung.DateiKopieren(quelle, ziel); return null; }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { letzter = e; }
            }
            return letzter;
        }

        /// <summary>Die neueste veröffentlichte Fassung, ob neuer oder nicht. Netz- und Lesefehler werfen.</summary>
        public Fassung Abrufen(TimeSpan zeit)
        {
            var j = Json<FassungJson>(new Uri(_basis, Meldungsdatei), zeit);
            return new Fassung(Vergleichbar(Version.Parse(j.Version)), Sauber(j.Hinweise, 200), new Uri(_basis, j.Datei));
        }

        /// <summary>Die Änderungen je Version, in der Reihenfolge des Servers.</summary>
        public IReadOnlyList<ChangelogEintrag> Changelog(TimeSpan zeit)
            => Json<EintragJson[]>(new Uri(_basis, Changelogdatei), zeit)
                .Select(e => new ChangelogEintrag(Vergleichbar(Version.Parse(e.Version)), Sauber(e.Datum, 40),
                    Sauber(e.Highlight, 300),
                    (e.Aenderungen ?? Array.Empty<string>()).Select(a => Sauber(a, 500)).Where(a => a.Length > 0).ToList()))
                .ToList();

        /// <summary>Prüft im Hintergrund und meldet nur eine neuere Fassung; Fehler landen im Protokoll.</summary>
        public void ImHintergrundPruefen(Action<Fassung> gefunden)
        {
            Task.Run(() =>
            {
                try
                {
                    var f = Abrufen(ZeitHintergrund);
                    if (f.Nummer > Installiert) gefunden(f);
                }
                catch (Exception e)
                {
                    Protokoll.Info("Updateprüfung nicht möglich: " + e.GetType().Name + ": " + Protokoll.Bereinige(e.Message));
                }
            });
        }

        /// <summary>
        /// Lädt die EXE nach Wurzel\update und gibt ihren Pfad. Nur mit der Signatur des
        /// eingebetteten Herausgebers, sonst wird sie gelöscht und UpdateFehler geworfen.
        /// </summary>
        public string Laden(Fassung f)
        {
            var ordner = Path.Combine(Ablageorte.Wurzel, "update");
            Directory.CreateDirectory(ordner);
            var datei = Path.Combine(ordner, "talrolor-erechnung.exe");
            using (var antwort = Holen(f.Datei, ZeitLaden))
            using (var strom = antwort.GetResponseStream())
            using (var aus = File.Create(datei))
                strom.CopyTo(aus);

            var herausgeber = Herausgeber.Eingebettet();
            var befund = _pruefung.Pruefen(datei);
            if (herausgeber == null || !herausgeber.Passt(befund))
            {
                try { File.Delete(datei); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
                throw new UpdateFehler("Version " + f.Nummer.ToString(3) + " abgelehnt: " + befund.Beschreibung, TextNichtVertraut);
            }
            return datei;
        }

        /// <summary>Startet die geladene EXE als zweite Stufe; sie ersetzt dieses Programm, sobald es sich beendet.</summary>
        public void Starten(string exe)
        {
            var argumente = SchalterErsetzen + " \"" + Selbsteinrichtung.EigenerPfad + "\" " + Process.GetCurrentProcess().Id;
            using (Process.Start(new ProcessStartInfo(exe, argumente) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) })) { }
        }

        /// <summary>
        /// Die zweite Stufe: <c>/ersetzen ziel pid</c>. Wartet, bis das alte Programm zu ist,
        /// kopiert sich über das Ziel und startet es mit <c>--update</c>.
        /// </summary>
        public static int Ersetzen(string[] args)
        {
            var ziel = args[1];
            if (int.TryParse(args[2], out var pid))
            {
                try { using (var alt = Process.GetProcessById(pid)) alt.WaitForExit(30000); }
                catch (ArgumentException) { /* schon beendet */ }
            }

            var fehler = Kopieren(Selbsteinrichtung.EigenerPfad, ziel, 10, 500);
            if (fehler != null)
            {
                Protokoll.Fehler("Update: Ersetzen gescheitert", fehler);
                MessageBox.Show(TextErsetzenGescheitert, Programm.Titel, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return 1;
            }
            Protokoll.Info("Update eingespielt: Version " + EigeneVersion.ToString(3));
            Selbsteinrichtung.EintragAktualisieren(ziel);
            try
            {
                using (Process.Start(new ProcessStartInfo(ziel, Startoptionen.SchalterUpdate) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(ziel)) })) { }
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception || e is InvalidOperationException)
            {
                Protokoll.Fehler("Start nach dem Update gescheitert", e);
                MessageBox.Show(Selbsteinrichtung.TextStartGescheitert, Programm.Titel, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
            return 0;
        }

        private static HttpWebResponse Holen(Uri adresse, TimeSpan zeit)
        {
            var anfrage = (HttpWebRequest)WebRequest.Create(adresse);
            anfrage.Timeout = anfrage.ReadWriteTimeout = (int)zeit.TotalMilliseconds;
            return (HttpWebResponse)anfrage.GetResponse();
        }

        private static T Json<T>(Uri adresse, TimeSpan zeit) where T : class
        {
            using (var antwort = Holen(adresse, zeit))
            using (var leser = new StreamReader(antwort.GetResponseStream(), new UTF8Encoding(false)))
                return JsonDaten.Lesen<T>(leser.ReadToEnd());
        }

        [System.Runtime.Serialization.DataContract]
        private sealed class FassungJson
        {
            [System.Runtime.Serialization.DataMember(Name = "version")] public string Version { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "hinweise")] public string Hinweise { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "datei")] public string Datei { get; set; }
        }

        [System.Runtime.Serialization.DataContract]
        private sealed class EintragJson
        {
            [System.Runtime.Serialization.DataMember(Name = "version")] public string Version { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "datum")] public string Datum { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "highlight")] public string Highlight { get; set; }
            [System.Runtime.Serialization.DataMember(Name = "aenderungen")] public string[] Aenderungen { get; set; }
        }
    }

    /// <summary>Eine veröffentlichte Fassung: Nummer, kurzer Hinweis für den Balken, Adresse der EXE.</summary>
    internal sealed class Fassung
    {
        public Fassung(Version nummer, string hinweise, Uri datei)
        {
            Nummer = nummer;
            Hinweise = hinweise;
            Datei = datei;
        }

        public Version Nummer { get; }
        /// <summary>Leer, wenn der Server nichts sagt; dann steht im Balken ein allgemeiner Satz.</summary>
        public string Hinweise { get; }
        public Uri Datei { get; }
    }

    /// <summary>Die Änderungen einer Version.</summary>
    internal sealed class ChangelogEintrag
    {
        public ChangelogEintrag(Version nummer, string datum, string highlight, IReadOnlyList<string> aenderungen)
        {
            Nummer = nummer;
            Datum = datum;
            Highlight = highlight;
            Aenderungen = aenderungen;
        }

        public Version Nummer { get; }
        /// <summary>So angezeigt, wie der Server es schreibt; leer, wenn er keines nennt.</summary>
        public string Datum { get; }
        public string Highlight { get; }
        public IReadOnlyList<string> Aenderungen { get; }
    }

    /// <summary>Ein Update ist gescheitert; <see cref="Nutzertext"/> zeigt das Fenster, die Meldung geht ins Protokoll.</summary>
    internal sealed class UpdateFehler : Exception
    {
        public UpdateFehler(string meldung, string nutzertext = null) : base(meldung)
        {
            Nutzertext = nutzertext;
        }

        public string Nutzertext { get; }
    }
}

// Lizenzdialog.cs und Neuigkeiten.cs binden diesen Namensraum ein. Die Typen des Updaters stehen in
// Talrolor.ERechnung.Programm, weil ihre Aufrufer sie dort ohne using erreichen.
namespace Talrolor.ERechnung.Aktualisierung { }
