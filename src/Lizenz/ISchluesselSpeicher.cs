namespace Talrolor.ERechnung.Lizenz
{
    /// <summary>
    /// Wo die Lizenzdaten liegen: benannte Texte, Listen und Zahlen. Das Löschen eines
    /// fehlenden Namens ist kein Fehler.
    /// </summary>
    public interface ISchluesselSpeicher
    {
        string LiesText(string name);
        string[] LiesListe(string name);
        int? LiesZahl(string name);
        void SchreibeText(string name, string wert);
        void SchreibeListe(string name, string[] werte);
        void SchreibeZahl(string name, int wert);
        void Loesche(string name);
    }
}
