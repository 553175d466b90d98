using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// Prüft die eingereihten Dateien mit mehreren Arbeitern. Die Arbeiter
    /// laufen nie auf dem UI-Strang; jede Rückmeldung läuft über den
    /// mitgegebenen Weg zur Oberfläche.
    /// </summary>
    internal sealed class Pruefwarteschlange : IDisposable
    {
        /// <summary>
        /// Taken from by several workers at once without a lock; TryDequeue hands each path to one
        /// worker only.
        /// </summary>
        private readonly ConcurrentQueue<string> _offen = new();
        private readonly IPruefquelle _quelle;
        private readonly Action<Action> _zurUi;
        private readonly int _parallel;
        private readonly object _sperre = new();

        /// <summary>
        /// Replaced after every cancel, so later workers get a fresh token while the old one stays
        /// cancelled for the running checks.
        /// </summary>
        private CancellationTokenSource _abbruch = new();
        private int _arbeiter;
        private bool _beendet;

        public Pruefwarteschlange(IPruefquelle quelle, Action<Action> zurUi, int parallel)
        {
            _quelle = quelle;
            _zurUi = zurUi;
            // At least one worker, even for 0 or a negative value.
            _parallel = Math.Max(1, parallel);
        }

        /// <summary>
        /// Parallelität nach der Maschine: eins bleibt zum Zeichnen.
        /// </summary>
        public static int StandardParallel => Math.Max(1, Environment.ProcessorCount - 1);

        public event Action<string> Gestartet;
        public event Action<string, Ansichtsergebnis> Fertig;

        public void Einreihen(IEnumerable<string> pfade)
        {
            foreach (var pfad in pfade)
                _offen.Enqueue(pfad);
            // Starts workers only up to the limit; workers already running pick up the new paths
            // as well.
            ArbeiterStarten();
        }

        /// <summary>
        /// Nimmt den noch nicht begonnenen Rest zurück und bricht die laufenden
        /// Prüfungen ab.
        /// </summary>
        public IReadOnlyList<string> Abbrechen()
        {
            var zurueckgenommen = new List<string>();
            // Under the lock, so ArbeiterStarten cannot start a worker with the old token between
            // the emptying and the swap.
            lock (_sperre)
            {
                while (_offen.TryDequeue(out var pfad)) zurueckgenommen.Add(pfad);
                _abbruch.Cancel();
                _abbruch = new CancellationTokenSource();
            }
            return zurueckgenommen;
        }

        private void ArbeiterStarten()
        {
            lock (_sperre)
            {
                // Counted under the lock, so no more than _parallel workers ever run; after
                // Dispose, no new ones start.
                while (!_beendet && _arbeiter < _parallel && !_offen.IsEmpty)
                {
                    _arbeiter++;
                    var token = _abbruch.Token;
                    // The token is copied first, so a later Abbrechen does not reach this worker
                    // through the new source.
                    _ = Task.Run(() => Arbeiten(token));
                }
            }
        }

        /// <summary>
        /// Holt Dateien, bis die Warteschlange leer ist oder abgebrochen wird.
        /// </summary>
        private async Task Arbeiten(CancellationToken token)
        {
            try
            {
                // Stops at the next file once cancelled; the file in progress ends as Abgebrochen.
                while (!token.IsCancellationRequested && _offen.TryDequeue(out var pfad))
                {
                    Melden(() => Gestartet?.Invoke(pfad));
                    Ansichtsergebnis ergebnis;
                    try
                    {
                        ergebnis = await _quelle.PruefeAsync(pfad, token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested)
                    {
                        ergebnis = Ergebnisse.Abgebrochen(pfad);
                    }
                    catch (Exception x)
                    {
                        Protokoll.Fehler("Prüfung von „" + System.IO.Path.GetFileName(pfad) + "“ unerwartet gescheitert", x);
                        ergebnis = Ergebnisse.NichtPruefbar(pfad);
                    }

                    Melden(() => Fertig?.Invoke(pfad, ergebnis));
                }
            }
            finally
            {
                // Run again in finally: paths queued while this worker was finishing would
                // otherwise wait with no worker to take them.
                lock (_sperre) _arbeiter--;
                ArbeiterStarten();
            }
        }

        /// <summary>
        /// Gibt eine Rückmeldung an die Oberfläche. Ist sie schon geschlossen,
        /// geht die Meldung verloren.
        /// </summary>
        private void Melden(Action a)
        {
            // An InvalidOperationException from the way to the UI is swallowed, so a closed window
            // does not stop the worker.
            try { _zurUi(a); }
            catch (InvalidOperationException) { }
        }

        public void Dispose()
        {
            // Set before cancelling, so the finally of a worker that is ending starts no new one.
            lock (_sperre) _beendet = true;
            Abbrechen();
        }
    }
}
