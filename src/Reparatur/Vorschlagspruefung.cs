/*
 * Checks repair proposals before they are shown and works out which field changes each one would
 * cause. The changes are read off the document map statically where possible, and otherwise found
 * by applying the operations to a copy of the editor and converting the editor's change records
 * into labelled field changes. Pruefe raises proposals that touch amounts to confirmation and
 * merges position recalculations into one proposal through Positionen. It also sets recalculations
 * to Nicht when another proposal changes the tax basis. Most proposals are rebuilt as new objects,
 * but Aenderungen lists are assigned in place on existing proposals and alternatives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Reparatur.Rechnen;

namespace Talrolor.ERechnung.Reparatur
{
    internal static class Vorschlagspruefung
    {
        /// <summary>
        /// Begruendung fuer eine Neuberechnung, die warten muss, bis die
        /// Korrektur ihrer Grundlage bestaetigt ist.
        /// </summary>
        public const string GrundNachCode =
            "Die Beträge werden neu berechnet, sobald die Steuerkategorie, der " +
            "Satz oder die Art des Abschlags korrigiert ist. Die neuen Beträge " +
            "bekommst du danach zur Bestätigung.";

        /// <summary>
        /// Strategien, die Betraege aus der Rechnung neu berechnen.
        /// </summary>
        public static readonly HashSet<string> Rechenstrategien =
            new HashSet<string>(StringComparer.Ordinal)
                { "SummeNeuBerechnen", "SteuerNeuBerechnen" };

        /// <summary>
        /// Membership uses ordinal comparison, so a proposal counts as a recalculation only when
        /// its Strategie exactly matches one of the two names.
        /// </summary>
        public static bool IstRechnen(Vorschlag v) => Rechenstrategien.Contains(v.Strategie);

        /// <summary>
        /// Was die Operationen aendern, ohne sie auszufuehren; null, wenn sich
        /// das nicht sicher aus der Karte ablesen laesst.
        /// </summary>
        public static List<Feldaenderung> Statisch(Kontext k, IReadOnlyList<Eingriff> ops)
        {
            var karte = k.Karte;
            // A missing map or an empty operation list returns null, so Aenderungen falls back to
            // Probe. Probe then returns an empty list for empty operations.
            if (karte == null || ops.Count == 0) return null;
            var aenderungen = new List<Feldaenderung>();
            foreach (var o in ops)
            {
                // An unknown operation, or one without a path, discards the whole static result
                // rather than giving a partial list, so every operation is then described by the
                // probe.
                if (!o.Bekannt || o.Knotenpfad == null) return null;
                var e = karte.FindeElement(o.Knotenpfad);
                if (e == null) return null;
                // The BT number comes from the chain of local names in the found element's path,
                // together with the element itself and the UBL flag.
                var namen = Feldtabelle.Namen(e.Knotenpfad);
                var bt = Feldtabelle.Bt(namen, karte, e, k.IstUbl);
                var vater = e.Eltern?.Lokal;
                switch (o.Art)
                {
                    case Eingriffsart.Wert:
                        // A value is only read statically from a leaf; setting a value on an
                        // element with children goes to the probe.
                        if (!e.Blatt) return null;
                        var alt = Rechnungszahlen.Wert(karte, e) ?? "";
                        // A missing current value counts as empty. No entry is added when old and
                        // new are equal, so setting "100.00" on a field that already holds
                        // "100.00" yields nothing.
                        if (alt != o.Wert)
                            aenderungen.Add(new Feldaenderung(Aenderungsart.WertGesetzt,
                                bt, Feldtabelle.Bezeichnung(bt, e.Lokal), alt, o.Wert, e.Knotenpfad,
                                Feldtabelle.Betragsartig(e.Lokal, vater)));
                        break;
                    case Eingriffsart.Attribut:
                        // The attribute is matched by local name, skipping namespace declarations;
                        // a null wert means the attribute is absent.
                        var attribut = e.Attribute.FirstOrDefault(x =>
                            x.Lokal == o.Attribut && !x.IstDeklaration);
                        var wert = attribut == null ? null
                            : XmlZeichen.Entschluessele(karte.Inhalt(attribut), true);
                        // A null o.Wert means removal. Removing an absent attribute compares null
                        // with null and adds nothing.
                        if (wert != o.Wert)
                        {
                            // The leaf's own text is appended to the label only when it is 1 to 40
                            // characters long, giving labels like "Währung bei <Bezeichnung>
                            // 119.00". Only currencyID changes count as amount-like here.
                            string an = e.Blatt ? (Rechnungszahlen.Wert(karte, e) ?? "") : "";
                            string attributName = o.Attribut == "currencyID" ? "Währung"
                                : o.Attribut == "unitCode" ? "Einheit"
                                : "Attribut " + o.Attribut;
                            aenderungen.Add(new Feldaenderung(o.Wert == null
                                    ? Aenderungsart.AttributEntfernt : Aenderungsart.AttributGesetzt,
                                bt, attributName + " bei " + Feldtabelle.Bezeichnung(bt, e.Lokal)
                                    + (an.Length > 0 && an.Length <= 40 ? " " + an : ""),
                                wert, o.Wert, e.Knotenpfad, o.Attribut == "currencyID"));
                        }
                        break;
                    case Eingriffsart.Entfernen:
                        // The old value is the element's source span with its tags stripped. The
                        // removal counts as amount-like if the element itself or any descendant is
                        // amount-like.
                        aenderungen.Add(new Feldaenderung(Aenderungsart.ElementEntfernt,
                            bt, Feldtabelle.Bezeichnung(bt, e.Lokal),
                            OhneTags(karte.Text.Substring(e.Start, e.Ende - e.Start)), null, e.Knotenpfad,
                            Feldtabelle.Betragsartig(e.Lokal, vater)
                            || e.Nachfahren().Any(x => Feldtabelle.Betragsartig(x.Lokal, x.Eltern?.Lokal))));
                        break;
                    // Any other kind of operation cannot be described statically, so the whole
                    // result becomes null and the probe is used.
                    default:
                        return null;
                }
            }
            return aenderungen;
        }

        /// <summary>
        /// Was die Operationen am Dokument geaendert haetten; die statische
        /// Form zuerst, die Probe als Fallback fuer alles, was sie nicht sicher
        /// beschreibt.
        /// </summary>
        public static List<Feldaenderung> Aenderungen(Kontext k, IReadOnlyList<Eingriff> ops,
            CancellationToken abbruch) => Statisch(k, ops) ?? Probe(k, ops, abbruch).Geaendert;

        /// <summary>
        /// Wendet die Operationen in ihrer Folge auf eine <b>Kopie</b> des
        /// Dokuments an und liefert die Kopie samt den dabei entstandenen
        /// Aenderungen; die Datei bleibt unberuehrt.
        /// </summary>
        public static (XmlEditor Probe, List<Feldaenderung> Geaendert) Probe(Kontext k,
            IReadOnlyList<Eingriff> ops, CancellationToken abbruch)
        {
            var geaendert = new List<Feldaenderung>();
            // Without an editor, without operations, or with any operation on bytes, the method
            // returns a null copy and an empty list. Positionen stops on that null copy.
            if (k.Editor == null || ops.Count == 0 || ops.Any(o => o.AufBytes))
                return (null, geaendert);
            // All operations run on a copy, so the document held by the context is not changed.
            var probe = k.Editor.Kopie();
            probe.PruefungAufgeschoben = true;
            // The number of change records the copy already holds is noted, so the loop at the end
            // converts only the records added by this probe.
            int alter = probe.Aenderungen.Count;
            var folge = new Eingriffsfolge(probe, ops);
            // Operations run in the order given by Eingriffsfolge.Reihenfolge, which need not be
            // the order of ops.
            foreach (var o in folge.Reihenfolge)
            {
                // Cancellation is checked before each operation and propagates, because only the
                // three listed exception types are caught.
                abbruch.ThrowIfCancellationRequested();
                // A failing operation is skipped and the following ones still run, so the returned
                // changes can describe only part of the sequence.
                try { folge.Wende(o); }
                catch (Exception e) when (e is InvalidOperationException
                    || e is ArgumentException || e is System.FormatException)
                { /* eine fehlschlagende Operation wird uebersprungen, die Probe geht weiter */ }
            }
            for (int i = alter; i < probe.Aenderungen.Count; i++)
                geaendert.Add(Wandle(k, probe.Aenderungen[i]));
            return (probe, geaendert);
        }

        /// <summary>
        /// Replaces every tag with a space, passes the text through XmlZeichen.Entschluessele and
        /// collapses whitespace runs. For example,
        /// "&lt;ID&gt;A1&lt;/ID&gt;&lt;Name&gt;X&lt;/Name&gt;" becomes "A1 X"; null or empty input
        /// gives "".
        /// </summary>
        private static string OhneTags(string xml)
        {
            if (string.IsNullOrEmpty(xml)) return "";
            var text = XmlZeichen.Entschluessele(Regex.Replace(xml, "<[^>]*>", " "), false);
            return Regex.Replace(text, @"\s+", " ").Trim();
        }

        /// <summary>
        /// Labels an editor change the same way Statisch does, so results from the static path and
        /// from the probe read alike in proposal texts.
        /// </summary>
        public static Feldaenderung Wandle(Kontext k, Aenderung a)
        {
            var karte = k.Karte;
            // Ein eingefuegtes Element wird ueber seinen neuen Pfad zugeordnet.
            string pfad = a.Art == Aenderungsart.ElementEingefuegt
                ? (a.NeuerKnotenpfad ?? a.Knotenpfad) : a.Knotenpfad;
            var namen = Feldtabelle.Namen(pfad);
            // The last path name is the local name and the one before it is the parent. An empty
            // path gives "" and null, and a single name gives no parent.
            string lokal = namen.Count > 0 ? namen[namen.Count - 1] : "";
            string vater = namen.Count > 1 ? namen[namen.Count - 2] : null;
            // No element is looked up for an insertion, so Bt works from the names alone.
            var element = a.Art == Aenderungsart.ElementEingefuegt ? null
                : karte.FindeElement(a.Knotenpfad);
            string bt = Feldtabelle.Bt(namen, karte, element, k.IstUbl);
            switch (a.Art)
            {
                case Aenderungsart.WertGesetzt:
                    return new Feldaenderung(a.Art, bt, Feldtabelle.Bezeichnung(bt, lokal), a.Alt, a.Neu,
                        a.Knotenpfad, Feldtabelle.Betragsartig(lokal, vater));
                case Aenderungsart.AttributGesetzt:
                case Aenderungsart.AttributEntfernt:
                    string attr = a.Attribut ?? "";
                    // Any prefix up to the first ':' is dropped, so "ns:currencyID" becomes
                    // "currencyID". Without a colon, IndexOf returns -1 and Substring(0) keeps the
                    // whole name.
                    attr = attr.Substring(attr.IndexOf(':') + 1);
                    bool waehrung = attr == "currencyID";
                    // The context text is the element's value as the context map shows it, and it
                    // is used only for leaves.
                    string an = element != null && element.Blatt
                        ? (Rechnungszahlen.Wert(karte, element) ?? "") : "";
                    string attributName = attr == "currencyID" ? "Währung"
                        : attr == "unitCode" ? "Einheit"
                        : "Attribut " + attr;
                    return new Feldaenderung(a.Art, bt, attributName + " bei "
                            + Feldtabelle.Bezeichnung(bt, lokal) + (an.Length > 0 && an.Length <= 40 ? " " + an : ""),
                        a.Alt, a.Neu, a.Knotenpfad, waehrung);
                case Aenderungsart.ElementEntfernt:
                    // A removal also counts as amount-like when the removed XML contains an amount
                    // according to EnthaeltBetrag.
                    return new Feldaenderung(a.Art, bt, Feldtabelle.Bezeichnung(bt, lokal), OhneTags(a.Alt), null, a.Knotenpfad,
                        Feldtabelle.Betragsartig(lokal, vater) || Feldtabelle.EnthaeltBetrag(a.Alt));
                case Aenderungsart.ElementEingefuegt:
                    return new Feldaenderung(a.Art, bt, Feldtabelle.Bezeichnung(bt, lokal), null, OhneTags(a.Neu), a.Knotenpfad,
                        Feldtabelle.Betragsartig(lokal, vater) || Feldtabelle.EnthaeltBetrag(a.Neu));
                default:
                    // Any other kind of change gets no BT, is labelled as an ordering in the local
                    // element and is never amount-like.
                    return new Feldaenderung(a.Art, null, "Reihenfolge in " + lokal, null, null, a.Knotenpfad, false);
            }
        }

        /// <summary>
        /// Ob eine Aenderung die Bemessungsgrundlage beruehrt: Steuerkategorie,
        /// Satz, Abschlagsart, Grundbetraege oder entfernte bzw. eingefuegte
        /// Betragsgruppen.
        /// </summary>
        private static bool BetrifftGrundlage(Feldaenderung f)
        {
            // Only the last name of the path is compared, so the check treats every element with
            // these local names alike, whatever its parent.
            string lokal = Feldtabelle.Namen(f.Knotenpfad).LastOrDefault() ?? "";
            return f.Bt == "BT-118" || f.Bt == "BT-119" || f.Bt == "BT-151" || f.Bt == "BT-152"
                || lokal == "ChargeIndicator" || lokal == "Indicator"
                || lokal == "CategoryCode" || lokal == "RateApplicablePercent" || lokal == "Percent"
                || ((f.Art == Aenderungsart.ElementEntfernt || f.Art == Aenderungsart.ElementEingefuegt)
                    && f.Betragsartig);
        }

        public static List<Vorschlag> Pruefe(Kontext k, List<Vorschlag> vs, CancellationToken abbruch)
        {
            // Without an editor no changes can be computed, and the list is returned unchanged.
            if (k.Editor == null) return vs;
            // Ersetzte Hauptvorschlaege, damit ihre Folgevorschlaege auf den
            // neuen zeigen.
            var ersetzt = new Dictionary<Vorschlag, Vorschlag>();
            var ergebnis = new List<Vorschlag>(vs.Count);
            foreach (var v in vs)
            {
                abbruch.ThrowIfCancellationRequested();
                var x = v;
                // Follow-up proposals are not evaluated. They are pointed at the replaced main
                // proposal only if that main proposal came earlier in the list; otherwise they
                // keep the old reference.
                if (x.Hauptvorschlag != null)
                {
                    ergebnis.Add(ersetzt.TryGetValue(x.Hauptvorschlag, out var haupt)
                        ? x.MitHaupt(haupt) : x);
                    continue;
                }
                if (x.Operationen.Count > 0)
                    x.Aenderungen = Aenderungen(k, x.Operationen, abbruch);
                foreach (var a in x.Alternativen.Where(a => a.Repariert))
                    a.Aenderungen = Aenderungen(k, a.Operationen, abbruch);
                // Ein Vorschlag, der Beträge oder Steuerangaben ändert, wird nie
                // stillschweigend ausgeführt.
                if (x.Klasse == Reparaturklasse.Automatisch
                    || (x.Klasse == Reparaturklasse.Bestaetigen && !IstRechnen(x)))
                    if (Wirksam(x).Any(f => f.Betragsartig))
                        x = Ersetze(ersetzt, v, x.MitKlasse(Reparaturklasse.Bestaetigen,
                            x.Beschreibung + " Das berührt Beträge oder Steuerangaben, bitte bestätige: "
                            + string.Join("; ", Wirksam(x).Select(f => f.Text)) + "."));
                ergebnis.Add(x);
            }
            // Positionen runs after the classification above, so it sees the raised classes and
            // the computed changes.
            Positionen(k, ergebnis, abbruch);
            // Beruehrt ein anderer Vorschlag die Bemessungsgrundlage, warten die
            // Neuberechnungen, bis er bestaetigt ist.
            if (ergebnis.Any(v => v.Hauptvorschlag == null && !IstRechnen(v)
                && v.Klasse != Reparaturklasse.Nicht
                && v.Aenderungen.Concat(v.Alternativen.SelectMany(a => a.Aenderungen)).Any(BetrifftGrundlage)))
                for (int i = 0; i < ergebnis.Count; i++)
                    if (IstRechnen(ergebnis[i]) && ergebnis[i].Klasse != Reparaturklasse.Nicht)
                        ergebnis[i] = ergebnis[i].MitKlasse(Reparaturklasse.Nicht, GrundNachCode);
            return ergebnis;
        }

        private static Vorschlag Ersetze(
            Dictionary<Vorschlag, Vorschlag> ersetzt, Vorschlag alt, Vorschlag neu)
        {
            // Records which proposal replaced which and returns the new one, so it can be used
            // inline in an assignment.
            ersetzt[alt] = neu;
            return neu;
        }

        /// <summary>
        /// Die Aenderungen, die der Vorschlag bewirkt: die seiner Operationen
        /// oder die der ersten reparierenden Alternative.
        /// </summary>
        public static IReadOnlyList<Feldaenderung> Wirksam(Vorschlag v)
            => v.Operationen.Count > 0 ? v.Aenderungen
                : v.Alternativen.FirstOrDefault(a => a.Repariert)?.Aenderungen
                  ?? Array.Empty<Feldaenderung>();

        /// <summary>
        /// Only main proposals that need confirmation, are recalculations and change a line amount
        /// (BT-131) or a unit price (BT-146) take part in the merge.
        /// </summary>
        private static bool KorrigiertPosition(Vorschlag v)
            => v.Hauptvorschlag == null && v.Klasse == Reparaturklasse.Bestaetigen
                && IstRechnen(v) && Wirksam(v).Any(f => f.Bt == "BT-131" || f.Bt == "BT-146");

        /// <summary>
        /// Neuberechnungen, die Positionsbetraege (BT-131) oder Preise je
        /// Einheit (BT-146) korrigieren, werden zu einem Vorschlag
        /// zusammengefuehrt; die uebrigen Neuberechnungen verweisen auf ihn.
        /// </summary>
        private static void Positionen(Kontext k, List<Vorschlag> liste, CancellationToken abbruch)
        {
            var positionen = liste.Where(KorrigiertPosition).ToList();
            if (positionen.Count == 0) return;
            // Gleiche Ziele bleiben je eine Operation.
            var erster = positionen[0];
            // All effective operations of the first proposal are kept. Later proposals add an
            // operation only when its target is new, so the first proposal wins for a shared
            // target; two proposals setting the same BT-131 give one operation.
            var ops = Ueberschneidung.Wirksam(erster).ToList();
            var ziele = new HashSet<string>(ops.Select(Ueberschneidung.Ziel), StringComparer.Ordinal);
            foreach (var r in positionen.Skip(1))
            {
                foreach (var o in Ueberschneidung.Wirksam(r))
                    if (ziele.Add(Ueberschneidung.Ziel(o))) ops.Add(o);
            }
            // The merged operations are probed on a copy. If no copy can be made, the list is left
            // as it is.
            var probe = Probe(k, ops, abbruch).Probe;
            if (probe == null) return;
            Vorschlag fertig;
            bool gesetzt = false;
            // The merged operations replace the first proposal's own operations, or, when it has
            // none, those of its first repairing alternative only; gesetzt ensures no later
            // alternative is changed.
            if (erster.Operationen.Count > 0)
            {
                fertig = new Vorschlag(erster.Befund, erster.Code, erster.Klasse, erster.Strategie,
                    erster.Beschreibung, ops, erster.Alt, erster.Neu, erster.Knotenpfad,
                    erster.Feld, erster.Vorstufe);
            }
            else
            {
                fertig = new Vorschlag(erster.Befund, erster.Code, erster.Klasse, erster.Strategie,
                    erster.Beschreibung, null, erster.Alt, erster.Neu, erster.Knotenpfad,
                    erster.Feld, erster.Vorstufe,
                    erster.Alternativen.Select(a =>
                    {
                        if (!a.Repariert || gesetzt) return a;
                        gesetzt = true;
                        return new Alternative(a.Beschreibung, ops, a.Neu);
                    }).ToList());
            }
            // MitSummen returns null when totals cannot be recomputed unambiguously. In that case
            // MitTexten only refreshes the changes and the description.
            fertig = MitSummen(k, fertig, probe, abbruch)
                ?? MitTexten(k, fertig, abbruch);
            // The first proposal is replaced by the merged one. Every other confirmable main
            // recalculation, including the other merged ones, becomes a follow-up without
            // operations that points at the merged proposal. Follow-ups of any merged proposal are
            // pointed at it as well.
            for (int i = 0; i < liste.Count; i++)
            {
                var v = liste[i];
                if (ReferenceEquals(v, erster))
                    liste[i] = fertig;
                else if (v.Hauptvorschlag == null && v.Klasse == Reparaturklasse.Bestaetigen
                    && IstRechnen(v))
                    liste[i] = new Vorschlag(v.Befund, v.Code, v.Klasse, v.Strategie,
                        "Wird mit der Korrektur der Position neu berechnet (" + fertig.Code + ").",
                        null, v.Alt, v.Neu, v.Knotenpfad, v.Feld, v.Vorstufe, null, null, fertig);
                else if (v.Hauptvorschlag != null && (ReferenceEquals(v.Hauptvorschlag, erster)
                    || positionen.Contains(v.Hauptvorschlag)))
                    liste[i] = v.MitHaupt(fertig);
            }
        }

        /// <summary>
        /// Ermittelt die Aenderungen des Vorschlags und seiner reparierenden
        /// Alternativen neu; bei einer Neuberechnung wird die Beschreibung aus
        /// den neuen Betraegen gebildet.
        /// </summary>
        public static Vorschlag MitTexten(Kontext k, Vorschlag v, CancellationToken abbruch)
        {
            // Changes here always come from the probe, not from the static reading, and they are
            // assigned in place on v.
            if (v.Operationen.Count > 0)
                v.Aenderungen = Probe(k, v.Operationen, abbruch).Geaendert;
            var alternativen = v.Alternativen.Select(a =>
            {
                // For a repairing alternative, Neu is replaced by the joined texts of its probed
                // changes.
                if (!a.Repariert) return a;
                var geaendert = Probe(k, a.Operationen, abbruch).Geaendert;
                return new Alternative(a.Beschreibung, a.Operationen,
                    string.Join("; ", geaendert.Select(f => f.Text)))
                    { Aenderungen = geaendert };
            }).ToList();
            var wirksam = v.Operationen.Count > 0 ? v.Aenderungen
                : alternativen.FirstOrDefault(a => a.Repariert)?.Aenderungen
                  ?? new List<Feldaenderung>();
            // A non-recalculation keeps its description. Each repairing alternative gets its
            // original Neu back, matched by Beschreibung, while keeping the newly probed changes.
            if (!IstRechnen(v))
                return new Vorschlag(v.Befund, v.Code, v.Klasse, v.Strategie, v.Beschreibung,
                    v.Operationen.Count > 0 ? v.Operationen : null, v.Alt, v.Neu, v.Knotenpfad,
                    v.Feld, v.Vorstufe,
                    alternativen.Select(alte => alte.Repariert
                        ? new Alternative(alte.Beschreibung, alte.Operationen,
                            v.Alternativen.First(x => x.Beschreibung == alte.Beschreibung).Neu)
                            { Aenderungen = alte.Aenderungen }
                        : alte).ToList(), v.Nachtrag, v.Hauptvorschlag)
                    { Aenderungen = v.Aenderungen };
            string neu = "Neu berechnet: " + string.Join("; ", wirksam.Select(f => f.Text)) + ".";
            // Only the part before the first ": " is kept as an introduction, and only when that
            // separator is not at position 0.
            int pre = v.Beschreibung.IndexOf(": ", StringComparison.Ordinal);
            string einleitung = pre > 0 ? v.Beschreibung.Substring(0, pre) : "";
            // Trailing markers are removed so that repeated calls do not stack them. For example,
            // "Position 3. Neu berechnet: X" gives the introduction "Position 3. Neu berechnet",
            // then "Position 3. ", then "Position 3" after trimming, and finally "Position 3. Neu
            // berechnet: …".
            foreach (var marke in new[] { "Neu berechnet", "Fehlende Beträge berechnet" })
                if (einleitung.EndsWith(marke, StringComparison.Ordinal))
                    einleitung = einleitung.Substring(0, einleitung.Length - marke.Length);
            einleitung = einleitung.TrimEnd(' ', '.'); if (einleitung.Length > 0) einleitung += ". ";
            return new Vorschlag(v.Befund, v.Code, v.Klasse, v.Strategie,
                einleitung + neu,
                v.Operationen.Count > 0 ? v.Operationen : null, v.Alt, v.Neu, v.Knotenpfad,
                v.Feld, v.Vorstufe, alternativen, v.Nachtrag, v.Hauptvorschlag)
                { Aenderungen = v.Aenderungen };
        }

        /// <summary>
        /// Rechnet die Summen und Steuergruppen auf der Probe neu und haengt
        /// die dafuer noetigen Operationen an den Vorschlag bzw. an seine erste
        /// reparierende Alternative an; null, wenn das nicht eindeutig gelingt.
        /// </summary>
        private static Vorschlag MitSummen(Kontext k, Vorschlag v,
            XmlEditor probe, CancellationToken abbruch)
        {
            // Without positions in the context, no operations for totals or tax groups can be
            // built.
            if (k.Positionen == null) return null;
            // The numbers are read from the probe's map, so they reflect the merged operations
            // after they have been applied.
            var zahlen = new Rechnungszahlen(probe.Karte);
            if (!zahlen.Eindeutig) return null;
            var ergebnis = Neuberechnung.Beste(zahlen);
            // No result, or a result with Zahl zero, yields null.
            if (ergebnis == null || ergebnis.Zahl == 0) return null;
            var summen = new List<Eingriff>();
            // Every value and every group must give an operation. A single missing one returns
            // null, so totals are never adjusted only in part.
            foreach (var w in ergebnis.Werte)
            {
                var eingriff = Eingriffe.Betrag(w, zahlen, k.Positionen);
                if (eingriff == null) return null;
                summen.Add(eingriff);
            }
            foreach (var gruppe in ergebnis.Gruppen)
            {
                var eingriff = Eingriffe.Gruppe(gruppe, zahlen, k.Positionen);
                if (eingriff == null) return null;
                summen.Add(eingriff);
            }
            // The operations for totals come after the proposal's own operations, so they run
            // after them in the list.
            IReadOnlyList<Eingriff> MitSummenOperationen(IReadOnlyList<Eingriff> ops)
                => ops.Concat(summen).ToList();
            Vorschlag fertig;
            if (v.Operationen.Count > 0)
            {
                fertig = new Vorschlag(v.Befund, v.Code, v.Klasse, v.Strategie, v.Beschreibung,
                    MitSummenOperationen(v.Operationen), v.Alt, v.Neu, v.Knotenpfad, v.Feld, v.Vorstufe);
            }
            else
            {
                // Only the first repairing alternative receives the total operations, and its
                // description gets " und die Summen anpassen" appended.
                bool erste = true;
                var alternativen = v.Alternativen.Select(a =>
                {
                    if (!a.Repariert || !erste) return a;
                    erste = false;
                    return new Alternative(a.Beschreibung + " und die Summen anpassen",
                        MitSummenOperationen(a.Operationen), a.Neu);
                }).ToList();
                fertig = new Vorschlag(v.Befund, v.Code, v.Klasse, v.Strategie, v.Beschreibung,
                    null, v.Alt, v.Neu, v.Knotenpfad, v.Feld, v.Vorstufe, alternativen);
            }
            // MitTexten probes again with the appended operations, so the final changes and the
            // description include the adjusted totals.
            return MitTexten(k, fertig, abbruch);
        }
    }
}
