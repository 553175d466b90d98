/*
 * Turns check findings into display cards. The core severities are mapped to three display levels,
 * and within each level findings with the same code and explanation are merged into one card in
 * order of first appearance. A card takes its title, explanation and solution from the first
 * finding of its group, adds a count to the title, and lists distinct locations, five at most plus
 * a count of the rest. Line-based locations are shifted by an offset and can be marked as lying in
 * the XML attachment. When a classifier is passed, the group's repair classes are combined into
 * one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Texte;

namespace Talrolor.ERechnung.Programm
{
    internal static class Befundgruppen
    {
        /// <summary>
        /// Upper bound on locations named on one card; the rest only appear as a count.
        /// </summary>
        public const int MaxStellen = 5;

        /// <summary>
        /// Fehler stays Fehler, Warnung becomes Hinweis, and every other core severity is shown as
        /// Info.
        /// </summary>
        public static Schwere Stufe(Kern.Schwere s) => s switch
        {
            Kern.Schwere.Fehler => Schwere.Fehler,
            Kern.Schwere.Warnung => Schwere.Hinweis,
            _ => Schwere.Info,
        };

        /// <summary>Der Text der Fundstelle. <c>zeilenversatz</c> wird zur gemeldeten Zeile
        /// addiert.</summary>
        public static string Fundstelle(Befund b, int zeilenversatz = 0, bool imAnhang = false) =>
            b.OriginalZeile is int z
                ? "Zeile " + (z + zeilenversatz) + (imAnhang ? " (im XML-Anhang)" : "")
                : b.Fundstelle;

        /// <summary>Alle Fundstellen einer Art in Reihenfolge der Prüfung, ohne Doppelte:
        /// 5 Stellen werden genannt, der Rest wird gezählt.</summary>
        public static string? Fundstellen(IReadOnlyList<Befund> gleiche, int zeilenversatz = 0,
            bool imAnhang = false)
        {
            // Holds each distinct location text once, in the order the findings arrive.
            var stellen = new List<string>();
            foreach (var b in gleiche)
            {
                var f = Fundstelle(b, zeilenversatz, imAnhang);
                // Null or empty locations are skipped, and duplicates are compared after the
                // offset is applied, so two findings on the same shifted line are named once.
                if (!string.IsNullOrEmpty(f) && !stellen.Contains(f)) stellen.Add(f);
            }
            // With no usable location the card gets null and shows no location line.
            if (stellen.Count == 0) return null;
            var zeile = string.Join(" · ", stellen.Take(MaxStellen));
            // For example, 8 distinct locations give the first five joined by " · " plus " · + 3
            // weitere Stellen".
            if (stellen.Count > MaxStellen) zeile += " · + " + (stellen.Count - MaxStellen) + " weitere Stellen";
            return Kartenformat.Sauber(zeile);
        }

        /// <summary>Die Reihenfolge der Karten: erst die Fehler, dann die Hinweise, zuletzt die
        /// Infos. Gleichartige Befunde werden zu einer Karte zusammengefasst.</summary>
        public static IReadOnlyList<Befundansicht> Bilden(IEnumerable<Befund> befunde,
            int zeilenversatz = 0, bool imAnhang = false, Func<Befund, Reparatur>? klasse = null)
        {
            var ergebnis = new List<Befundansicht>();
            // Materialised once because the findings are filtered again for each of the three
            // levels.
            var alle = befunde.ToList();
            // This fixed order of levels is the order of the cards in the result.
            foreach (var stufe in new[] { Schwere.Fehler, Schwere.Hinweis, Schwere.Info })
            {
                // Gleiche Art: gleicher Code und gleiche Erklärung, in der Reihenfolge des
                // ersten Auftretens.
                var gruppen = new List<List<Befund>>();
                var nachCode = new Dictionary<string, List<Befund>>();
                foreach (var b in alle.Where(x => Stufe(x.Schwere) == stufe))
                {
                    // The NUL separator keeps code and explanation apart in the key, so "A"+"BC"
                    // and "AB"+"C" stay different; one code with two different explanations gives
                    // two cards.
                    var art = b.Code + "\0" + Erklaerung(b, Erklaerungen.Erklaere(b));
                    if (!nachCode.TryGetValue(art, out var g))
                    {
                        // The same list goes into the ordered list, which keeps first-appearance
                        // order, and into the dictionary, which finds it again for later findings.
                        gruppen.Add(g = new List<Befund>());
                        nachCode[art] = g;
                    }
                    g.Add(b);
                }
                foreach (var gruppe in gruppen)
                    ergebnis.Add(Ansicht(stufe, gruppe, zeilenversatz, imAnhang, klasse));
            }
            return ergebnis;
        }

        private static Befundansicht Ansicht(Schwere stufe, List<Befund> gleiche,
            int zeilenversatz, bool imAnhang, Func<Befund, Reparatur>? klasse)
        {
            // The first finding stands for the group; the others contribute only their locations
            // and repair classes.
            var erstes = gleiche[0];
            var ausgabe = Erklaerungen.Erklaere(erstes);
            // The count is shown only for real groups, e.g. "Titel (3×)"; a single finding keeps
            // its plain title.
            var titel = gleiche.Count > 1 ? ausgabe.Titel + " (" + gleiche.Count + "×)" : ausgabe.Titel;
            return new Befundansicht(stufe, Kartenformat.Sauber(titel), Kartenformat.Sauber(Erklaerung(erstes, ausgabe)))
            {
                // An empty solution becomes null, and without a classifier the card carries
                // Reparatur.Keine.
                Code = Kartenformat.Sauber(erstes.Code),
                Loesung = ausgabe.Loesung.Length > 0 ? Kartenformat.Sauber(ausgabe.Loesung) : null,
                Fundstelle = Fundstellen(gleiche, zeilenversatz, imAnhang),
                Reparatur = klasse == null ? Reparatur.Keine
                    : Darstellung.Gruppenklasse(gleiche.Select(klasse)),
            };
        }

        /// <summary>Bekannte Befunde haben ihre Erklärung. Sonst bleibt die Meldung der Prüfung
        /// der Grund, bei unbekannten Schemafehlern ein Standardtext.</summary>
        private static string Erklaerung(Befund b, Befundtext t) => t.Bekannt
            ? t.Erklaerung
            : b.Code == "cvc-unbekannt"
                ? "Die Datei verletzt das XML-Schema an dieser Stelle."
                : b.Meldung;
    }
}
