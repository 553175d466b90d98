namespace Talrolor.ERechnung.Programm
{
    /// <summary>Warum eine Aktion gesperrt ist, und was der Anwender dagegen tun kann.</summary>
    internal sealed class Sperre
    {
        /// <summary>
        /// Both flags default to false; they say whether the block offers buying or updating as a
        /// way out.
        /// </summary>
        public Sperre(string titel, string text, bool kaufen = false, bool aktualisieren = false)
        {
            Titel = titel;
            Text = text;
            Kaufen = kaufen;
            Aktualisieren = aktualisieren;
        }

        public string Titel { get; }
        public string Text { get; }
        public bool Kaufen { get; }
        public bool Aktualisieren { get; }
    }
}
