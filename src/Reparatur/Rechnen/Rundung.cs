using System;
using System.Globalization;

namespace Talrolor.ERechnung.Reparatur.Rechnen
{
    /// <summary>
    /// Rundungsregeln des Werkzeugs. Alles wird genau in decimal gerechnet.
    /// </summary>
    public static class Rundung
    {
        /// <summary>Auf 2 Dezimalen runden, 0,005 aufwärts.</summary>
        public static decimal Runde2(decimal x)
        {
            // Adding 0.5 before Floor rounds halves upward, also for negatives: -1.005 becomes
            // -1.00, not -1.01.
            return decimal.Floor(x * 100m + 0.5m) / 100m;
        }

        /// <summary>Steuer je Zeile: Basis × Satz / 100, auf den Betrag gerundet; das Vorzeichen
        /// der Basis bleibt erhalten.</summary>
        public static decimal Steuer(decimal basis, decimal satz)
        {
            // Rounds the magnitude and reapplies the sign, so negative bases round symmetric to
            // positive ones.
            decimal m = Runde2(Math.Abs(basis) * satz / 100m);
            return basis < 0m ? -m : m;
        }

        public static decimal Kaufmaennisch(decimal x)
        {
            // Unlike Runde2, halves go away from zero, so -1.005 becomes -1.01.
            return decimal.Round(x, 2, MidpointRounding.AwayFromZero);
        }

        // In die XML kommt der Punkt, gleichgültig welche Stelle das Comma als Dezimaltrennzeichen nutzt.
        public static string Text(decimal x) => x.ToString("0.00", CultureInfo.InvariantCulture);
        /// <summary>
        /// Display only, with German grouping and a comma; never write this into the XML.
        /// </summary>
        public static string Anzeige(decimal x) => x.ToString("#,##0.00", CultureInfo.GetCultureInfo("de-DE"));
    }
}
