using System;

namespace Talrolor.ERechnung.Kern.Pdf
{
    /// <summary>
    /// Raised for malformed PDF syntax.
    /// </summary>
    internal class PdfFehler : Exception
    {
        public PdfFehler(string meldung) : base(meldung) { }
    }

    // Eine vorhandene, aber als nicht verarbeitbar erkannte Datei.
    internal sealed class PdfGrenzFehler : PdfFehler
    {
        public PdfGrenzFehler(string meldung) : base(meldung) { }
    }

    // Die Datei selbst ist zu groß, um sie hier ganz einzulesen.
    internal sealed class PdfLaengenFehler : Exception
    {
        public PdfLaengenFehler(string meldung) : base(meldung) { }
    }

    internal sealed class PdfArbeitFehler : Exception
    {
        public PdfArbeitFehler() : base("Entpackarbeit über dem Budget") { }
    }

    /// <summary>
    /// Counts parsed objects across all lexers that share it, and stops above MaxKnoten.
    /// </summary>
    internal sealed class PdfZaehler
    {
        public const int MaxKnoten = 6000000;

        public int Knoten;
        public void Zaehle()
        {
            if (++Knoten > MaxKnoten) throw new PdfGrenzFehler("zu viele Objekte");
        }
    }
}
