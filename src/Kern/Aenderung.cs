namespace Talrolor.ERechnung.Kern
{
    /// <summary>Art einer Änderung des <see cref="XmlEditor"/>.</summary>
    public enum Aenderungsart { WertGesetzt, AttributGesetzt, AttributEntfernt, ElementEntfernt, ElementEingefuegt, Verschoben }

    /// <summary>Eine Textersetzung des <see cref="XmlEditor"/>: Stelle, Längen und alter und neuer Wert.</summary>
    public sealed class Aenderung
    {
        public Aenderungsart Art { get; }
        public string Knotenpfad { get; }
        /// <summary>Pfad nach der Änderung; null bei einem entfernten Element.</summary>
        public string NeuerKnotenpfad { get; }
        public string Alt { get; }
        public string Neu { get; }
        /// <summary>Stelle der Ersetzung im alten Text.</summary>
        public int Start { get; }
        public int AltLaenge { get; }
        public int NeuLaenge { get; }
        /// <summary>QName des Attributs bei Attributänderungen, sonst null.</summary>
        public string Attribut { get; }

        public Aenderung(Aenderungsart art, string knotenpfad, string neuerKnotenpfad, string alt, string neu,
            int start, int altLaenge, int neuLaenge, string attribut)
        {
            Art = art;
            Knotenpfad = knotenpfad;
            NeuerKnotenpfad = neuerKnotenpfad;
            Alt = alt;
            Neu = neu;
            Start = start;
            AltLaenge = altLaenge;
            NeuLaenge = neuLaenge;
            Attribut = attribut;
        }
    }
}
