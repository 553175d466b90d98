/*
 * Bundles a proposal with the interventions applied from it, their origin, the old and new value
 * and, optionally, the field concerned; everything except Aenderungen is fixed at construction.
 */
using System;
using System.Collections.Generic;

namespace Talrolor.ERechnung.Reparatur
{
    /// <summary>Ein Vorschlag mit den Eingriffen, die aus ihm angewendet werden.</summary>
    internal sealed class Paket
    {
        public Paket(Vorschlag vorschlag, IReadOnlyList<Eingriff> eingriffe, Aenderungsherkunft herkunft,
            string alt, string neu, string feld = null)
        {
            Vorschlag = vorschlag;
            Eingriffe = eingriffe;
            Herkunft = herkunft;
            Alt = alt;
            Neu = neu;
            Feld = feld;
        }

        public Vorschlag Vorschlag { get; }
        public IReadOnlyList<Eingriff> Eingriffe { get; }
        public Aenderungsherkunft Herkunft { get; }
        public string Alt { get; }
        public string Neu { get; }
        public string Feld { get; }
        /// <summary>
        /// Starts as an empty array rather than null and can be replaced after construction.
        /// </summary>
        public IReadOnlyList<Feldaenderung> Aenderungen { get; set; } = Array.Empty<Feldaenderung>();
    }
}
