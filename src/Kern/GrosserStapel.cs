/*
 * Runs work on a separate background thread with a 16 MiB stack and retries it once after an
 * out-of-memory failure, and provides a lock-guarded lazy loader. Fuehre wraps EinmalFuehren in
 * BeiSpeichermangelWiederholen, so the caller blocks on Join while the worker runs. Any exception
 * from the worker is rethrown on the calling thread.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using Talrolor.ERechnung.Kern.Schematron;

namespace Talrolor.ERechnung.Kern
{
    /**<summary>Lädt einen Wert einmalig und threadsicher.</summary>*/
    internal sealed class Einmal<T> where T : class
    {
        public Einmal(Func<T> laden) { this.laden = laden; }

        readonly Func<T> laden;
        volatile T wert;
        readonly object sperre = new object();
        const int Takt = 50;

        /**<summary>Wartet in Takten auf die Sperre; nach jedem verlorenen Takt ruft er Wache.Jetzt()
        und prüft, ob der Wert inzwischen geladen ist.</summary>*/
        public T Wert
        {
            get
            {
                // Fast path without locking: the volatile read sees a value that another thread
                // has already published.
                if (wert is T v) return v;
                while (!Monitor.TryEnter(sperre, Takt))
                {
                    Wache.Jetzt();
                    if (wert is T w) return w;
                }
                // Checked again under the lock because another thread may have loaded it
                // meanwhile; if laden throws or returns null, wert stays null and the next access
                // loads again.
                try { if (wert == null) wert = laden(); return wert; }
                finally { Monitor.Exit(sperre); }
            }
        }
    }

    /**<summary>Führt Aufgaben in einem eigenen Thread mit 16-MiB-Stapel und der Kultur des
    Aufrufers aus.</summary>*/
    internal static class GrosserStapel
    {
        /// <summary>
        /// 16 * 1024 * 1024 = 16,777,216 bytes, passed as the worker thread's maximum stack size.
        /// </summary>
        public const int Bytes = 16 * 1024 * 1024;

        public static T Fuehre<T>(Func<T> aufgabe)
        {
            return BeiSpeichermangelWiederholen(() => EinmalFuehren(aufgabe));
        }

        /**<summary>Bei Speichermangel den Speicher aufräumen und die Aufgabe einmal
        wiederholen.</summary> */
        internal static T BeiSpeichermangelWiederholen<T>(Func<T> aufgabe)
        {
            try { return aufgabe(); }
            catch (Exception e) when (IstSpeichermangel(e))
            {
                // The retry runs under one shared lock, so concurrent retries after a memory
                // shortage run one at a time; a second failure propagates to the caller.
                lock (SpeicherSperre)
                {
                    GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
                    return aufgabe();
                }
            }
        }
        static readonly object SpeicherSperre = new object();

        /// <summary>
        /// Walks the InnerException chain, so an OutOfMemoryException wrapped in another exception
        /// still triggers the retry.
        /// </summary>
        static bool IstSpeichermangel(Exception e)
        { for (; e != null; e = e.InnerException) if (e is OutOfMemoryException) return true;
          return false; }

        static T EinmalFuehren<T>(Func<T> aufgabe)
        { T ergebnis = default;
          ExceptionDispatchInfo fehler = null;
          var faden = System.Threading.Thread.CurrentThread;
          var arbeiter = new System.Threading.Thread(() =>
          { EigeneFunktionen.Grenze = EigeneFunktionen.MaxTiefeGrosserStapel;
            try { ergebnis = aufgabe(); } catch (Exception ex) { fehler = ExceptionDispatchInfo.Capture(ex); }
          }, Bytes) { IsBackground = true, Name = "Prüfkern",
                      CurrentCulture = faden.CurrentCulture, CurrentUICulture = faden.CurrentUICulture };
          // After Join, the worker's writes to ergebnis and fehler are visible here; Throw
          // rethrows with the worker's original stack trace.
          arbeiter.Start(); arbeiter.Join(); fehler?.Throw(); return ergebnis; }
    }
}
