namespace Talrolor.ERechnung.Kern.Pdf
{
    /// <summary>Klassische Xref-Tabelle oder Xref-Stream.</summary>
    public enum XrefArt { Tabelle, Stream }
}
