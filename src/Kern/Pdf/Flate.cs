/*
 * Decodes and encodes the zlib-wrapped deflate data of PDF /FlateDecode streams and undoes PNG row
 * predictors on the decoded bytes. Entpacke inflates under a byte limit and adds each inflated
 * byte to a caller-held counter, so several calls can share one budget. Packe writes the header,
 * the deflate data and the Adler-32 trailer itself.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace Talrolor.ERechnung.Kern.Pdf;

/// <summary>Flate-Codierung (/FlateDecode) mit geteilter Arbeitsbegrenzung.</summary>
internal static class Flate
{
    /// <summary>
    /// Entpackt eine Flate-codierte Folge (zlib, RFC 1950) in höchstens
    /// <paramref name="grenze"/> Byte. Grenzüberschreitung liefert null.
    /// </summary>
    public static byte[]? Entpacke(byte[] roh, int grenze)
    {
        long arbeit = 0;
        return Entpacke(roh, grenze, ref arbeit);
    }

    public static byte[]? Entpacke(byte[] roh, int grenze, ref long arbeit)
    {
        // Fewer than three bytes cannot hold the two header bytes plus deflate data, so they yield
        // an empty array, not null.
        if (roh.Length < 3) return Array.Empty<byte>();
        var ausgabe = new MemoryStream();
        try
        {
            // Skips the two zlib header bytes without checking them, since DeflateStream reads raw
            // deflate data only.
            using var quelle = new MemoryStream(roh, 2, roh.Length - 2, false);
            using var entpacker = new DeflateStream(quelle, CompressionMode.Decompress);
            var puffer = new byte[81920];
            while (true)
            {
                Wache.Jetzt();
                int n = entpacker.Read(puffer, 0, puffer.Length);
                if (n <= 0) break;
                // The counter grows before the limit check, so a call that ends in null still
                // charges what it inflated.
                arbeit += n;
                if (ausgabe.Length + n > grenze) return null;
                ausgabe.Write(puffer, 0, n);
            }
        }
        catch (InvalidDataException)
        {
            // wohlgeformter Anfang, beschädigter Rest: entpackt wird, was bis dahin gelang
        }
        catch (IOException)
        {
        }
        return ausgabe.ToArray();
    }

    /// <summary>Packt als /FlateDecode (zlib, bestmögliche Verdichtung).</summary>
    public static byte[] Packe(byte[] daten)
    {
        var ausgabe = new MemoryStream();
        ausgabe.WriteByte(0x78);
        ausgabe.WriteByte(0x9C);
        // The DeflateStream must be disposed before the trailer is written so that it flushes its
        // last block; leaveOpen keeps ausgabe usable.
        using (var verdichter = new DeflateStream(ausgabe, CompressionLevel.Optimal, leaveOpen: true))
            verdichter.Write(daten, 0, daten.Length);
        // The Adler-32 sum over the uncompressed bytes, which zlib expects after the deflate data,
        // written most significant byte first.
        uint a = 1, b = 0;
        foreach (byte v in daten)
        {
            a = (a + v) % 65521;
            b = (b + a) % 65521;
        }
        uint pruef = (b << 16) | a;
        for (int s = 24; s >= 0; s -= 8) ausgabe.WriteByte((byte)(pruef >> s));
        return ausgabe.ToArray();
    }

    /// <summary>
    /// Kehrt einen PNG-Prädiktor (/Predictor 10-15) um. Jede Zeile beginnt
    /// mit einem Filterbyte; unterstützt werden nur 8 Bit je Komponente.
    /// </summary>
    public static byte[] Praediktor(byte[] daten, int praediktor, int spalten, int farben, int bitsProKomponente)
    {
        if (praediktor <= 1) return daten;
        // TIFF predictor 2 and other values below 10 are rejected, as is any depth other than 8
        // bits.
        if (praediktor < 10 || bitsProKomponente != 8 || spalten < 1 || farben < 1)
            throw new PdfFehler("Praediktor nicht unterstuetzt");
        if ((long)spalten * farben > 16_777_216L) throw new PdfFehler("Praediktor-Zeile zu breit");

        int schritt = farben;
        int breite = spalten * farben;
        // Each row is one filter byte plus breite data bytes, and adding breite counts a trailing
        // partial row. Example: breite 3 and 9 input bytes give (9+3)/4 = 3 rows, the last holding
        // only its filter byte, which is padded with zeros.
        int maxZeilen = (daten.Length + breite) / (breite + 1);
        byte[] aus = new byte[maxZeilen * breite];
        // oben starts as zeros, so the first row sees a zero row above it.
        byte[] oben = new byte[breite];
        byte[] zeile = new byte[breite];
        int pos = 0;
        int ausPos = 0;

        for (int z = 0; z < maxZeilen; z++)
        {
            if (pos >= daten.Length) break;
            int filter = daten[pos++];
            int kopiert = Math.Min(breite, daten.Length - pos);
            Array.Clear(zeile, 0, zeile.Length);
            Buffer.BlockCopy(daten, pos, zeile, 0, kopiert);
            pos += kopiert;

            for (int i = 0; i < breite; i++)
            {
                // schritt is the bytes per pixel, and neighbours left of the first pixel count as
                // zero.
                int links = i < schritt ? 0 : zeile[i - schritt];
                int oberes = oben[i];
                int obenLinks = i < schritt ? 0 : oben[i - schritt];
                int vorhersage = filter switch
                {
                    0 => 0,
                    1 => links,
                    2 => oberes,
                    3 => (links + oberes) / 2,
                    4 => Paeth(links, oberes, obenLinks),
                    _ => throw new PdfFehler("Praediktor-Zeilentyp " + filter),
                };
                // The byte cast makes the addition wrap modulo 256; filter 3 uses the floored
                // average.
                zeile[i] = (byte)(zeile[i] + vorhersage);
            }
            Buffer.BlockCopy(zeile, 0, aus, ausPos, breite);
            ausPos += breite;
            (oben, zeile) = (zeile, oben);
        }
        // When data ends early, fewer rows are decoded and the output is trimmed to them.
        if (ausPos == aus.Length) return aus;
        byte[] schlank = new byte[ausPos];
        Buffer.BlockCopy(aus, 0, schlank, 0, ausPos);
        return schlank;
    }

    /// <summary>Paeth-Vorhersage: der Nachbar, der der Schätzung links + oben − obenlinks am nächsten liegt.</summary>
    private static int Paeth(int links, int oberes, int obenLinks)
    {
        // Ties favour left, then above. Example: links 10, oberes 20 and obenLinks 15 give
        // estimate 15 and distances 5, 5 and 0, so obenLinks wins.
        int schaetzung = links + oberes - obenLinks;
        int abstandLinks = Math.Abs(schaetzung - links);
        int abstandOben = Math.Abs(schaetzung - oberes);
        int abstandObenLinks = Math.Abs(schaetzung - obenLinks);
        if (abstandLinks <= abstandOben && abstandLinks <= abstandObenLinks) return links;
        return abstandOben <= abstandObenLinks ? oberes : obenLinks;
    }
}
