/*
 * Reads, formats and exactly converts xs:double values. Lies checks the text against an anchored
 * pattern, handles INF, -INF and NaN directly, and parses the rest with the invariant culture.
 * Text builds the canonical form from the shortest round-tripping digits that Ziffern finds.
 * AusBruch turns an exact fraction into the nearest double with integer arithmetic, using Bits for
 * bit lengths and Zweierpotenz for scaling.
 */
using System;
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;

namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>Hilfen für xs:double: Lesen, kanonische Schreibung, genaue Umrechnungen.</summary>
    internal static class Gleitkomma
    {
        /// <summary>
        /// The pattern accepts forms such as "1.", ".5" and "2E-3". Infinity is only "INF" or
        /// "-INF", so "+INF" fails.
        /// </summary>
        private static readonly Regex Lexikalisch = new Regex(
            @"^(?:[+-]?(?:[0-9]+(?:\.[0-9]*)?|\.[0-9]+)(?:[eE][+-]?[0-9]+)?|-?INF|NaN)$", RegexOptions.CultureInvariant);

        /// <summary>Der ganzzahlige Teil (zur Null hin abgeschnitten); d ist endlich.</summary>
        public static BigInteger Ganzzahl(double d) => new BigInteger(Math.Truncate(d));

        /// <summary>
        /// -0.0 == 0 holds, so only the set sign bit, read as a negative long, tells negative zero
        /// apart.
        /// </summary>
        public static bool IstNegativeNull(double d) => d == 0 && BitConverter.DoubleToInt64Bits(d) < 0;

        /// <summary>Liest die lexikalische Form von xs:double (ohne umgebenden Leerraum).</summary>
        public static bool Lies(string text, out double wert)
        {
            wert = 0;
            if (!Lexikalisch.IsMatch(text)) return false;
            switch (text)
            {
                case "INF": wert = double.PositiveInfinity; return true;
                case "-INF": wert = double.NegativeInfinity; return true;
                case "NaN": wert = double.NaN; return true;
            }
            bool negativ = text[0] == '-';
            // A value beyond the double range, such as "1e400", becomes an infinity carrying the
            // text's sign.
            try { wert = double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture); }
            catch (OverflowException) { wert = negativ ? double.NegativeInfinity : double.PositiveInfinity; }
            // Manche Laufzeiten lesen „-0“ als +0.
            if (wert == 0 && negativ) wert = -0.0;
            return true;
        }

        /// <summary>
        /// Die kanonische Zeichenkette (XPath 2.0 §17.1.2): für 1e-6 ≤ |d| &lt; 1e6 als Dezimalzahl
        /// ohne Exponent, sonst als Mantisse mit einer Vorkommastelle und „E“.
        /// </summary>
        public static string Text(double d)
        {
            if (double.IsNaN(d)) return "NaN";
            if (double.IsPositiveInfinity(d)) return "INF";
            if (double.IsNegativeInfinity(d)) return "-INF";
            if (d == 0) return IstNegativeNull(d) ? "-0" : "0";
            Ziffern(Math.Abs(d), out string ziffern, out int exponent);
            var sb = new StringBuilder();
            if (d < 0) sb.Append('-');
            double betrag = Math.Abs(d);
            // With ziffern "12345" and exponent 2 this yields "123.45". Digits "12" with exponent
            // -4 give "0.00012", and with exponent 3 give "1200".
            if (betrag >= 1e-6 && betrag < 1e6)
            {
                if (exponent < 0)
                    sb.Append("0.").Append('0', -exponent - 1).Append(ziffern);
                else if (ziffern.Length <= exponent + 1)
                    sb.Append(ziffern).Append('0', exponent + 1 - ziffern.Length);
                else
                    sb.Append(ziffern, 0, exponent + 1).Append('.').Append(ziffern, exponent + 1, ziffern.Length - exponent - 1);
            }
            else
            {
                // 1e7 gives digits "1" and exponent 7, and so "1.0E7".
                sb.Append(ziffern[0]).Append('.');
                sb.Append(ziffern.Length > 1 ? ziffern.Substring(1) : "0");
                sb.Append('E').Append(exponent.ToString(CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        /// <summary>Die kürzesten Ziffern (15 bis 17), die d &gt; 0 wiedergeben, ohne Nullen am Ende; d = z₁,z₂… · 10^exponent.</summary>
        private static void Ziffern(double d, out string ziffern, out int exponent)
        {
            string r = null;
            // Seventeen significant digits always round-trip, so r is set even when no shorter
            // form matches.
            for (int stellen = 15; stellen <= 17; stellen++)
            {
                r = d.ToString("E" + (stellen - 1), CultureInfo.InvariantCulture);
                if (double.TryParse(r, NumberStyles.Float, CultureInfo.InvariantCulture, out double zurueck) && zurueck == d) break;
            }
            int e = r.IndexOf('E');
            exponent = int.Parse(r.Substring(e + 1), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
            // The leading digit and the fraction digits are joined without the point.
            // "1.23450000000000E+002" gives "12345" and exponent 2.
            ziffern = (r[0] + r.Substring(2, e - 2)).TrimEnd('0');
        }

        /// <summary>Der Bruch zaehler/nenner (beide ≥ 0, nenner &gt; 0), korrekt gerundet (halbe zur geraden).</summary>
        public static double AusBruch(bool negativ, BigInteger zaehler, BigInteger nenner)
        {
            if (zaehler.IsZero) return negativ ? -0.0 : 0.0;
            // Quotient mit 55 oder 56 Bits, der Rest zählt als „klebriges“ Bit.
            int s = 55 - (Bits(zaehler) - Bits(nenner));
            var q = BigInteger.DivRem(s >= 0 ? zaehler << s : zaehler, s >= 0 ? nenner : nenner << -s, out BigInteger rest);
            // This is the binary exponent of the value's top bit. For 1/3 it is 55 - 1 - 56 = -2.
            int hoechstes = Bits(q) - 1 - s;
            double ergebnis;
            if (hoechstes > 1023) ergebnis = double.PositiveInfinity;
            else
            {
                // Wertigkeit des letzten behaltenen Bits: 53 Bits, bei subnormalen Zahlen weniger.
                int letztes = Math.Max(hoechstes - 52, -1074);
                // weg counts the dropped low bits of q: 2 for a normal result, more for a
                // subnormal one, so halb is always a whole number.
                int weg = letztes + s;
                var m = q >> weg;
                var abgeschnitten = q - (m << weg);
                var halb = BigInteger.One << (weg - 1);
                int c = abgeschnitten.CompareTo(halb);
                // Ties round to an even mantissa unless the division remainder shows the value
                // lies just above the tie.
                if (c > 0 || c == 0 && (!rest.IsZero || !m.IsEven)) m += 1;
                // m has at most 54 bits, so the conversion and the scaling by a power of two are
                // exact until the exponent range runs out.
                ergebnis = (double)m * Zweierpotenz(letztes);
            }
            return negativ ? -ergebnis : ergebnis;
        }

        /// <summary>
        /// ToByteArray is little-endian two's complement, so a top sign byte of zero is skipped.
        /// Zero yields 0 bits.
        /// </summary>
        private static int Bits(BigInteger n)
        {
            int bits = 0;
            byte[] b = n.ToByteArray();
            int hoch = b.Length - 1;
            while (hoch > 0 && b[hoch] == 0) hoch--;
            for (int x = b[hoch]; x != 0; x >>= 1) bits++;
            return hoch * 8 + bits;
        }

        /// <summary>2^k genau, für -1074 ≤ k ≤ 1023.</summary>
        private static double Zweierpotenz(int k)
            => BitConverter.Int64BitsToDouble(k >= -1022 ? (long)(k + 1023) << 52 : 1L << (k + 1074));
    }
}
