using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Talrolor.ERechnung.Kern.Pdf;

namespace Talrolor.ERechnung.Kern
{
    /// <summary>
    /// Schreibt eine neue XML-Rechnung in die PDF-Datei: als inkrementelles Update mit neuem
    /// EmbeddedFile-Stream und umgehängten Filespecs, der Rest der Datei bleibt Byte für Byte.
    /// </summary>
    public static class PdfAustausch
    {
        private const string MeldungAufbau = "Die Rechnung lässt sich in dieser PDF-Datei nicht austauschen: Der Aufbau der Datei lässt sich nicht lesen.";
        private const string MeldungDirekt = "Die Rechnung lässt sich in dieser PDF-Datei nicht austauschen: Ihr Anhang ist ungewöhnlich eingebunden.";
        private const string MeldungKaputt = "Die Rechnung lässt sich in dieser PDF-Datei nicht austauschen: Die Datei ist beschädigt.";
        private const string MeldungAnders = "Die Rechnung lässt sich in dieser PDF-Datei nicht austauschen: Die Datei ist nicht die geprüfte.";

        public static byte[] Ersetze(byte[] datei, byte[] xml, PdfFakten pdf, bool signaturUeberschreiben)
        {
            if (pdf == null) throw new PdfNichtErsetzbar(MeldungAufbau);
            if (pdf.Signiert && !signaturUeberschreiben) throw new PdfSigniert();
            if (pdf.Filespec == null) throw new PdfNichtErsetzbar(MeldungDirekt);
            if (pdf.XrefNeuAufgebaut || pdf.Startxref < 0) throw new PdfNichtErsetzbar(MeldungKaputt);

            int neu = Math.Max(pdf.Size, pdf.HoechsteNummer + 1);
            var nachtrag = new PdfNachtrag(datei, pdf.KopfOffset);
            try
            {
                var alt = PdfDatei.Lade(datei);
                // The update continues the xref chain the check read, so the file must still be that one.
                if (alt.NeuAufgebaut || alt.StartxrefGelesen != pdf.Startxref) throw new PdfNichtErsetzbar(MeldungAnders);
                var haelter = alt.DictsMitEf(pdf.EmbeddedFile.Nr);
                if (haelter.Count == 0 || alt.Hole(pdf.EmbeddedFile.Nr) is not PdfStream strom) throw new PdfNichtErsetzbar(MeldungDirekt);

                // Der neue Stream behält die Felder des alten außer Länge, Filter und Parametern.
                var felder = new StringBuilder();
                foreach (var feld in strom.Dict.Felder)
                    if (feld.Key != "Length" && feld.Key != "Filter" && feld.Key != "DecodeParms" && feld.Key != "DL" && feld.Key != "Params")
                        felder.Append(PdfSchreiber.Name(feld.Key)).Append(' ').Append(PdfSchreiber.Text(feld.Value));
                felder.Append("/Filter /FlateDecode/Params <</Size ").Append(xml.Length.ToString(CultureInfo.InvariantCulture)).Append(">>");
                nachtrag.Strom(neu, 0, felder.ToString(), Flate.Packe(xml));

                // Jedes Dict, dessen /EF auf den alten Stream zeigt, bleibt unter seiner Nummer, mit /EF auf den neuen.
                foreach (var (nr, gen, dict) in haelter)
                {
                    var sb = new StringBuilder("<<");
                    foreach (var feld in dict.Felder)
                    {
                        sb.Append(PdfSchreiber.Name(feld.Key)).Append(' ');
                        if (feld.Key == "EF" && alt.Aufloesen(feld.Value) is PdfDict ef) sb.Append(Umgehaengt(ef, pdf.EmbeddedFile.Nr, neu));
                        else sb.Append(PdfSchreiber.Text(feld.Value));
                    }
                    nachtrag.Objekt(nr, gen, sb.Append(">>").ToString());
                }
            }
            catch (PdfFehler) { throw new PdfNichtErsetzbar(MeldungAufbau); }

            var trailer = new StringBuilder();
            if (pdf.Root != null) trailer.Append("/Root ").Append(Verweis(pdf.Root));
            if (pdf.Info != null) trailer.Append("/Info ").Append(Verweis(pdf.Info));
            // The first ID stays; the second marks the new version of the file.
            if (pdf.IdErstes != null)
                using (var sha = SHA256.Create())
                    trailer.Append("/ID [<").Append(PdfFakten.Hex(pdf.IdErstes)).Append("><").Append(PdfFakten.Hex(sha.ComputeHash(xml).Take(16).ToArray())).Append(">]");
            // An xref stream is an object itself and takes the number after the new stream.
            int size = pdf.XrefArt == XrefArt.Stream ? neu + 2 : neu + 1;
            return nachtrag.Schliesse(pdf.XrefArt, size, trailer.ToString(), pdf.Startxref, neu + 1);
        }

        private static string Umgehaengt(PdfDict ef, int altNr, int neu)
        {
            var sb = new StringBuilder("<<");
            foreach (var feld in ef.Felder)
                sb.Append(PdfSchreiber.Name(feld.Key)).Append(' ')
                  .Append(feld.Value is PdfRef r && r.Nr == altNr ? neu + " 0 R" : PdfSchreiber.Text(feld.Value));
            return sb.Append(">>").ToString();
        }

        private static string Verweis(PdfVerweis v) => v.Nr + " " + v.Gen + " R";
    }
}
