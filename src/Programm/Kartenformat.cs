/*
 * Turns decimal strings, amounts, dates and free text into German display form. Zahl parses the
 * text with a regex and rounds half up digit by digit on the string itself, so no floating-point
 * conversion is involved. Betrag, Abzug, Prozent, Menge and Dezimal build on Zahl and fall back to
 * the sanitized raw text when the input is not a plain decimal. Sauber removes the control,
 * zero-width and direction characters listed in RxSteuer.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

using Talrolor.ERechnung.Kern.Hilfen;

namespace Talrolor.ERechnung.Programm;

/// <summary>Zahlen, Daten und Beträge — in einer Form für Menschen.</summary>
static class Kartenformat
{
    /// <summary>
    /// The Unicode minus sign, not the ASCII hyphen.
    /// </summary>
    public const string Minus = "−";

    /// <summary>Der Leerwert für Zahlen.</summary>
    public const string Leer = "–";
    /// <summary>
    /// Optional sign, integer digits, optional point and fraction; IstDezimal also demands at least
    /// one digit, so "-" or "." alone are rejected.
    /// </summary>
    static readonly Regex RxDezimal =
        new Regex(@"\A([+-]?)([0-9]*)(?:\.([0-9]*))?\z", RegexOptions.CultureInvariant);
    static readonly Regex RxDatum =
        new Regex(@"^([0-9]{4})-([0-9]{2})-([0-9]{2})", RegexOptions.CultureInvariant);
    /// <summary>
    /// Covers bidi embeddings and isolates, zero-width and direction marks, line and paragraph
    /// separators, the Arabic letter mark, BOM, C1 controls, DEL, and C0 controls except tab, LF
    /// and CR.
    /// </summary>
    static readonly Regex RxSteuer = new Regex("[" +
        U("202A") + "-" + U("202E") + U("2066") + "-" + U("2069") + U("200B") + "-" + U("200F") +
        U("2028") + U("2029") + U("061C") + U("FEFF") + U("0080") + "-" + U("009F") +
        U("0000") + "-" + U("0008") + U("000B") + U("000C") + U("000E") + "-" + U("001F") + U("007F") + "]",
        RegexOptions.CultureInvariant);

    public static string U(string hex) => "\\u" + hex;

    public static string Sauber(string? s) => s == null ? "" : RxSteuer.Replace(s, "");

    // ------------------------------------------------------------------ Zahlen

    static bool IstDezimal(string v, out Match m)
    {
        m = RxDezimal.Match(v);
        return m.Success && (m.Groups[2].Value.Length > 0 || m.Groups[3].Value.Length > 0);
    }

    /// <summary>Eine Dezimalzahl deutsch geschrieben, auf höchstens <paramref name="max"/>
    /// Nachkommastellen gerundet; null, wenn der Wert keine Dezimalzahl ist.</summary>
    public static string? Zahl(string v, int min, int max)
    {
        if (!IstDezimal(v, out var m)) return null;

        bool minus = m.Groups[1].Value == "-";
        string ganz = m.Groups[2].Value.TrimStart('0');
        string frac = m.Groups[3].Success ? m.Groups[3].Value : "";
        if (frac.Length > max)
        {
            // Rounds half up on the first dropped digit: "1234.5678" with max 2 gives "1234.57",
            // and "9.995" carries through to "10.00".
            bool aufrunden = frac[max] >= '5';
            frac = frac.Substring(0, max);
            if (aufrunden)
            {
                var z = new StringBuilder(ganz + frac);
                int i = z.Length - 1;
                // The carry turns trailing nines into zeros; if every digit was nine, a leading 1
                // is inserted.
                while (i >= 0 && z[i] == '9') { z[i] = '0'; i--; }
                if (i >= 0) z[i] = (char)(z[i] + 1); else z.Insert(0, '1');
                string s = z.ToString();
                ganz = s.Substring(0, s.Length - max);
                frac = max > 0 ? s.Substring(s.Length - max) : "";
            }
        }
        // Trailing zeros go first, then min pads back, so "2.00" gives "2" with min 0 and "2,00"
        // with min 2.
        frac = frac.TrimEnd('0');
        if (frac.Length < min) frac = frac.PadRight(min, '0');
        if (ganz.Length == 0) ganz = "0";
        // A value that rounds to zero loses its sign, so "-0.001" with max 2 shows as "0,00" and
        // never as "−0,00".
        if ((ganz + frac).Trim('0').Length == 0) minus = false;

        var ziff = new StringBuilder();
        for (int i = 0; i < ganz.Length; i++)
        {
            // Inserts thousands dots counted from the right, so 1234567 becomes "1.234.567".
            if (i > 0 && (ganz.Length - i) % 3 == 0) ziff.Append('.');
            ziff.Append(ganz[i]);
        }
        return (minus ? Minus : "") + ziff + (frac.Length > 0 ? "," + frac : "");
    }

    /// <summary>Negativ nur, wenn der Wert nicht null ist; "-0" zählt nicht.</summary>
    public static bool IstNegativ(string? v)
        => v != null && IstDezimal(v, out _) && v[0] == '-' && !IstNull(v);

    public static bool IstNull(string? v)
        => v != null && IstDezimal(v, out _) && v.Trim('+', '-', '.', '0').Length == 0;

    public static string? Gegenzahl(string? v)
        => v != null && IstDezimal(v, out _) ? v[0] == '-' ? v.Substring(1) : "-" + v.TrimStart('+') : v;

    // ------------------------------------------------------------------ Beträge

    public static string Betrag(string? v, string? waehrung) =>
        v == null ? Leer
            : Zahl(v, 2, 6) is string z ? z + (waehrung != null ? " " + Waehrung(waehrung) : "")
            : Sauber(v);

    /// <summary>
    /// Shows the negated value, so a positive deduction reads as negative; a non-decimal is shown
    /// sanitized without a sign change.
    /// </summary>
    public static string Abzug(string? v, string? waehrung) =>
        v == null ? Leer
            : Zahl(Gegenzahl(v)!, 2, 6) is string z ? Betrag(Gegenzahl(v), waehrung)
            : Sauber(v);

    public static string Waehrung(string code) => code == "EUR" ? "€" : Sauber(code);

    public static string Datum(string? v)
    {
        if (v == null) return Leer;
        var m = RxDatum.Match(v);
        // Reformats a leading YYYY-MM-DD as DD.MM.YYYY and ignores whatever follows; any other
        // text is shown sanitized.
        return m.Success ? m.Groups[3].Value + "." + m.Groups[2].Value + "." + m.Groups[1].Value : Sauber(v);
    }

    public static string Dezimal(string? v, int max = 4) => v == null ? "" : Zahl(v, 0, max) ?? Sauber(v);

    /// <summary>
    /// Rates are shown with at most two decimals, so "19.00" gives "19 %".
    /// </summary>
    public static string Prozent(string? v) => v == null ? Leer : Dezimal(v, 2) + " %";

    public static string Menge(string? v) => v == null ? Leer : Dezimal(v, 6);
}
