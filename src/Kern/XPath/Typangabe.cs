/*
 * Parses sequence-type text once per distinct string and reuses the result, resolving the xs and
 * fn prefixes through a fixed map.
 */
using System.Collections.Generic;

namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>
    /// Gemeinsame Zugriffspunkt für alle Aufrufer, die die Basistypen
    /// brauchen — einmalig geparst statt pro Aufruf im Parser.
    /// </summary>
    internal static class Typangabe
    {
        private static readonly Dictionary<string, string> Ns =
            new Dictionary<string, string>() {
                { "xs", "http://www.w3.org/2001/XMLSchema" },
                { "fn", "http://www.w3.org/2005/xpath-functions" }
            };

        private static readonly Dictionary<string, Sequenztyp> Zwischenspeicher =
            new Dictionary<string, Sequenztyp>();

        public static Sequenztyp Lies(string typ)
        {
            // The static cache is shared by all callers, so lookup and insertion happen under one
            // lock; later calls with the same text get the same Sequenztyp instance.
            lock (Zwischenspeicher)
            {
                if (!Zwischenspeicher.TryGetValue(typ, out Sequenztyp t))
                    Zwischenspeicher[typ] = t = Parser.ParseSequenztyp(typ, Ns);
                return t;
            }
        }
    }
}
