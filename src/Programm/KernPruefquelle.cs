/*
 * Checks invoice files against the rules in a rules folder and turns each raw check result into a
 * view result. The factory returns the real source only when scenarios.xml exists, and otherwise
 * returns OhneRegeln, which answers every file with a fault finding. A check reads the file bytes,
 * runs the check kernel, and optionally builds a repair plan. It then logs timeouts and
 * untranslated schema messages, and maps everything to the view through Umsetzen. The shared flag
 * _beschaedigt can be set by the preload or by any check, and once set, every later check returns
 * the fault result without touching the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Kern.Hilfen;
using Talrolor.ERechnung.Reparatur;
using Talrolor.ERechnung.Texte;

namespace Talrolor.ERechnung.Programm
{
    //
    // Die echte Prüfquelle: der verwaltete Prüfkern mit den Prüfregeln
    // aus dem Ordner „regeln“ (scenarios.xml).
    //
    // Lassen sich die Prüfregeln nicht laden, zeigt die Ansicht die Störung.
    //
    internal sealed class KernPruefquelle : IPruefquelle, IReparaturfaehig
    {
        public const string Ordnername = "regeln";

        readonly Pruefkern _kern;
        readonly Regelangaben _stand;
        readonly KernReparatur _reparatur;
        /// <summary>
        /// Volatile because the preload and the checks run on thread pool tasks and read or set
        /// this flag from different threads; no shown code ever resets it to false.
        /// </summary>
        volatile bool _beschaedigt;

        public IReparaturquelle Reparatur => _reparatur;

        //
        // Die Reparatur mit ihrem Kerntyp, für Aufrufer im Programm.
        //
        internal KernReparatur KernReparatur => _reparatur;

        //
        // Arbeitet der Aufrufer mit einem Plan? Wer nur Befunde
        // haben will, zahlt den Reparaturplan nicht.
        //
        public bool Planen { get; set; } = true;

        public KernPruefquelle(string regelOrdner)
        {
            _kern = new Pruefkern(regelOrdner);
            // The repair part works on the same kernel instance as the checks.
            _reparatur = new KernReparatur(_kern, null);
            _stand = Regelangaben.Lesen(regelOrdner);
        }

        public TimeSpan Zeitbudget { get => _kern.Zeitbudget; set => _kern.Zeitbudget = value; }

        //
        // Der Anlauf des Kerns: die Regeln laden, schon vor der ersten Datei.
        //
        public Task VorladenAsync() => Task.Run(() =>
        {
            // Only a Regelfehler marks the rules as damaged; any other preload failure is just
            // logged, so later checks still try the kernel.
            try { _kern.Vorladen(); }
            catch (Regelfehler e) { Beschaedigt(e); }
            catch (Exception e)   { Protokoll.Fehler("Vorladen der Prüfregeln unerwartet gescheitert", e); }
        });

        void Beschaedigt(Regelfehler e)
        {
            // Logs only on the first report, so a damaged rule set does not write one log entry
            // per checked file; the flag is set either way.
            if (!_beschaedigt)
                Protokoll.Fehler("Die Prüfregeln lassen sich nicht laden", e);
            _beschaedigt = true;
        }

        /// <summary>
        /// The result every check returns once the rules are damaged: not checkable, with one error
        /// finding that carries the reinstall hint.
        /// </summary>
        static Ansichtsergebnis Gestoert(string pfad) => new Ansichtsergebnis(pfad, Urteil.NichtPruefbar)
        {
            Hinweis = StoerungTitelBeschaedigt,
            Befunde = new[]
            {
                new Befundansicht(Schwere.Fehler, StoerungTitelBeschaedigt, StoerungText) { Loesung = StoerungLoesung }
            },
        };

        public const string StoerungTitelBeschaedigt = "Die Prüfregeln sind beschädigt";

        public const string StoerungText =
            "Die Prüfregeln sind beschädigt oder unvollständig. Ohne sie kann das Programm keine Rechnung prüfen.";

        public const string StoerungLoesung = "Bitte installiere das Programm neu.";

        public const string RegelstandBeschaedigt = "Prüfregeln beschädigt, bitte installiere das Programm neu";

        // Was das Verfahren sagt, wenn das Schema nichts weiter sagt.
        public const string SchemaUnbekannt = "Die Datei verletzt das XML-Schema an dieser Stelle.";

        // Der Ordner der Prüfregeln neben dem Programm.
        public static string StandardOrdner =>
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Ordnername);

        //
        // Liegen die Prüfregeln nicht im Ordner, gibt es keine Prüfung.
        //
        public static IPruefquelle Erzeugen(string regelOrdner) =>
            File.Exists(Path.Combine(regelOrdner, "scenarios.xml"))
                ? new KernPruefquelle(regelOrdner)
                : new OhneRegeln();

        public IEnumerable<string> Startpfade { get; } = Array.Empty<string>();

        /// <summary>
        /// Switches from the read rule-set text to the damage text as soon as the flag is set.
        /// </summary>
        public string Regelstand => !_beschaedigt ? _stand.Text : RegelstandBeschaedigt;

        /// <summary>
        /// Null while healthy; once damaged it holds the same sentences as StoerungText followed by
        /// StoerungLoesung.
        /// </summary>
        public string Stoerung =>
            !_beschaedigt
                ? null
                : "Die Prüfregeln sind beschädigt oder unvollständig. " +
                  "Ohne sie kann das Programm keine Rechnung prüfen. " +
                  "Bitte installiere das Programm neu.";

        public string StoerungTitel => StoerungTitelBeschaedigt;

        public Task<Ansichtsergebnis> PruefeAsync(string pfad, CancellationToken abbruch) =>
            Task.Run(() =>
            {
                var e = Pruefe(pfad, abbruch);
                // Checks again after the work is done, so a result computed after cancellation is
                // dropped and the task ends as cancelled.
                abbruch.ThrowIfCancellationRequested();
                return e;
            }, abbruch);

        public Ansichtsergebnis Pruefe(string pfad) => Pruefe(pfad, CancellationToken.None);

        public Ansichtsergebnis Pruefe(string pfad, CancellationToken abbruch)
        {
            abbruch.ThrowIfCancellationRequested();
            // Checked before reading the file, so a damaged rule set costs no file access.
            if (_beschaedigt) return Gestoert(pfad);

            var ablauf = System.Diagnostics.Stopwatch.StartNew();
            Pruefergebnis r;
            byte[] datei;
            Reparaturplan plan;
            // A cancellation is rethrown only when it came from this call's own token; any other
            // OperationCanceledException falls into the general catch and yields a not-checkable
            // result.
            try
            {
                datei = KernReparatur.Lesen(pfad);
                r = _kern.Pruefe(datei, abbruch);
                // With Planen false the plan stays null, so Umsetzen adds no finding classes and
                // no repair state.
                plan = Planen ? _reparatur.PlanFuer(r, datei, abbruch) : null;
            }
            catch (OperationCanceledException) when (abbruch.IsCancellationRequested) { throw; }
            // Unbrauchbare Datei: Kartentext, der Lauf geht weiter.
            catch (UngueltigeDatei e) { return Unbrauchbar(pfad, e.Message); }
            // Die Prüfregeln lassen sich nicht laden.
            catch (Regelfehler e)
            {
                Beschaedigt(e);
                return Gestoert(pfad);
            }
            catch (Exception e)
            {
                // The log names only the file, not its full path.
                Protokoll.Fehler($"Prüfung von „{Path.GetFileName(pfad)}“ gescheitert", e);
                return Ergebnisse.NichtPruefbar(pfad);
            }
            // Reached only on the success path; every failure has already returned above.
            Protokollieren(pfad, r, ablauf.Elapsed);

            return Umsetzen(pfad, r, _stand, plan);
        }

        //
        // Zeitüberschreitungen und Schemameldungen ohne deutschen Text
        // kommen ins Protokoll.
        //
        internal static void Protokollieren(string pfad, Pruefergebnis r, TimeSpan dauer)
        {
            var datei = Path.GetFileName(pfad);
            foreach (var b in r.Befunde)
            {
                // Only these two codes are logged; all other findings stay out of the log. Schema
                // text is passed through Protokoll.Bereinige first.
                if (b.Code == "IC-ZEIT")
                    Protokoll.Info($"Zeitüberschreitung bei „{datei}“ nach {dauer.TotalSeconds:0.0} s");
                else if (b.Code == "cvc-unbekannt")
                    Protokoll.Info($"Schemameldung ohne deutschen Text bei „{datei}“: {Protokoll.Bereinige(b.Meldung)}");
            }
        }

        /// <summary>
        /// The message goes through Kartenformat.Sauber for both the hint and the single finding;
        /// the finding is Info, unlike the Fehler of the damage result.
        /// </summary>
        public static Ansichtsergebnis Unbrauchbar(string pfad, string meldung) =>
            new Ansichtsergebnis(pfad, Urteil.NichtPruefbar)
            {
                Hinweis = Kartenformat.Sauber(meldung),
                Befunde = new[] { new Befundansicht(Schwere.Info, "Datei lässt sich nicht prüfen", Kartenformat.Sauber(meldung)) },
            };

        /// <summary>
        /// Any other string, including null, falls through to the discard and becomes
        /// NichtPruefbar.
        /// </summary>
        public static Urteil UrteilVon(string ergebnis) => ergebnis switch
        {
            "gueltig" => Urteil.Gueltig,
            "gueltig_hinweise" => Urteil.Hinweise,
            "ungueltig" => Urteil.Ungueltig,
            "keine_erechnung" => Urteil.KeineERechnung,
            _ => Urteil.NichtPruefbar,
        };

        public static string Satz(Pruefergebnis r)
        {
            switch (r.Ergebnis)
            {
                case "gueltig": return "Die Rechnung erfüllt alle Prüfregeln.";
                case "gueltig_hinweise": return "Die Rechnung ist gültig. Ein paar Punkte solltest du dir trotzdem ansehen.";
                case "ungueltig": return "Die Rechnung verletzt Pflichtregeln. Ein Empfänger darf sie zurückweisen.";
                case "keine_erechnung":
                    // A PDF from which no XML was taken gets its own sentence, while all other
                    // non-invoices get the general one.
                    return r.Quelle == "pdf" && r.Xml == null
                        ? "PDF-Datei ohne eingebettete Rechnungsdaten"
                        : "Die Datei ist keine E-Rechnung im Sinne des Umsatzsteuergesetzes.";
				// Also covers a null result.
				default: return "Wir konnten die Datei nicht als E-Rechnung prüfen.";
            }
        }

        public static string Profilname(string profil, string version, bool ausPdf)
        {
            // Builds the version suffix with a leading space. For example, profile "xrechnung"
            // with version "3.0" gives "XRechnung 3.0", and a null version adds nothing.
            var v = version == null ? "" : " " + version;
            switch (profil)
            {
                case "xrechnung": return "XRechnung" + v;
                case "xrechnung-alt": return "XRechnung" + v + " (veraltet)";
                // The ZUGFeRD prefix appears only when the XML came out of a PDF.
                case "en16931": return (ausPdf ? "ZUGFeRD EN 16931" : "EN 16931") + v;
                case "basic": return "ZUGFeRD BASIC" + v;
                case "extended": return "ZUGFeRD EXTENDED" + v;
                case "basicwl": return "ZUGFeRD BASIC WL" + v;
                case "minimum": return "ZUGFeRD MINIMUM" + v;
                case "peppol": return "Peppol BIS Billing" + v;
                // These two names ignore the version.
                case "zugferd1": return "ZUGFeRD 1.0";
                case "unbekannt": return "Profil unbekannt";
                // A null profile gives no name; an unknown one is cleaned and shown as it is, with
                // the version.
                default: return profil == null ? null : Kartenformat.Sauber(profil) + v;
            }
        }

        public static Ansichtsergebnis Umsetzen(string pfad, Pruefergebnis r, Regelangaben stand,
            Reparaturplan plan = null)
        {
            var ausPdf = r.Quelle == "pdf";
            var daten = Rechnung(r.Xml);
            // The supplemented result replaces r, so the verdict, the hint, and the findings below
            // all use the findings added by the plausibility step.
            r = Talrolor.ERechnung.Texte.Plausibilitaet.Ergaenze(r, daten);
            // Uses the seller name and falls back to the buyer name; it stays null when the data
            // could not be read.
            var partner = daten?.Verkaeufer.Name ?? daten?.Kaeufer.Name;
            return new Ansichtsergebnis(pfad, UrteilVon(r.Ergebnis))
            {
                Profil = Profilname(r.Profil, r.Version, ausPdf),
                Partner = partner == null ? null : Kartenformat.Sauber(partner),
                // Nur mit erkanntem Szenario; sonst kein Maßstab.
                Grundlage = r.Szenario == null ? null : stand.Grundlage(r.Profil),
                Hinweis = Satz(r),
                Befunde = Befundgruppen.Bilden(r.Befunde, r.Xml == null ? 0 : Zeilenversatz(r.Xml),
                    imAnhang: ausPdf, klasse: plan == null ? null : b => Reparaturbau.Klasse(plan, b)),
                Reparaturstand = plan == null ? null :
                    Reparaturbau.Stand(plan, plan.IstReparierbar ? Erstelleradresse.AusRechnung(plan) : null),
                Rechnung = daten == null ? null : Kartenbau.Bauen(daten, r.Befunde.Select(b => b.Code), r.Profil, ausPdf),
            };
        }

        static Rechnungsdaten Rechnung(string xml)
        {
            if (xml == null) return null;
            // Any parse error yields null, like missing XML, so the view simply has no partner and
            // no card instead of failing.
            try { return Rechnungsdaten.Lies(XmlLaden.Lade(xml).CreateNavigator()); }
            catch (Exception) { return null; }
        }

        //
        // Zählt die Zeilenumbrüche im Leerraum vor dem ersten Zeichen
        // (nach einer etwaigen BOM).
        //
        public static int Zeilenversatz(string xml)
        {
            var versatz = 0;
            var pos = 0;

            // Skips a leading BOM so that it does not stop the whitespace scan.
            if (xml.Length > 0 && xml[0] == '\uFEFF')
                pos++;

            while (pos < xml.Length && Php.IstLeerraum(xml[pos]))
            {
                if (xml[pos] == '\n') versatz++;
                else if (xml[pos] == '\r')
                {
                    if (pos + 1 >= xml.Length || xml[pos + 1] != '\n') versatz++;
                }
                pos++;
            }
            return versatz;
        }
    }

    //
    // Ohne Prüfregeln: jede Datei erhält den Störungsbefund.
    //
    internal sealed class OhneRegeln : IPruefquelle
    {
        public const string Titel = "Die Prüfregeln fehlen";

        public const string Text =
            "Neben dem Programm fehlt der Ordner „regeln“ mit den Prüfregeln. " +
            "Ohne ihn kann das Programm keine Rechnung prüfen.";

        public const string Loesung =
            "Installiere das Programm neu oder kopiere den Ordner „regeln“ wieder neben talrolor-erechnung.exe.";

        /// <summary>
        /// Offers no start paths.
        /// </summary>
        public IEnumerable<string> Startpfade { get; } = Array.Empty<string>();

        public string Regelstand => "Prüfregeln fehlen";

        public string Stoerung =>
            Text + " " + Loesung;

        public string StoerungTitel => Titel;

        //
        // Es gibt nichts vorzuladen.
        //
        public Task VorladenAsync() => Task.FromResult(0);

        /// <summary>
        /// Ignores the cancellation token and returns the same fault result for every path at once.
        /// </summary>
        public Task<Ansichtsergebnis> PruefeAsync(string pfad, CancellationToken abbruch) =>
            Task.FromResult(new Ansichtsergebnis(pfad, Urteil.NichtPruefbar)
            {
                Hinweis = Titel,
                Befunde = new[] { new Befundansicht(Schwere.Fehler, Titel, Text) { Loesung = Loesung } },
            });
    }
}
