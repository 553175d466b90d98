/*
 * Appends timestamped entries to protokoll.txt in a folder chosen by Umleiten, else by the
 * ERECHNUNG_PROTOKOLL variable, else local AppData\talrolor\E-Rechnung. If an append would take
 * the file past 1 MiB, the files are rotated first, keeping three. Exceptions are written with
 * their inner exceptions and stack traces, after quoted values and paths in their messages are
 * masked. Writing runs under one lock, and OrdnerOeffnen reports its own failures through Fehler.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// Schreibt Ereignisse und Fehler in eine Datei im lokalen AppData-Ordner.
    ///
    /// Keine Ausnahme sickert ins Fenster: Schreiben und Öffnen schlucken Laufzeit- und
    /// Zugriffsausnahmen; das Programm macht dann ohne Protokoll weiter.
    /// </summary>
    internal static class Protokoll
    {
        public const string Dateiname = "protokoll.txt";
        /// <summary>
        /// 1 MiB, i.e. 1,048,576 bytes, measured in UTF-8.
        /// </summary>
        public const long MaxBytes = 1 * 1024 * 1024;
        /// <summary>
        /// Counts the current file too: protokoll.txt, protokoll.1.txt and protokoll.2.txt.
        /// </summary>
        public const int Dateien = 3; // protokoll.txt + zwei Abgaenge

        /// <summary>Umgebungsvariable, die den Ordner vorgibt.</summary>
        public const string Umgebung = "ERECHNUNG_PROTOKOLL";

        public static string StandardOrdner
        {
            get
            {
                // An empty variable counts as unset and leads to the AppData default.
                var aus = Environment.GetEnvironmentVariable(Umgebung);
                return string.IsNullOrEmpty(aus)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "talrolor", "E-Rechnung")
                    : aus;
            }
        }

        private static string? _ordner;
        private static readonly object Sperre = new object();

        public static string Ordner => _ordner ?? StandardOrdner;

        /// <summary>Legt einen anderen Ordner fest. Ohne Aufruf bleibt es beim Standardort.</summary>
        internal static void Umleiten(string ordner)
        {
            // The lock means a switch cannot land between the folder lookup and the write inside
            // Schreiben.
            lock (Sperre) _ordner = ordner;
        }
        public static string Datei => Path.Combine(Ordner, Dateiname);

        /// <summary>
        /// Matches single-line spans in ASCII single or double quotes and in the typographic pairs,
        /// including the German low-high style.
        /// </summary>
        private static readonly Regex RxZitat = new Regex(
            @"'[^'\r\n]*'|""[^""\r\n]*""|„[^“”\r\n]*[“”]|“[^”\r\n]*”|«[^»\r\n]*»|‘[^’\r\n]*’",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches from "file:", a drive letter or a UNC start, lazily up to whitespace, the end or
        /// a quote, leaving trailing punctuation like ". " outside the match.
        /// </summary>
        private static readonly Regex RxPfad = new Regex(
            @"(?:file:|[A-Za-z]:[\\/]|\\\\)[^\s'""„“”]*?(?=[,;.:)]*(?:\s|$|['""„“”]))",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        public static void Info(string text) => Schreiben("Info", text);

        public static void Fehler(string text, Exception? e = null) =>
            Schreiben("Fehler", e == null ? text : text + Environment.NewLine + Beschreibe(e));

        /// <summary>Ausnahme samt innerer Ausnahmen, in einer Zeile je Fall und mit
        /// Verlaufszeilen **unberührt**.</summary>
        public static string Beschreibe(Exception e)
        {
            var sb = new StringBuilder();
            for (Exception? x = e; x != null; x = x.InnerException)
            {
                // Inner exceptions are marked with an indented prefix so they can be told apart
                // from the outer one.
                if (!ReferenceEquals(x, e)) sb.Append("  innen: ");
                sb.Append(x.GetType().FullName).Append(": ").Append(Bereinige(x.Message)).Append(Environment.NewLine);
                // Stack traces are appended verbatim; only the message text is masked.
                if (x.StackTrace != null) sb.Append(x.StackTrace).Append(Environment.NewLine);
            }
            return sb.ToString().TrimEnd();
        }

        /// <summary>Ersetzt Pfade und zitierte Werte aus der Laufzeitnachricht durch Platzhalter, ohne
        /// den fachlichen Kern oder den Typ der Ausnahme unkenntlich zu machen.</summary>
        public static string Bereinige(string meldung)
        {
            // Quotes are masked before paths, keeping their delimiters, so 'C:\a b' becomes '…'
            // rather than <Pfad>.
            var ohneZitate = RxZitat.Replace(meldung, m =>
                m.Value[0] + "…" + m.Value[m.Length - 1]);
            return RxPfad.Replace(ohneZitate, "<Pfad>");
        }

        /// <summary>Der Knopf „Fehlerbericht": den Ordner im Explorer zeigen, fehlerfest.</summary>
        internal static void OrdnerOeffnen()
        {
            try
            {
                // The folder is created first so the explorer opens even before anything has been
                // logged.
                Directory.CreateDirectory(Ordner);
                Process.Start(new ProcessStartInfo("explorer.exe", "\"" + Ordner + "\"")
                    { UseShellExecute = true });
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                || e is Win32Exception)
            { Fehler("Protokollordner lässt sich nicht öffnen", e); }
        }

        // ---------------------------------------------------------------- Schreiben

        private static void Schreiben(string stufe, string text)
        {
            // Line breaks are unified first and then indented by four spaces, so only the first
            // line of an entry starts with a timestamp.
            string zeile = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)
                         + " [" + stufe + "] " + text.Replace("\r\n", "\n").Replace("\n",
                             Environment.NewLine + "    ") + Environment.NewLine;
            lock (Sperre)
            {
                try
                {
                    // The folder is read once inside the lock, and that value is used for both
                    // rotation and writing.
                    var ordner = Ordner;
                    Directory.CreateDirectory(ordner);
                    var pfad = Path.Combine(ordner, Dateiname);
                    var info = new FileInfo(pfad);
                    // The new line's byte count decides: a missing file never rotates, and a
                    // single line over the limit is still written to a fresh file.
                    if (info.Exists && info.Length + Encoding.UTF8.GetByteCount(zeile) > MaxBytes)
                    {
                        Drehen(ordner);
                    }
                    // UTF-8 without a byte-order mark; the file is created if rotation has just
                    // moved it away.
                    File.AppendAllText(pfad, zeile, new UTF8Encoding(false));
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                    || e is SecurityException || e is ArgumentException)
                { /* die Arbeit wartet nicht am Protokoll */ }
            }
        }

        private static void Drehen(string ordner)
        {
            // Index 0 is protokoll.txt, 1 is protokoll.1.txt and 2 is protokoll.2.txt.
            string Name(int i) => Path.Combine(ordner, i == 0 ? Dateiname : "protokoll." + i + ".txt");
            if (File.Exists(Name(Dateien - 1))) File.Delete(Name(Dateien - 1)); // ältesten weg
            // Descending order moves 1 to 2 before 0 to 1, so no move finds its target already
            // present.
            for (int i = Dateien - 2; i >= 0; i--)
                if (File.Exists(Name(i))) File.Move(Name(i), Name(i + 1));
        }
    }
}
