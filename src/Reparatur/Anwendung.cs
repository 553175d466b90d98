using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Reparatur;

namespace Talrolor.ERechnung.Reparatur
{
    /// <summary>
    /// Spielt die gewählten Reparaturen in eine Kopie des Dokuments ein. Die Reihenfolge der
    /// Eingriffe bestimmt `Eingriffsfolge`.
    /// </summary>
    internal sealed class Anwendung
    {
        public const string GrundVerloren =
            "Die Stelle dieser Änderung gibt es nach den anderen Reparaturen nicht mehr.";

        public XmlEditor Editor { get; }

        public Dictionary<Paket, List<Aenderung>> Wirkung { get; } =
            new Dictionary<Paket, List<Aenderung>>();

        public Dictionary<Paket, List<string>> Beschreibungen { get; } =
            new Dictionary<Paket, List<string>>();

        public List<(Paket Paket, string Grund)> Fehlgeschlagen { get; } = new List<(Paket, string)>();

        /// <summary>
        /// Pakete, deren Stelle es bei der Einspielung nicht mehr gab und die nichts bewirkt haben.
        /// </summary>
        public List<Paket> Verloren { get; } = new List<Paket>();

        private Anwendung(XmlEditor editor) => Editor = editor;

        public bool HatGewirkt(Paket p) => Wirkung.TryGetValue(p, out var w) && w.Count > 0;

        /// <summary>
        /// Spielt `pakete` ein. Zuerst wird mit aufgeschobener Prüfung eingespielt; ist das
        /// Ergebnis nicht wohlgeformt, beginnt die Einspielung ohne Aufschub neu. Fehlgeschlagene
        /// Pakete werden herausgenommen und die übrigen erneut eingespielt.
        /// </summary>
        public static Anwendung Fuehre(
            XmlEditor start,
            IReadOnlyList<Paket> pakete,
            System.Threading.CancellationToken abbruch = default)
        {
            var eingespielt = pakete.ToList();
            var fehlgeschlagen = new List<(Paket Paket, string Grund)>();
            var pruefen = true;
            // The loop ends: checking is turned off at most once, and every other round with
            // failures removes at least one package from eingespielt.
            for (;;)
            {
                var versuch = Versuche(start, eingespielt, pruefen, abbruch, out var neuFehl);
                // If the result with deferred checking is not well-formed, the whole run is
                // repeated on a fresh copy with checking on each step, so the step that breaks the
                // XML fails on its own.
                if (pruefen && versuch.Editor.PruefeWohlgeformt() != null)
                {
                    pruefen = false;
                    continue;
                }
                // From here on, edits to the returned editor are checked straight away.
                versuch.Editor.PruefungAufgeschoben = false;
                if (neuFehl.Count == 0)
                {
                    // Failures from earlier rounds are added only to the result that is returned.
                    // Each round starts from a new Anwendung.
                    versuch.Fehlgeschlagen.AddRange(fehlgeschlagen);
                    return versuch;
                }
                fehlgeschlagen.AddRange(neuFehl);
                // Earlier interventions of a failed package may already have changed that copy, so
                // the remaining packages are applied again from start without it.
                eingespielt.RemoveAll(p => neuFehl.Any(f => f.Paket == p));
            }
        }

