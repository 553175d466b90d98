/*
 * Maps an XRechnung specification identifier of any version number to the matching 3.0 identifier.
 * Auf30 tests the input against the extension pattern first and the plain pattern second, both
 * case-insensitive. It returns the corresponding 3.0 constant, or null when neither pattern
 * matches.
 */
using System.Text.RegularExpressions;

namespace Talrolor.ERechnung.Reparatur
{
    public static class KatalogKennungen
    {
        public const string Cius30 = "urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0";
        public const string Extension30 =
            Cius30 + "#conformant#urn:xeinkauf.de:kosit:extension:xrechnung_3.0";

        public static string Auf30(string kennung)
        {
            if (kennung == null) throw new System.ArgumentNullException(nameof(kennung));
            if (RxExtension.IsMatch(kennung)) return Extension30;
            if (RxCius.IsMatch(kennung)) return Cius30;
            return null;
        }

        private static readonly Regex RxExtension = new Regex(
            @"^\s*urn:cen\.eu:en16931:2017[#:]compliant[#:]urn:(xoev-de:kosit:standard|xeinkauf\.de:kosit)[:]xrechnung_[0-9]+\.[0-9]+\s*"
            + @"#conformant#urn:(xoev-de|xeinkauf\.de):kosit:extension:xrechnung_[0-9]+\.[0-9]+\s*$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant
            | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        /// <summary>
        /// Accepts ':' in place of '#', a missing "compliant#" or "urn:" part and surrounding
        /// whitespace. For example,
        /// "urn:cen.eu:en16931:2017:urn:xoev-de:kosit:standard:xrechnung_2.3" yields Cius30.
        /// </summary>
        private static readonly Regex RxCius = new Regex(
            @"^\s*urn:cen\.eu:en16931:2017[#:](compliant[#:])?(urn:)?(xoev-de:kosit:standard|xeinkauf\.de:kosit)[:]xrechnung_[0-9]+\.[0-9]+\s*$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant
            | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }
}
