/*
 * Turns parsed PDF objects back into PDF syntax. Text serialises one object, and Felder returns
 * each dictionary entry as an escaped name paired with its value text. Both go through the
 * recursive Schreibe, which writes strings as hex and escapes names through Name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Talrolor.ERechnung.Kern.Pdf
{
    // Schreibt PDF-Objekte als Text für den Nachtrag.
    internal static class PdfSchreiber
    {
        /// <summary>
        /// Objects nested deeper than 32 levels cause PdfGrenzFehler while writing.
        /// </summary>
        private const int MaxTiefe = 32;

        public static IReadOnlyList<KeyValuePair<string, string>> Felder(PdfDict d)
        {
            List<KeyValuePair<string, string>> liste = new List<KeyValuePair<string, string>>();
            foreach (KeyValuePair<string, PdfObjekt> e in d.Felder)
            {
                StringBuilder sb = new StringBuilder();
                Schreibe(e.Value, sb, 0);
                liste.Add(new KeyValuePair<string, string>(Name(e.Key), sb.ToString()));
            }
            return liste;
        }

        public static string Text(PdfObjekt o)
        {
            StringBuilder sb = new StringBuilder();
            Schreibe(o, sb, 0);
            return sb.ToString();
        }

        private static void Schreibe(PdfObjekt o, StringBuilder sb, int tiefe)
        {
            if (tiefe > MaxTiefe) throw new PdfGrenzFehler("zu tief verschachtelt");
            PdfBool b = o as PdfBool;
            if (b != null) { sb.Append(b.Wert ? "true" : "false"); return; }
            PdfZahl z = o as PdfZahl;
            // Reals get at most ten decimals and never an exponent, so 0.1 is written as "0.1" and
            // 1e-12 as "0".
            if (z != null) { sb.Append(z.IstGanz ? z.Text : z.Wert.ToString("0.##########", CultureInfo.InvariantCulture)); return; }
            PdfName n = o as PdfName;
            if (n != null) { sb.Append(Name(n.Name)); return; }
            PdfString s = o as PdfString;
            if (s != null) { sb.Append('<').Append(PdfFakten.Hex(s.Bytes)).Append('>'); return; }
            PdfRef r = o as PdfRef;
            if (r != null) { sb.Append(r.Nr).Append(' ').Append(r.Gen).Append(" R"); return; }
            PdfArray a = o as PdfArray;
            if (a != null)
            {
                sb.Append('[');
                for (int i = 0; i < a.Elemente.Count; i++)
                {
                    if (i > 0) sb.Append(' ');
                    Schreibe(a.Elemente[i], sb, tiefe + 1);
                }
                sb.Append(']');
                return;
            }
            PdfDict d = o as PdfDict;
            if (d != null)
            {
                sb.Append("<<");
                foreach (KeyValuePair<string, PdfObjekt> kv in d.Felder)
                {
                    // No separator is needed between entries, because every key starts with '/',
                    // which is a delimiter.
                    sb.Append(Name(kv.Key)).Append(' ');
                    Schreibe(kv.Value, sb, tiefe + 1);
                }
                sb.Append(">>");
                return;
            }
            // Any other object, including PdfNull and a null reference, is written as "null".
            sb.Append("null");
        }

        public static string Name(string name)
        {
            StringBuilder sb = new StringBuilder("/");
            foreach (char c in name)
            {
                // Printable ASCII outside the delimiters is kept; everything else becomes "#" plus
                // two hex digits of the low byte, so "A B" becomes "/A#20B".
                if (c > 32 && c < 127 && "#()<>[]{}/%".IndexOf(c) < 0) sb.Append(c);
                else sb.Append('#').Append(((int)c & 0xFF).ToString("X2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }
    }
}
