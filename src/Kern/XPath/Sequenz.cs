using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;

namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>
    /// Der Wert eines Ausdrucks: eine Folge von Items. Eine Folge aus <see cref="Strom"/> liest ihre
    /// Quelle erst bei Bedarf und merkt sich jedes gelesene Item; alle Leser teilen sich diesen
    /// Vorrat, auch wenn einer mitten in der Aufzählung eines anderen nach <see cref="Count"/> fragt.
    /// </summary>
    internal sealed class Sequenz : IEnumerable<Item>
    {
        public static readonly Sequenz Leer = new Sequenz(new Item[0]);
        public static readonly Sequenz Wahr = new Sequenz(new Item[] { Atom.Wahr });
        public static readonly Sequenz Falsch = new Sequenz(new Item[] { Atom.Falsch });

        // Gelesene Items; nur die ersten „anzahl“ sind gültig. Das Feld wird erst nach dem Eintrag
        // erhöht, so dass ein Leser ohne Sperre nie ein leeres Fach sieht.
        private volatile Item[] items;
        private volatile int anzahl;
        // Noch nicht gelesene Quelle; null, sobald sie erschöpft oder gescheitert ist.
        private IEnumerable<Item> quelle;
        private IEnumerator<Item> leser;
        private ExceptionDispatchInfo fehler;

        private Sequenz(Item[] items) { this.items = items; anzahl = items.Length; }

        private Sequenz(IEnumerable<Item> quelle) { items = new Item[4]; this.quelle = quelle; }

        public static Sequenz Aus(Item item) => new Sequenz(new[] { item });

        public static Sequenz Aus(bool b) => b ? Wahr : Falsch;

        /// <summary>Liest die Items sofort; die Folge hängt danach nicht mehr an der Quelle.</summary>
        public static Sequenz Aus(IEnumerable<Item> items) => new Sequenz(items.ToArray());

        /// <summary>Aufgeschoben: die Quelle wird erst gelesen, wenn jemand ein Item verlangt, und nur einmal.</summary>
        public static Sequenz Strom(IEnumerable<Item> items) => items as Sequenz ?? new Sequenz(items);

        /// <summary>Übernimmt das Feld ohne Kopie; der Aufrufer ändert es danach nicht mehr.</summary>
        public static Sequenz Uebernimm(Item[] items) => new Sequenz(items);

        /// <summary>Liest die ganze Folge.</summary>
        public int Count { get { Lade(int.MaxValue); return anzahl; } }

        public bool IstLeer => !Lade(1);

        public bool HatMindestens(int n) => Lade(n);

        public Item this[int i]
        {
            get
            {
                if (i < 0 || !Lade(i + 1)) throw new ArgumentOutOfRangeException(nameof(i));
                return items[i];
            }
        }

        /// <summary>
        /// Zählt über den gemeinsamen Vorrat mit einem eigenen Index, so dass ein Nachladen durch
        /// einen anderen Leser diese Aufzählung nicht stört.
        /// </summary>
        public IEnumerator<Item> GetEnumerator()
        {
            for (int i = 0; Lade(i + 1); i++) yield return items[i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Liest nach, bis n Items vorliegen oder die Quelle endet; true, wenn es n sind.</summary>
        private bool Lade(int n)
        {
            if (anzahl >= n) return true;
            lock (this)
            {
                while (anzahl < n)
                {
                    // Ein Fehler der Quelle kommt bei jedem späteren Zugriff hinter den Vorrat wieder.
                    fehler?.Throw();
                    if (quelle == null) return false;
                    if (leser == null) leser = quelle.GetEnumerator();
                    bool weiter;
                    try { weiter = leser.MoveNext(); }
                    catch (Exception e)
                    {
                        fehler = ExceptionDispatchInfo.Capture(e);
                        Schliesse();
                        throw;
                    }
                    if (!weiter) { Schliesse(); return false; }
                    var feld = items;
                    if (anzahl == feld.Length)
                    {
                        Array.Resize(ref feld, feld.Length * 2);
                        items = feld;
                    }
                    feld[anzahl] = leser.Current;
                    anzahl++;
                }
                return true;
            }
        }

        private void Schliesse()
        {
            var l = leser;
            leser = null;
            quelle = null;
            l.Dispose();
        }
    }
}
