using System.Collections.Generic;
using System.Xml;

namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>
    /// Hilfen zum Einrichten der Funktionen: Funktionsnamen im XPath-Namensraum, Typangaben und Codepunkte.
    /// </summary>
    internal static class FunktionsHilfe
    {
        /// <summary>Ein Funktionsname im Namensraum der XPath-Funktionen.</summary>
        public static XmlQualifiedName Fn(string name)
            => new XmlQualifiedName(name, "http://www.w3.org/2005/xpath-functions");

        public static Sequenztyp T(string typ) => Typangabe.Lies(typ);

        /// <summary>
        /// Die Codepunkte einer Zeichenkette; gültige Surrogatpaare ergeben einen Codepunkt, einzelne Surrogate bleiben für sich.
        /// </summary>
        public static int[] Codepunkte(string s)
        {
            var ziele = new List<int>(s.Length);
            for (int i = 0; i < s.Length; ++i)
            {
                // A lone high surrogate, or a high surrogate at the end of the string, falls
                // through and is added as its own unit.
                if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                {
                    ziele.Add(char.ConvertToUtf32(s[i], s[i + 1]));
                    ++i;
                }
                else ziele.Add(s[i]);
            }
            return ziele.ToArray();
        }
    }
}
