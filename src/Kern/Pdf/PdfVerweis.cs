namespace Talrolor.ERechnung.Kern.Pdf
{
    /// <summary>Verweis auf ein indirektes Objekt: Nummer und Generation.</summary>
    public sealed class PdfVerweis
    {
        public int Nr { get; }
        public int Gen { get; }

        public PdfVerweis(int nr, int gen)
        {
            Nr = nr;
            Gen = gen;
        }
    }
}
