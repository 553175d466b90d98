using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.RegularExpressions;
using Talrolor.ERechnung.Kern;

namespace Talrolor.ERechnung.Reparatur
{
    /// <summary>
    /// Erkennungsmerkmale des Kunden, geordnet von eindeutig nach schwach. Die
    /// USt-Id ist der stärkste Schlüssel, weil sie weder Name noch Schreibweise
    /// kennt; die Leitweg-Id ist nur innerhalb der öffentlichen Verwaltung
    /// vergeben; der Name ist der schwächste und gilt nur zusammen mit der
    /// Postleitzahl.
    /// </summary>
    public sealed class Kundenkennung
    {
        /// <summary>
        /// Keys are ordered from strongest to weakest: tax id, routing id, then name with postcode.
        /// </summary>
        public IReadOnlyList<string> Schluessel { get; }

        private Kundenkennung(IReadOnlyList<string> schluessel)
        {
            Schluessel = schluessel;
        }

        /// <returns>null, wenn kein Merkmal belastbar ist.</returns>
        public static Kundenkennung Aus(string ustId, string leitwegId, string name, string plz)
        {
            var schluessel = new List<string>();

            // Die USt-Id gibt es in Varianten mit und ohne Präfix, mit und
            // ohne Leerzeichen („DE 123 456 789"), daher hier vereinheitlicht.
            var ust = System.Text.RegularExpressions.Regex.Replace((ustId ?? "").ToUpperInvariant(), @"[^A-Z0-9]", "");
            // Fewer than four letters and digits after cleanup is too short to be a key; for
            // example "DE 123 456 789" becomes "DE123456789".
            if (ust.Length >= 4) schluessel.Add("ust:" + ust);

            var leitweg = System.Text.RegularExpressions.Regex.Replace((leitwegId ?? "").Trim().ToUpperInvariant(), @"\s+", "");
            // A routing id is only added when it matches the full pattern, so a free-form buyer
            // reference from BT-10 is dropped.
            if (IstLeitwegId(leitweg)) schluessel.Add("leitweg:" + leitweg);

            var nameSchluessel = Vereinheitliche(name);
            var plzSchluessel = System.Text.RegularExpressions.Regex.Replace((plz ?? "").ToUpperInvariant(), @"\s+", "");

            // Name and postcode count only as a pair; either one alone gives no key.
            if (nameSchluessel.Length > 0 && plzSchluessel.Length > 0)
                schluessel.Add("name:" + nameSchluessel + "|" + plzSchluessel);

            // Returns null rather than an empty object, so callers must check for null before
            // comparing keys.
            return schluessel.Count > 0 ? new Kundenkennung(schluessel) : null;
        }

        /// <summary>
        /// Aus einer eingelesenen Rechnung: die Angaben zum Käufer, also
        /// USt-Id (BT-48), Käuferreferenz (BT-10), Name (BT-44) und
        /// Postleitzahl (BT-53).
        /// </summary>
        public static Kundenkennung AusRechnung(XmlKarte karte)
        {
            // UBL is recognised by the root namespace prefix; everything else is read as CII.
            bool ubl = karte.Wurzel.Ns.StartsWith("urn:oasis:names:specification:ubl:", StringComparison.Ordinal);
            string Lies(string bt) => Nachtragen.Vorbelegung.Wert(karte, bt, null, ubl, null);
            return Aus(Lies("BT-48"), Lies("BT-10"), Lies("BT-44"), Lies("BT-53"));
        }

        /// <summary>Grobgliederung, wahlweise Feingliederung, dann zwei Prüfziffern.</summary>
        public static bool IstLeitwegId(string wert)
        {
            // Case and surrounding blanks are ignored here, but inner spaces are not, so callers
            // remove them beforehand.
            return wert != null && RxLeitweg.IsMatch(wert.Trim().ToUpperInvariant());
        }

        /// <summary>
        /// Example: "04011000-1234512345-06" is a coarse part, an optional fine part, then two
        /// check digits. The check digits are only matched as a pattern and are not verified.
        /// </summary>
        private static readonly Regex RxLeitweg = new Regex(
            @"^[0-9]{2,12}(-[0-9A-Z]{1,30})?-[0-9]{2}$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Kleinschreibung, Umlaute aufgelöst, Satzzeichen zu Leerstellen,
        /// Leerstellen zusammengefasst.
        /// </summary>
        private static string Vereinheitliche(string name)
        {
            // Umlauts are replaced before the letter filter so that "Müller" and "Mueller" give
            // the same key.
            var s = (name ?? "").Trim().ToLowerInvariant()
                .Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue").Replace("ß", "ss");
            var sb = new StringBuilder();
            // Anything that is not a letter or digit becomes a space, so "Stadt-Verwaltung" and
            // "Stadt Verwaltung" are equal after blanks are collapsed.
            foreach (var c in s) sb.Append(char.IsLetterOrDigit(c) ? c : ' ');
            return System.Text.RegularExpressions.Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
        }

        public override string ToString()
        {
            return string.Join(", ", Schluessel);
        }
    }
}
