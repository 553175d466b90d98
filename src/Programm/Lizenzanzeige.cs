/*
 * Immutable holder of what the UI shows about the licence: a text, an optional float share and
 * whether to offer buying.
 */
namespace Talrolor.ERechnung.Programm
{
    /// <summary>Was die Oberfläche zum Stand der Lizenz zeigt.</summary>
    internal sealed class Lizenzanzeige
    {
        public Lizenzanzeige(string text, float? anteil, bool kaufen)
        {
            Text = text;
            Anteil = anteil;
            Kaufen = kaufen;
        }

        public string Text { get; }
        public float? Anteil { get; }
        public bool Kaufen { get; }
    }
}
