/*
 * Changes a string to upper or lower case one char at a time. Each char is first looked up in a
 * table of multi-character replacements, and otherwise mapped through the invariant culture's
 * one-to-one mapping. Gross and Klein differ only in the table and direction they pass to Wandle.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>
    /// Groß- und Kleinschreibung nach den Unicode-Abbildungen ohne Sprachbezug (fn:upper-case,
    /// fn:lower-case): die einfachen Abbildungen der invarianten Kultur, dazu die unbedingten
    /// Mehrzeichen-Abbildungen aus SpecialCasing, die jene nicht kennt.
    /// </summary>
    internal static class Unicode
    {
        /// <summary>
        /// Maps a single char to several, so an upper-cased result can be longer than its input.
        /// </summary>
        private static readonly Dictionary<char, string> GrossMehrfach = new Dictionary<char, string>
        {
            { '\u00DF', "SS" }, { '\u0149', "\u02BCN" }, { '\u01F0', "J\u030C" }, { '\u0390', "\u0399\u0308\u0301" },
            { '\u03B0', "\u03A5\u0308\u0301" }, { '\u0587', "\u0535\u0552" }, { '\u1E96', "H\u0331" },
            { '\u1E97', "T\u0308" }, { '\u1E98', "W\u030A" }, { '\u1E99', "Y\u030A" }, { '\u1E9A', "A\u02BE" },
            { '\uFB00', "FF" }, { '\uFB01', "FI" }, { '\uFB02', "FL" }, { '\uFB03', "FFI" }, { '\uFB04', "FFL" },
            { '\uFB05', "ST" }, { '\uFB06', "ST" }, { '\uFB13', "\u0544\u0546" }, { '\uFB14', "\u0544\u0535" },
            { '\uFB15', "\u0544\u053B" }, { '\uFB16', "\u054E\u0546" }, { '\uFB17', "\u0544\u053D" },
        };

        /// <summary>
        /// Has a single entry, so every other char goes through the simple lowercase mapping.
        /// </summary>
        private static readonly Dictionary<char, string> KleinMehrfach = new Dictionary<char, string>
        {
            { '\u0130', "i\u0307" },
        };

        public static string Gross(string s) => Wandle(s, GrossMehrfach, true);

        public static string Klein(string s) => Wandle(s, KleinMehrfach, false);

        private static string Wandle(string s, Dictionary<char, string> sonder, bool gross)
        {
            TextInfo ti = CultureInfo.InvariantCulture.TextInfo;
            // The capacity is only a starting size, because replacements can make the result grow.
            var sb = new StringBuilder(s.Length);
            // Walks UTF-16 code units, so each half of a surrogate pair is looked up and mapped on
            // its own.
            foreach (char c in s)
            {
                // A table entry takes precedence over whatever the simple mapping would return for
                // that char.
                if (sonder.TryGetValue(c, out string ersatz)) sb.Append(ersatz);
                else sb.Append(gross ? ti.ToUpper(c) : ti.ToLower(c));
            }
            return sb.ToString();
        }
    }
}
