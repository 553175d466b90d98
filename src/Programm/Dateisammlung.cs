using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// Was von einer Übergabe übrig bleibt: die Rechnungsdateien, in jedem
    /// Ordner unmittelbar vor seinen Unterordnern, jeder Ordner sortiert.
    /// </summary>
    internal sealed class Aufloesung
    {
        /// <summary>
        /// Never longer than the max given to Aufloesen.
        /// </summary>
        public List<string> Dateien { get; } = new();

        public int UebersprungeneDateien { get; set; }
        public int UnlesbareOrdner { get; set; }
        public bool Gekappt { get; set; }

        /// <summary>
        /// Null when nothing was skipped, no folder was unreadable and nothing was cut.
        /// </summary>
        public string Hinweis => Dateisammlung.Hinweis(UebersprungeneDateien, UnlesbareOrdner, Gekappt);
    }

    internal static class Dateisammlung
    {
        /// <summary>Wie viele Dateien eine Übergabe höchstens liefert.</summary>
        public const int MaxDateien = 20000;

        /// <summary>
        /// Ob die Datei nach ihrer Endung eine PDF oder XML ist. Ob sie eine
        /// Rechnung ist, entscheidet erst die Prüfung.
        /// </summary>
        public static bool IstRechnungsdatei(string pfad)
        {
            // Compares the extension only, so "a.PDF" counts as a match and "a.pdf.bak" does not.
            string ext = Path.GetExtension(pfad);
            return string.Equals(ext, ".pdf", StringComparison.OrdinalIgnoreCase)
                || string.Equals(ext, ".xml", StringComparison.OrdinalIgnoreCase);
        }

        public static string HinweisGekappt =>
            "Es wurden nur die ersten " + MaxDateien.ToString("N0", Darstellung.Kultur) + " Dateien übernommen.";

        /// <summary>
        /// Löst die Übergabe auf. Abgebrochen wird vor jedem übergebenen Pfad,
        /// vor jedem Ordner und beim Lesen in 1.000er Schritten.
        /// </summary>
        public static Aufloesung Aufloesen(IEnumerable<string> pfade, IDateisystem dateisystem = null, CancellationToken abbruch = default, int max = MaxDateien)
        {
            // With no file system given, the real one is used.
            IDateisystem fs = dateisystem ?? EchtesDateisystem.Instanz;
            var ergebnis = new Aufloesung();
            foreach (string pfad in pfade)
            {
                abbruch.ThrowIfCancellationRequested();
                // Once the cap is reached, the remaining paths given are not looked at.
                if (ergebnis.Gekappt) break;

                if (fs.IstOrdner(pfad))
                    Ordner(fs, pfad, ergebnis, abbruch, max);
                else if (IstRechnungsdatei(pfad))
                    Aufnehmen(ergebnis, pfad, max);
                else
                    ergebnis.UebersprungeneDateien++;
            }
            return ergebnis;
        }

        private static void Aufnehmen(Aufloesung a, string pfad, int max)
        {
            // The first file over the cap is not added and only sets Gekappt; for example with max
            // 2, the third file stops the collection.
            if (a.Dateien.Count < max) a.Dateien.Add(pfad);
            else a.Gekappt = true;
        }

        /// <summary>
        /// Liest die Einträge eines Ordners vollständig in eine Liste, damit sie
        /// sortiert werden können.
        /// </summary>
        private static List<string> Lesen(IEnumerable<string> eintraege, CancellationToken abbruch)
        {
            var liste = new List<string>();
            foreach (string eintrag in eintraege)
            {
                // Checks only every 1.000th entry (at counts 999, 1.999, ...), so a large folder
                // can be cancelled without checking on every entry.
                if (liste.Count % 1000 == 999) abbruch.ThrowIfCancellationRequested();
                liste.Add(eintrag);
            }
            return liste;
        }

        /// <summary>Tiefensuche vorwärts, jeder Ordner in seiner Sortierung.</summary>
        private static void Ordner(IDateisystem fs, string start, Aufloesung a, CancellationToken abbruch, int max)
        {
            // A stack with the subfolders pushed in reverse sort order, so they come off in sort
            // order, depth first.
            var offen = new Stack<string>();
            offen.Push(start);
            while (offen.Count > 0 && !a.Gekappt)
            {
                abbruch.ThrowIfCancellationRequested();
                string ordner = offen.Pop();

                List<string> dateien, unterordner;
                try
                {
                    // Both lists are read before anything is added, so an unreadable folder adds
                    // nothing at all and counts only as unreadable.
                    dateien = Lesen(fs.Dateien(ordner), abbruch);
                    unterordner = Lesen(fs.Unterordner(ordner), abbruch);
                }
                catch (Exception x) when (x is UnauthorizedAccessException or IOException or System.Security.SecurityException)
                {
                    a.UnlesbareOrdner++;
                    // Skips the whole folder including its subfolders; the walk carries on with
                    // the next folder.
                    continue;
                }

                // Sorted by the current culture, ignoring case, so the order matches what a user
                // would expect.
                dateien.Sort(StringComparer.CurrentCultureIgnoreCase);
                foreach (string datei in dateien)
                {
                    if (IstRechnungsdatei(datei)) Aufnehmen(a, datei, max);
                    else if (!Systemdateien.Contains(Path.GetFileName(datei)))
                        a.UebersprungeneDateien++;
                    // Stops the whole walk at once when the cap is hit, not just this folder.
                    if (a.Gekappt) return;
                }

                unterordner.Sort(StringComparer.CurrentCultureIgnoreCase);
                // Pushed backwards so that the first subfolder in the sort order is taken next.
                for (int i = unterordner.Count - 1; i >= 0; i--)
                    offen.Push(unterordner[i]);
            }
        }

        /// <summary>
        /// Was übersprungen wurde oder offen blieb, in einer Zeile; null, wenn nichts.
        /// </summary>
        public static string Hinweis(int dateien, int ordner, bool gekappt = false)
        {
            // Joined with " · "; for example "2 Dateien übersprungen, nur PDF und XML · 1 Ordner
            // nicht lesbar", depending on what Darstellung.Anzahl writes.
            var teile = new List<string>();
            if (gekappt) teile.Add(HinweisGekappt);
            if (dateien > 0) teile.Add(Darstellung.Anzahl(dateien, "Datei", "Dateien") + " übersprungen, nur PDF und XML");
            if (ordner > 0) teile.Add(ordner + " Ordner nicht lesbar");
            return teile.Count != 0 ? string.Join(" · ", teile) : null;
        }

        /// <summary>
        /// Der Dateischlüssel, wie ihn das Programm überall braucht: der volle
        /// Pfad in Großschreibung. Lässt sich der volle Pfad nicht bilden, gilt
        /// der gegebene.
        /// </summary>
        public static string Schluessel(string pfad)
        {
            // Paths that differ only in case or in relative form give the same key; for example,
            // "a.pdf" in C:\X becomes "C:\X\A.PDF".
            string voll;
            try { voll = Path.GetFullPath(pfad); }
            catch (Exception x) when (x is ArgumentException or NotSupportedException or PathTooLongException or System.Security.SecurityException) { voll = pfad; }
            return voll.ToUpperInvariant();
        }

        /// <summary>Von Windows angelegt; sie zählen nicht als übersprungen.</summary>
        private static readonly HashSet<string> Systemdateien = new(StringComparer.OrdinalIgnoreCase)
        {
            "desktop.ini",
            "Thumbs.db",
        };
    }
}
