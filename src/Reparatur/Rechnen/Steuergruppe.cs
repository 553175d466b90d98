/*
 * Holds one tax breakdown as read from the file: its element, basis and tax amounts, category and
 * rate.
 */
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Kern.Xsd;

namespace Talrolor.ERechnung.Reparatur.Rechnen
{
    public sealed class Steuergruppe
    {
        public KartenElement Element { get; internal set; }
        public Betrag Basis { get; internal set; }
        public Betrag Steuer { get; internal set; }
        public string Kategorie { get; internal set; }
        public decimal? Satz { get; internal set; }
        /// <summary>
        /// Starts as an empty string rather than null.
        /// </summary>
        public string Fingerabdruck { get; internal set; } = "";
    }
}
