/*
 * Immutable data carriers for repair proposals: Reparaturposten for one change with optional old
 * and new text, Wahlmoeglichkeit for one selectable alternative, and Bestaetigungsposten for a
 * numbered item that can hold alternatives and detail lines. Constructors take the core texts, and
 * init properties carry the rest.
 */
using System;
using System.Collections.Generic;

namespace Talrolor.ERechnung.Programm
{
    internal sealed class Reparaturposten
    {
        public Reparaturposten(string text, string alt = null, string neu = null)
        {
            Text = text;
            Alt = alt;
            Neu = neu;
        }

        public string Text { get; }
        public string Alt { get; }
        public string Neu { get; }

        public string Titel { get; init; }
        public string Code { get; init; }
        /// <summary>
        /// Stays 1 unless an object initializer sets it.
        /// </summary>
        public int Anzahl { get; init; } = 1;

        public string Roh { get; init; }
    }

    internal sealed class Wahlmoeglichkeit
    {
        /// <summary>
        /// repariert defaults to true, so an alternative counts as repaired unless the caller
        /// passes false.
        /// </summary>
        public Wahlmoeglichkeit(string text, string neu = null, bool repariert = true, string wert = null)
        {
            Text = text;
            Neu = neu;
            Repariert = repariert;
            Wert = wert;
        }

        public string Text { get; }
        public string Neu { get; }
        public bool Repariert { get; }
        public string Wert { get; }

        /// <summary>
        /// Starts as an empty array rather than null, so callers can enumerate it without a null
        /// check.
        /// </summary>
        public IReadOnlyList<Aenderungszeile> Einzelheiten { get; init; } = Array.Empty<Aenderungszeile>();
    }

    internal sealed class Bestaetigungsposten
    {
        public Bestaetigungsposten(int nummer, string titel, string beschreibung)
        {
            Nummer = nummer;
            Titel = titel;
            Beschreibung = beschreibung;
        }

        public int Nummer { get; }
        public string Titel { get; }
        public string Beschreibung { get; }

        /// <summary>
        /// Both lists start as the shared empty array, never null, when no initializer sets them.
        /// </summary>
        public IReadOnlyList<Wahlmoeglichkeit> Alternativen { get; init; } = Array.Empty<Wahlmoeglichkeit>();
        public IReadOnlyList<Aenderungszeile> Einzelheiten { get; init; } = Array.Empty<Aenderungszeile>();
        public string Code { get; init; }
        public string Alt { get; init; }
        public string Neu { get; init; }

        public string Roh { get; init; }
    }
}
