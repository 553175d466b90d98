namespace Talrolor.ERechnung.Kern
{
    /// <summary>Schwere eines Befunds.</summary>
    public enum Schwere { Fehler, Warnung, Info }
}
