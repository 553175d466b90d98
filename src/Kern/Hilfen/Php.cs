using System;

namespace Talrolor.ERechnung.Kern.Hilfen
{
    // Reicht die PHP-Routinen aus PhpText an die übrigen Module weiter.
    public static class Php
    {
        public static string Trim(string s) { return PhpText.Trim(s); }

        /// <summary>
        /// True when c is in PhpText.Leerraum.
        /// </summary>
        public static bool IstLeerraum(char c) { return Array.IndexOf(PhpText.Leerraum, c) >= 0; }

        public static string KuerzeAufBreite(string s, int breite, string marke)
        {
            return PhpText.KuerzeAufBreite(s, breite, marke);
        }
    }
}
