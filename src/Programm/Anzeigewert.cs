/*
 * Formats raw invoice field values for German display. ISO dates, and compact eight-digit dates in
 * fields marked as dates, become dd.MM.yyyy. Dot-decimal numbers become de-DE grouped numbers that
 * keep their count of fraction digits, and any other value passes through unchanged. IstDatum
 * decides from a field's label or BT code whether it counts as a date. Roh yields a tooltip line
 * only when the shown text differs from the raw one.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Talrolor.ERechnung.Programm
{
    internal static class Anzeigewert
    {
        private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");
        /// <summary>
        /// Optional sign, digits and an optional dot fraction; exponents, commas and grouping
        /// separators do not match.
        /// </summary>
        private static readonly Regex RxZahl = new Regex(@"^\s*[+-]?\d+(\.\d+)?\s*$", RegexOptions.CultureInvariant);
        private static readonly Regex RxDatumIso = new Regex(@"^\s*(\d{4})-(\d{2})-(\d{2})\s*$", RegexOptions.CultureInvariant);
        private static readonly Regex RxDatum102 = new Regex(@"^\s*(\d{4})(\d{2})(\d{2})\s*$", RegexOptions.CultureInvariant);

        /// <summary>Zeigt Datumsangaben und Zahlen deutsch formatiert; alle anderen Werte
        /// bleiben unangetastet.</summary>
        public static string Format(string? roh, bool betragsartig = false, bool datumsartig = false)
        {
            if (roh == null) return null!;

            // The date check is skipped only for values marked as amounts and not as dates, so
            // plain fields still get ISO dates converted.
            if (datumsartig || !betragsartig)
            {
                var m = RxDatumIso.Match(roh);
                // The compact yyyyMMdd form is tried only for date fields, so an eight-digit value
                // elsewhere stays a number.
                if (!m.Success && datumsartig) m = RxDatum102.Match(roh);
                // Both patterns capture year, month and day, which are joined and parsed exactly;
                // an impossible date like 2024-02-30 fails here and is later returned unchanged,
                // because its dashes keep RxZahl from matching.
                if (m.Success && DateTime.TryParseExact(
                        m.Groups[1].Value + m.Groups[2].Value + m.Groups[3].Value,
                        "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt))
                    return dt.ToString("dd.MM.yyyy", De);
            }

            // Integers are formatted only when amount-like: "12" in a plain field stays "12",
            // while "12.5" becomes "12,5".
            if (RxZahl.IsMatch(roh) && (betragsartig || roh.Contains(".")))
            {
                if (decimal.TryParse(roh.Trim(), NumberStyles.Number,
                        CultureInfo.InvariantCulture, out decimal d))
                {
                    // Fraction digits are counted in the trimmed raw text: "1234.50" gives 2 and
                    // "1.234,50"; the amount "1000" gives N0 and "1.000".
                    int stellen = roh.Contains(".") ? roh.Trim().Length - roh.Trim().IndexOf('.') - 1 : 0;
                    return d.ToString("N" + stellen, De);
                }
            }
            return roh;
        }

        /// <summary>
        /// "datum" matches in any case, "Date" only with that exact casing; the listed BT codes
        /// count as dates whatever their label.
        /// </summary>
        public static bool IstDatum(string bt, string? bezeichnung) =>
            (bezeichnung != null && (bezeichnung.IndexOf("datum", StringComparison.OrdinalIgnoreCase) >= 0
                                     || bezeichnung.IndexOf("Date", StringComparison.Ordinal) >= 0))
            || bt == "BT-2" || bt == "BT-7" || bt == "BT-9" || bt == "BT-72" || bt == "BT-73"
            || bt == "BT-74" || bt == "BT-134" || bt == "BT-135";

        /// <summary>Tooltip-Zeile "In der Rechnung: roh → angezeigt", nur wenn beides abweicht.</summary>
        public static string Roh(string alt, string neu, string altAnzeige, string neuAnzeige) =>
            alt != altAnzeige || neu != neuAnzeige
                ? "In der Rechnung: " + (alt ?? "–") + " → " + (neu ?? "–")
                : null!;
    }
}
