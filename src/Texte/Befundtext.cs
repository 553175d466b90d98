namespace Talrolor.ERechnung.Texte
{
    /// <summary>Was das Programm zu einem Befund zeigt: Titel, Erklärung und „So behebst du es“.</summary>
    public sealed class Befundtext
    {
        public Befundtext(string titel, string erklaerung, string loesung, bool bekannt)
        { Titel = titel; Erklaerung = erklaerung; Loesung = loesung; Bekannt = bekannt; }

        public string Titel { get; }
        public string Erklaerung { get; }
        /// <summary>Leer, wenn es nichts zu beheben gibt.</summary>
        public string Loesung { get; }
        /// <summary>False: kein eigener Text, die Meldung der Prüfung bleibt maßgeblich.</summary>
        public bool Bekannt { get; }
    }
}
