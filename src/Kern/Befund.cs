/*
 * An immutable record of one validation finding: a code, a Schwere, a message, and optional
 * location data as a textual Fundstelle, a line and column, and a node path.
 */
namespace Talrolor.ERechnung.Kern
{
    /**<summary>Ein Befund der Prüfung mit Code, Schwere, Meldung und Fundstelle.</summary> */
    public sealed class Befund
    {
        public string Code { get; }
        public Schwere Schwere { get; }
        public string Meldung { get; }
        public string Fundstelle { get; }
        public int? OriginalZeile { get; }
        public int? OriginalSpalte { get; }
        public string Knotenpfad { get; }
        /// <summary>
        /// Only code, schwere and meldung are required; every location argument defaults to null.
        /// </summary>
        public Befund(string code, Schwere schwere, string meldung, string fundstelle = null,
                      int? originalZeile = null, int? originalSpalte = null, string knotenpfad = null)
        { Code = code; Schwere = schwere; Meldung = meldung; Fundstelle = fundstelle;
          OriginalZeile = originalZeile; OriginalSpalte = originalSpalte; Knotenpfad = knotenpfad; }
    }
}
