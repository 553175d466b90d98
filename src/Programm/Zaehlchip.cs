/*
 * Holds a fixed count with a text label and a Ton value, all set once in the constructor.
 */
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Kern.Hilfen;
using Talrolor.ERechnung.Kern.Pdf;

namespace Talrolor.ERechnung.Programm
{
    internal sealed class Zaehlchip
    {
        public Zaehlchip(int anzahl, string text, Ton ton)
        {
            Anzahl = anzahl; Text = text; Ton = ton;
        }
        public int Anzahl { get; private set; }
        public string Text { get; private set; }
        public Ton Ton { get; private set; }
    }
}
