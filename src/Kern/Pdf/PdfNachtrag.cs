/*
 * Builds an incremental update by copying the original bytes and appending new objects after them.
 * Objekt and Strom each record the object's offset and generation in a sorted map. Schliesse then
 * writes a cross-reference section covering only those objects, as a classic table or as a
 * compressed stream, followed by the trailer, startxref and %%EOF, and returns the whole buffer.
 * Each object number may be added only once, and all objects must be added before Schliesse is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Talrolor.ERechnung.Kern.Pdf
{
    internal sealed class PdfNachtrag
    {
        /// <summary>
        /// Latin-1 maps each char below 256 to exactly one byte, so offsets counted in bytes match
        /// the text that was written.
        /// </summary>
        private static readonly Encoding Latin1 = System.Text.Encoding.GetEncoding(28591);

        /// <summary>
        /// Offsets are measured from this many bytes into the buffer rather than from its first
        /// byte.
        /// </summary>
        private readonly int kopf;
        private readonly MemoryStream aus = new MemoryStream();
        // Objektnummer -> (Offset im Nachtrag, Generation)
        private readonly SortedDictionary<int, Tuple<long, int>> eintraege = new SortedDictionary<int, Tuple<long, int>>();

        public PdfNachtrag(byte[] original, int kopfOffset)
        {
            kopf = kopfOffset;
            aus.Write(original, 0, original.Length);
            // Der neue Teil muss auf einer eigenen Zeile beginnen.
            byte letztes = original.Length > 0 ? original[original.Length - 1] : (byte)10;
            // An empty original counts as ending in LF, so no newline is added in that case.
            if (letztes != 10 && letztes != 13) Text("\n");
        }

        private long Position { get { return aus.Length - kopf; } }

        public void Objekt(int nr, int gen, string inhalt)
        {
            Merke(nr, gen);
            Text(nr + " " + gen + " obj\n" + inhalt + "\nendobj\n");
        }

        public void Strom(int nr, int gen, string felder, byte[] daten)
        {
            Merke(nr, gen);
            StromSchreiben(nr, gen, felder, daten);
        }

        private void StromSchreiben(int nr, int gen, string felder, byte[] daten)
        {
            // /Length is the exact byte count of the payload, which is written between "stream\n"
            // and "\nendstream".
            Text(nr + " " + gen + " obj\n<<" + felder + "/Length " + daten.Length.ToString(CultureInfo.InvariantCulture) + ">>\nstream\n");
            aus.Write(daten, 0, daten.Length);
            Text("\nendstream\nendobj\n");
        }

        private void Merke(int nr, int gen)
        {
            // A second entry for the same number is rejected, because the xref can list only one
            // offset for each number.
            if (eintraege.ContainsKey(nr)) throw new InvalidOperationException("Objekt " + nr + " doppelt im Nachtrag");
            eintraege[nr] = new Tuple<long, int>(Position, gen);
        }

        public byte[] Schliesse(XrefArt art, int size, string trailerFelder, long prev, int xrefNr)
        {
            // Taken before anything else is written, so startxref points exactly at "xref" or at
            // the xref stream object.
            long xrefPos = Position;
            string prevText = "/Prev " + prev.ToString(CultureInfo.InvariantCulture);

            if (art == XrefArt.Tabelle)
            {
                StringBuilder sb = new StringBuilder("xref\n");
                foreach (Tuple<int, List<int>> lauf in Laeufe())
                {
                    sb.Append(lauf.Item1).Append(' ').Append(lauf.Item2.Count).Append('\n');
                    foreach (int nr in lauf.Item2)
                    {
                        Tuple<long, int> e = eintraege[nr];
                        // Each line is a 10-digit offset, a 5-digit generation and " n\r\n", which
                        // makes 20 bytes in total.
                        sb.Append(e.Item1.ToString("D10", CultureInfo.InvariantCulture)).Append(' ')
                          .Append(e.Item2.ToString("D5", CultureInfo.InvariantCulture)).Append(" n\r\n");
                    }
                }
                // trailerFelder is inserted as given and must already be valid dictionary text
                // such as "/Root 1 0 R".
                sb.Append("trailer\n<</Size ").Append(size).Append(trailerFelder).Append(prevText).Append(">>\n");
                Text(sb.ToString());
            }
            else
            {
                // The xref stream lists itself, so its own entry is added before the field widths
                // and subsections are computed.
                eintraege[xrefNr] = new Tuple<long, int>(xrefPos, 0);
                long groesste = 0;
                foreach (Tuple<long, int> e in eintraege.Values) groesste = Math.Max(groesste, e.Item1);
                int breite = 1;
                while (breite < 8 && (groesste >> (8 * breite)) != 0) breite++;

                MemoryStream roh = new MemoryStream();
                StringBuilder index = new StringBuilder();
                foreach (Tuple<int, List<int>> lauf in Laeufe())
                {
                    if (index.Length > 0) index.Append(' ');
                    index.Append(lauf.Item1).Append(' ').Append(lauf.Item2.Count);
                    foreach (int nr in lauf.Item2)
                    {
                        Tuple<long, int> e = eintraege[nr];
                        roh.WriteByte(1);
                        // Each entry is type 1, then the offset in big-endian order, then a
                        // two-byte generation, which matches /W [1 breite 2].
                        for (int s = 8 * (breite - 1); s >= 0; s -= 8) roh.WriteByte((byte)(e.Item1 >> s));
                        roh.WriteByte((byte)(e.Item2 >> 8));
                        roh.WriteByte((byte)e.Item2);
                    }
                }

                // The raw entries are packed with Flate.Packe, and the dictionary declares
                // /FlateDecode for them.
                StromSchreiben(xrefNr, 0,
                    "/Type/XRef/Size " + size + "/W [1 " + breite + " 2]/Index [" + index + "]" + trailerFelder + prevText + "/Filter/FlateDecode",
                    Flate.Packe(roh.ToArray()));
            }

            Text("startxref\n" + xrefPos.ToString(CultureInfo.InvariantCulture) + "\n%%EOF\n");
            return aus.ToArray();
        }

        // Zusammenhängende Nummernbereiche für die Unterabschnitte der xref.
        private List<Tuple<int, List<int>>> Laeufe()
        {
            List<Tuple<int, List<int>>> laeufe = new List<Tuple<int, List<int>>>();
            List<int> aktuell = null;
            int letzte = -2;
            foreach (int nr in eintraege.Keys)
            {
                if (aktuell == null || nr != letzte + 1)
                {
                    aktuell = new List<int>();
                    laeufe.Add(new Tuple<int, List<int>>(nr, aktuell));
                }
                aktuell.Add(nr);
                letzte = nr;
            }
            return laeufe;
        }

        private void Text(string s)
        {
            byte[] b = Latin1.GetBytes(s);
            aus.Write(b, 0, b.Length);
        }
    }
}
