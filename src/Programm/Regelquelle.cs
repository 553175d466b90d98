/*
 * Decides which rules source the checker uses. Without an embedded ZIP it uses the kernel's
 * default folder. Otherwise the rules are unpacked through Regelablage and a KernPruefquelle is
 * built on that folder, and on failure BeschaedigteRegeln answers every check with a fixed error.
 * A successful Regelablage is kept in a static field, so its folder lock lasts for the process.
 * Cleanup of older states then runs in the background.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>Wählt den Prüfkern und legt einen beschädigten Ausweg an, wenn das nicht möglich ist.</summary>
    internal static class Regelquelle
    {
        /// <summary>
        /// Holds the lock of the state in use. A later successful call replaces it and releases the
        /// old lock.
        /// </summary>
        private static Regelablage _ablage;

        /// <summary>Kern aus den im Programm eingebetteten Regeln.</summary>
        public static IPruefquelle Erzeugen()
        {
            return Erzeugen(Einbettung.RegelZip(), Ablageorte.Wurzel);
        }

        /// <summary>Kern zu den angegebenen Bytes und dem angegebenen Wurzelordner.</summary>
        public static IPruefquelle Erzeugen(byte[] zip, string wurzel)
        {
            if (zip == null)
            {
                // Auslieferung ohne eingebetteten Regelsatz: Standardordner des Kerns.
                return KernPruefquelle.Erzeugen(KernPruefquelle.StandardOrdner);
            }
            var ordner = Bereitstellen(zip, wurzel, out var grund);
            // A null folder means unpacking failed, and the placeholder reports that to the user
            // instead of throwing.
            return ordner == null ? new BeschaedigteRegeln() : KernPruefquelle.Erzeugen(ordner);
        }

        /// <summary>Ordner dieses Programms, null mit Grund wenn das Entpacken schiefgeht.</summary>
        public static string Bereitstellen(byte[] zip, string wurzel, out string grund)
        {
            var ablage = new Regelablage(wurzel);
            try
            {
                var ordner = ablage.Bereitstellen(zip);
                // The swap is atomic. The new lock is in place before the previous instance
                // releases its own.
                Interlocked.Exchange(ref _ablage, ablage)?.Dispose();
                // Runs without waiting. Aufraeumen catches I/O and access errors itself and skips
                // this instance's Stand.
                Task.Run(() => ablage.Aufraeumen());
                grund = null;
                return ordner;
            }
            catch (RegelpaketFehler ex)
            {
                // Releases any lock taken before the failure.
                ablage.Dispose();
                grund = ex.Message;
                Protokoll.Fehler("Prüfregeln beschädigt: " + ex.Message, null);
                return null;
            }
            catch (System.Exception ex) when (ex is IOException ||
                ex is System.UnauthorizedAccessException || ex is InvalidDataException)
            {
                ablage.Dispose();
                // The exception type name is prepended so the reason tells, for example,
                // IOException and UnauthorizedAccessException apart.
                grund = ex.GetType().Name + ": " + Protokoll.Bereinige(ex.Message);
                Protokoll.Fehler("Prüfregeln lassen sich nicht entpacken", ex);
                return null;
            }
        }
    }

    /// <summary>Ausgabe bei fehlenden oder beschädigten Prüfregeln.</summary>
    internal sealed class BeschaedigteRegeln : IPruefquelle
    {
        /// <summary>
        /// No start paths, so nothing is offered for checking from here.
        /// </summary>
        public IEnumerable<string> Startpfade => System.Array.Empty<string>();
        public string Regelstand => "Prüfregeln beschädigt, bitte installiere das Programm neu";
        public string Stoerung =>
            "Die Prüfregeln sind beschädigt oder unvollständig. Ohne sie kann das Programm keine Rechnung prüfen. " +
            "Bitte installiere das Programm neu.";
        public string StoerungTitel => "Die Prüfregeln sind beschädigt";

        public Task VorladenAsync()
        {
            // A completed task; there is nothing to preload.
            return Task.FromResult(0);
        }

        /// <summary>
        /// Completes immediately and ignores the path's contents and the token. Every call yields
        /// NichtPruefbar with a single Fehler finding.
        /// </summary>
        public Task<Ansichtsergebnis> PruefeAsync(string pfad, System.Threading.CancellationToken abbruch)
        {
            return Task.FromResult(new Ansichtsergebnis(pfad, Urteil.NichtPruefbar)
            {
                Hinweis = "Die Prüfregeln sind beschädigt",
                Befunde = new[]
                {
                    new Befundansicht(Schwere.Fehler, "Die Prüfregeln sind beschädigt",
                        "Die Prüfregeln sind beschädigt oder unvollständig. Ohne sie kann das Programm keine " +
                        "Rechnung prüfen.")
                    {
                        Loesung = "Bitte installiere das Programm neu.",
                    },
                },
            });
        }
    }
}
