/*
 * Holds the outcome of a recalculation. Rechenergebnis collects amount corrections, new tax
 * breakdown groups, groups to remove and position–group pairs to move, and Zahl reports how many
 * changes they add up to.
 */
using System;
using System.Collections.Generic;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Kern.Xsd;

namespace Talrolor.ERechnung.Reparatur.Rechnen
{
    /// <summary>Ein Betrag, der einen neuen Wert erhält; fehlt er, wird er eingefügt.</summary>
    public sealed class Korrektur
    {
        public Betrag Ziel { get; }
        public decimal Neu { get; }
        public string Feld => Ziel.Feld;
        /// <summary>
        /// True when the target amount has no element yet, so the correction inserts a new element
        /// instead of overwriting one.
        /// </summary>
        public bool Einfuegen => Ziel.Element == null;
        public Korrektur(Betrag ziel, decimal neu) { Ziel = ziel; Neu = neu; }
        /// <summary>
        /// A missing current value is shown as "fehlt".
        /// </summary>
        public override string ToString() => Feld + ": " + (Ziel.Text ?? "fehlt") + " → " + Rundung.Text(Neu);
    }

    /// <summary>
    /// A tax breakdown group to be created, with a category, an optional rate, the taxable base and
    /// the tax amount.
    /// </summary>
    public sealed class NeueGruppe
    {
        public string Kategorie { get; }
        public decimal? Satz { get; }
        public decimal Basis { get; }
        public decimal Steuer { get; }
        public NeueGruppe(string kategorie, decimal? satz, decimal basis, decimal steuer)
        { Kategorie = kategorie; Satz = satz; Basis = basis; Steuer = steuer; }
        public override string ToString() =>
            "BG-23 " + Kategorie + " " + Satz + ": " + Rundung.Text(Basis) + " / " + Rundung.Text(Steuer);
    }

    public sealed class Rechenergebnis
    {
        public List<Korrektur> Werte { get; } = new List<Korrektur>();
        public List<NeueGruppe> Gruppen { get; } = new List<NeueGruppe>();
        /// <summary>Steuergruppen, die entfernt werden.</summary>
        public List<Steuergruppe> Weg { get; } = new List<Steuergruppe>();
        /// <summary>
        /// Each entry pairs a position with a tax group.
        /// </summary>
        public List<(Position Position, Steuergruppe Zeile)> Umzug { get; }
            = new List<(Position, Steuergruppe)>();
        public bool NurUmzug { get; internal set; }
        /// <summary>
        /// Moves count toward the number of changes only when NurUmzug is set.
        /// </summary>
        public int Zahl => Werte.Count + Gruppen.Count + Weg.Count + (NurUmzug ? Umzug.Count : 0);
        /// <summary>
        /// Keys are compared ordinally, so case matters.
        /// </summary>
        public Dictionary<string, decimal> Soll { get; } = new Dictionary<string, decimal>(StringComparer.Ordinal);
    }
}
