/*
 * Recomputes an invoice's EN16931 totals from its line items, allowances/charges and tax groups,
 * and records where stated amounts differ from the recomputed ones. Berechne works in a fixed
 * order: line sum, allowance and charge sums, net total, then each tax group's base and tax, then
 * groups implied by items but not stated, then tax total, gross total and amount due. Each step
 * feeds its result into the next and into one shared Rechenergebnis. Beste runs the tolerant and
 * the exact pass and keeps the one with the smaller Zahl. Abhaengig lists the fields that depend
 * on a given field.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talrolor.ERechnung.Reparatur.Rechnen
{
    public static class Neuberechnung
    {
        /// <summary>
        /// Tax category codes whose groups must carry zero tax and whose rate is ignored when
        /// matching; lookups trim the input but stay case-sensitive.
        /// </summary>
        static readonly string[] OhneSteuer = new string[] { "Z", "E", "AE", "K", "G", "O" };

        public static bool IstOhneSteuer(string kategorie)
        {
            return kategorie != null && OhneSteuer.Contains(kategorie.Trim());
        }

        /// <summary>
        /// Trimmed categories must be equal; for no-tax categories any rate matches, otherwise the
        /// rates must be equal, with null matching null. gkat must be non-null, and every caller
        /// passes a checked or already trimmed category.
        /// </summary>
        static bool Passt(string kat, decimal? satz, string gkat, decimal? gsatz)
        {
            if (kat == null || kat.Trim() != gkat.Trim())
                return false;
            if (IstOhneSteuer(gkat))
                return true;
            return satz == gsatz;
        }

        // Bei Gleichstand hat die treue Rechnung Vorrang.
        public static Rechenergebnis Beste(Rechnungszahlen z)
        {
            var treue = Berechne(z, false);
            var frisch = Berechne(z, true);
            // If only one pass fails (null), the other result is returned as is, which may itself
            // be null.
            if (treue == null || frisch == null)
                return treue ?? frisch;
            return frisch.Zahl < treue.Zahl ? frisch : treue;
        }

        /// <summary>
        /// One cent per part plus one, capped at 0.99: 3 parts give 0.04, and 120 parts give 0.99.
        /// </summary>
        public static decimal Rundungsspiel(int teile)
        {
            return Math.Min(0.99m, 0.01m * (teile + 1));
        }

        /// <summary>
        /// genau=false lets UBL group bases and group taxes deviate by Rundungsspiel. Returns null
        /// when amounts are missing or invalid, or when groups cannot be resolved.
        /// </summary>
        public static Rechenergebnis Berechne(Rechnungszahlen z, bool genau)
        {
            var r = new Rechenergebnis();

            // All later sums read Wert.Value, so any missing item or allowance amount aborts here.
            if (z.Positionen.Any(p => !p.Netto.Wert.HasValue) ||
                z.Abschlaege.Any(a => !a.Betrag.Wert.HasValue))
                return null;
            if (z.Summen.Values.Any(b => b.Ungueltig) ||
                z.Gruppen.Any(g => g.Basis.Ungueltig || g.Steuer.Ungueltig))
                return null;

            var s = z.Summen;

            // A stated value within tolerance is kept and flows into later sums, e.g. stated
            // 100.02 against computed 100.00 with tolerance 0.03 returns 100.02. Otherwise the
            // target is returned and a correction is recorded, but only for amounts with an
            // Eltern.
            decimal Abgleichen(Betrag b, decimal soll, decimal toleranz = 0m)
            {
                if (b.Wert.HasValue && Math.Abs(b.Wert.Value - soll) <= toleranz)
                    if (toleranz > 0 || b.Wert.Value == soll) return b.Wert.Value;
                if (b.Eltern == null) return soll;
                r.Werte.Add(new Korrektur(b, soll));
                return soll;
            }
            // Stores the target for a field in r.Soll and passes the value through unchanged.
            decimal AlsSoll(string bt, decimal v)
            {
                r.Soll[bt] = v;
                return v;
            }

            // Without items, the stated BT-106 (or 0) is taken without checking.
            decimal positionsSumme = z.Positionen.Count > 0
                ? Abgleichen(s["BT-106"], Rundung.Runde2(z.Positionen.Sum(p => p.Netto.Wert.Value)))
                : (s["BT-106"].Wert ?? 0);
            // With no allowances or charges of this kind, an existing sum element must be exactly
            // 0, and an absent element counts as 0 without a correction.
            decimal Abschlagsumme(bool zuschlag, string bt)
            {
                var l = z.Abschlaege.Where(a => a.IstZuschlag == zuschlag).ToList();
                if (l.Count == 0)
                    return s[bt].Element == null ? 0 : Abgleichen(s[bt], 0, 0);
                return Abgleichen(s[bt], Rundung.Runde2(l.Sum(a => a.Betrag.Wert.Value)));
            }
            decimal nachlaesse = AlsSoll("BT-107", Abschlagsumme(false, "BT-107"));
            decimal zuschlaege = AlsSoll("BT-108", Abschlagsumme(true, "BT-108"));
            AlsSoll("BT-106", positionsSumme);
            // Net total is lines minus allowances plus charges, e.g. 100 − 10 + 5 = 95.
            decimal nettoGesamt = AlsSoll("BT-109", Abgleichen(s["BT-109"], Rundung.Runde2(positionsSumme - nachlaesse + zuschlaege)));

            decimal steuerSumme = 0;
            // Items and allowances already claimed by an accepted group; a second group claiming
            // any of them is treated as a duplicate.
            var vergeben = new HashSet<object>();
            var gedeckt = new List<(string Kategorie, decimal? Satz)>();
            bool nurUmzug = false;
            var geprueft = new List<Steuergruppe>();
            var sollBasis = new Dictionary<Steuergruppe, decimal>();

            foreach (var g in z.Gruppen)
            {
                if (g.Kategorie == null) return null;
                var pos = z.Positionen.Where(p => Passt(p.Kategorie, p.Satz, g.Kategorie, g.Satz)).ToList();
                var abs = z.Abschlaege.Where(a => Passt(a.Kategorie, a.Satz, g.Kategorie, g.Satz)).ToList();

                // A duplicate group is dropped only when an accepted group has the same non-empty
                // fingerprint; any other overlap makes the invoice unresolvable.
                bool belegt = pos.Cast<object>().Concat(abs).Any(x => vergeben.Contains(x));
                if (belegt)
                {
                    // Zwilling mit gleichem Fingerabdruck wird entfernt.
                    if (g.Fingerabdruck.Length > 0 && geprueft.Any(v => v.Fingerabdruck == g.Fingerabdruck))
                        r.Weg.Add(g);
                    else
                        return null;
                    continue;
                }

                foreach (var x in pos.Cast<object>().Concat(abs))
                    vergeben.Add(x);
                geprueft.Add(g);

                // Each part sum is rounded to two decimals before combining. This expected base is
                // what Umzug compares stated bases against.
                sollBasis[g] = (Rundung.Runde2(pos.Sum(p => p.Netto.Wert.Value))
                    + Rundung.Runde2(abs.Where(a => a.IstZuschlag).Sum(a => a.Betrag.Wert.Value))
                    - Rundung.Runde2(abs.Where(a => !a.IstZuschlag).Sum(a => a.Betrag.Wert.Value)));
                gedeckt.Add((g.Kategorie.Trim(), g.Satz));

                decimal basis;
                // A group with no matching parts keeps its stated base; a non-zero base there
                // means it can only be explained by moving items into it.
                if (pos.Count == 0 && abs.Count == 0)
                {
                    basis = g.Basis.Wert ?? 0;
                    if (basis != 0) nurUmzug = true; // Gruppe ohne Teile, aber mit Betrag
                }
                else
                {
                    decimal summe = Rundung.Runde2(pos.Sum(p => p.Netto.Wert.Value))
                        + Rundung.Runde2(abs.Where(a => a.IstZuschlag).Sum(a => a.Betrag.Wert.Value))
                        - Rundung.Runde2(abs.Where(a => !a.IstZuschlag).Sum(a => a.Betrag.Wert.Value));
                    // Tolerance applies only in the tolerant pass, only for UBL and only for taxed
                    // categories.
                    decimal spiel = !genau && z.Ubl && !IstOhneSteuer(g.Kategorie)
                        ? Rundungsspiel(pos.Count + abs.Count) : 0;
                    basis = Abgleichen(g.Basis, summe, spiel);
                }

                decimal steuer;
                // No-tax groups must state exactly 0 tax. Groups with a rate are checked against
                // Rundung.Steuer of the base, and groups without a rate keep their stated tax.
                if (IstOhneSteuer(g.Kategorie))
                    steuer = Abgleichen(g.Steuer, 0, 0);
                else if (g.Satz != null)
                    steuer = Abgleichen(g.Steuer, Rundung.Steuer(basis, g.Satz.Value),
                        genau ? 0 : Rundungsspiel(pos.Count + abs.Count));
                else
                    steuer = g.Steuer.Wert ?? 0;
                steuerSumme += steuer;
            }

            // --- Fehlende Gruppen ---
            var fehlend = z.Positionen.Select(p => (p.Kategorie, p.Satz))
                .Concat(z.Abschlaege.Select(a => (a.Kategorie, a.Satz)))
                .Where(x => x.Kategorie != null)
                .Select(x => (Kategorie: x.Kategorie.Trim(), Satz: IstOhneSteuer(x.Kategorie) ? (decimal?)null : x.Satz))
                .Distinct()
                .Where(x => !gedeckt.Any(gd => Passt(x.Kategorie, x.Satz, gd.Kategorie, gd.Satz)
                    || (IstOhneSteuer(x.Kategorie) && gd.Kategorie == x.Kategorie)))
                .ToList();

            // Tries to explain the missing pairs by moving their items into existing groups
            // instead of creating new ones.
            var umzug = Umzug(z, fehlend, z.Gruppen, sollBasis, nurUmzug);
            if (umzug != null)
                r.Umzug.AddRange(umzug);

            // An empty group with an amount plus missing pairs can only be resolved by a move.
            // Without one the result is null; with one, only the moves and the Soll targets
            // remain.
            if (nurUmzug && fehlend.Count > 0)
            {
                if (umzug == null) return null;
                // Nur die Umzüge gelten.
                r.Werte.Clear();
                r.Gruppen.Clear();
                r.Weg.Clear();
                r.NurUmzug = true;
                return r;
            }

            foreach (var neu in fehlend)
            {
                string kat = neu.Kategorie;
                decimal? satz = neu.Satz;
                // Taxed categories keep the item rate, no-tax categories get rate 0, and "O" gets
                // no rate at all.
                decimal? gruppenSatz = !IstOhneSteuer(kat) ? satz
                    : (kat == "O" ? default(decimal?) : 0);
                if (!IstOhneSteuer(kat) && !gruppenSatz.HasValue) return null; // unauflösbar

                var pos = z.Positionen.Where(p => Passt(p.Kategorie, p.Satz, kat, satz)).ToList();
                var abs = z.Abschlaege.Where(a => Passt(a.Kategorie, a.Satz, kat, satz)).ToList();
                decimal gruppenBasis = Rundung.Runde2(pos.Sum(p => p.Netto.Wert.Value))
                    + Rundung.Runde2(abs.Where(a => a.IstZuschlag).Sum(a => a.Betrag.Wert.Value))
                    - Rundung.Runde2(abs.Where(a => !a.IstZuschlag).Sum(a => a.Betrag.Wert.Value));
                decimal gruppenSteuer = IstOhneSteuer(kat) ? 0 : Rundung.Steuer(gruppenBasis, gruppenSatz.Value);
                r.Gruppen.Add(new NeueGruppe(kat, gruppenSatz, gruppenBasis, gruppenSteuer));
                steuerSumme += gruppenSteuer;
            }

            // The tax total is checked only if some group exists or was created; otherwise the
            // stated value (or 0) stands.
            decimal steuerGesamt = AlsSoll("BT-110", z.Gruppen.Count != 0 || r.Gruppen.Count != 0
                ? Abgleichen(s["BT-110"], Rundung.Runde2(steuerSumme)) : (s["BT-110"].Wert ?? 0));
            // Gross total is net total plus tax total.
            decimal gesamt = AlsSoll("BT-112", Abgleichen(s["BT-112"], Rundung.Runde2(nettoGesamt + steuerGesamt)));

            // Amount due is gross minus BT-113 plus BT-114, with missing values as 0, e.g. 119 −
            // 20 + 0.01 = 99.01.
            AlsSoll("BT-115", Abgleichen(s["BT-115"], Rundung.Runde2((gesamt - (s["BT-113"].Wert ?? 0)) + (s["BT-114"].Wert ?? 0))));

            return r;
        }

        // Ordnet die Positionen fehlender Gruppen genau einer bestehenden
        // Gruppe zu, deren angegebene Basis sich erst mit ihnen ergibt.
        static List<(Position Position, Steuergruppe Gruppe)> Umzug(Rechnungszahlen z,
            List<(string Kategorie, decimal? Satz)> fehlend, List<Steuergruppe> gruppen,
            Dictionary<Steuergruppe, decimal> sollBasis, bool verwaist)
        {
            // Nothing is missing, so no move is needed.
            if (fehlend.Count == 0)
                return null;
            if (z.Abschlaege.Any(a => fehlend.Any(f => Passt(a.Kategorie, a.Satz, f.Kategorie, f.Satz))))
                return null; // Rabatt gehört nie zu verschobenen Positionen
            var umzuege = new List<(Position, Steuergruppe)>();
            var zugeordnet = new Dictionary<Steuergruppe, decimal>();
            foreach (var f in fehlend)
            {
                var pos = z.Positionen.Where(p => Passt(p.Kategorie, p.Satz, f.Kategorie, f.Satz)).ToList();
                // Every missing pair must come from items, since a pair built only from allowances
                // cannot be moved.
                if (pos.Count == 0) return null;
                decimal summe = Rundung.Runde2(pos.Sum(p => p.Netto.Wert.Value));
                // A candidate is an accepted group with a stated base that equals its expected
                // base plus the moved sum, e.g. 200 + 50 = 250. A group of another category
                // qualifies only if there is no orphaned group and every item's rate equals its
                // rate; a group of the same category qualifies only if that category is taxed and
                // the group has a rate.
                var kand = gruppen
                    .Where(k => k.Basis.Wert.HasValue && sollBasis.ContainsKey(k)
                        && (k.Kategorie.Trim() != f.Kategorie
                            ? (!verwaist && pos.All(p => p.Satz == k.Satz))
                            : (!IstOhneSteuer(f.Kategorie) && k.Satz != null))
                        && k.Basis.Wert.Value == sollBasis[k] + summe)
                    .ToList();
                // The target group must be unambiguous, so zero or several candidates abort.
                if (kand.Count != 1) return null;
                var g = kand[0];
                foreach (var p in pos)
                {
                    // An item may move only if its category and rate already match the group or
                    // the corresponding element exists.
                    bool kOk = p.Kategorie?.Trim() == g.Kategorie.Trim() || p.KategorieElement != null;
                    bool sOk = p.Satz == g.Satz || p.SatzElement != null;
                    if (!kOk || !sOk) return null;
                    umzuege.Add((p, g));
                }
                // Several missing pairs may land in the same group, so their sums are added per
                // group.
                zugeordnet[g] = (zugeordnet.TryGetValue(g, out var sf) ? sf : 0) + summe;
            }
            // Checks each target group's stated base once more against its expected base plus
            // everything moved into it.
            if (zugeordnet.Any(x => x.Key.Basis.Wert.Value != sollBasis[x.Key] + x.Value))
                return null;
            return umzuege;
        }

        /// <summary>
        /// Returns the field itself plus every field derived from it, directly or transitively; an
        /// unknown field yields only itself. Example: BT-116 gives BT-116, BT-117, BT-110, BT-112
        /// and BT-115.
        /// </summary>
        public static IReadOnlyCollection<string> Abhaengig(string feld)
        {
            // Direkte EN16931-Berechnungsregeln.
            var direkt = new Dictionary<string, string[]>(StringComparer.Ordinal)
            {
                ["BT-131"] = new[] { "BT-106", "BT-116" },
                ["BT-106"] = new[] { "BT-109" },
                ["BT-107"] = new[] { "BT-109" },
                ["BT-108"] = new[] { "BT-109" },
                ["BT-109"] = new[] { "BT-112" },
                ["BT-116"] = new[] { "BT-117" },
                ["BT-117"] = new[] { "BT-110" },
                ["BT-110"] = new[] { "BT-112" },
                ["BT-112"] = new[] { "BT-115" },
                ["BG-23"] = new[] { "BT-116", "BT-110" },
            };

            var besucht = new HashSet<string>(StringComparer.Ordinal);
            var stapel = new Stack<string>(new[] { feld });
            while (stapel.Count > 0)
            {
                string aktuell = stapel.Pop();
                // Add returns false for fields already seen, so each field is expanded once even
                // if several paths reach it.
                if (besucht.Add(aktuell) && direkt.TryGetValue(aktuell, out var folgen))
                    foreach (string folge in folgen)
                        stapel.Push(folge);
            }
            return besucht;
        }
    }
}
