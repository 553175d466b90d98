/*
 * Checks and normalises the input for fields to be filled in, chosen by field type. Pruefe passes
 * each input to one checker. Each checker trims or strips whitespace and rejects empty input with
 * a message. Otherwise it returns either the cleaned value in a fixed form (ISO date, uppercase
 * IBAN, decimal point, the list's spelling of a code) or an error text, wrapped in
 * Eingabeergebnis. The checkers share only static, read-only regexes and date formats, so they can
 * be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;

namespace Talrolor.ERechnung.Reparatur.Nachtragen
{
    /// <summary>Wie eine Eingabe geprüft wird. Die Namen sind die Wörter des Katalogs (<c>typ=</c>).</summary>
    public enum Feldtyp { Code, Datum, Element, Email, Iban, Text, Zahl }

    /// <summary>Das Ergebnis einer Prüfung: der bereinigte Wert, der eingetragen wird, oder die Meldung.</summary>
    public sealed class Eingabeergebnis
    {
        /// <summary>
        /// True exactly when the result came from Ok. Then Wert holds the cleaned value and Fehler
        /// is null; otherwise Wert is null and Fehler holds the message for the user.
        /// </summary>
        public bool Gueltig { get; }
        public string Wert { get; }
        public string Fehler { get; }

        private Eingabeergebnis(bool gueltig, string wert, string fehler)
        {
            Gueltig = gueltig; Wert = wert; Fehler = fehler;
        }

        public static Eingabeergebnis Ok(string wert) => new Eingabeergebnis(true, wert, null);

        public static Eingabeergebnis Falsch(string fehler) => new Eingabeergebnis(false, null, fehler);
    }

    /// <summary>Prüft und bereinigt die Eingaben der Nachtragefelder.</summary>
    public static class Eingabepruefung
    {
        /// <summary>
        /// Message for empty input in Pruefe's default case, in Zahl and in Code; Email, Datum and
        /// Iban use their own wording.
        /// </summary>
        private const string Leer = "Bitte trag einen Wert ein.";

        private static readonly Regex RxEmail = new Regex(
            @"^[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+(\.[A-Za-z0-9!#$%&'*+/=?^_`{|}~-]+)*@([A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?\.)+[A-Za-z]{2,}$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Two letters and two check digits, then 11 to 30 letters or digits, which gives 15 to 34
        /// characters in all. It is matched only after whitespace has been removed and letters
        /// uppercased.
        /// </summary>
        private static readonly Regex RxIban = new Regex(@"^[A-Z]{2}[0-9]{2}[A-Z0-9]{11,30}$", RegexOptions.CultureInvariant);
        private static readonly Regex RxZahl = new Regex(@"^-?[0-9]+(\.[0-9]+)?$", RegexOptions.CultureInvariant);
        /// <summary>
        /// German notation with dot-grouped thousands and a decimal comma, such as -1.234.567,89;
        /// only in this form are the dots dropped as separators.
        /// </summary>
        private static readonly Regex RxTausender = new Regex(@"^-?[0-9]{1,3}(\.[0-9]{3})+,[0-9]+$", RegexOptions.CultureInvariant);

        /// <summary>Angenommene Schreibweisen eines Datums: wie die Oberfläche (TT.MM.JJJJ), ISO und Format 102.</summary>
        private static readonly string[] Datumsformen = { "d.M.yyyy", "yyyy-MM-dd", "yyyyMMdd" };

        /// <summary>Eine E-Mail-Adresse, ohne Leerraum und ohne vorangestelltes <c>mailto:</c>.</summary>
        public static Eingabeergebnis Email(string eingabe)
        {
            string t = (eingabe ?? "").Trim();
            if (t.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase)) t = t.Substring(7).Trim();
            if (t.Length == 0) return Eingabeergebnis.Falsch("Bitte trag eine E-Mail-Adresse ein.");
            return RxEmail.IsMatch(t) && t.Length <= 254
                ? Eingabeergebnis.Ok(t)
                : Eingabeergebnis.Falsch("Das ist keine gültige E-Mail-Adresse.");
        }

        /// <summary>Ein Datum als ISO <c>JJJJ-MM-TT</c>.</summary>
        public static Eingabeergebnis Datum(string eingabe)
        {
            string t = (eingabe ?? "").Trim();
            if (t.Length == 0) return Eingabeergebnis.Falsch("Bitte trag ein Datum ein.");
            // Exact parsing with the invariant culture: 1.2.2024, 01.02.2024, 2024-02-01 and
            // 20240201 all become 2024-02-01. Two-digit years, surrounding text and impossible
            // dates such as 31.02.2024 fail.
            return DateTime.TryParseExact(t, Datumsformen, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
                ? Eingabeergebnis.Ok(d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))
                : Eingabeergebnis.Falsch("Bitte gib das Datum als TT.MM.JJJJ an, etwa 31.12.2024.");
        }

        /// <summary>
        /// Chooses the checker by field type; codes is used only for Code. Text, Element and any
        /// other value take the default case, where trimmed, non-empty text is accepted as it
        /// stands.
        /// </summary>
        public static Eingabeergebnis Pruefe(Feldtyp art, string eingabe, IReadOnlyCollection<string> codes)
        {
            switch (art)
            {
                case Feldtyp.Email: return Email(eingabe);
                case Feldtyp.Datum: return Datum(eingabe);
                case Feldtyp.Iban: return Iban(eingabe);
                case Feldtyp.Zahl: return Zahl(eingabe);
                case Feldtyp.Code: return Code(eingabe, codes);
                default:
                    string t = (eingabe ?? "").Trim();
                    return t.Length == 0 ? Eingabeergebnis.Falsch(Leer) : Eingabeergebnis.Ok(t);
            }
        }

        /// <summary>Eine IBAN ohne Leerraum, in Großbuchstaben, mit stimmender Prüfsumme (mod 97).</summary>
        private static Eingabeergebnis Iban(string eingabe)
        {
            // Every whitespace character is removed, not only spaces, so input grouped in blocks
            // of four passes; uppercasing lets lowercase input match the pattern.
            string t = new string((eingabe ?? "").Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
            if (t.Length == 0) return Eingabeergebnis.Falsch("Bitte trag eine IBAN ein.");
            if (!RxIban.IsMatch(t)) return Eingabeergebnis.Falsch("Eine IBAN beginnt mit dem Ländercode und zwei Prüfziffern, etwa DE12 3456 7890 1234 5678 90.");
            // Die ersten vier Zeichen ans Ende, Buchstaben als Zahlen (A = 10 … Z = 35): Rest 1 bei 97.
            string umgestellt = t.Substring(4) + t.Substring(0, 4);
            // Each letter becomes its two-digit number, D → 13 and E → 14, so a German IBAN ends
            // in 1314 followed by its check digits. BigInteger holds the result, which can be far
            // longer than a long.
            string ziffern = string.Concat(umgestellt.Select(c => char.IsDigit(c) ? c.ToString() : (c - 'A' + 10).ToString(CultureInfo.InvariantCulture)));
            return BigInteger.Parse(ziffern, CultureInfo.InvariantCulture) % 97 == 1
                ? Eingabeergebnis.Ok(t)
                : Eingabeergebnis.Falsch("Die Prüfziffern der IBAN stimmen nicht. Bitte vergleiche sie mit deinen Kontodaten.");
        }

        /// <summary>Eine Zahl mit Punkt als Dezimaltrenner; „12,50“ und „1.234,50“ werden umgeschrieben.</summary>
        private static Eingabeergebnis Zahl(string eingabe)
        {
            // Only space characters are removed, so "1 234,50" becomes "1234,50"; other whitespace
            // inside the text makes the check fail.
            string t = (eingabe ?? "").Trim().Replace(" ", "");
            if (t.Length == 0) return Eingabeergebnis.Falsch(Leer);
            // Traced: "1.234,50" matches, becomes "1234,50", then "1234.50". "12,50" does not
            // match and only has its comma replaced. "1.234" without a comma is left alone and
            // accepted as 1.234.
            if (RxTausender.IsMatch(t)) t = t.Replace(".", "");
            t = t.Replace(',', '.');
            // Accepted form: optional minus, digits, and at most one point followed by digits; a
            // leading plus sign or a trailing point fails.
            return RxZahl.IsMatch(t) ? Eingabeergebnis.Ok(t) : Eingabeergebnis.Falsch("Bitte gib eine Zahl an, etwa 12,50.");
        }

        /// <summary>Ein Code; gibt es eine Liste, muss er darin stehen (Groß- und Kleinschreibung gleich), und die Schreibweise der Liste gilt.</summary>
        private static Eingabeergebnis Code(string eingabe, IReadOnlyCollection<string> codes)
        {
            string t = (eingabe ?? "").Trim();
            if (t.Length == 0) return Eingabeergebnis.Falsch(Leer);
            // Without a list, any non-empty code is accepted as typed.
            if (codes == null || codes.Count == 0) return Eingabeergebnis.Ok(t);
            // Comparison ignores case but not inner whitespace. If several list entries differ
            // only in case, the first in the collection's order is returned.
            string treffer = codes.FirstOrDefault(c => string.Equals(c, t, StringComparison.OrdinalIgnoreCase));
            return treffer != null
                ? Eingabeergebnis.Ok(treffer)
                : Eingabeergebnis.Falsch("„" + t + "“ ist hier kein zulässiger Code.");
        }
    }
}
