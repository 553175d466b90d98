using System;

namespace Talrolor.ERechnung.Kern
{
    /// <summary>Ein Attribut der <see cref="XmlKarte"/> mit den Stellen seines Namens und Werts.</summary>
    public sealed class KartenAttribut
    {
        /// <summary>Erstes Zeichen des Namens.</summary>
        public int Start { get; internal set; }
        public KartenElement Element { get; internal set; }
        public string QName { get; internal set; }
        /// <summary>Das Anführungszeichen des Werts.</summary>
        public char Anfuehrung { get; internal set; }
        /// <summary>Der Wert zwischen den Anführungszeichen.</summary>
        public int WertStart { get; internal set; }
        public int WertEnde { get; internal set; }
        /// <summary>Stelle hinter dem schließenden Anführungszeichen.</summary>
        public int Ende { get; internal set; }
        public string Lokal { get; internal set; }
        /// <summary>Ohne Präfix der leere Namensraum.</summary>
        public string Ns { get; internal set; }

        /// <summary>xmlns oder xmlns:p.</summary>
        public bool IstDeklaration => QName == "xmlns" || QName.StartsWith("xmlns:", StringComparison.Ordinal);
    }
}
