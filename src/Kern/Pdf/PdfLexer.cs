/*
 * Parses PDF object syntax straight from a byte array, moving the shared position Pos forward as
 * each token or object is read so that callers can continue from where a read stopped. LeseObjekt
 * dispatches on the first byte to the dictionary, array, string, name and number readers, which
 * call back into LeseObjekt for nested values and pass along a depth that is capped by MaxTiefe.
 * Every object read is counted on the PdfZaehler handed in, so one counter can bound the total
 * across several lexers. Malformed input raises PdfFehler, and exceeded limits raise
 * PdfGrenzFehler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Talrolor.ERechnung.Kern.Pdf
{
    internal sealed class PdfLexer
    {
        /// <summary>
        /// LeseObjekt throws once the depth passes this value, so depths 0 through 200 are
        /// accepted.
        /// </summary>
        public const int MaxTiefe = 200;

        /// <summary>
        /// Pos is public so callers can place the lexer at an offset and read the position after an
        /// object to resume there.
        /// </summary>
        public int Pos;
        private readonly byte[] d;
        private readonly PdfZaehler zaehler;

        public PdfLexer(byte[] daten, int pos, PdfZaehler zaehler)
        {
            d = daten; Pos = pos; this.zaehler = zaehler;
        }

        public int Laenge { get { return d.Length; } }

        /// <summary>
        /// Only these six bytes count as whitespace: NUL, tab, LF, FF, CR and space.
        /// </summary>
        public static bool IstLeer(byte b)
        {
            return b == 0 || b == 9 || b == 10 || b == 12 || b == 13 || b == 32;
        }

        /// <summary>
        /// These bytes end a name or keyword even when no whitespace comes before them.
        /// </summary>
        public static bool IstTrenner(byte b)
        {
            return b == (byte)'(' || b == (byte)')' || b == (byte)'<' || b == (byte)'>'
                || b == (byte)'[' || b == (byte)']' || b == (byte)'{' || b == (byte)'}'
                || b == (byte)'/' || b == (byte)'%';
        }

        private static bool IstZiffer(byte b)
        {
            return b >= (byte)'0' && b <= (byte)'9';
        }

        /// <summary>
        /// A % comment is skipped up to the line end but not past it, and the next pass of the loop
        /// consumes the CR or LF as whitespace.
        /// </summary>
        public void UeberspringeLeerraum()
        {
            while (Pos < d.Length)
            {
                byte b = d[Pos];
                if (IstLeer(b)) { Pos++; continue; }
                if (b == (byte)'%')
                {
                    while (Pos < d.Length && d[Pos] != 10 && d[Pos] != 13) Pos++;
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Compares without moving Pos, and each char is cast to a byte, so only ASCII words match
        /// as expected.
        /// </summary>
        public bool Folgt(string wort)
        {
            if (Pos + wort.Length > d.Length) return false;
            for (int i = 0; i < wort.Length; i++)
                if (d[Pos + i] != (byte)wort[i]) return false;
            return true;
        }

        /// <summary>
        /// Requires a boundary after the word, so "nullx" does not count as the keyword null.
        /// </summary>
        public bool FolgtSchluesselwort(string wort)
        {
            if (!Folgt(wort)) return false;
            int ende = Pos + wort.Length;
            return ende >= d.Length || IstLeer(d[ende]) || IstTrenner(d[ende]);
        }

        /// <summary>
        /// Reads only unsigned decimal digits; a sign or an empty digit run throws "Zahl erwartet".
        /// </summary>
        public long LeseGanzzahl()
        {
            UeberspringeLeerraum();
            int start = Pos;
            long wert = 0;
            while (Pos < d.Length && IstZiffer(d[Pos]))
            {
                wert = wert * 10 + (d[Pos] - (byte)'0');
                // The limit is checked after every digit, so the long never gets near overflow.
                if (wert > 8589934588L) throw new PdfFehler("Zahl zu gross");
                Pos++;
            }
            if (Pos == start) throw new PdfFehler("Zahl erwartet");
            return wert;
        }

        // Objekt ab der aktuellen Stelle. Kommentare und Leerraum davor sind erlaubt.
        public PdfObjekt LeseObjekt(int tiefe = 0)
        {
            if (tiefe > MaxTiefe) throw new PdfGrenzFehler("zu tief verschachtelt");
            // Every nested call also counts, so the counter tracks all objects read and not only
            // top-level ones.
            zaehler.Zaehle();
            UeberspringeLeerraum();
            if (Pos >= d.Length) throw new PdfFehler("Dateiende im Objekt");
            byte b = d[Pos];

            if (b == (byte)'<')
            {
                // "<<" starts a dictionary, and a single "<" starts a hex string.
                if (Pos + 1 < d.Length && d[Pos + 1] == (byte)'<') return LeseDict(tiefe);
                return LeseHex();
            }
            if (b == (byte)'[') return LeseArray(tiefe);
            if (b == (byte)'(') return LeseLiteral();
            if (b == (byte)'/') return new PdfName(LeseNamen());
            // A number may begin with a sign or a dot, so ".5" and "-3" both reach the number
            // reader.
            if (IstZiffer(b) || b == (byte)'+' || b == (byte)'-' || b == (byte)'.') return LeseZahlOderRef();
            if (FolgtSchluesselwort("true")) { Pos += 4; return new PdfBool(true); }
            if (FolgtSchluesselwort("false")) { Pos += 5; return new PdfBool(false); }
            if (FolgtSchluesselwort("null")) { Pos += 4; return PdfNull.Instanz; }
            // Any other byte, for example a stray ')', ends parsing with its byte value and
            // position.
            throw new PdfFehler("unerwartetes Zeichen " + b + " an " + Pos);
        }

        private PdfObjekt LeseDict(int tiefe)
        {
            // Skips the "<<" that LeseObjekt has already checked.
            Pos += 2;
            PdfDict d = new PdfDict();
            while (true)
            {
                UeberspringeLeerraum();
                if (Pos >= this.d.Length) throw new PdfFehler("Dictionary nicht geschlossen");
                if (this.d[Pos] == (byte)'>')
                {
                    if (Pos + 1 < this.d.Length && this.d[Pos + 1] == (byte)'>') { Pos += 2; return d; }
                    // A lone '>' that is not part of ">>" is rejected rather than skipped.
                    throw new PdfFehler("'>' im Dictionary");
                }
                if (this.d[Pos] != (byte)'/') throw new PdfFehler("Name als Schluessel erwartet");
                string schluessel = LeseNamen();
                // A repeated key overwrites the earlier value, so the last occurrence wins.
                d.Felder[schluessel] = LeseObjekt(tiefe + 1);
            }
        }

        private PdfObjekt LeseArray(int tiefe)
        {
            Pos++;
            PdfArray arr = new PdfArray();
            while (true)
            {
                UeberspringeLeerraum();
                if (Pos >= d.Length) throw new PdfFehler("Array nicht geschlossen");
                if (d[Pos] == (byte)']') { Pos++; return arr; }
                // Elements are read one depth level deeper than the array itself.
                arr.Elemente.Add(LeseObjekt(tiefe + 1));
            }
        }

        /// <summary>
        /// Skips the '/' and reads up to whitespace or a delimiter, so "/" alone gives an empty
        /// name. "#" plus two hex digits is decoded, so "/A#20B" becomes "A B". A '#' without two
        /// valid digits after it is kept as is, and every byte becomes the char with the same code.
        /// </summary>
        private string LeseNamen()
        {
            Pos++;
            StringBuilder sb = new StringBuilder();
            while (Pos < d.Length && !IstLeer(d[Pos]) && !IstTrenner(d[Pos]))
            {
                byte b = d[Pos];
                if (b == (byte)'#' && Pos + 2 < d.Length && Hex(d[Pos + 1]) >= 0 && Hex(d[Pos + 2]) >= 0)
                {
                    sb.Append((char)(Hex(d[Pos + 1]) * 16 + Hex(d[Pos + 2])));
                    Pos += 3;
                }
                else { sb.Append((char)b); Pos++; }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns -1 for any byte that is not a hex digit, and callers use this to skip or reject
        /// it.
        /// </summary>
        private static int Hex(byte b)
        {
            if (b >= (byte)'0' && b <= (byte)'9') return b - (byte)'0';
            if (b >= (byte)'a' && b <= (byte)'f') return b - (byte)'a' + 10;
            if (b >= (byte)'A' && b <= (byte)'F') return b - (byte)'A' + 10;
            return -1;
        }

        /// <summary>
        /// Bytes that are not hex digits, whitespace included, are ignored. An odd digit count is
        /// padded with zero, so "&lt;ABC&gt;" gives the bytes AB and C0.
        /// </summary>
        private PdfObjekt LeseHex()
        {
            Pos++;
            MemoryStream ms = new MemoryStream();
            int hoch = -1;
            while (true)
            {
                if (Pos >= d.Length) throw new PdfFehler("Hex-String nicht geschlossen");
                byte b = d[Pos++];
                if (b == (byte)'>') break;
                int v = Hex(b);
                if (v < 0) continue;
                if (hoch < 0) { hoch = v; continue; }
                ms.WriteByte((byte)(hoch * 16 + v));
                hoch = -1;
            }
            if (hoch >= 0) ms.WriteByte((byte)(hoch * 16));
            return new PdfString(ms.ToArray());
        }

        private PdfObjekt LeseLiteral()
        {
            Pos++;
            MemoryStream ms = new MemoryStream();
            // Counts parentheses, so balanced pairs inside the string, as in "(a(b)c)", stay part
            // of the text.
            int tief = 1;
            while (true)
            {
                if (Pos >= d.Length) throw new PdfFehler("String nicht geschlossen");
                byte b = d[Pos++];
                if (b == (byte)'(') { tief++; ms.WriteByte(b); continue; }
                if (b == (byte)')') { if (--tief == 0) break; ms.WriteByte(b); continue; }
                // Handles the escapes: named control characters, line continuations, octal codes,
                // and any other byte taken literally, so "\(" gives "(".
                if (b == (byte)'\\')
                {
                    if (Pos >= d.Length) throw new PdfFehler("String nicht geschlossen");
                    byte e = d[Pos++];
                    switch (e)
                    {
                        case (byte)'n': ms.WriteByte(10); continue;
                        case (byte)'r': ms.WriteByte(13); continue;
                        case (byte)'t': ms.WriteByte(9); continue;
                        case (byte)'b': ms.WriteByte(8); continue;
                        case (byte)'f': ms.WriteByte(12); continue;
                        // A backslash before CR, CRLF or LF is a line continuation and produces no
                        // bytes.
                        case (byte)'\r': if (Pos < d.Length && d[Pos] == 10) Pos++; continue;
                        case (byte)'\n': continue;
                    }
                    if (e >= (byte)'0' && e <= (byte)'7')
                    {
                        int wert = e - (byte)'0';
                        // Up to two more octal digits are read, so "\0533" gives byte 43 followed
                        // by the character '3'.
                        for (int i = 0; i < 2 && Pos < d.Length && d[Pos] >= (byte)'0' && d[Pos] <= (byte)'7'; i++)
                            wert = wert * 8 + (d[Pos++] - (byte)'0');
                        ms.WriteByte((byte)wert);
                        continue;
                    }
                    ms.WriteByte(e);
                    continue;
                }
                // An unescaped CR or CRLF is stored as a single LF.
                if (b == 13)
                {
                    if (Pos < d.Length && d[Pos] == 10) Pos++;
                    ms.WriteByte(10);
                    continue;
                }
                ms.WriteByte(b);
            }
            return new PdfString(ms.ToArray());
        }

        /// <summary>
        /// Reads an optional sign run, integer digits and an optional fraction into a double. An
        /// unsigned integer is then checked to see whether it is the first part of an "N G R"
        /// reference.
        /// </summary>
        private PdfObjekt LeseZahlOderRef()
        {
            int start = Pos;
            bool negativ = false;
            while (Pos < d.Length && (d[Pos] == (byte)'+' || d[Pos] == (byte)'-'))
            {
                // Several sign characters are accepted, and any '-' among them makes the value
                // negative.
                if (d[Pos] == (byte)'-') negativ = true;
                Pos++;
            }
            int vorKomma = Pos;
            double wert = 0;
            bool ganz = true;
            int ziffern = 0;
            while (Pos < d.Length && IstZiffer(d[Pos])) { wert = wert * 10 + (d[Pos] - (byte)'0'); Pos++; ziffern++; }
            if (Pos < d.Length && d[Pos] == (byte)'.')
            {
                ganz = false;
                Pos++;
                double teiler = 1;
                while (Pos < d.Length && IstZiffer(d[Pos]))
                {
                    teiler *= 10;
                    wert += (d[Pos] - (byte)'0') / teiler;
                    Pos++; ziffern++;
                }
            }
            // A lone sign or dot with no digits, such as "-.", is rejected.
            if (ziffern == 0) throw new PdfFehler("Zahl erwartet an " + start);
            if (negativ) wert = -wert;
            // A value with a dot is always a real and is never taken as an object number.
            if (!ganz) return new PdfZahl(wert, false);
            if (Math.Abs(wert) > 1000000000000000.0) throw new PdfFehler("Zahl zu gross");

            // Referenz N G R? Nur ohne Vorzeichen, G ist immer ganz
            if (vorKomma == start && ziffern <= 10 && wert <= int.MaxValue)
            {
                // Only an unsigned integer of at most 10 digits that fits in an int can be an
                // object number; nach1 records where to return if no reference follows.
                int nach1 = Pos;
                int i = Pos;
                while (i < d.Length && IstLeer(d[i])) i++;
                int genStart = i;
                long gen = 0;
                // The generation is limited to six digits and must be followed by whitespace or
                // the end of the data.
                while (i < d.Length && IstZiffer(d[i]) && i - genStart < 6) { gen = gen * 10 + (d[i] - (byte)'0'); i++; }
                if (i > genStart && (i >= d.Length || IstLeer(d[i])))
                {
                    while (i < d.Length && IstLeer(d[i])) i++;
                    // The 'R' must stand alone: "12 0 R" becomes a reference, but "12 0 Rx" does
                    // not.
                    if (i < d.Length && d[i] == (byte)'R' && (i + 1 >= d.Length || IstLeer(d[i + 1]) || IstTrenner(d[i + 1])))
                    {
                        Pos = i + 1;
                        return new PdfRef((int)wert, (int)gen);
                    }
                }
                // If no reference follows, only the first number is consumed, so "12 0 obj" yields
                // 12 with Pos just after "12".
                Pos = nach1;
            }
            // Integers go through PdfZahl.Ganz, which shares instances for small values.
            return PdfZahl.Ganz((long)wert);
        }
    }
}
