/*
 * Holds one invoice line as read from the file. It keeps the line's element, its net amount and
 * price as Betrag values with their source elements, the plain quantities, tax category and rate,
 * and the line's own allowances and charges.
 */
using System.Collections.Generic;
using System.Xml.XPath;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Kern.Xsd;

namespace Talrolor.ERechnung.Reparatur.Rechnen
{
    /// <summary>Eine Rechnungsposition, so wie die Datei sie enthält.</summary>
    public sealed class Position
    {
        public KartenElement Element { get; internal set; }
        public Betrag Netto { get; internal set; }
        public decimal? Menge { get; internal set; }
        public Betrag Preis { get; internal set; }
        public decimal? Basismenge { get; internal set; }
        public string Kategorie { get; internal set; }
        public decimal? Satz { get; internal set; }
        public string Nummer { get; internal set; }
        /// <summary>
        /// The list is created with the object and is never null, so a line without allowances has
        /// an empty list.
        /// </summary>
        public List<Abschlag> Abschlaege { get; } = new List<Abschlag>();

        public KartenElement KategorieElement { get; internal set; }
        public KartenElement SatzElement { get; internal set; }
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string Fingerabdruck { get; internal set; } = "";
    }
}
