using System;
using System.IO;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>Wo das Programm seine Daten ablegt und wohin es sich einrichtet.</summary>
    internal static class Ablageorte
    {
        private static string _umgeleitet;

        private static string Lokal => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        /// <summary>Der Datenordner: Regeln, Einstellungen, Angaben, Protokoll.</summary>
        public static string Wurzel => _umgeleitet ?? Datenordner;

        /// <summary>Der Datenordner des eingerichteten Programms, auch während der Umleitung.</summary>
        public static string Datenordner => Path.Combine(Lokal, "talrolor", "E-Rechnung");

        public static string Einstellungen => Path.Combine(Wurzel, "einstellungen.json");

        /// <summary>Der Programmordner des Nutzers, ohne Adminrechte beschreibbar.</summary>
        public static string Programmordner => Path.Combine(Lokal, "Programs", "talrolor E-Rechnung");

        /// <summary>
        /// Der Selbsttest arbeitet in einem eigenen Datenordner unter %TEMP%, damit er die
        /// Regeln und das Protokoll des eingerichteten Programms nicht anfasst. Sein Ergebnis
        /// selbsttest.txt legt er in den <see cref="Datenordner"/>.
        /// </summary>
        public static void UmleitungFuerSelbsttest()
        {
            _umgeleitet = Path.Combine(Path.GetTempPath(), "talrolor-erechnung-selbsttest", "talrolor", "E-Rechnung");
            Protokoll.Umleiten(_umgeleitet);
        }
    }
}
