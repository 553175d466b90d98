/*
 * Holds one Schematron pattern: its id, optional name, mode, Durchlauf value and the ordered rules
 * it applies.
 */
using System.Collections.Generic;

namespace Talrolor.ERechnung.Kern.Schematron
{
    internal sealed class Muster
    {
        public string Id { get; }
        public string? Name { get; }
        public string Modus { get; }
        public Durchlauf Durchlauf { get; }
        public IReadOnlyList<Regel> Regeln { get; }

        public Muster(string id, string? name, string modus, Durchlauf durchlauf, IReadOnlyList<Regel> regeln)
        {
            Id = id;
            Name = name;
            Modus = modus;
            Durchlauf = durchlauf;
            Regeln = regeln;
        }

        /// <summary>
        /// The name appears in parentheses only when present, followed by the rule count.
        /// </summary>
        public override string ToString() => $"pattern {Id}{(Name != null ? $" ({Name})" : "")}, {Regeln.Count} Regeln";
    }

}
