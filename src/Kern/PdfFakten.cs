using System.Collections.Generic;
using System.Text;
using Talrolor.ERechnung.Kern.Pdf;

namespace Talrolor.ERechnung.Kern
{
    /// <summary>Aufbau der geprüften PDF-Datei, soweit ihn der Austausch des XML-Anhangs braucht.</summary>
    public sealed class PdfFakten
    {
        /// <summary>Zwei Hex-Ziffern je Byte, wie sie eine PDF-Hex-Zeichenkette braucht.</summary>
        public static string Hex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        public string Version { get; set; }
        /// <summary>Stelle von "%PDF-" in der Datei; alle Offsets zählen von dort.</summary>
        public int KopfOffset { get; set; }
        /// <summary>Der Stream des XML-Anhangs.</summary>
        public PdfVerweis EmbeddedFile { get; set; }
        public long Startxref { get; set; }
        public XrefArt XrefArt { get; set; }
        public bool XrefNeuAufgebaut { get; set; }
        public int HoechsteNummer { get; set; }
        public IReadOnlyList<KeyValuePair<string, string>> FilespecFelder { get; set; }
        /// <summary>Das indirekte Filespec-Objekt; null, wenn es direkt eingebunden ist.</summary>
        public PdfVerweis Filespec { get; set; }
        public bool FilespecInObjektStream { get; set; }
        public int Size { get; set; }
        public PdfVerweis Root { get; set; }
        public PdfVerweis Info { get; set; }
        public byte[] IdErstes { get; set; }
        public byte[] IdZweites { get; set; }
        public bool Signiert { get; set; }
    }
}
