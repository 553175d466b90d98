using System.Collections.Generic;
using System.Linq;

namespace Talrolor.ERechnung.Reparatur.Strategien
{
    public sealed partial class CodeNormalisieren
    {
        /// <summary>
        /// Der eine Code aus <paramref name="liste"/>, für den <paramref name="ist"/> steht: erst dieselbe
        /// Schreibweise (ohne Groß-/Kleinschreibung und Leerraum), dann, wo erlaubt, die Abbildung.
        /// <c>null</c>, wenn keiner oder mehrere passen.
        /// </summary>
        static string Abbilden(string ist, IReadOnlyCollection<string> liste, string abbildung, string listenname, bool nurSchreibweise)
        {
            string schluessel = Abbildungen.Schluessel(ist);
            var kandidaten = liste.Where(c => Abbildungen.Schluessel(c) == schluessel).ToList();
            if (kandidaten.Count == 0 && !nurSchreibweise)
            {
                IEnumerable<string> abgebildet = abbildung switch
                {
                    "Laendernamen" => Abbildungen.Codes(Abbildungen.Laender, ist),
                    "Einheitennamen" => Abbildungen.Codes(Abbildungen.Einheiten, ist),
                    "Dateiendung-und-Inhalt" => Abbildungen.Codes(Abbildungen.Mime, ist),
                    "Wahrheitswerte" => new[] { Werte.Wahrheitswert(ist) },
                    "Kennungstabelle" => new[] { KatalogKennungen.Auf30(ist) },
                    // Währungsnamen („Euro“, „€“) nur zur Liste ISO-4217.
                    null when (listenname ?? "").Contains("ISO-4217") => Abbildungen.Codes(Abbildungen.Waehrungen, ist),
                    _ => Enumerable.Empty<string>(),
                };
                kandidaten = abgebildet.Where(c => c != null && liste.Contains(c)).ToList();
            }
            kandidaten = kandidaten.Distinct().ToList();
            return kandidaten.Count == 1 ? kandidaten[0] : null;
        }
    }
}
