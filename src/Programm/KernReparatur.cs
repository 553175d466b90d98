/*
 * Wraps the repair planner for the user interface. A file is read, checked and planned. The plan,
 * the creator address and the customer identity are stored as a Planstand inside each
 * Reparaturvorlage. Gemerkt, Pruefen, Heben, Reparieren and Merken get that Planstand back through
 * Von, so they accept only templates that this class built. The planner is built once, on first
 * use. If building it fails, PlanFuer returns null and Vorbereiten, Heben and Reparieren throw
 * MeldungVorbereitung. Remembered inputs go through Merkliste: they are loaded for prefilling and
 * written back in Merken.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Reparatur;
using Talrolor.ERechnung.Reparatur.Nachtragen;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// Die Programm-Seite der Reparatur: plant, prüft Eingaben, repariert und
    /// merkt Angaben. Der Reparaturplaner wird erst bei Bedarf angelegt.
    /// </summary>
    internal sealed class KernReparatur : IReparaturquelle
    {
        /// <summary>
        /// The user sees this when the planner is unavailable. Heben also passes it on when
        /// planning returns the unchanged plan.
        /// </summary>
        public const string MeldungVorbereitung = "Die Reparatur ließ sich nicht vorbereiten. Prüf die Datei bitte noch einmal.";

        private readonly Pruefkern _kern;
        private readonly Lazy<Reparaturplaner> _planer;
        /// <summary>
        /// Set after the first logged construction failure, so the error is written only once.
        /// </summary>
        private volatile bool _planerGemeldet;
        /// <summary>
        /// Limits concurrent planning in PlanFuer to Pruefwarteschlange.StandardParallel slots.
        /// Vorbereiten and Heben call the planner without taking a slot.
        /// </summary>
        private readonly SemaphoreSlim _planungen = new SemaphoreSlim(Pruefwarteschlange.StandardParallel);

        public KernReparatur(Pruefkern kern, Merkliste merkliste = null)
        {
            _kern = kern;
            Merkliste = merkliste ?? Standardmerkliste();
            // Any construction failure except cancellation becomes a null planner. With
            // ExecutionAndPublication the factory runs once and its result, including null, is
            // cached for every later access.
            _planer = new Lazy<Reparaturplaner>(delegate
            {
                try
                {
                    return new Reparaturplaner(_kern);
                }
                catch (Exception e) when (!(e is OperationCanceledException))
                {
                    if (!_planerGemeldet) Protokoll.Fehler("Reparaturplaner lässt sich nicht anlegen", e);
                    _planerGemeldet = true;
                    return null;
                }
            }, LazyThreadSafetyMode.ExecutionAndPublication);
        }

        /// <summary>
        /// Ist ERECHNUNG_ANGABEN gesetzt, bleibt die Liste pfadfrei und hält
        /// die Angaben nur für den Lauf.
        /// </summary>
        public static Merkliste Standardmerkliste()
        {
            // Only the presence of the variable counts, not its value. An empty list has no path,
            // so nothing is written to disk.
            if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ERECHNUNG_ANGABEN")))
                return new Merkliste();
            return new Merkliste(Path.Combine(Ablageorte.Wurzel, "angaben.json"));
        }

        public Merkliste Merkliste { get; set; }

        private Reparaturplaner Planer { get { return _planer.Value; } }

        /// <summary>Prüfung, ob der Planer helfen könnte.</summary>
        public static bool Planungswert(Pruefergebnis r, Reparaturplaner planer)
        {
            // False for an empty finding list, so PlanFuer then skips planning entirely.
            return r.Befunde.Any(planer.Planbar);
        }

        public Reparaturplan PlanFuer(Pruefergebnis r, byte[] datei, CancellationToken abbruch)
        {
            Reparaturplaner planer = Planer;
            // Callers get the same null whether the planner is missing or no finding is plannable.
            if (planer == null || !Planungswert(r, planer)) return null;
            try
            {
                // Die Zahl gleichzeitiger Planungen ist begrenzt.
                _planungen.Wait(abbruch);
                // Wait sits outside this try, so Release runs only after a slot was really
                // acquired. A cancelled Wait throws before it takes one.
                try
                {
                    return planer.Plane(r, datei, abbruch);
                }
                finally
                {
                    _planungen.Release();
                }
            }
            catch (OperationCanceledException) when (abbruch.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception e)
            {
                Protokoll.Fehler("Reparaturplan gescheitert", e);
                return null;
            }
        }

        public static byte[] Lesen(string pfad)
        {
            FileInfo fi = new FileInfo(pfad);
            // A missing file and a zero-length file both produce the "empty" message.
            if (!fi.Exists || fi.Length == 0) throw new UngueltigeDatei("Die Datei ist leer.");
            // The size is checked via FileInfo before reading, so an oversized file is never
            // loaded into memory.
            if (fi.Length > Entnahme.MaxDateiBytes) throw new UngueltigeDatei("Die Datei ist größer als 10 MB.");
            return File.ReadAllBytes(pfad);
        }

        public Reparaturvorlage Vorbereiten(string pfad, CancellationToken abbruch)
        {
            Reparaturplaner planer = Planer;
            // Unlike PlanFuer, this reports the missing planner as a user-facing hint instead of
            // returning null.
            if (planer == null) throw new Reparaturhinweis(MeldungVorbereitung);
            Reparaturplan plan;
            try
            {
                byte[] datei = Lesen(pfad);
                // Plans directly from a fresh check result, without the Planungswert test and
                // without a semaphore slot.
                plan = planer.Plane(_kern.Pruefe(datei, abbruch), datei, abbruch);
            }
            catch (UngueltigeDatei e)
            {
                // Only these exception kinds are turned into user-readable hints. Anything else
                // propagates unchanged.
                throw new Reparaturhinweis(Kartenformat.Sauber(e.Message));
            }
            catch (Regelfehler)
            {
                throw new Reparaturhinweis("Die Prüfregeln sind beschädigt oder unvollständig. Ohne sie kann das Programm keine Rechnung prüfen. Bitte installiere das Programm neu.");
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                throw new Reparaturhinweis("Die Datei lässt sich gerade nicht lesen. Vielleicht ist sie in einem anderen Programm geöffnet.");
            }
            // Runs outside the try, so failures while resolving the creator or building the
            // template are not translated.
            Planstand stand = Stand(planer, plan, plan.NurWarnungen);
            return Reparaturbau.Vorlage(pfad, stand, Gemerkt(stand, stand.Ersteller));
        }

        private static Planstand Stand(Reparaturplaner planer, Reparaturplan plan, bool nurWarnungen)
        {
            // The creator address is looked for only in repairable plans. If none is found, the
            // plan is replaced by Erstelleradresse.Ergaenze while ersteller stays null. Pruefen
            // later requires an e-mail address for exactly that state.
            string ersteller = plan.IstReparierbar ? Erstelleradresse.AusRechnung(plan) : null;
            if (ersteller == null && plan.IstReparierbar)
                plan = Erstelleradresse.Ergaenze(planer, plan);
            // The customer is read from the possibly replaced plan, not the original one.
            return new Planstand(plan, ersteller, Kunde(plan), nurWarnungen);
        }

        private static Kundenkennung Kunde(Reparaturplan plan)
        {
            // Empty base bytes, or a parse failure of the listed kinds, yield no customer.
            // Planning continues, and Merken then skips customer-level fields.
            if (plan.GrundlageBytes.Length == 0) return null;
            try
            {
                return Kundenkennung.AusRechnung(new XmlEditor(plan.GrundlageBytes).Karte);
            }
            catch (Exception e) when (e is NotSupportedException || e is FormatException || e is XmlException || e is ArgumentException)
            {
                return null;
            }
        }

        private IReadOnlyDictionary<string, string> Gemerkt(Planstand s, string ersteller)
        {
            // Without a creator address there is no lookup key. Read failures are logged at info
            // level and treated as "nothing remembered".
            if (ersteller == null)
                return new Dictionary<string, string>();
            try
            {
                return Merkliste.Lade(ersteller, s.Kunde);
            }
            catch (Exception e) when (e is ArgumentException || e is IOException || e is UnauthorizedAccessException)
            {
                Protokoll.Info("Gemerkte Angaben nicht lesbar: " + e.GetType().Name);
                return new Dictionary<string, string>();
            }
        }

        private static Planstand Von(Reparaturvorlage v)
        {
            // Throws ArgumentException when the template's Bezug is not a Planstand, i.e. it came
            // from another source.
            return v.Bezug as Planstand ?? throw new ArgumentException("Die Vorlage gehört nicht zu dieser Quelle.", nameof(v));
        }

        // --- Oberfläche ---

        public IReadOnlyDictionary<string, string> Gemerkt(Reparaturvorlage vorlage, string ersteller)
        {
            Planstand s = Von(vorlage);
            // The typed creator is used as a key only when Eingabepruefung accepts it, and then in
            // its checked form Wert. An invalid address means nothing is prefilled.
            IReadOnlyDictionary<string, string> merkliste = Gemerkt(s, Eingabepruefung.Email(ersteller).Gueltig ? Eingabepruefung.Email(ersteller).Wert : null);
            Dictionary<string, string> vorbelegt = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (Angabefeld feld in s.Plan.Angaben)
            {
                // Adressfelder des Erstellers werden nicht vorbelegt.
                if (Erstelleradresse.IstAdressfeld(feld.Bt)) continue;
                // Each field is prefilled on its own through a one-element array, and its single
                // result is taken.
                Nachtragefeld vorbelegtesFeld = (Merkliste.Vorbelegen(new[] { feld.Feld }, merkliste))[0];
                // Only values that differ from the field's own default are returned. Example:
                // default "30" with remembered "30" is left out; remembered "14" maps the field's
                // key to "14".
                if (vorbelegtesFeld.Vorbelegung != null && vorbelegtesFeld.Vorbelegung != feld.Feld.Vorbelegung)
                    vorbelegt[feld.Schluessel] = vorbelegtesFeld.Vorbelegung;
            }
            return vorbelegt;
        }

        public IReadOnlyDictionary<string, string> Pruefen(Reparaturvorlage vorlage, Reparatureingaben eingaben)
        {
            Planstand s = Von(vorlage);
            Dictionary<string, string> ergebnis = new Dictionary<string, string>(StringComparer.Ordinal);
            // The same condition under which Stand left ersteller null, so an e-mail address is
            // demanded only when the invoice did not supply one.
            if (s.Ersteller == null && s.Plan.IstReparierbar)
            {
                string wert = eingaben.Wert(Eingabeposten.Ersteller);
                if (string.IsNullOrWhiteSpace(wert)) ergebnis[Eingabeposten.Ersteller] = "Bitte trag deine E-Mail-Adresse ein.";
                else
                {
                    Eingabeergebnis mail = Eingabepruefung.Email(wert);
                    if (!mail.Gueltig) ergebnis[Eingabeposten.Ersteller] = mail.Fehler ?? "Das ist keine gültige E-Mail-Adresse.";
                }
            }
            Reparaturantworten antworten = Reparaturbau.Antworten(s, eingaben);
            // Errors on creator address fields are moved to the creator input key, so they appear
            // next to the e-mail entry.
            foreach (KeyValuePair<string, string> kv in s.Plan.PruefeAngaben(antworten))
            {
                Angabefeld feld = s.Plan.Angaben.FirstOrDefault(a => a.Schluessel == kv.Key);
                string schluessel = feld != null && Erstelleradresse.IstAdressfeld(feld.Bt) ? Eingabeposten.Ersteller : kv.Key;
                // The first message per key wins. The e-mail error set above takes precedence over
                // address-field errors, and only the first of several address errors is kept.
                if (!ergebnis.ContainsKey(schluessel))
                    ergebnis[schluessel] = Kartenformat.Sauber(kv.Value);
            }
            return ergebnis;
        }

        public Reparaturvorlage Heben(Reparaturvorlage vorlage, Reparatureingaben eingaben, CancellationToken abbruch)
        {
            Planstand s = Von(vorlage);
            Reparaturplaner planer = Planer;
            if (planer == null) throw new Reparaturhinweis(MeldungVorbereitung);
            // Indices outside the range are dropped silently. Example: with three stages, the
            // input {0, 5, -1} selects only stage 0.
            List<Vorschlag> gewaehlt = eingaben.Vorstufen.Where(n => n >= 0 && n < s.Vorstufen.Count).Select(n => s.Vorstufen[n]).ToList();
            Reparaturplan plan = planer.Plane(s.Plan, gewaehlt, abbruch);
            // Getting the same instance back means planning changed nothing. The old Planstand is
            // reused and the template carries MeldungVorbereitung as its message.
            if (ReferenceEquals(plan, s.Plan))
                return Reparaturbau.Vorlage(vorlage.Pfad, s, Gemerkt(s, s.Ersteller), MeldungVorbereitung);
            // NurWarnungen is carried over from the first Planstand, not recomputed.
            Planstand stand = Stand(planer, plan, s.NurWarnungen);
            return Reparaturbau.Vorlage(vorlage.Pfad, stand, Gemerkt(stand, stand.Ersteller));
        }

        public Reparaturausgang Reparieren(Reparaturvorlage vorlage, Reparatureingaben eingaben, CancellationToken abbruch)
        {
            Planstand s = Von(vorlage);
            Reparaturplaner planer = Planer;
            if (planer == null) throw new Reparaturhinweis(MeldungVorbereitung);
            // A new Reparateur applies the current plan with the answers built from the user's
            // inputs.
            Reparaturergebnis ergebnis = new Reparateur(planer).Wende(s.Plan, Reparaturbau.Antworten(s, eingaben), abbruch);
            // A follow-up plan means another round is needed. The caller gets a new template with
            // a message, and no result bytes.
            if (ergebnis.Folgeplan != null)
            {
                Planstand stand = Stand(planer, ergebnis.Folgeplan, s.NurWarnungen);
                string meldung = Kartenformat.Sauber(ergebnis.Meldung
                    ?? "Die Reparatur ist noch nicht fertig: Nach den ersten Änderungen ergeben sich neue Beträge oder Angaben. Bitte prüfe und bestätige die nächsten Schritte.");
                Reparaturvorlage v = Reparaturbau.Vorlage(vorlage.Pfad, stand, Gemerkt(stand, stand.Ersteller), null, meldung);
                return new Reparaturausgang { Meldung = meldung, Folgevorlage = v };
            }
            Aenderungsliste liste = ergebnis.Aenderungen;
            // Taken from the plan before repair and used later when the change list is rendered as
            // text.
            Func<string, string> titel = Reparaturbau.Titelfunktion(s.Plan);
            // Remaining findings leave out Info. They are grouped by code plus title, joined with
            // a NUL separator so equal codes with different titles stay apart. Bytes are empty
            // unless the repair succeeded.
            return new Reparaturausgang
            {
                Erfolgreich = ergebnis.Erfolgreich,
                Meldung = ergebnis.Erfolgreich ? null : Kartenformat.Sauber(ergebnis.Meldung
                    ?? "Es wurde nichts geändert: Keine Reparatur war automatisch möglich, bestätigt oder mit deinen Angaben ausführbar."),
                Aenderungen = Reparaturbau.Zeilen(liste),
                Nicht = Reparaturbau.Nicht(liste),
                Verbleibend = ergebnis.VerbleibendeBefunde.Where(b => b.Schwere != Kern.Schwere.Info).GroupBy(b => b.Code + "\0" + Reparaturbau.Titel(b))
                    .Select(g => new Reparaturposten(Reparaturbau.Titel(g.First()), null)
                    {
                        // All findings in a group share the code. Anzahl counts them, e.g. three
                        // identical findings become one entry with Anzahl 3.
                        Code = g.First().Code,
                        Anzahl = g.Count()
                    }).ToList(),
                Gueltig = ergebnis.Erfolgreich && ergebnis.Gueltig,
                Fehler = ergebnis.Danach?.Befunde.Count(b => b.Schwere == Kern.Schwere.Fehler) ?? 0,
                Hinweise = ergebnis.Danach?.Befunde.Count(b => b.Schwere == Kern.Schwere.Warnung) ?? 0,
                HatNachberechnete = liste.Eintraege.Any(x => x.Herkunft == Aenderungsherkunft.BestaetigtNachgezeigt),
                NurWarnungen = s.NurWarnungen,
                Bytes = ergebnis.Erfolgreich ? ergebnis.NeueDateiBytes : Array.Empty<byte>(),
                Text = (name, zeit) => liste.AlsText(name, zeit, titel, ergebnis.Erfolgreich && ergebnis.Gueltig),
                Berichtszeilen = Reparaturbau.Berichtszeilen(liste)
            };
        }

        public void Merken(Reparaturvorlage vorlage, Reparatureingaben eingaben)
        {
            Planstand s = Von(vorlage);
            string ersteller = Reparaturbau.Ersteller(s, eingaben);
            // Nothing is stored without a valid creator or when the user ticked no field.
            if (ersteller == null || eingaben.Merken.Count == 0) return;
            Reparaturantworten antworten = Reparaturbau.Antworten(s, eingaben);
            // Of the values the plan deems storable, only fields the user ticked are kept,
            // excluding creator address fields.
            foreach ((Nachtragefeld feld, string wert) in s.Plan.Merkbar(antworten))
            {
                string schluessel = Angabefeld.SchluesselVon(feld);
                if (!eingaben.Merken.Contains(schluessel) || Erstelleradresse.IstAdressfeld(feld.Bt)) continue;
                // Kundenbezogene Angaben nur, wenn die Rechnung einen Kunden erkennen ließ.
                if (feld.MerkenEbene == Merkebene.Kunde && s.Kunde == null) continue;
                try
                {
                    // A failure is logged and skipped per field, so one value that cannot be
                    // stored does not stop the rest.
                    Merkliste.Merke(ersteller, s.Kunde, feld, wert);
                }
                catch (Exception e) when (e is InvalidOperationException || e is ArgumentException
                    || e is IOException || e is UnauthorizedAccessException || e is CryptographicException)
                {
                    Protokoll.Info("Angabe nicht gemerkt (" + feld.Bt + "): " + e.GetType().Name);
                }
            }
        }
    }
}
