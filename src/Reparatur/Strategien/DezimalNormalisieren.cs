/*
 * Plans a number repair on the reported element. If that element is not a leaf, its single amount
 * child with too many decimals is used instead. The value is normalized through Werte.Dezimal and,
 * when a "stellen" parameter is given and exceeded, rounded through Werte.Gerundet. Null is
 * returned when no unique target exists or the text would not change.
 */
using System.Linq;
using Talrolor.ERechnung.Kern;

namespace Talrolor.ERechnung.Reparatur.Strategien
{
    /// Kommazahl normalisieren (`1.234,50` → `1234.50`) oder Stellenzahl kürzen.
    [Strategiefamilie("DezimalNormalisieren")]
    public sealed class DezimalNormalisieren : IStrategie
    {
        public Vorschlag Plane(Kontext kx, Befund befund, Katalogeintrag eintrag)
        {
            var k = kx.Karte;
            if (k == null) return null;
            var wo = kx.ElementVon(befund);
            if (wo == null) return null;
            if (!wo.Blatt)
            {
                // Without a parsable "stellen" parameter, candidate selection assumes 2 decimal
                // places.
                var stellen = int.TryParse(eintrag.Parameterwert("stellen"), out var s) ? s : 2;
                // Only direct children are searched, not deeper descendants.
                var kandidaten = wo.Kinder.Where(x => x.Blatt && Strategieregister.IstBetrag(x) &&
                    ZuVieleStellen(Hilfe.Getrimmt(k, x), stellen)).ToList();

                if (kandidaten.Count != 1) return null;
                wo = kandidaten[0];
            }
            var alt = Hilfe.Wert(k, wo);
            // With a parameter, rounding happens only when the normalized text has too many
            // places. For example, if Dezimal yields "1234.567" and stellen is 2, Gerundet is
            // applied to the original text.
            var neu = int.TryParse(eintrag.Parameterwert("stellen"), out var n)
                ? (ZuVieleStellen(Werte.Dezimal(alt) ?? "", n) ? Werte.Gerundet(alt, n) : Werte.Dezimal(alt))
                : Werte.Dezimal(alt);
            if (neu == null || neu == alt) return null;
            return Vorschlag.Aus(befund, eintrag, $"Zahl als {neu} geschrieben.",
                new[] { Eingriff.WertSetzen(wo.Knotenpfad, neu, "Zahl setzen") }, alt, neu, wo.Knotenpfad);
        }

        /// <summary>True, wenn der Text mehr als <paramref name="stellen"/> Nachkommastellen hat.</summary>
        private static bool ZuVieleStellen(string wert, int stellen)
        {
            var p = wert.IndexOf('.');
            // The check counts characters after the first dot. For "12.345" and 2 places: p = 2
            // and 6 - 2 - 1 = 3 > 2, so true. Text without a dot gives false.
            return p >= 0 && wert.Length - p - 1 > stellen;
        }
    }
}
