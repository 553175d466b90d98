/*
 * Holds exact decimals as a BigInteger mantissa and an int scale, the value being Mantisse ×
 * 10^−Skala, so 12.34 is (1234, 2) and 1200 may be (12, −2). Addition, subtraction, remainder and
 * comparison align both scales through Angleichen, multiplication adds scales, and Teile divides
 * with rounding. Parsing, printing and conversion to and from double complete the type, and
 * DynamischerFehler carries an error code with its text.
 */
using System;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>
    /// Dezimalzahl, so wie sie in nicht typisierten XPath-Sequenzen
    /// vorkommt: beliebig große Ganzzahlteile und beliebig viele
    /// Nachkommastellen; Divisionen rechnen mit mindestens 18 Stellen.
    /// Ziffernfolgen wie <c>4711.00000001</c> überleben ein Auslesen
    /// vollständig. Der Binärwert <c>double</c> entsteht erst beim
    /// ausdrücklichen Caste nach <c>xs:double</c> — vorher wäre jede
    /// Mehrwertsteuergleichung wertlos.
    /// </summary>
    internal readonly struct Dezimal : IComparable<Dezimal>, IEquatable<Dezimal>
    {
        /// <summary>
        /// Divisionsstellen has three roles: the minimum fractional digits of Teile, the chunk of
        /// digits Lies buffers in a long, and the length up to which LiesGanzzahl uses long.Parse.
        /// 18 digits always fit a long.
        /// </summary>
        public const int Divisionsstellen = 18;

        public BigInteger Mantisse { get; }
        public int Skala { get; }

        public Dezimal(BigInteger mantisse, int skala)
        {
            Mantisse = mantisse; Skala = skala;
        }

        /// <summary>Der Wert 0.</summary>
        public static readonly Dezimal Null = new Dezimal(BigInteger.Zero, 0);
        public static Dezimal Ganz(BigInteger wert) => new Dezimal(wert, 0);

        public int Vorzeichen => Mantisse.Sign;
        public bool IstNull => Mantisse.IsZero;

        /// <summary>Vorberechnete Zehnerpotenzen 10^0 bis 10^79.</summary>
        private static readonly BigInteger[] Potenzen = BaueZehnerpotenzen(80);
        private static BigInteger[] BaueZehnerpotenzen(int n)
        {
            var p = new BigInteger[n];
            p[0] = 1;
            for (int i = 1; i < n; i++) p[i] = p[i - 1] * 10;
            return p;
        }
        /// <summary>
        /// Exponents below 80 come from the table and larger ones are computed. Callers pass only
        /// non-negative exponents; a negative one would index outside the table.
        /// </summary>
        public static BigInteger Zehn(int exponent)
        {
            return exponent < Potenzen.Length ? Potenzen[exponent] : BigInteger.Pow(10, exponent);
        }

        /// <summary>Gleitet die Nullen am Ende zur Skala.</summary>
        public Dezimal Normalisiert()
        {
            // Zero returns Null with scale 0; otherwise trailing zeros are divided out one at a
            // time, e.g. (4500, 3) becomes (45, 1) and (1200, 0) becomes (12, −2).
            if (Mantisse.IsZero) return Null;
            BigInteger m = Mantisse;
            int s = Skala;
            BigInteger r;
            while (true)
            {
                BigInteger q = BigInteger.DivRem(m, 10, out r);
                if (!r.IsZero) break;
                m = q;
                s--;
            }
            return s == Skala ? this : new Dezimal(m, s);
        }
        public bool IstGanzzahlig => Normalisiert().Skala <= 0;

        /// <summary>Gleicht beide auf die größere Skala an.</summary>
        private static void Angleichen(Dezimal a, Dezimal b, out BigInteger am, out BigInteger bm, out int skala)
        {
            // Scales up the operand with fewer fractional digits, e.g. 1.5 (15,1) and 2.25 (225,2)
            // give skala 2, am 150, bm 225; neither value changes.
            skala = Math.Max(a.Skala, b.Skala);
            am = a.Skala == skala ? a.Mantisse : a.Mantisse * Zehn(skala - a.Skala);
            bm = b.Skala == skala ? b.Mantisse : b.Mantisse * Zehn(skala - b.Skala);
        }

        public static Dezimal operator +(Dezimal a, Dezimal b)
        {
            Angleichen(a, b, out var am, out var bm, out int skala);
            return new Dezimal(am + bm, skala);
        }
        public static Dezimal operator -(Dezimal a, Dezimal b)
        {
            Angleichen(a, b, out var am, out var bm, out int skala);
            return new Dezimal(am - bm, skala);
        }
        public static Dezimal operator -(Dezimal a) => new Dezimal(-a.Mantisse, a.Skala);
        public static Dezimal operator *(Dezimal a, Dezimal b)
        {
            // Needs no alignment: 1.5 × 0.2 = (15,1)×(2,1) = (30,2), printed as 0.30.
            return new Dezimal(a.Mantisse * b.Mantisse, a.Skala + b.Skala);
        }

        /// <summary>
        /// Division mit mindestens 18 Nachkommastellen, gerundet auf die
        /// nächstgelegene letzte Stelle.
        /// </summary>
        public static Dezimal Teile(Dezimal a, Dezimal b)
        {
            // The result keeps at least 18 fractional digits, or 18 more than the dividend's scale
            // exceeds the divisor's. The numerator is scaled so that integer division lands
            // exactly on that scale.
            int skala = Math.Max(Divisionsstellen, a.Skala - b.Skala + Divisionsstellen);
            BigInteger zaehler = a.Mantisse * Zehn(skala + b.Skala - a.Skala);
            BigInteger q = BigInteger.DivRem(zaehler, b.Mantisse, out var rest);
            // Truncation runs toward zero, so a remainder above half the divisor moves the
            // quotient one step away from zero; an exact half stays truncated. 2/3 gives 666…666
            // with rest 2, and 4 > 3 turns the last digit into 7. A zero divisor makes DivRem
            // throw DivideByZeroException.
            if (!rest.IsZero && BigInteger.Abs(rest) * 2 > BigInteger.Abs(b.Mantisse))
                q += (zaehler.Sign == b.Mantisse.Sign) ? BigInteger.One : BigInteger.MinusOne;
            return new Dezimal(q, skala);
        }

        /// <summary>Abschneidende Ganzzahldivision.</summary>
        public static BigInteger GanzzahligTeilen(Dezimal a, Dezimal b)
        {
            // Scales either divisor or dividend to a common scale, then truncates toward zero: 7.5
            // div 2 has d = −1 and gives 75 / 20 = 3.
            int d = b.Skala - a.Skala;
            return d < 0
                ? BigInteger.Divide(a.Mantisse, b.Mantisse * Zehn(-d))
                : BigInteger.Divide(a.Mantisse * Zehn(d), b.Mantisse);
        }

        /// <summary>Rest mit dem Vorzeichen des Dividenden.</summary>
        public static Dezimal Rest(Dezimal a, Dezimal b)
        {
            Angleichen(a, b, out var am, out var bm, out int skala);
            // The remainder keeps the dividend's sign: −7.5 mod 2 aligns to −75 and 20 and gives
            // (−15, 1) = −1.5.
            return new Dezimal(BigInteger.Remainder(am, bm), skala);
        }

        // Abgeschnitten: Richtung null; Abgerundet: wie floor().
        public BigInteger Abgeschnitten()
        {
            // Truncates toward zero, so −2.5 gives −2; a non-positive scale multiplies the zeros
            // back in.
            return Skala > 0
                ? BigInteger.Divide(Mantisse, Zehn(Skala))
                : Mantisse * Zehn(-Skala);
        }
        public BigInteger Abgerundet()
        {
            if (Skala <= 0) return Mantisse * Zehn(-Skala);
            BigInteger q, r;
            q = BigInteger.DivRem(Mantisse, Zehn(Skala), out r);
            // Truncation moved negative non-integers up, so a negative remainder steps down one:
            // −2.5 gives q −2, r −5, result −3.
            return r.Sign < 0 ? q - 1 : q;
        }

        public int CompareTo(Dezimal other)
        {
            if (Mantisse.Sign != other.Mantisse.Sign) return Mantisse.Sign.CompareTo(other.Mantisse.Sign);
            Angleichen(this, other, out var am, out var bm, out int _);
            return am.CompareTo(bm);
        }
        /// <summary>
        /// Equality is numeric, so 1.0 equals 1.00; GetHashCode therefore hashes the normalised
        /// form so equal values share a hash.
        /// </summary>
        public bool Equals(Dezimal other) => CompareTo(other) == 0;
        public override bool Equals(object obj) => obj is Dezimal d && Equals(d);
        public override int GetHashCode() => Normalisiert().Mantisse.GetHashCode() ^ Normalisiert().Skala;

        /// <summary>Schreibt das in XPath gültige, aber nie in Exponenten verfallende Literal.</summary>
        public override string ToString()
        {
            string ziffern = BigInteger.Abs(Mantisse).ToString(CultureInfo.InvariantCulture);
            var sb = new StringBuilder();
            if (Mantisse.Sign < 0) sb.Append('-');
            // A non-positive scale prints the digits plus −Skala zeros, so (12,−2) is 1200. A
            // positive scale inserts the point, so (12345,2) is 123.45, or pads with leading
            // zeros, so (5,3) is 0.005.
            if (Skala <= 0)
            {
                sb.Append(ziffern);
                if (!Mantisse.IsZero) sb.Append('0', -Skala);
            }
            else if (ziffern.Length > Skala)
                sb.Append(ziffern, 0, ziffern.Length - Skala).Append('.').Append(ziffern, ziffern.Length - Skala, Skala);
            else
                sb.Append("0.").Append('0', Skala - ziffern.Length).Append(ziffern);
            return sb.ToString();
        }

        /// <summary>
        /// Liest einen Text im lexikalischen Format von <c>xs:decimal</c>.
        /// </summary>
        /// <returns><c>false</c> wenn der Text kein gültiger Wert ist.</returns>
        public static bool Lies(string s, out Dezimal wert)
        {
            wert = Null;
            int i = 0, n = s.Length;
            bool negativ = false;
            // Accepts an optional sign, digits and at most one point, so 5. and .5 pass. An empty
            // text, a lone sign or point, a second point, spaces or an exponent fail.
            if (i < n && (s[i] == '+' || s[i] == '-')) { negativ = s[i] == '-'; i++; }
            int ganz = 0, nachkomma = 0;
            bool ausNachkomma = false;
            BigInteger mantisse = BigInteger.Zero;
            long puffer = 0L;
            int puffer_k = 0;
            for (; i < n; i++)
            {
                char c = s[i];
                if (c >= '0' && c <= '9')
                {
                    // ganz counts every digit on both sides of the point, nachkomma only those
                    // after it, which becomes the scale: −12.50 gives (−1250, 2).
                    ganz++;
                    if (ausNachkomma) nachkomma++;
                    puffer = puffer * 10 + (c - '0');
                    // Digits collect in a long and are folded into the BigInteger every 18 digits,
                    // so BigInteger arithmetic runs once per chunk; the remainder is folded in
                    // after the loop.
                    if (++puffer_k == Divisionsstellen)
                    {
                        mantisse = mantisse * Zehn(Divisionsstellen) + new BigInteger(puffer);
                        puffer = 0L;
                        puffer_k = 0;
                    }
                }
                else if (c == '.' && !ausNachkomma) ausNachkomma = true;
                else return false;
            }
            if (ganz == 0) return false;
            mantisse = mantisse * Zehn(puffer_k) + new BigInteger(puffer);
            wert = new Dezimal(negativ ? -mantisse : mantisse, nachkomma);
            return true;
        }

        /// <summary>Liest einen Text im lexikalischen Format von <c>xs:integer</c>.</summary>
        public static bool LiesGanzzahl(string s, out BigInteger wert)
        {
            wert = BigInteger.Zero;
            int i = 0;
            if (s.Length > 0 && (s[0] == '+' || s[0] == '-')) i = 1;
            if (i == s.Length) return false;
            for (int k = i; k < s.Length; k++)
                if (s[k] < '0' || s[k] > '9') return false;
            // Up to 18 digits fit a long; longer texts go through BigInteger.Parse. The sign is
            // applied afterwards from the first character.
            wert = s.Length - i <= Divisionsstellen
                ? new BigInteger(long.Parse(s.Substring(i), CultureInfo.InvariantCulture))
                : BigInteger.Parse(s.Substring(i), CultureInfo.InvariantCulture);
            if (s[0] == '-') wert = -wert;
            return true;
        }

        /// <summary>
        /// Wandelt einen endlichen <c>double</c> exakt in eine Dezimalzahl um.
        /// </summary>
        public static Dezimal AusDouble(double d)
        {
            if (double.IsNaN(d) || double.IsInfinity(d)) throw new ArgumentOutOfRangeException("d");
            if (d == 0.0) return Null;
            // Splits the IEEE 754 bit pattern into the sign bit, 11 exponent bits and 52 fraction
            // bits.
            ulong bits = unchecked((ulong)BitConverter.DoubleToInt64Bits(d));
            bool negativ = bits >= 0x8000000000000000UL;
            int exp = (int)((bits >> 52) & 0x7FFUL);
            long mant = (long)(bits & 0xFFFFFFFFFFFFFUL);
            // A zero exponent field (subnormal) is read as exponent 1 without the hidden bit;
            // normal numbers add it. Subtracting 1075 (bias 1023 plus 52 fraction bits) then makes
            // the value exactly mant × 2^exp.
            if (exp == 0) exp = 1;
            else mant |= 1L << 52;
            exp -= 1075;
            // Trailing zero bits are dropped so no surplus decimal digits arise; the loop ends
            // because d is non-zero.
            while ((mant & 1L) == 0) { mant >>= 1; exp++; }
            var bi = new BigInteger(mant);
            Dezimal e;
            // A negative power of two is written exactly as mant × 5^k / 10^k. For 0.5, mant 2^52
            // with exp −53 shrinks to 1 and −1, giving (5, 1).
            if (exp >= 0) e = new Dezimal(bi << exp, 0);
            else e = new Dezimal(bi * BigInteger.Pow(5, -exp), -exp);
            if (negativ) e = -e;
            return e.Normalisiert();
        }

        /// <summary>Wandelt in den nächstgelegenen <c>double</c>-Wert um.</summary>
        public double ZuDouble()
        {
            if (Mantisse.IsZero) return 0.0;
            var abs = BigInteger.Abs(Mantisse);
            // Passes the sign, absolute numerator and denominator to Gleitkomma.AusBruch: 10^Skala
            // for a positive scale, otherwise denominator 1 with the numerator scaled up.
            if (Skala > 0) return Gleitkomma.AusBruch(Mantisse.Sign < 0, abs, Zehn(Skala));
            return Gleitkomma.AusBruch(Mantisse.Sign < 0, abs * Zehn(-Skala), BigInteger.One);
        }
    }

    /// <summary>
    /// Ein Fehler, der bei der Auswertung eines Ausdrucks geworfen wird,
    /// mit Fehlercode und Beschreibung.
    /// </summary>
    public sealed class DynamischerFehler : Exception
    {
        /// <summary>Fehlercode.</summary>
        public string Code { get; }

        /// <summary>Beschreibung der Fehlermeldung</summary>
        public string Text { get; }

        public DynamischerFehler(string code, string text)
            : base(code + ": " + text)
        {
            Code = code; Text = text;
        }
    }
}
