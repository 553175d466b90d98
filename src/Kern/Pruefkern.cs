/*
 * Checks an e-invoice given as a path or as bytes and turns the result into a Pruefergebnis with a
 * status string. Bytes go through Entnahme, XmlLaden and Erkenner, then through schema validation
 * and, if the schema reports nothing, the Schematron rule sets of the scenario chosen from the
 * rule folder. Scenarios and each scenario's rule sets are loaded on first use and kept for later
 * calls, and loading failures surface as Regelfehler. A thread-bound Wache enforces the time
 * budget, and a timeout yields "nicht_pruefbar" with IC-ZEIT. Bericht merges the messages, applies
 * the scenario's custom levels, drops duplicates and caps the list at 500.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using System.Xml.Schema;
using System.Xml.XPath;
using Talrolor.ERechnung.Kern.Schematron;
using Talrolor.ERechnung.Kern.XPath;
using Talrolor.ERechnung.Kern.Xsd;

namespace Talrolor.ERechnung.Kern {
    /// <summary>Die Prüfmaschine als Bibliothek.</summary>
    public sealed class Pruefkern {
        public const string MeldungZeit = "Die Prüfung dauerte zu lange und wurde abgebrochen.";

        /// <summary>Die Schwelle der eigenen Wache.</summary>
        public static readonly TimeSpan StandardZeitbudget = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Applied to the lower-cased identifier in OhneSzenario: "…kosit:standard:xrechnung_3.0"
        /// matches (3 is in 3-9, followed by a dot), while "…xrechnung_2.3" does not.
        /// </summary>
        private static readonly Regex RxXRechnungAlt = new Regex(@"kosit:standard:xrechnung_(?:[3-9]|[0-9]{2,})\.", RegexOptions.CultureInvariant);

        /// <summary>
        /// Empty map used when no scenario was chosen, so no message code gets a different level.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> KeinCustomLevel = new Dictionary<string, string>();

        private readonly string regelOrdner;
        private readonly Einmal<Szenarien> szenarien;
        /// <summary>
        /// One entry per scenario, so the Schematron files of a scenario are loaded by Regelwerke
        /// and then reused across checks.
        /// </summary>
        private readonly ConcurrentDictionary<Szenario, Einmal<IReadOnlyList<Regelwerk>>> regelwerke = new ConcurrentDictionary<Szenario, Einmal<IReadOnlyList<Regelwerk>>>();

        /// <summary>Der Pfad bleibt im Fehlertext.</summary>
        public Pruefkern(string regelOrdner) : this(regelOrdner, null) { }

        /// <summary>Die Szenarien werden erst beim ersten Zugriff geladen.</summary>
        internal Pruefkern(string regelOrdner, string[] szenarioDateien) {
            // Resolved once against the current directory, so the error text, RegelOrdner and
            // every later Lade call see the same absolute path.
            this.regelOrdner = Path.GetFullPath(regelOrdner);
            if (!Directory.Exists(this.regelOrdner))
                throw new DirectoryNotFoundException("Regelordner fehlt: " + this.regelOrdner);
            // A null file list means the default scenario loading from the folder; otherwise only
            // the given files are read.
            szenarien = new Einmal<Szenarien>(() => szenarioDateien == null ? Szenarien.Lade(this.regelOrdner) : Szenarien.Lade(this.regelOrdner, szenarioDateien));
        }

        /// <summary>Die Grenze für einen Auftrag; ein Wert von null oder weniger hebt sie auf.</summary>
        public TimeSpan Zeitbudget { get; set; } = StandardZeitbudget;

        public string RegelOrdner { get { return regelOrdner; } }

        /// <summary>Lädt Schemas und Regelwerke aller Szenarien vorab.</summary>
        public void Vorladen() {
            // Forces scenarios, schemas and rule sets of every scenario; any load failure comes
            // out as Regelfehler here instead of during the first check.
            foreach (Szenario s in RegelSzenarien().Alle) {
                Regelfehler.Lade(() => SchemaPruefung.Schemas(s.XsdPfad));
                Regelfehler.Lade(() => Regelwerke(s));
            }
        }

        /// <summary>Fasst genau die Datei an und prüft ihren Inhalt.</summary>
        public Pruefergebnis Pruefe(string pfad) { return Pruefe(pfad, CancellationToken.None); }

        public Pruefergebnis Pruefe(string pfad, CancellationToken abbruch) {
            abbruch.ThrowIfCancellationRequested();
            FileInfo fi = new FileInfo(pfad);
            // A missing file and a zero-length file both get the "empty" message, and the size
            // limit is checked before the file is read into memory.
            if (!fi.Exists || fi.Length == 0) throw new UngueltigeDatei("Die Datei ist leer.");
            if (fi.Length > Entnahme.MaxDateiBytes) throw new UngueltigeDatei("Die Datei ist größer als 10 MB.");
            return Pruefe(File.ReadAllBytes(pfad), abbruch);
        }

        public Pruefergebnis Pruefe(byte[] inhalt) { return Pruefe(inhalt, CancellationToken.None); }

        /// <summary>Die Zeitgrenze gilt für Entnahme und Prüfung.</summary>
        public Pruefergebnis Pruefe(byte[] inhalt, CancellationToken abbruch) {
            if (inhalt == null) throw new ArgumentNullException("inhalt");
            abbruch.ThrowIfCancellationRequested();
            // Read once, so changing Zeitbudget while a check runs does not affect it.
            TimeSpan budget = Zeitbudget;
            try {
                // The Wache is set inside the delegate because it is thread-static and must belong
                // to the thread that runs Entnahme and the checks.
                return GrosserStapel.Fuehre(() => {
                    // The budget covers extraction as well, and the using block restores the
                    // previous Wache even when an exception leaves the block.
                    using (Wache.Setze(abbruch, budget))
                        return Bewerte(Entnahme.Lies(inhalt), EigenePruefung);
                });
            } catch (Zeitueberschreitung) {
                // Die eigene Wache hat die Grenze gesetzt; die Datei gilt als nicht prüfbar.
                return new Pruefergebnis("nicht_pruefbar", false, null, null, null, null, null, false,
                    Entnahme.Erkenne(inhalt) ?? "xml", null, null, null,
                    new[] { new Befund("IC-ZEIT", Schwere.Fehler, MeldungZeit) }, null, null);
            }
        }

        internal Szenarien Szenarien { get { return szenarien.Wert; } }

        private Szenarien RegelSzenarien() {
            return Regelfehler.Lade(() => Szenarien);
        }

        /// <summary>
        /// Each early exit fixes the status: no extracted XML or no e-invoice gives
        /// "keine_erechnung" (checkable only in the second case); unreadable XML, unknown type, an
        /// aborted or faulty rule run, or no scenario gives "nicht_pruefbar". Findings from
        /// extraction and from the profile stay in the list, so an old XRechnung (warning
        /// IC-XR-OLD) that passes every rule ends as "gueltig_hinweise", whereas a Peppol Info
        /// finding still allows "gueltig".
        /// </summary>
        internal static Pruefergebnis Bewerte(Entnahmeergebnis e, Func<string, XPathDocument, Pruefbericht> pruefung) {
            List<Befund> befunde = new List<Befund>(e.Befunde);
            if (e.XmlBytes == null)
                return Resultat("keine_erechnung", false, e, null, befunde, null, false);
            XPathDocument dok;
            try {
                dok = XmlLaden.Lade(e.XmlBytes);
            } catch (XmlUngueltig x) {
                befunde.Add(new Befund(x.Code, Schwere.Fehler, x.Message, null, x.Zeile));
                return Resultat("nicht_pruefbar", false, e, null, befunde, null, false);
            }
            Erkennung erk = Erkenner.Erkenne(dok.CreateNavigator());
            befunde.AddRange(ProfilBefunde(erk));
            if (erk.Entscheidung == Entscheidung.KeineERechnung)
                return Resultat("keine_erechnung", true, e, erk, befunde, null, false);
            if (erk.Entscheidung == Entscheidung.NichtPruefbar) {
                befunde.Add(new Befund("IC-XML-UNKNOWN", Schwere.Fehler, "Die XML-Datei ist weder eine XRechnung noch eine ZUGFeRD-Rechnung."));
                return Resultat("nicht_pruefbar", false, e, erk, befunde, null, false);
            }
            // The check receives the normalised XML text for schema validation and the already
            // loaded document for XPath and Schematron.
            Pruefbericht b = pruefung(XmlLaden.Normalisiere(e.Xml), dok);
            // Set when scenario selection failed with a dynamic XPath error in EigenePruefung.
            if (b.Abgebrochen) {
                befunde.Add(new Befund("IC-VALIDATION-ERROR", Schwere.Fehler, "Die Prüfregeln ließen sich auf diese Datei nicht anwenden."));
                return Resultat("nicht_pruefbar", false, e, erk, befunde, null, false);
            }
            // Ein Verarbeitungsfehler der Prüfregeln macht die Datei unprüfbar.
            if (b.Verarbeitungsfehler) {
                befunde.Add(new Befund("IC-VALIDATION-ERROR", Schwere.Fehler, "Die Prüfregeln ließen sich auf diese Datei nicht vollständig anwenden."));
                // The messages gathered before the failure are still reported after the error
                // finding.
                befunde.AddRange(b.Befunde);
                return Resultat("nicht_pruefbar", false, e, erk, befunde, null, false);
            }
            if (!b.SzenarioGefunden) {
                befunde.Add(OhneSzenario(erk));
                return Resultat("nicht_pruefbar", false, e, erk, befunde, null, false);
            }
            befunde.AddRange(b.Befunde);
            return Resultat(!b.Angenommen ? "ungueltig" : befunde.Any(x => x.Schwere != Schwere.Info) ? "gueltig_hinweise" : "gueltig",
                true, e, erk, befunde, b.SzenarioName, b.Angenommen);
        }

        /// <summary>
        /// Chooses one of three codes, in order: old spelling combined with XRechnung 3 or later,
        /// then a known profile without rules, else unknown; a null identifier counts as empty.
        /// MINIMUM and BASIC WL are left to the unknown case because ProfilBefunde already reported
        /// them as errors.
        /// </summary>
        private static Befund OhneSzenario(Erkennung erk) {
            string k = erk.Kennung ?? "";
            if (RxXRechnungAlt.IsMatch(PhpText.KleinAscii(k)))
                return new Befund("IC-PROFILE-XRECHNUNG-ALT", Schwere.Fehler,
                    "Kennung \"" + k + "\" (BT-24) mischt die alte Schreibweise mit XRechnung ab Version 3.");
            if (erk.Profil != "unbekannt" && erk.Profil != "minimum" && erk.Profil != "basicwl")
                return new Befund("IC-PROFILE-MISMATCH", Schwere.Fehler,
                    "Kennung \"" + k + "\" (BT-24) weicht vom Standard ab.");
            return new Befund("IC-PROFILE-UNKNOWN", Schwere.Fehler,
                PhpText.Trim(k) == ""
                    ? "Die Rechnung enthält keine Kennung der Spezifikation (BT-24)."
                    : "Für die Kennung \"" + k + "\" (BT-24) gibt es keine Prüfregeln.");
        }

        /// <summary>
        /// MINIMUM, BASIC WL and ZUGFeRD 1.0 are errors, an old XRechnung is a warning and Peppol
        /// is only information; any other profile adds nothing.
        /// </summary>
        private static IEnumerable<Befund> ProfilBefunde(Erkennung d) {
            switch (d.Profil) {
                case "minimum": return new[] { new Befund("IC-PROFILE-MINIMUM", Schwere.Fehler, "Profil MINIMUM") };
                case "basicwl": return new[] { new Befund("IC-PROFILE-BASICWL", Schwere.Fehler, "Profil BASIC WL") };
                case "zugferd1": return new[] { new Befund("IC-ZUGFERD1", Schwere.Fehler, "ZUGFeRD 1.0") };
                case "xrechnung-alt": return new[] { new Befund("IC-XR-OLD", Schwere.Warnung, "XRechnung " + d.Version) };
                case "peppol": return new[] { new Befund("IC-PEPPOL", Schwere.Info, "Peppol BIS Billing " + d.Version) };
                default: return Enumerable.Empty<Befund>();
            }
        }

        private static Pruefergebnis Resultat(string ergebnis, bool pruefbar, Entnahmeergebnis e, Erkennung erk,
                List<Befund> befunde, string szenario, bool angenommen) {
            // Without an Erkennung the syntax, profile, version and identifier stay null; the
            // extraction data is always copied.
            return new Pruefergebnis(ergebnis, pruefbar, erk == null ? null : erk.Syntax, erk == null ? null : erk.Profil,
                erk == null ? null : erk.Version, erk == null ? null : erk.Kennung, szenario, angenommen,
                e.Quelle, e.Xml, e.Name, e.AfRelationship, befunde, e.XmlBytes, e.Pdf);
        }

        /// <summary>Schema- und Schematronprüfung nach dem gewählten Szenario.</summary>
        internal Pruefbericht EigenePruefung(string xml, XPathDocument dokument) {
            XPathNavigator nav = dokument.CreateNavigator();
            Szenarien sz = RegelSzenarien();
            Szenario s;
            try {
                // A dynamic XPath error while choosing the scenario becomes an aborted report,
                // which Bewerte turns into "nicht_pruefbar".
                s = sz.Waehle(nav);
            } catch (XPath.DynamischerFehler) {
                return Pruefbericht.Abbruch();
            }
            // Ohne Szenario ist das Ergebnis eine Bewertung, kein Verarbeitungsfehler.
            if (s == null)
                return Bericht.Erstelle(null, KeinCustomLevel, new Berichtsmeldung[0], false);
            // Schematron runs only when schema validation produced no messages at all, so a schema
            // error hides every rule finding.
            List<Berichtsmeldung> meldungen = SchemaPruefung.Pruefe(Regelfehler.Lade(() => SchemaPruefung.Schemas(s.XsdPfad)), xml)
                .Select(Berichtsmeldung.AusSchema).ToList();
            bool verarbeitungsfehler = false;
            if (meldungen.Count == 0) {
                foreach (Regelwerk wk in Regelfehler.Lade(() => Regelwerke(s))) {
                    // Checks the deadline and the token before each rule set, since a single set
                    // can run long.
                    Wache.Jetzt();
                    try {
                        IReadOnlyList<Meldung> ausgabe = Ausfuehrung.Pruefe(wk, nav);
                        // Messages marked invalid by Berichtseingabe still go into the report, but
                        // the run counts as a processing error.
                        if (ausgabe.Any(Berichtseingabe.Ungueltig)) verarbeitungsfehler = true;
                        meldungen.AddRange(ausgabe.Select(Berichtsmeldung.AusSchematron));
                    } catch (Schematron.Verarbeitungsfehler) {
                        // A failing rule set contributes no messages, yet the remaining sets still
                        // run.
                        verarbeitungsfehler = true;
                    }
                }
            }
            return Bericht.Erstelle(s.Name, s.CustomLevel, meldungen, verarbeitungsfehler);
        }

        /// <summary>Die Einfügeposition zum Schema des Szenarios mit diesem Namen; null, wenn es keins gibt.</summary>
        public Einfuegeposition EinfuegepositionFuer(string szenario) {
            if (szenario == null) return null;
            string name = PhpText.Trim(szenario);
            // Both sides are trimmed before comparing, and the first matching scenario wins.
            Szenario s = RegelSzenarien().Alle.FirstOrDefault(x => PhpText.Trim(x.Name) == name);
            return s == null ? null : new Einfuegeposition(Regelfehler.Lade(() => SchemaPruefung.Schemas(s.XsdPfad)));
        }

        internal IReadOnlyList<Regelwerk> Regelwerke(Szenario s) {
            // GetOrAdd returns the stored wrapper even when two threads race, and each rule set
            // loads its documents right away so later checks find them ready.
            return regelwerke.GetOrAdd(s, x => new Einmal<IReadOnlyList<Regelwerk>>(() =>
                x.SchematronPfade.Select(p => { Regelwerk wk = Regelwerk.Lade(p, regelOrdner); wk.LadeDokumente(); return wk; }).ToList())).Wert;
        }
    }

    /// <summary>Die Prüfregeln lassen sich nicht laden.</summary>
    public sealed class Regelfehler : Exception {
        public const string Standardmeldung = "Die Prüfregeln sind beschädigt oder unvollständig.";

        public Regelfehler(string meldung, Exception innen) : base(meldung, innen) { }

        /// <summary>Abbruch und eine schon gefangene Meldung bleiben unverwandelt.</summary>
        internal static T Lade<T>(Func<T> laden) {
            try {
                return laden();
            } catch (Exception e) when (!(e is OperationCanceledException || e is Regelfehler || e is ThreadAbortException)) {
                throw new Regelfehler(Standardmeldung, e);
            }
        }
    }

    /// <summary>Die Datei lässt sich nicht prüfen, etwa weil sie leer oder zu groß ist.</summary>
    public sealed class UngueltigeDatei : Exception {
        public UngueltigeDatei(string meldung) : base(meldung) { }
    }

    /// <summary>Fasst die Meldungen der Schema- und Regelprüfung zum Prüfbericht zusammen.</summary>
    internal static class Bericht {
        /// <summary>Mehr als diese Befunde kommen nicht in die Antwort; gemeldet wird, dass sie gekürzt ist.</summary>
        public const int MaxBefunde = 500;
        /// <summary>
        /// Maximum length passed to KuerzeAufBreite for each finding's text, which is then
        /// shortened with "…".
        /// </summary>
        public const int MaxText = 400;

        /// <summary>
        /// Whitespace class shared by both patterns below; besides ASCII whitespace it covers NEL,
        /// no-break and the Unicode space and separator characters.
        /// </summary>
        private const string Leerraum = "[\\t\\n\\x0B\\f\\r \\u0085\u00A0\u1680\u180E\u2000-\u200A\u2028\u2029\u202F\u205F\u3000]";

        private static readonly Regex RxLeerraum = new Regex(Leerraum + "+", RegexOptions.CultureInvariant);
        /// <summary>
        /// Splits a leading bracketed code from the text, e.g. "[BR-DE-1] - Betrag fehlt" gives
        /// code "BR-DE-1" and text "Betrag fehlt"; the hyphen is optional.
        /// </summary>
        private static readonly Regex RxCode = new Regex(@"^\[([A-Za-z][A-Za-z0-9.-]*)\]" + Leerraum + "*-?" + Leerraum + "*(.*)$", RegexOptions.CultureInvariant | RegexOptions.Singleline);
        /// <summary>Der Namensraum in Anführungszeichen, der aus cvc-Meldungen entfernt wird.</summary>
        private static readonly Regex RxNamensraum = new Regex("\"[^\"]*\":", RegexOptions.CultureInvariant);

        public static Pruefbericht Erstelle(string szenarioName, IReadOnlyDictionary<string, string> customLevel,
                IReadOnlyList<Berichtsmeldung> meldungen, bool verarbeitungsfehler) {
            // A name that is blank after trimming is reported as null, yet the scenario still
            // counts as found because the untrimmed name was not null.
            string szenario = szenarioName == null ? null : PhpText.Trim(szenarioName);
            bool angenommen = Angenommen(verarbeitungsfehler, szenarioName, meldungen, customLevel);
            return new Pruefbericht(angenommen, szenarioName != null, szenario == "" ? null : szenario,
                szenarioName == null ? (IReadOnlyList<Befund>)new Befund[0] : Befunde(meldungen, customLevel),
                verarbeitungsfehler, false);
        }

        public static List<Befund> Befunde(IEnumerable<Berichtsmeldung> meldungen, IReadOnlyDictionary<string, string> customLevel) {
            List<Befund> alle = new List<Befund>();
            HashSet<string> gesehen = new HashSet<string>(StringComparer.Ordinal);
            int verschiedene = 0;
            foreach (Berichtsmeldung m in meldungen) {
                // Runs of whitespace become one space before deduplication, so messages differing
                // only in line breaks merge.
                string text = PhpText.Trim(RxLeerraum.Replace(m.Text, " "));
                string stufe = m.Stufe;
                if (m.Code.Length > 0) {
                    string eigen;
                    // The custom level is looked up by the message's own code, not by a code taken
                    // from the text below.
                    if (customLevel.TryGetValue(m.Code, out eigen)) stufe = eigen;
                }
                string code = m.Code;
                Match t = RxCode.Match(text);
                if (t.Success) { code = t.Groups[1].Value; text = t.Groups[2].Value; }
                // For cvc- messages a quoted namespace followed by a colon is removed, e.g.
                // "\"urn:x\":Invoice" becomes "Invoice".
                if (code.StartsWith("cvc-", StringComparison.Ordinal))
                    text = RxNamensraum.Replace(text, "");

                int? zeile = m.Zeile;
                // The location key uses line and column when a line is known, otherwise the XPath
                // or an empty string.
                string lagekennung = zeile != null ? "Zeile " + zeile + ":" + m.Spalte : (m.XPath ?? "");

                // The key is code, location and text, so the same text at another column is kept
                // even though only "Zeile n" is shown.
                if (gesehen.Add(code + "|" + lagekennung + "|" + text)) {
                    verschiedene++;
                    string position = zeile != null ? "Zeile " + zeile : Pfadkuerzung.Kuerze(lagekennung);
                    alle.Add(new Befund(code == "" ? "unbekannt" : code, SchwereVon(stufe),
                        PhpText.KuerzeAufBreite(text, MaxText, "…"), position == "" ? null : position,
                        m.OriginalZeile, m.OriginalSpalte, m.Knotenpfad));
                }
            }
            // Example: with 520 distinct findings, the 500 kept are ordered errors first, then
            // warnings, then information, keeping the original order within each rank, and the
            // note says 20 more were not shown.
            if (verschiedene <= MaxBefunde) return alle;
            return alle.Select((b, i) => new { b, i }).OrderBy(x => Rang(x.b.Schwere)).ThenBy(x => x.i).Take(MaxBefunde)
                .Select(x => x.b).Concat(new[] {
                    new Befund("IC-REPORT-TRUNCATED", Schwere.Info,
                        "Weitere " + (verschiedene - MaxBefunde) + " Meldungen wurden nicht angezeigt.")
                }).ToList();
        }

        private static int Rang(Schwere s) {
            return s == Schwere.Fehler ? 0 : s == Schwere.Warnung ? 1 : 2;
        }

        public static Schwere SchwereVon(string stufe) {
            // Anything other than "warning" or "information", including "error" and unknown
            // values, counts as an error.
            return stufe == "warning" ? Schwere.Warnung : stufe == "information" ? Schwere.Info : Schwere.Fehler;
        }

        /// <summary>Die Stufe nach dem Szenario; PROCESSING_ERROR behält seine eigene Stufe.</summary>
        public static string StufeNachSzenario(Berichtsmeldung m, IReadOnlyDictionary<string, string> customLevel) {
            if (m.Code == "PROCESSING_ERROR") return m.Stufe;
            string stufe;
            return customLevel.TryGetValue(m.Code, out stufe) ? stufe : m.Stufe;
        }

        public static bool Angenommen(bool verarbeitungsfehler, string szenarioName,
                IEnumerable<Berichtsmeldung> meldungen, IReadOnlyDictionary<string, string> customLevel) {
            // Any scenario whose name contains "fallback", in any case, is never accepted.
            if (verarbeitungsfehler || szenarioName == null) return false;
            if (szenarioName.ToLower(CultureInfo.InvariantCulture).Contains("fallback")) return false;
            // Accepted only if no message still has the level "error" after the scenario's custom
            // levels are applied.
            return !meldungen.Any(m => StufeNachSzenario(m, customLevel) == "error");
        }
    }
}
