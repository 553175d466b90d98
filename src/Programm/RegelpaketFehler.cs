using System;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>Das eingebettete Regelpaket ist beschädigt oder unvollständig.</summary>
    internal sealed class RegelpaketFehler : Exception
    {
        public RegelpaketFehler(string meldung) : base(meldung) { }
    }
}
