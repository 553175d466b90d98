/*
 * Defines the in-memory PDF object model: null, booleans, names, byte strings, numbers,
 * references, arrays, dictionaries and streams, all under a common base type. Most of them are
 * immutable once built. Numbers record whether they are integers, and small integers are shared.
 * Dictionaries look up keys by ordinal comparison. A stream holds a range of its source bytes
 * instead of a copy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Talrolor.ERechnung.Kern.Pdf
{
    internal abstract class PdfObjekt
    {
    }

    internal sealed class PdfNull : PdfObjekt
    {
        /// <summary>
        /// The single shared PdfNull instance.
        /// </summary>
        public static readonly PdfNull Instanz = new PdfNull();
    }

    internal sealed class PdfBool : PdfObjekt
    {
        public bool Wert { get; private set; }
        public PdfBool(bool wert) { Wert = wert; }
    }

    internal sealed class PdfName : PdfObjekt
    {
        public string Name { get; private set; }
        public PdfName(string name) { Name = name; }
    }

    internal sealed class PdfString : PdfObjekt
    {
        public byte[] Bytes { get; private set; }
        public PdfString(byte[] bytes) { Bytes = bytes; }
    }

    internal sealed class PdfZahl : PdfObjekt
    {
        public double Wert { get; private set; }
        public bool IstGanz { get; private set; }

        public PdfZahl(double wert, bool istGanz)
        {
            Wert = wert; IstGanz = istGanz;
        }

        public string Text
        {
            get
            {
                if (!IstGanz) return Wert.ToString("R", CultureInfo.InvariantCulture);
                // Integers are written without a decimal point, truncated to long.
                return ((long)Wert).ToString(CultureInfo.InvariantCulture);
            }
        }

        // Die kleinen Zahlen sind geteilt und unveränderlich.
        private static readonly PdfZahl[] Klein = new PdfZahl[1024];
        public static PdfZahl Ganz(long wert)
        {
            // Values from 0 to 1023 are created on first request and then reused, so callers must
            // not count on getting a distinct instance.
            if (wert >= 0 && wert < Klein.Length)
            {
                PdfZahl z = Klein[wert];
                if (z == null) Klein[wert] = z = new PdfZahl(wert, true);
                return z;
            }
            return new PdfZahl(wert, true);
        }
    }

    internal sealed class PdfRef : PdfObjekt
    {
        public int Nr { get; private set; }
        public int Gen { get; private set; }
        public PdfRef(int nr, int gen) { Nr = nr; Gen = gen; }
    }

    internal sealed class PdfArray : PdfObjekt
    {
        public List<PdfObjekt> Elemente { get; private set; }
        public PdfArray() { Elemente = new List<PdfObjekt>(); }
    }

    internal sealed class PdfDict : PdfObjekt
    {
        public Dictionary<string, PdfObjekt> Felder { get; private set; }
        public PdfDict() { Felder = new Dictionary<string, PdfObjekt>(StringComparer.Ordinal); }

        /// <summary>
        /// Returns a C# null, not PdfNull.Instanz, when the key is absent.
        /// </summary>
        public PdfObjekt Hole(string schluessel)
        {
            PdfObjekt o;
            return Felder.TryGetValue(schluessel, out o) ? o : null;
        }
    }

    internal sealed class PdfStream : PdfObjekt
    {
        public PdfDict Dict { get; private set; }
        /// <summary>
        /// The stream keeps a reference to the whole source array and only records where its data
        /// lies in it.
        /// </summary>
        private readonly byte[] quelle;
        private readonly int start;
        private readonly int laenge;

        public byte[] Entpackt { get; set; }

        public PdfStream(PdfDict dict, byte[] quelle, int start, int laenge)
        {
            Dict = dict; this.quelle = quelle; this.start = start; this.laenge = laenge;
        }

        /// <summary>
        /// Every call copies the range into a new array, so changes to the result do not reach the
        /// source.
        /// </summary>
        public byte[] Roh()
        {
            byte[] b = new byte[laenge];
            Buffer.BlockCopy(quelle, start, b, 0, laenge);
            return b;
        }
    }
}
