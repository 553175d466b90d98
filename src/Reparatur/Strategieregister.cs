using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Talrolor.ERechnung.Reparatur
{
    /// <summary>Welche Strategie zu welchem Katalogeintrag gehört. Die Zuordnung stammt aus den Attributen der
    ///   Strategieklassen in der Assembly, nicht aus einer Aufzählung in dieser Datei. Eine Strategie wird nur über
    ///   einen Katalogeintrag angesteuert: er nennt sie unter <c>STRATEGIE</c>.</summary>
    public sealed class Strategieregister
    {
        private readonly Dictionary<string, IStrategie> strategien;

        /// <summary>Aus einer fertigen Zuordnung Name → Strategie.</summary>
        public Strategieregister(IReadOnlyDictionary<string, IStrategie> strategien)
        {
            // Copies the given entries into a new ordinal dictionary, so later changes to the
            // caller's map do not reach the register and names differing only in case stay
            // distinct.
            this.strategien = new(strategien.ToDictionary(kv => kv.Key, kv => kv.Value), StringComparer.Ordinal);
        }

        /// <summary>Vorgabe. Sie liegt in der Assembly und ist beim ersten Zugriff geladen.</summary>
        public static Strategieregister Standard => Vorgabe.Value;

        /// <summary>
        /// Built once on first access; a strategy named twice in the Assembly makes this first access
        /// throw, and the Lazy caches that failure for every later access.
        /// </summary>
        private static readonly Lazy<Strategieregister> Vorgabe = new(() => new(Finde()));

        /// <summary>
        /// Schema codes that usually follow a value report at the same node; they attach to that
        /// report rather than getting a plan of their own.
        /// </summary>
        private static readonly string[] Sammelcodes = { "cvc-complex-type.2.2", "cvc-type.3.1.3", "cvc-attribute.3" };

        /// <summary>
        /// Name endings that mark an element as an amount; matched case-sensitively at the end of
        /// the local name, so "TaxAmount" counts and "amountText" does not.
        /// </summary>
        private static readonly string[] BetragEndungen = { "Amount", "Quantity", "Percent", "Price", "Rate" };

        /// <summary>Jede in der Assembly liegende Strategie, unter ihrem Namen.</summary>
        private static Dictionary<string, IStrategie> Finde()
        {
            Dictionary<string, IStrategie> werk = new(StringComparer.Ordinal);
            foreach (Type typ in typeof(Strategieregister).Assembly.GetTypes())
            {
                // Only concrete types with a public parameterless constructor can be created here;
                // anything else is skipped without error.
                if (typ.IsAbstract || !typeof(IStrategie).IsAssignableFrom(typ) || typ.GetConstructor(Type.EmptyTypes) is null) continue;
                List<StrategiefamilieAttribute> namen =
                    [.. typ.GetCustomAttributes(typeof(StrategiefamilieAttribute), false).Cast<StrategiefamilieAttribute>()];
                // A strategy class without the family attribute is never registered, even if it
                // implements the interface.
                if (namen.Count == 0) continue;
                // One instance per type, shared by every name the type carries, so a strategy must
                // not keep state between calls.
                IStrategie strategie = (IStrategie)Activator.CreateInstance(typ)!;
                // Zwei Strategien unter einem Namen überschrieben sich stumm; das wäre ein Fehler in der Assembly.
                foreach (StrategiefamilieAttribute n in namen)
                {
                    if (werk.ContainsKey(n.Name)) throw new InvalidOperationException("Strategie " + n.Name + " ist doppelt umgesetzt.");
                    werk[n.Name] = strategie;
                }
            }
            return werk;
        }

        /// <summary>Alle umgesetzten Namen.</summary>
        public IReadOnlyCollection<string> Namen => strategien.Keys;

        /// <summary>Die umgesetzte Strategie, sonst null.</summary>
        public IStrategie? Strategie(string name) => strategien.TryGetValue(name, out IStrategie? s) ? s : null;

        /// <summary>Eine Kopie mit einer zusätzlichen (für Tests und für fremde Strategien).</summary>
        public Strategieregister Mit(string name, IStrategie strategie) =>
            new(new Dictionary<string, IStrategie>(strategien, StringComparer.Ordinal) { [name] = strategie });

        /// <summary>Der Katalogcode, unter dem ein Befund nachgeschlagen wird: der Code selbst, wenn der Katalog
        ///   ihn kennt, sonst der Grundname vor dem ersten '_', wenn der Katalog diesen kennt, sonst unverändert.</summary>
        public static string Katalogcode(Reparaturkatalog katalog, Talrolor.ERechnung.Kern.Befund befund)
        {
            // Exact code first, so a catalogue entry for a full code such as "X_1" wins over the
            // entry for its base name "X".
            if (katalog.Finde(befund.Code) != null) return befund.Code;
            // A '_' at position 0 gives sz = 0 and is not taken as a split, so "_X" is looked up
            // whole.
            int sz = befund.Code.IndexOf('_');
            return sz > 0 && katalog.Finde(befund.Code.Substring(0, sz)) is not null ? befund.Code.Substring(0, sz) : befund.Code;
        }

        /// <summary>Der Vorschlag zu einem Befund, null wenn der Katalog ihn nicht kennt.</summary>
        public Vorschlag? Plane(Kontext kontext, Talrolor.ERechnung.Kern.Befund befund)
        {
            Katalogeintrag? eintrag = kontext.Katalog.Finde(Katalogcode(kontext.Katalog, befund));
            return eintrag is null ? null : Plane(kontext, befund, eintrag);
        }

        /// <summary>Ist der Befund eine reine Wertmeldung — Unstimmigkeiten und Hinweise gelten neben ihr.</summary>
        public static bool IstWertmeldung(string code) =>
            code.StartsWith("cvc-datatype-valid", StringComparison.Ordinal) || code == "cvc-enumeration-valid" || code == "cvc-pattern-valid" ||
            code.EndsWith("Length-valid", StringComparison.Ordinal) || code.EndsWith("Inclusive-valid", StringComparison.Ordinal) ||
            code.EndsWith("Exclusive-valid", StringComparison.Ordinal) || code.EndsWith("Digits-valid", StringComparison.Ordinal);

        /// <summary>Wie <see cref="PlaneAlle(Kontext, IEnumerable{Talrolor.ERechnung.Kern.Befund}, CancellationToken)"/>, ohne Abbruch.</summary>
        public List<Vorschlag> PlaneAlle(Kontext kontext, IEnumerable<Talrolor.ERechnung.Kern.Befund> befunde) =>
            PlaneAlle(kontext, befunde, CancellationToken.None);

        public List<Vorschlag> PlaneAlle(Kontext kontext, IEnumerable<Talrolor.ERechnung.Kern.Befund> befunde, CancellationToken abbruch)
        {
            List<Vorschlag> werk = [];
            Vorschlag? wert = null;             // der Vorschlag, an dem eine reine Wertmeldung hängt
            foreach (Talrolor.ERechnung.Kern.Befund befund in befunde)
            {
                abbruch.ThrowIfCancellationRequested();
                string code = Katalogcode(kontext.Katalog, befund);
                // Only when the previous planned finding was a value report at the same place does
                // a follow-up become a Folge of it; otherwise it is planned on its own.
                if (wert is not null && Sammelcodes.Contains(code) && GleicheStelle(wert.Befund, befund)) werk.Add(wert.Folge(befund, code));
                else
                {
                    // Findings the catalogue does not know are dropped and leave the value anchor
                    // as it was, so a later follow-up can still attach to it.
                    Vorschlag? vorschlag = Plane(kontext, befund);
                    if (vorschlag is null) continue;
                    werk.Add(vorschlag);
                    // Any planned finding that is not a value report clears the anchor, so
                    // follow-ups never reach past it to an older value report.
                    wert = IstWertmeldung(code) ? vorschlag : null;
                }
            }
            return werk;
        }

        /// <summary>Eine Wertmeldung und eine Unstimmigkeit gelten an derselben Stelle; ein Lauf ohne Zeilenangaben
        ///   nach Knoten, sonst nach der Zeile.</summary>
        private static bool GleicheStelle(Talrolor.ERechnung.Kern.Befund a, Talrolor.ERechnung.Kern.Befund b) =>
            a.Knotenpfad != null && a.Knotenpfad == b.Knotenpfad ? true
            : a.OriginalZeile is int z && z == b.OriginalZeile && a.OriginalSpalte == b.OriginalSpalte;

        /// <summary>Der Vorschlag zu einem Befund nach einem bestimmten Katalogeintrag.</summary>
        public Vorschlag Plane(Kontext kontext, Talrolor.ERechnung.Kern.Befund befund, Katalogeintrag eintrag)
        {
            // "nicht_in" lists scenario groups separated by commas; if the current scenario
            // contains the word for any of them, the finding is left alone before the catalogue
            // class is even looked at.
            string? nichtIn = eintrag.Parameterwert("nicht_in");
            if (nichtIn is not null && kontext.Szenario is not null)
                foreach (string gruppe in nichtIn.Split(','))
                    if (Katalogparameter.Szenariogruppen.TryGetValue(gruppe.Trim(), out string? wort) &&
                        kontext.Szenario.IndexOf(wort, StringComparison.OrdinalIgnoreCase) >= 0)
                        return Vorschlag.Nicht(befund, eintrag, "In dieser Rechnungsart ist die Angabe erlaubt; hier wird nichts geändert.");

            if (eintrag.Klasse == Reparaturklasse.Nicht)
                return Vorschlag.Nicht(befund, eintrag, eintrag.Begruendung ?? "Dieser Fehler lässt sich nicht reparieren.");

            // A catalogue entry naming a strategy that is not registered gives a "not repairable"
            // proposal instead of an error.
            if (Strategie(eintrag.Strategie) is not { } umgesetzt) return Vorschlag.Nicht(befund, eintrag, "Für diesen Fehler gibt es noch keine Reparatur.");
            Vorschlag? vorschlag;
            // A strategy returning null and a strategy throwing lead to the same result below.
            try { vorschlag = umgesetzt.Plane(kontext, befund, eintrag); }
            // Eine Strategie, die scheitert, meldet den Befund als nicht reparierbar; nur Abbruch und
            // Speichermangel gehen weiter.
            catch (Exception e) when (e is InvalidOperationException or ArgumentException or FormatException) { vorschlag = null; }
            catch (Exception e) when (e is not (OperationCanceledException or OutOfMemoryException or StackOverflowException)) { vorschlag = null; }
            // Null from a strategy means the correct value cannot be derived unambiguously.
            if (vorschlag is null) return Vorschlag.Nicht(befund, eintrag, "Der richtige Wert lässt sich aus der Rechnung nicht eindeutig ableiten.");
            // With bei_betrag=bestaetigen, a change that touches an amount element or one of its
            // descendants is only put forward for confirmation, never applied silently.
            if (vorschlag.Klasse == Reparaturklasse.Automatisch && eintrag.Parameterwert("bei_betrag") == "bestaetigen" && BetrifftBetrag(kontext, vorschlag))
                vorschlag = vorschlag.MitKlasse(Reparaturklasse.Bestaetigen);
            // A flat addition from a strategy other than Nachtragen is handed on to the Nachtragen
            // strategy when the entry yields a path; a null result keeps the flat proposal.
            if (vorschlag.Klasse == Reparaturklasse.Nachtragen && vorschlag.Nachtrag is null && eintrag.Strategie != "Nachtragen" &&
                Strategie("Nachtragen") is { } nachtrag && NachtragEintrag(eintrag, vorschlag.Feld, kontext.Katalog) is { } tief)
            {
                try { vorschlag = nachtrag.Plane(kontext, befund, tief) ?? vorschlag; }
                catch (Exception e) when (e is InvalidOperationException or ArgumentException or FormatException) { /* die flache Auffangstrategie bleibt */ }
            }
            return vorschlag;
        }

        /// <summary>Der Katalogeintrag für einen Nachtrag hinter einer Karte: der Pfad aus <c>sonst_feld</c> oder dem
        ///   Feld, dazu <c>sonst_typ</c> und <c>sonst_liste</c>. Ohne Pfad null.</summary>
        public static Katalogeintrag? NachtragEintrag(Katalogeintrag eintrag, string? feld, Reparaturkatalog? katalog = null)
        {
            string? gerüst = eintrag.Parameterwert("sonst_feld");
            if (gerüst is not null && feld is not null && gerüst.IndexOf(',') >= 0)
            {
                // Only when sonst_feld lists several fields and one of them is this field is the
                // generic entry replaced; a single field is used directly as the path.
                if (gerüst.Split(',').Select(x => x.Trim()).Contains(feld))
                {
                    // Führt der Katalog zu dem Feld einen eigenen Nachtrag (ohne art=), tritt der reine
                    // Auffangnachtrag (nur Fundstelle merken) zurück.
                    if (katalog is not null &&
                        katalog.Eintraege.Values.Where(x => x.Strategie == "Nachtragen" && x.Feld == feld && x.Parameterwert("art") == null)
                            .OrderBy(x => x.Parameter.Keys.Count(k => k != "hinweis")).ThenBy(x => x.Code, StringComparer.Ordinal).FirstOrDefault() is { } ergänzt)
                        return new Katalogeintrag(eintrag.Code, Reparaturklasse.Nachtragen, "Nachtragen", ergänzt.Parameter, feld, eintrag.Begruendung);
                    gerüst = feld;
                }
            }
            string? pfad = gerüst ?? feld;
            string typ = eintrag.Parameterwert("sonst_typ") ?? "Element";
            // sonst_typ is read before this check but does not matter here; without a path there
            // is nothing to add.
            if (pfad is null) return null;
            var parameter = new Dictionary<string, string>(StringComparer.Ordinal) { ["typ"] = typ, ["merken"] = "Fundstelle" };
            if (eintrag.Parameterwert("sonst_liste") is { } liste) parameter["liste"] = liste;
            return new Katalogeintrag(eintrag.Code, Reparaturklasse.Nachtragen, "Nachtragen", parameter, pfad, eintrag.Begruendung);
        }

        /// <summary>Eine Unstimmigkeit an einem Betrag darf nicht stillschweigend zurechtgerückt werden.</summary>
        private static bool BetrifftBetrag(Kontext k, Vorschlag v)
        {
            var karte = k.Karte;
            if (karte is null) return false;
            // The proposal's main path is checked along with every operation path; an amount among
            // the descendants is enough, so editing a parent group counts as well.
            foreach (string pfad in v.Operationen.Select(o => o.Knotenpfad).Append(v.Knotenpfad).Where(p => p is not null).Select(p => p!))
                if (karte.FindeElement(pfad) is { } e && (IstBetrag(e) || e.Nachfahren().Any(IstBetrag))) return true;
            return false;
        }

        /// <summary>Ein Betragselement nach dem Namen, ohne den Katalog zu fragen.</summary>
        public static bool IstBetrag(Talrolor.ERechnung.Kern.KartenElement e) =>
            BetragEndungen.Any(x => e.Lokal.EndsWith(x, StringComparison.Ordinal)) || Feldtabelle.Betragsartig(e.Lokal, e.Eltern?.Lokal) || (e.Eltern is not null && (e.Lokal == "Amount" || e.Lokal == "Value") && BetragEndungen.Any(x => e.Eltern.Lokal.EndsWith(x, StringComparison.Ordinal)));
    }

    /// <summary>Was bei einem Auffinden wie zu reparieren ist, und bis wohin.</summary>
    public sealed class Vorschlag
    {
        public Vorschlag? Hauptvorschlag { get; }
        public Vorschlag(Talrolor.ERechnung.Kern.Befund befund, string code, Reparaturklasse klasse, string strategie,
                         string beschreibung, IReadOnlyList<Eingriff>? operationen = null,
                         string? alt = null, string? neu = null, string? knotenpfad = null, string? feld = null,
                         bool vorstufe = false, IReadOnlyList<Alternative>? alternativen = null, INachtrag? nachtrag = null,
                         Vorschlag? hauptvorschlag = null)
        {
            Hauptvorschlag = hauptvorschlag; Befund = befund ?? throw new ArgumentNullException(nameof(befund)); Code = code ?? throw new ArgumentNullException(nameof(code));
            Klasse = klasse; Strategie = strategie ?? throw new ArgumentNullException(nameof(strategie)); Beschreibung = beschreibung ?? throw new ArgumentNullException(nameof(beschreibung));
            // Without an explicit path the proposal points at the finding's node.
            Operationen = operationen ?? Array.Empty<Eingriff>(); Alt = alt; Neu = neu; Knotenpfad = knotenpfad ?? befund.Knotenpfad; Feld = feld;
            Vorstufe = vorstufe; Alternativen = alternativen ?? Array.Empty<Alternative>(); Nachtrag = nachtrag;
        }
        public Talrolor.ERechnung.Kern.Befund Befund { get; }          // wo die Regel anschlägt
        public string Code { get; }                                    // der Katalogcode
        public Reparaturklasse Klasse { get; }                          // die Stufe des gewählten Vorschlags
        public string Strategie { get; }                                // welche Strategie es war
        public string Beschreibung { get; }                             // was passiert, in einem Satz
        public string? Alt { get; }                                     // alter Wert, wenn es einen gibt
        public string? Neu { get; }                                     // neuer Wert, wenn es einen gibt
        public string Knotenpfad { get; }                               // auf diesen Knoten geht der Eingriff vor allem
        public string? Feld { get; }                                    // das Feld aus dem Katalogeintrag
        public IReadOnlyList<Eingriff> Operationen { get; }             // die Eingriffe, die er anwenden würde
        public IReadOnlyList<Feldaenderung> Aenderungen { get; internal set; } = Array.Empty<Feldaenderung>();  // der Eingriff im Feldschema
        public bool Vorstufe { get; }                                   // nächster notwendiger Schritt, nicht das Endergebnis einer Auffindung
        public IReadOnlyList<Alternative> Alternativen { get; }         // andere Auflösungen desselben Befundes, vollständig vorbereitet
        public INachtrag? Nachtrag { get; }                             // vorbereiteter Nachtrag, wenn der Katalog ihn als Auflösung nennt

        /// <summary>Aus einem geführten Katalogeintrag; die Parameter kommen aus der Katalogdatei.</summary>
        public static Vorschlag Aus(Talrolor.ERechnung.Kern.Befund befund, Katalogeintrag eintrag, string beschreibung,
                                    IReadOnlyList<Eingriff> operationen, string? alt = null, string? neu = null, string? knotenpfad = null) =>
            new(befund, eintrag.Code, eintrag.Klasse, eintrag.Strategie, beschreibung, operationen, alt, neu,
                knotenpfad, eintrag.Feld, Reparaturkatalog.IstVorstufe(eintrag));

        /// <summary>Ein nicht umsetzbarer Befund.</summary>
        public static Vorschlag Nicht(Talrolor.ERechnung.Kern.Befund befund, Katalogeintrag eintrag, string grund) =>
            new(befund, eintrag.Code, Reparaturklasse.Nicht, eintrag.Strategie, grund, null, null, null, null, eintrag.Feld, Reparaturkatalog.IstVorstufe(eintrag));

        /// <summary>Eine Folgemeldung: sie verschwindet mit ihrem Hauptvorschlag.</summary>
        public Vorschlag Folge(Talrolor.ERechnung.Kern.Befund folgebefund, string code) =>
            new(folgebefund, code, Klasse, Strategie, "Folgt aus einem anderen Fehler an derselben Stelle und verschwindet mit dessen Reparatur.", null,
                Alt, Neu, Knotenpfad, Feld, Vorstufe, hauptvorschlag: this);

        /// <summary>Eine Kopie mit neuer Stufe; die Eingriffe gehören nur zur Änderung, der Rest bleibt am Befund.</summary>
        public Vorschlag MitKlasse(Reparaturklasse klasse, string? beschreibung = null, string? feld = null) =>
            new(Befund, Code, klasse, Strategie, beschreibung ?? Beschreibung, klasse == Reparaturklasse.Nicht ? null : Operationen,
                Alt, Neu, Knotenpfad, feld ?? Feld, Vorstufe, klasse == Reparaturklasse.Nicht ? null : Alternativen,
                klasse == Reparaturklasse.Nicht ? null : Nachtrag, Hauptvorschlag)
            {
                Aenderungen = klasse == Reparaturklasse.Nicht ? Array.Empty<Feldaenderung>() : Aenderungen,
            };

        /// <summary>
        /// Takes the main proposal's class, so a follow-up shows the same level as the proposal it
        /// disappears with.
        /// </summary>
        internal Vorschlag MitHaupt(Vorschlag haupt) =>
            new(Befund, Code, haupt.Klasse, Strategie, Beschreibung, Operationen, Alt, Neu, Knotenpfad, Feld,
                Vorstufe, Alternativen, Nachtrag, haupt) { Aenderungen = Aenderungen };

        /// <summary>
        /// The arrow part is shown only when an old or new value exists; a missing side appears
        /// empty.
        /// </summary>
        public override string ToString() => Code + " [" + Reparaturkatalog.KlasseText(Klasse) + "] " + Beschreibung +
            (Alt != null || Neu != null ? " (" + Alt + " → " + Neu + ")" : "");
    }

    /// <summary>Eine Auflösung, die der Fehler auch zuließe — anzeigen, nicht wählen.</summary>
    public sealed class Alternative
    {
        public Alternative(string beschreibung, IReadOnlyList<Eingriff>? operationen = null, string? neu = null)
        {
            Beschreibung = beschreibung ?? throw new ArgumentNullException(nameof(beschreibung));
            Operationen = operationen ?? Array.Empty<Eingriff>(); Neu = neu;
        }
        public string Beschreibung { get; }
        public string? Neu { get; }
        public IReadOnlyList<Eingriff> Operationen { get; }
        public IReadOnlyList<Feldaenderung> Aenderungen { get; internal set; } = Array.Empty<Feldaenderung>();  // im Feldschema
        /// <summary>
        /// An alternative without operations is only a note and repairs nothing.
        /// </summary>
        public bool Repariert => Operationen.Count > 0;
        public override string ToString() => Beschreibung + (Neu != null ? " (" + Neu + ")" : "");
    }
}
