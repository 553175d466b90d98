using System;
using System.Collections.Generic;
using System.Linq;
using Talrolor.ERechnung.Kern;

namespace Talrolor.ERechnung.Reparatur.Strategien
{
    /// <summary>
    /// Die Pfade der Katalogparameter (<c>pfad=</c>): Schritte <c>präfix:Name</c>, durch '/' getrennt,
    /// relativ zum Element der Meldung; am Ende wahlweise <c>@attribut</c>.
    /// </summary>
    internal static class Pfade
    {
        /// <summary>Trennt ein abschließendes <c>@attribut</c> ab; ohne eines ist das Attribut <c>null</c>.</summary>
        public static (string Weg, string Attribut) Trenne(string pfad)
        {
            int schnitt = pfad.LastIndexOf('/');
            string letzter = pfad.Substring(schnitt + 1);
            if (!letzter.StartsWith("@", StringComparison.Ordinal)) return (pfad, null);
            return (schnitt < 0 ? "" : pfad.Substring(0, schnitt), letzter.Substring(1));
        }

        /// <summary>
        /// Alle Elemente, die der Weg von <paramref name="kontext"/> aus (ohne Kontext von der Wurzel aus)
        /// erreicht. Ein leerer Weg ist der Ausgangspunkt selbst; ein unbekanntes Präfix erreicht nichts.
        /// </summary>
        public static List<KartenElement> Elemente(XmlKarte karte, KartenElement kontext, string pfad)
        {
            var stand = new List<KartenElement> { kontext ?? karte.Wurzel };
            foreach (string schritt in pfad.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int doppelpunkt = schritt.IndexOf(':');
                string ns = null;
                if (doppelpunkt >= 0 && !Hilfe.Praefixe.TryGetValue(schritt.Substring(0, doppelpunkt), out ns))
                    return new List<KartenElement>();
                string lokal = schritt.Substring(doppelpunkt + 1);
                // Without a prefix any namespace matches.
                stand = stand.SelectMany(e => e.Kinder.Where(k => k.Lokal == lokal && (ns == null || k.Ns == ns))).ToList();
            }
            return stand;
        }
    }
}
