using System;

namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>Die statischen Funktionen mit dem, was sie zur Laufzeit brauchen.</summary>
    internal sealed class Umgebung
    {
        public IFunktionen Funktionen { get; }
        /// <summary>Der festgelegte „implizite Zeitzonen-Versatz" in Minuten (fn:implicit-timezone).
        /// Standard ist die Systemzeitzone; der Aufrufer darf ihn vorgeben.</summary>
        public int ImpliziteZone { get; }
        /// <summary>Der Lader für fn:doc und fn:document; optional.</summary>
        public Func<string, Knoten> Dokumentlader { get; }
        /// <summary>Optionaler Rückruf für Variablenbezüge.</summary>
        public Func<VariablenRef, bool> EinzelneVariable { get; }
        /// <summary>Die Adresse, die fn:static-base-uri zurückgibt.</summary>
        public string StatischeBasis { get; }

        /// <summary>
        /// All callbacks and the static base may be null; only the functions are passed on without
        /// a default.
        /// </summary>
        public Umgebung(IFunktionen funktionen, int? impliziteZone = null,
            Func<string, Knoten> dokumentlader = null,
            Func<VariablenRef, bool> einzelneVariable = null, string statischeBasis = null)
        {
            Funktionen = funktionen;
            // The offset is read once at construction and truncated to whole minutes; a later
            // change of the system zone or daylight saving does not affect an existing instance.
            ImpliziteZone = impliziteZone ?? (int)TimeZoneInfo.Local.GetUtcOffset(DateTime.Now).TotalMinutes;
            Dokumentlader = dokumentlader;
            EinzelneVariable = einzelneVariable;
            StatischeBasis = statischeBasis;
        }
    }
}
