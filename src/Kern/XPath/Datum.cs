/*
 * Represents an xs:date as year, month, day and an optional zone offset in minutes. Lies validates
 * text strictly and builds the value, Tagesnummer maps the calendar date to a continuous day
 * count, and Zeitpunkt turns that into minutes shifted by the zone. Vergleiche orders two dates by
 * those minutes, and ToString writes the lexical form back.
 */
using System;
using System.Globalization;
using System.Text;

namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>
    /// Datumswert mit optionaler Zeitzone, so wie er in XML-Schema
    /// <c>xs:date</c> vorkommt: <c>JJJJ-MM-TT</c> gefolgt von <c>Z</c> oder
    /// <c>+HH:MM</c>. Fehlt die Zone, gilt die Standardzone des Kontexts —
    /// die Regel von XPath 2.0, Anhang C.
    /// </summary>
    internal readonly struct Datum : IEquatable<Datum>
    {
        public int Jahr { get; }
        public int Monat { get; }
        public int Tag { get; }
        /// <summary>Zone in Minuten; <see langword="null"/> = ohne Zone.</summary>
        public int? Zone { get; }

        public Datum(int jahr, int monat, int tag, int? zone)
        {
            Jahr = jahr; Monat = monat; Tag = tag; Zone = zone;
        }

        public static bool IstSchaltjahr(int j)
        {
            return j % 4 == 0 && j % 100 != 0 || j % 400 == 0;
        }

        public static int TageImMonat(int j, int m)
        {
            switch (m)
            {
                case 2: return IstSchaltjahr(j) ? 29 : 28;
                case 4: case 6: case 9: case 11: return 30;
                default: return 31;
            }
        }

        /// <summary>
        /// Prüft streng nach dem Schemaformat: mindestens vierstellige
        /// Jahreszahl, zweistellige Monate und Tage, Zone als
        /// <c>Z</c> oder <c>±HH:MM</c>. Kalenderprüfung erfolgt hier.
        /// </summary>
        /// <returns><c>false</c> wenn der Wert ungültig ist.</returns>
        public static bool Lies(string s, out Datum datum)
        {
            datum = default;
            int i = 0;
            bool negativ = false;
            // A leading minus marks a negative year; a plus sign before the year is rejected.
            if (i < s.Length && s[i] == '-') { negativ = true; i++; }
            int anfang = i;
            while (i < s.Length && s[i] >= '0' && s[i] <= '9') i++;
            int stellen = i - anfang;
            // The year needs 4 to 9 digits, and a leading zero is allowed only with exactly four,
            // so 0044 passes while 00044 fails; nine digits keep int.Parse within int range.
            if (stellen < 4 || stellen > 9 || (stellen > 4 && s[anfang] == '0')) return false;
            int j = int.Parse(s.Substring(anfang, stellen), CultureInfo.InvariantCulture);
            if (negativ) j = -j;

            if (!Zweistellig(s, ref i, '-', out int m) || !Zweistellig(s, ref i, '-', out int t)) return false;
            // The day limit depends on month and leap year, so 2023-02-29 fails while 2024-02-29
            // passes.
            if (m < 1 || m > 12 || t < 1 || t > TageImMonat(j, m)) return false;

            int? zone = null;
            if (i < s.Length)
            {
                // Z is accepted only as the last character; anything else must be exactly six
                // characters: sign, two digits, colon, two digits.
                if (s[i] == 'Z' && i == s.Length - 1) zone = 0;
                else if ((s[i] == '+' || s[i] == '-')
                    && s.Length - i == 6 && s[i + 3] == ':'
                    && Ziffern(s, i + 1, 2, out int sh) && Ziffern(s, i + 4, 2, out int sm))
                {
                    if (sh > 14 || sm > 59) return false;
                    // Offsets are stored in signed minutes, e.g. -05:30 gives -(5*60+30) = -330.
                    zone = (s[i] == '-' ? -1 : 1) * (sh * 60 + sm);
                }
                else return false;
            }
            datum = new Datum(j, m, t, zone);
            return true;
        }

        private static bool Zweistellig(string s, ref int i, char vorher, out int wert)
        {
            wert = 0;
            if (i + 3 > s.Length || s[i] != vorher || !Ziffern(s, i + 1, 2, out wert)) return false;
            i += 3;
            return true;
        }

        private static bool Ziffern(string s, int von, int anzahl, out int wert)
        {
            wert = 0;
            if (von + anzahl > s.Length) return false;
            for (int i = von; i < von + anzahl; i++)
            {
                char c = s[i];
                if (c < '0' || c > '9') return false;
                wert = wert * 10 + (c - '0');
            }
            return true;
        }

        /// <summary>Tagesnummer nach greg. Kalender (für Vergleiche).</summary>
        public long Tagesnummer()
        {
            int j = Jahr, m = Monat;
            // January and February are counted as the end of the previous year, so the leap day
            // becomes the last day of a shifted year. era counts 400-year blocks of 146097 days,
            // rounding down for negative years.
            long a = j - (m <= 2 ? 1 : 0);
            long era = (a >= 0 ? a : a - 399) / 400;
            long yoe = a - era * 400;
            // doy counts days from 1 March. Tracing 2000-03-01: a=2000, era 5, yoe 0, doy 0, doe
            // 0, result 5*146097-719468 = 11017.
            long doy = (153 * ((m + 9) % 12) + 2) / 5 + Tag - 1;
            long doe = yoe * 365 + yoe / 4 - yoe / 100 + doy;
            return era * 146097 + doe - 719468;
        }

        /// <summary>Normierter Zeitpunkt in Minuten; ohne Zone mit Standardzone.</summary>
        public long Zeitpunkt(int impliziteZone)
        {
            // Subtracting the offset puts all dates on one timeline: 2024-01-01+01:00 lies 60
            // minutes before 2024-01-01Z. A date without a zone uses impliziteZone instead.
            return Tagesnummer() * 1440 - (Zone ?? impliziteZone);
        }

        public int Vergleiche(Datum b, int impliziteZone)
        {
            return Zeitpunkt(impliziteZone).CompareTo(b.Zeitpunkt(impliziteZone));
        }

        /// <summary>
        /// Equality compares fields, not instants: a zoneless date and the same date carrying a
        /// zone equal to the implicit one give 0 in Vergleiche yet are not Equal.
        /// </summary>
        public bool Equals(Datum o) => Jahr == o.Jahr && Monat == o.Monat && Tag == o.Tag && Zone == o.Zone;
        public override bool Equals(object obj) => obj is Datum d && Equals(d);
        public override int GetHashCode() => Jahr * 400 + Monat * 32 + Tag ^ (Zone ?? 9999);

        public override string ToString()
        {
            var sb = new StringBuilder();
            // The sign is written first and the magnitude is padded to four digits, so -44 prints
            // as -0044.
            if (Jahr < 0) sb.Append('-');
            sb.Append(Math.Abs(Jahr).ToString("0000", CultureInfo.InvariantCulture))
              .Append('-').Append(Monat.ToString("00", CultureInfo.InvariantCulture))
              .Append('-').Append(Tag.ToString("00", CultureInfo.InvariantCulture));
            if (Zone is int z)
            {
                // Offset 0 always prints as Z, so +00:00 read by Lies comes back as Z; 330 prints
                // as +05:30.
                if (z == 0) sb.Append('Z');
                else
                {
                    sb.Append(z < 0 ? '-' : '+');
                    z = Math.Abs(z);
                    sb.Append((z / 60).ToString("00", CultureInfo.InvariantCulture)).Append(':')
                      .Append((z % 60).ToString("00", CultureInfo.InvariantCulture));
                }
            }
            return sb.ToString();
        }
    }
}
