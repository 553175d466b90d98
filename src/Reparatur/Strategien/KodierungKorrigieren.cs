/*
 * Re-encodes an XML file's raw bytes as UTF-8 without a byte order mark and sets the name in its
 * declaration to UTF-8. Korrigiere handles UTF-16 with a byte order mark, UTF-8 content whose
 * declaration names an alias or nothing, and content declared as Latin-1, Latin-9 or Windows-1252.
 * Plane runs it once on the context bytes to decide whether to propose anything. The Eingriff then
 * runs it again on whatever bytes it is applied to, keeping those bytes when no correction
 * results.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Talrolor.ERechnung.Kern;

namespace Talrolor.ERechnung.Reparatur.Strategien
{
    [Strategiefamilie("KodierungKorrigieren")]
    public sealed class KodierungKorrigieren : IStrategie
    {
        private static readonly string[] Utf8Aliase =
            { "utf8", "utf-8", "unicode-1-1-utf-8", "unicode-2-0-utf-8", "x-unicode20utf8" };

        /// <summary>
        /// Anchored at the start of the input. It allows an optional byte order mark, either as
        /// U+FEFF or as the three characters the UTF-8 mark becomes when read as Latin-1. Then it
        /// matches the declaration up to the encoding value. Group 2 is the name between the
        /// quotes.
        /// </summary>
        private static readonly Regex RxDeklaration =
            new Regex(@"^((?:ï»¿|\uFEFF)?[ \t\r\n]*<\?xml[^>]*?[ \t\r\n]encoding[ \t\r\n]*=[ \t\r\n]*[""'])([^""']*)([""'])",
                      RegexOptions.CultureInvariant);

        public Vorschlag Plane(Kontext kx, Befund befund, Katalogeintrag eintrag)
        {
            var (neu, beschreibung) = Korrigiere(kx.Bytes);
            // A null result becomes an explicit refusal: the declaration is missing, the name is
            // unknown, decoding failed, or nothing needs changing.
            if (neu == null)
                return Vorschlag.Nicht(befund, eintrag, "Die Kodierung der Datei lässt sich nicht sicher bestimmen.");
            return Vorschlag.Aus(befund, eintrag, beschreibung,
                new[] { Eingriff.AufRohbytes(beschreibung, b => Korrigiere(b).Item1 ?? b) }, null, null, null);
        }

        /// <summary>Liefert die korrigierten Bytes und eine Beschreibung.</summary>
        public static (byte[] Bytes, string Beschreibung) Korrigiere(byte[] bytes)
        {
            // UTF-16 am Bytekennzeichen erkennen.
            if (bytes.Length >= 2)
            {
                // FF FE selects little-endian and FE FF big-endian. Both decoders throw on invalid
                // data, and decoding starts after the two mark bytes.
                if (bytes[0] == 0xFF && bytes[1] == 0xFE || bytes[0] == 0xFE && bytes[1] == 0xFF)
                {
                    var enc = bytes[0] == 0xFF ? (Encoding)new UnicodeEncoding(false, false, true)
                                               : new UnicodeEncoding(true, false, true);
                    string text = Dekodiere(enc, bytes, 2);
                    if (text == null) return (null, "");
                    return (Utf8(SetzeDeklaration(text, true)), "Von UTF-16 nach UTF-8 umkodiert.");
                }
            }

            // Code page 28591 turns each byte into exactly one character, so character indexes in
            // this head equal byte offsets, which the splice below relies on. Only the first 200
            // bytes are searched.
            string kopf = Encoding.GetEncoding(28591).GetString(bytes, 0, Math.Min(bytes.Length, 200));
            var treffer = RxDeklaration.Match(kopf);
            if (!treffer.Success) return (null, "");
            string benannt = treffer.Groups[2].Value.Trim().ToLowerInvariant();

            if (Utf8Aliase.Contains(benannt) || benannt == "")
            {
                // UTF-8 ist bereits richtig erkannt, nur der Name in der Deklaration stimmt nicht.
                if (Dekodiere(new UTF8Encoding(false, true), bytes, 0) == null) return (null, "");
                // The whole file must first decode as strict UTF-8. Only the exact spelling
                // "UTF-8" is left alone, so "utf-8" is still rewritten.
                if (treffer.Groups[2].Value == "UTF-8") return (null, "");  // bereits richtig benannt
                int pos = treffer.Groups[2].Index, len = treffer.Groups[2].Length;
                // The raw name is replaced in place. For encoding="utf8" the length is 4, so the
                // new array is one byte longer and everything after the name shifts by one.
                var neu = new byte[bytes.Length - len + 5];
                Buffer.BlockCopy(bytes, 0, neu, 0, pos);
                Encoding.ASCII.GetBytes("UTF-8", 0, 5, neu, pos);
                Buffer.BlockCopy(bytes, pos + len, neu, pos + 5, bytes.Length - pos - len);
                return (neu, "Kodierung in der XML-Deklaration auf UTF-8 korrigiert.");
            }

            Encoding original;
            switch (benannt)
            {
                case "iso-8859-1": case "iso_8859-1": case "latin1": case "latin-1": case "iso8859-1":
                    // Exception fallbacks make undecodable bytes throw, and Dekodiere turns that
                    // into null.
                    original = Encoding.GetEncoding(28591, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback); break;
                case "iso8859-15": case "latin9": case "iso-8859-15":
                    original = Encoding.GetEncoding(28605, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback); break;
                case "cp1252": case "windows-1252":
                    original = Encoding.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback); break;
                default: return (null, "");
            }
            // Enthält die Datei bereits gültiges UTF-8 mit Nicht-ASCII-Zeichen, unterbleibt die Umkodierung.
            if (bytes.Any(b => b >= 0x80) && Dekodiere(new UTF8Encoding(false, true), bytes, 0) != null) return (null, "");
            string inhalt = Dekodiere(original, bytes, 0);
            // U+0080 to U+009F are C1 control characters; under Latin-1 they come from bytes 0x80
            // to 0x9F. Any of them stops the conversion.
            if (inhalt == null || inhalt.Any(c => c >= 0x80 && c <= 0x9F)) return (null, "");
            return (Utf8(SetzeDeklaration(inhalt, false)), "Von " + treffer.Groups[2].Value.Trim() + " nach UTF-8 umkodiert.");
        }

        private static string Dekodiere(Encoding enc, byte[] b, int start)
        {
            // Returns null instead of throwing when strict decoding fails, so each caller can
            // answer with no correction.
            try { return enc.GetString(b, start, b.Length - start); }
            catch (DecoderFallbackException) { return null; }
        }

        private static string SetzeDeklaration(string text, bool ohneBom)
        {
            // Only the UTF-16 path strips a leading U+FEFF. Without a declaration match the text
            // comes back unchanged but is still re-encoded.
            if (ohneBom && text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
            var treffer = RxDeklaration.Match(text);
            if (!treffer.Success) return text;
            return text.Substring(0, treffer.Groups[2].Index) + "UTF-8"
                 + text.Substring(treffer.Groups[2].Index + treffer.Groups[2].Length);
        }

        private static byte[] Utf8(string text)
        {
            // UTF8Encoding(false) writes no byte order mark.
            return new UTF8Encoding(false).GetBytes(text);
        }
    }
}