        private static Anwendung Versuche(
            XmlEditor start, List<Paket> pakete, bool aufgeschoben,
            System.Threading.CancellationToken abbruch,
            out List<(Paket Paket, string Grund)> fehl)
        {
            fehl = new List<(Paket, string)>();
            var a = new Anwendung(start.Kopie()) { Editor = { PruefungAufgeschoben = aufgeschoben } };
            var ziele = new HashSet<string>(StringComparer.Ordinal);
            var fuegeStellen = new HashSet<string>(StringComparer.Ordinal);
            var vonPaket = new Dictionary<Eingriff, Paket>();
            var eingriffe = new List<Eingriff>();
            foreach (var p in pakete)
            {
                a.Wirkung[p] = new List<Aenderung>();
                a.Beschreibungen[p] = new List<string>();
            }
            foreach (var p in pakete)
                foreach (var e in p.Eingriffe)
                {
                    // Schon eingereihte Eingriffe werden nicht noch einmal aufgenommen.
                    if (e.AufBytes || vonPaket.ContainsKey(e)) continue;
                    // When two packages share a target or an insertion point, the one listed first
                    // wins. The later intervention is skipped without being recorded as a failure.
                    if (!ziele.Add(Ueberschneidung.Ziel(e))) continue;
                    var fuegeSchluessel = Ueberschneidung.Einfuegeschluessel(e);
                    if (fuegeSchluessel != null && !fuegeStellen.Add(fuegeSchluessel)) continue;
                    vonPaket[e] = p;
                    eingriffe.Add(e);
                }
            var editor = a.Editor;
            var folge = new Eingriffsfolge(editor, eingriffe);
            var verloren = new HashSet<Paket>();
            foreach (var eingriff in folge.Reihenfolge)
            {
                abbruch.ThrowIfCancellationRequested();
                var p = vonPaket[eingriff];
                // Once a package has failed, its later interventions are skipped. Interventions it
                // applied before the failure stay in this copy.
                if (fehl.Any(f => f.Paket == p)) continue;
                // An intervention whose place is gone is not applied. Whether its package counts
                // as failed is decided only after the loop.
                if (!folge.Auffindbar(eingriff)) { verloren.Add(p); continue; }
                var vorher = editor.Aenderungen.Count;
                try { folge.Wende(eingriff); }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or FormatException)
                {
                    // Die Stelle trägt den Eingriff nicht mehr; die anderen Pakete gehen vor.
                    fehl.Add((p, ex.Message));
                    continue;
                }
                // The changes the editor added during this intervention are credited to its
                // package.
                for (var i = vorher; i < editor.Aenderungen.Count; i++) a.Wirkung[p].Add(editor.Aenderungen[i]);
                // A description is recorded only if the intervention changed something.
                if (editor.Aenderungen.Count > vorher) a.Beschreibungen[p].Add(eingriff.Beschreibung);
            }
            foreach (var p in verloren)
            {
                // Hat das Paket schon etwas bewirkt, gilt es als fehlgeschlagen, sonst als verloren.
                if (a.Wirkung[p].Count > 0) fehl.Add((p, GrundVerloren));
                else a.Verloren.Add(p);
            }
            return a;
        }
    }

    /// <summary>
    /// Vergleich zweier Texte, die sich nur an den Stellen bekannter Änderungen unterscheiden sollen.
    /// </summary>
    public static class Textvergleich
    {
        /// <summary>
        /// `true`, wenn `neu` außerhalb der von den Änderungen betroffenen Bereiche zeichengleich
        /// mit `alt` ist und die Länge zu den Änderungen passt.
        /// </summary>
        public static bool AusserhalbGleich(string alt, string neu, IEnumerable<Aenderung> aenderungen)
        {
            // Each piece is (position in the new text, position in the old text, length) and marks
            // a span that no change has touched. Changes must come in the order they were applied,
            // with Start and AltLaenge in the text as it stood at that time. Example: old length
            // 10, change at Start 2 replacing 3 characters with 5 gives pieces (0,0,2) and
            // (7,5,5), and a new length of 12.
            var subs = new List<(int A, int N, int L)> { (0, 0, alt.Length) };
            var laenge = alt.Length;  // Länge des Textes fortlaufend berichtigt
            foreach (var u in aenderungen)
            {
                var ende = u.Start + u.AltLaenge;
                if (u.Start < 0 || ende > laenge) return false;
                var delta = u.NeuLaenge - u.AltLaenge;
                var zwischen = new List<(int A, int N, int L)>();
                foreach (var s in subs)
                {
                    // Die Teile vor und hinter dem geänderten Bereich bleiben erhalten; der hintere
                    // Teil verschiebt sich um die Längenänderung.
                    switch (s) { default: var (a, n, l) = s; var e = a + l;
                        // This keeps the part of the piece before the change, clipped at u.Start.
                        if (a < u.Start) zwischen.Add((a, n, Math.Min(e, u.Start) - a));
                        // A piece that ends inside or at the end of the changed range has no part
                        // behind it.
                        if (e <= ende) break;
                        var b = Math.Max(a, ende);
                        // The part behind the change moves by delta in the new text, while its old
                        // position moves forward by as much as was cut off its front.
                        zwischen.Add((b + delta, n + (b - a), e - b));
                        break; }
                }
                // Empty pieces are dropped so that a change inside a zero-length span leaves
                // nothing to compare.
                subs = zwischen.Where(t => t.L > 0).ToList();
                laenge += delta;
            }
            // A length that does not match means changes are missing or listed in the wrong order,
            // even if every kept span matches.
            if (laenge != neu.Length) return false;
            foreach (var (a, n, l) in subs)
                if (string.CompareOrdinal(neu, a, alt, n, l) != 0)
                    return false;
            return true;
        }
    }

    /// <summary>
    /// Zählung der Prüfbefunde ohne Hinweise, nach Code und Knotenpfad.
    /// </summary>
    public sealed class Befundzaehlung
    {
        private static readonly Regex RxIndex =
            new Regex("Q\\{[^}]*\\}|\\[\\d+\\]", RegexOptions.CultureInvariant);

        private readonly Dictionary<string, int> zahl;
        public bool OhneRegeln { get; }

        private Befundzaehlung(Dictionary<string, int> zahl, bool ohneRegeln)
        {
            this.zahl = zahl;
            OhneRegeln = ohneRegeln;
        }

        /// <summary>
        /// Ist der Befund ein Schemafehler? Das gilt für Codes mit <c>cvc-</c>, für
        /// <c>generic-error</c> und für Befunde mit Zeilenangabe, deren Code nicht mit <c>IC-</c> beginnt.
        /// </summary>
        public static bool IstSchemacode(Befund b) =>
            b.Code.StartsWith("cvc-", StringComparison.Ordinal) || b.Code == "generic-error"
            || (b.OriginalZeile != null && !b.Code.StartsWith("IC-", StringComparison.Ordinal));

        /// <summary>
        /// Ist der Code ein Schemacode (<c>cvc-</c> oder <c>generic-error</c>)?
        /// </summary>
        private static bool IstSchemacode(string code) =>
            code.StartsWith("cvc-", StringComparison.Ordinal) || code == "generic-error";

        /// <summary>
        /// Der Schlüssel: der Code und der Knotenpfad ohne Namensraum-Angaben `Q{...}` und
        /// ohne Positionsindizes.
        /// </summary>
        private static string Schluessel(Befund b) =>
            b.Code + "@" + (b.Knotenpfad == null ? "" : RxIndex.Replace(b.Knotenpfad, ""));

        private static string Code(string schluessel) => schluessel.Substring(0, schluessel.IndexOf('@'));

        public static Befundzaehlung Von(Pruefergebnis p)
        {
            var z = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var b in p.Befunde.Where(x => x.Schwere != Schwere.Info))
            {
                var s = Schluessel(b);
                z[s] = z.TryGetValue(s, out var n) ? n + 1 : 1;
            }
            // Any schema finding, including Info ones, means rule results are not taken into
            // account. Having no scenario does the same.
            var ohneRegeln = p.Szenario == null || p.Befunde.Any(IstSchemacode);
            return new Befundzaehlung(z, ohneRegeln);
        }

        public int Zahl(string code) => zahl.Where(kv => Code(kv.Key) == code).Sum(kv => kv.Value);

        private int ZahlSchluessel(string s) => zahl.TryGetValue(s, out var n) ? n : 0;

        public Befundzaehlung Max(Befundzaehlung o)
        {
            var z = new Dictionary<string, int>(zahl, StringComparer.Ordinal);
            // Takes the larger count for each key across both counts. The result counts as without
            // rules only if both are.
            foreach (var kv in o.zahl) z[kv.Key] = Math.Max(ZahlSchluessel(kv.Key), kv.Value);
            return new Befundzaehlung(z, OhneRegeln && o.OhneRegeln);
        }

        /// <summary>
        /// Die Codes, deren Zahl an einem Schlüssel in `nachher` größer ist als in dieser Zählung.
        /// Ohne Regeln zählen nur Schemacodes und Codes mit <c>IC-</c>.
        /// </summary>
        public List<string> NeuIn(Pruefergebnis nachher)
        {
            var nach = Von(nachher);
            var neu = new SortedSet<string>(StringComparer.Ordinal);
            foreach (var kv in nach.zahl)
            {
                var code = Code(kv.Key);
                // Without rules, only schema codes and IC- codes can count as new. A code is
                // reported once, even if it rose at several paths.
                if ((!OhneRegeln || IstSchemacode(code) || code.StartsWith("IC-", StringComparison.Ordinal)) && kv.Value > ZahlSchluessel(kv.Key)) neu.Add(code);
            }
            return neu.ToList();
        }

        /// <summary>
        /// Die Codes der Fehler, die in `nachher` öfter vorkommen als in `grundlage`.
        /// </summary>
        public static List<string> Zusatzfehler(Pruefergebnis grundlage, Pruefergebnis nachher)
        {
            // Unlike NeuIn, this counts only errors and groups them by code alone, ignoring the
            // node path.
            var vor = grundlage.Befunde.Where(b => b.Schwere == Schwere.Fehler).GroupBy(b => b.Code)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);
            return nachher.Befunde.Where(b => b.Schwere == Schwere.Fehler).GroupBy(b => b.Code)
                .Where(g => g.Count() > (vor.TryGetValue(g.Key, out var n) ? n : 0))
                .Select(g => g.Key).OrderBy(c => c, StringComparer.Ordinal).ToList();
        }
    }
}
