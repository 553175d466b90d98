/*
 * Holds one parsed `sch:rule` as fixed data: pattern id, context pattern as text and as a tree,
 * priority, mode, namespace bindings, variables and its checks. `Zeile` and `KontextText` appear
 * in the load error that `Musterabgleich.PruefeForm` raises, and `Kontext` is what `Musterindex`
 * reduces to lookup keys.
 */
using System.Collections.Generic;
using Talrolor.ERechnung.Kern.XPath;

namespace Talrolor.ERechnung.Kern.Schematron
{
    /// <summary>Eine <c>sch:rule</c> mit zugehörigen Prüfungen.</summary>
    internal sealed class Regel
    {
        public string MusterId { get; }
        public string KontextText { get; }
        public Ast Kontext { get; }
        public decimal Prioritaet { get; }
        public string Modus { get; }
        public IReadOnlyDictionary<string, string> Namensraeume { get; }
        public IReadOnlyList<Variable> Variablen { get; }
        public IReadOnlyList<Pruefung> Pruefungen { get; }
        public int Zeile { get; }

        public Regel(string musterId, string kontextText, Ast kontext, decimal prioritaet, string modus,
            IReadOnlyDictionary<string, string> namensraeume, IReadOnlyList<Variable> variablen, IReadOnlyList<Pruefung> pruefungen, int zeile)
        {
            MusterId = musterId; KontextText = kontextText; Kontext = kontext; Prioritaet = prioritaet; Modus = modus;
            Namensraeume = namensraeume; Variablen = variablen; Pruefungen = pruefungen; Zeile = zeile;
        }

        /// <summary>
        /// Gives, for example, "rule a/b (p1, 0.5)".
        /// </summary>
        public override string ToString() => "rule " + KontextText + " (" + MusterId + ", " + Prioritaet + ")";
    }
}
