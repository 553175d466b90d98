/*
 * Exception for a failed expression parse, optionally carrying the expression text and the
 * zero-based offset where reading stopped.
 */
using System;

namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>Das Parsen des Ausdrucks ist misslungen.</summary>
    public sealed class Ladefehler : Exception
    {
        public string Ausdruck { get; }
        public int Position { get; }

        /// <summary>
        /// Without a location, Position is -1 and Ausdruck stays null.
        /// </summary>
        public Ladefehler(string meldung) : base(meldung) { Position = -1; }

        /// <summary>
        /// The message counts from one: offset 4 reads as "Position 5".
        /// </summary>
        public Ladefehler(string grund, string ausdruck, int position)
            : base(grund + $" (Position {position + 1} in „{ausdruck}“)")
        {
            Ausdruck = ausdruck;
            Position = position;
        }
    }
}
