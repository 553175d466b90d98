/*
 * Keeps a deadline and a cancellation token per thread while a check runs and throws once either
 * has expired. Setze installs a new Wache and returns a handle that restores the previous one, so
 * calls may nest. Takt only counts and reads the clock every 1024th call, Jetzt checks at once,
 * and the reader from Leser checks on each block read. Time-outs throw Zeitueberschreitung, which
 * derives from OperationCanceledException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Talrolor.ERechnung.Kern.XPath;

namespace Talrolor.ERechnung.Kern {

    /// <summary>Die Zeitgrenze eines Prüfauftrags, gebunden an den Thread, der ihn ausführt;
    /// ohne gesetzte Grenze kostet jeder Aufruf nichts.</summary>
    internal sealed class Wache
    {
        [ThreadStatic]
        private static Wache aktuell;

        private readonly CancellationToken abbruch;
        private readonly long frist;
        private int takt;

        private Wache(CancellationToken abbruch, long frist)
        {
            this.abbruch = abbruch;
            this.frist = frist;
        }

        public static IDisposable Setze(CancellationToken abbruch, TimeSpan budget)
        {
            // A budget of zero or less never expires; 60 seconds gives now plus 60 times
            // Stopwatch.Frequency ticks.
            long frist = budget <= TimeSpan.Zero
                ? long.MaxValue
                : Stopwatch.GetTimestamp() + (long)(budget.TotalSeconds * Stopwatch.Frequency);
            // The previous Wache is kept so that disposing the handle restores it, allowing nested
            // checks.
            Wache alt = aktuell;
            aktuell = new Wache(abbruch, frist);
            return new Ruecksetzer(alt);
        }

        /// <summary>Ein Takt der Auswertung: die Uhr wird auf jedem 1024. Takt gelesen.</summary>
        public static void Takt()
        {
            Wache aktuell = Wache.aktuell;
            if (aktuell == null)
                return;
            // The check runs only when the counter's low ten bits are zero, first at the 1024th
            // call.
            if ((++aktuell.takt & 1023) == 0)
                aktuell.Pruefe();
        }

        public static void Jetzt()
        {
            aktuell?.Pruefe();
        }

        private void Pruefe()
        {
            // Cancellation is tested before time, so a cancelled token yields a plain
            // OperationCanceledException, not Zeitueberschreitung.
            abbruch.ThrowIfCancellationRequested();
            if (Stopwatch.GetTimestamp() > frist)
                throw new Zeitueberschreitung();
        }

        public static TextReader Leser(string text)
        {
            return new WachenLeser(text);
        }

        private sealed class Ruecksetzer : IDisposable
        {
            private readonly Wache alt;

            public Ruecksetzer(Wache alt)
            {
                this.alt = alt;
            }

            public void Dispose()
            {
                // Must run on the thread that called Setze, because the field is thread-static.
                aktuell = alt;
            }
        }

        private sealed class WachenLeser : StringReader
        {
            public WachenLeser(string text) : base(text) { }

            /// <summary>
            /// Only this block-read overload checks; single-character reads and the other overloads
            /// do not.
            /// </summary>
            public override int Read(char[] buffer, int index, int count)
            {
                Wache.Jetzt();
                return base.Read(buffer, index, count);
            }
        }
    }

    /// <summary>Die Zeitgrenze der Prüfung ist abgelaufen.</summary>
    internal sealed class Zeitueberschreitung : OperationCanceledException
    {
        public Zeitueberschreitung() : base("Zeitbudget der Prüfung abgelaufen") { }
    }

}
