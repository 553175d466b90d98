using System.Xml.XPath;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Kern.Xsd;

namespace Talrolor.ERechnung.Reparatur.Rechnen
{
    /// <summary>
    /// Ein Nachlass oder Zuschlag, so wie die Datei ihn enthält.
    /// </summary>
    public sealed class Abschlag
    {
        public KartenElement Element { get; internal set; }
        public bool IstZuschlag { get; internal set; }
        public string Indikator { get; internal set; }
        // Der angegebene Betrag.
        public Betrag Betrag { get; internal set; }
        /// <summary>
        /// The base amount and percentage as given in the file; null when the file leaves them out.
        /// </summary>
        public decimal? Grundbetrag { get; internal set; }
        public decimal? Prozent { get; internal set; }
        /// <summary>
        /// The VAT category and rate that apply to this allowance or charge.
        /// </summary>
        public string Kategorie { get; internal set; }
        public decimal? Satz { get; internal set; }
    }
}
