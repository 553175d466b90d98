namespace Talrolor.ERechnung.Kern
{
    /// <summary>Was der Erkenner mit dem Dokument vorsieht.</summary>
    public enum Entscheidung { Pruefen, KeineERechnung, NichtPruefbar }
}
