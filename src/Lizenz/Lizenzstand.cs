using System;
using System.Linq;

namespace Talrolor.ERechnung.Lizenz
{
    /// <summary>
    /// Der Lizenzstand eines Benutzerkontos, ausgewertet bei jedem Start neu.
    /// </summary>
    /// <remarks>
    /// Besondere Zustände: <see cref="Lizenzzustand.UhrZurueckgestellt"/> (Uhr um mehr als
    /// <see cref="UhrToleranz"/> vor dem Ausstellungsdatum oder dem zuletzt gesehenen Zeitpunkt)
    /// und <see cref="Lizenzzustand.Abgelaufen"/> (Jahreslizenz vorbei).
    /// </remarks>
    public sealed class Lizenzstand
    {
        /// <summary>Um so viel darf die Uhr hinter dem Ausstellungsdatum oder dem zuletzt gesehenen Zeitpunkt liegen.</summary>
        public static readonly TimeSpan UhrToleranz = TimeSpan.FromDays(2);

        readonly LizenzAblage _ablage;
        readonly Pruefschluessel _schluessel;
        readonly string _rechner;

        /// <summary>
        /// All three dependencies are required. rechner is the binding key that every receipt is
        /// checked against.
        /// </summary>
        public Lizenzstand(LizenzAblage ablage, Pruefschluessel schluessel, string rechner)
        {
            _ablage = ablage ?? throw new ArgumentNullException(nameof(ablage));
            _schluessel = schluessel ?? throw new ArgumentNullException(nameof(schluessel));
            _rechner = rechner ?? throw new ArgumentNullException(nameof(rechner));
        }

        /// <summary>Der Lizenzstand unter dem aktuell angemeldeten Windows-Konto; <c>null</c>, wenn diese Installation ohne Prüfschlüssel gebaut ist.</summary>
        public static Lizenzstand FuerDiesenRechner()
        {
            var schluessel = Pruefschluessel.Eingebettet();
            // A missing key resource yields null rather than an exception, so callers must handle
            // a Lizenzstand that is absent.
            return schluessel == null ? null : new Lizenzstand(LizenzAblage.Benutzer(), schluessel, Rechnerschluessel.Dieser());
        }

        #region Bewertung

        /// <summary>Bewertet den Lizenzstand zum Zeitpunkt <paramref name="jetzt"/> und merkt den gesehenen Zeitpunkt.</summary>
        public LizenzstandErgebnis Ermittle(DateTimeOffset jetzt)
        {
            var ergebnis = Bewerte(jetzt);
            // The seen time is stored after evaluation, so this call's own time never raises the
            // reference it is judged against.
            MerkeZeit(jetzt);
            return ergebnis;
        }

        /// <summary>Zählt eine verbrauchte Reparatur, sofern noch eine frei ist; gibt den Stand danach zurück.</summary>
        public LizenzstandErgebnis ZaehleReparatur(DateTimeOffset jetzt)
        {
            var ergebnis = Bewerte(jetzt);
            // Die Jahreslizenz gibt ohne Ende; ein Zähler dafür wäre bloßes Rauschen in der Ablage.
            if (ergebnis.Zustand != Lizenzzustand.Jahr && ergebnis.ReparaturenUebrig > 0)
            {
                _ablage.ReparaturenGenutzt = ergebnis.ReparaturenGenutzt + 1;
                // The result is evaluated again so the caller sees the counter after the increment
                // rather than the value it held before.
                ergebnis = Bewerte(jetzt);
            }
            MerkeZeit(jetzt);
            return ergebnis;
        }

        LizenzstandErgebnis Bewerte(DateTimeOffset jetzt)
        {
            var ergebnis = new LizenzstandErgebnis();
            string lizenzText = _ablage.Lizenz;
            string testText = _ablage.Test;
            // Each stored receipt is checked again on every evaluation against the key and this
            // machine, so a receipt copied from another machine or later changed reads as invalid
            // here.
            var lizenzPruefung = lizenzText == null ? null : Beleg.Pruefe(lizenzText, _schluessel, Belegtyp.Jahr, _rechner);
            var testPruefung = testText == null ? null : Beleg.Pruefe(testText, _schluessel, Belegtyp.Test, _rechner);
            ergebnis.Lizenz = lizenzPruefung?.Als<Jahreslizenz>();
            ergebnis.Testlizenz = testPruefung?.Als<Testlizenz>();
            ergebnis.LizenzFehler = lizenzPruefung?.Fehler ?? Belegfehler.Keiner;
            ergebnis.TestFehler = testPruefung?.Fehler ?? Belegfehler.Keiner;
            ergebnis.ReparaturenGenutzt = _ablage.ReparaturenGenutzt;
            ergebnis.ReparaturenFrei = ergebnis.Testlizenz?.Reparaturen ?? 0;
            // Clamped at zero, because the stored counter may exceed the free allowance. Example:
            // 5 free and 7 used gives 0 left, not -2.
            ergebnis.ReparaturenUebrig = Math.Max(0, ergebnis.ReparaturenFrei - ergebnis.ReparaturenGenutzt);

            if (ergebnis.Lizenz != null)
            {
                ergebnis.GueltigBis = ergebnis.Lizenz.GueltigBis;
                DateTime bezug = ergebnis.Lizenz.Ausgestellt;
                DateTime? gesehen = _ablage.ZuletztGesehen;
                if (gesehen.HasValue && gesehen.Value > bezug) bezug = gesehen.Value;

                // The comparison uses the later of issue date and last seen time, less the two-day
                // tolerance. Example: last seen at 12:00 on the 10th means a clock showing before
                // 12:00 on the 8th counts as turned back, even if the licence is otherwise valid.
                if (jetzt.UtcDateTime < bezug - UhrToleranz)
                    ergebnis.Zustand = Lizenzzustand.UhrZurueckgestellt;
                else if (jetzt.Date <= ergebnis.Lizenz.GueltigBis)
                    ergebnis.Zustand = Lizenzzustand.Jahr;
                else
                    ergebnis.Zustand = Lizenzzustand.Abgelaufen;
            }
            else
            {
                ergebnis.Zustand = ergebnis.Testlizenz == null ? Lizenzzustand.Keine : Lizenzzustand.Test;
            }

            // With an annual licence, repairs are allowed regardless of the counter. In every
            // other state, including Abgelaufen and UhrZurueckgestellt, only repairs left over
            // from a valid test receipt unlock repairing.
            ergebnis.DarfReparieren = ergebnis.Zustand == Lizenzzustand.Jahr || ergebnis.ReparaturenUebrig > 0;
            return ergebnis;
        }

        /// <summary>Merkt den spätesten gesehenen Zeitpunkt (UTC, auf Sekunden gekürzt).</summary>
        void MerkeZeit(DateTimeOffset jetzt)
        {
            DateTime utc = jetzt.UtcDateTime;
            // Ticks below a full second are cut off. Example: 10:15:30.987 is stored as 10:15:30.
            utc = new DateTime(utc.Ticks - utc.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Utc);
            DateTime? gemerkt = _ablage.ZuletztGesehen;
            // The stored time only ever moves forward, so a clock that is turned back never lowers
            // the reference point.
            if (!gemerkt.HasValue || utc > gemerkt.Value)
                _ablage.ZuletztGesehen = utc;
        }

        #endregion

        #region Beleg uebernehmen

        /// <summary>Legt eine Jahreslizenz ab; unlesbare oder fremde Belege werden nicht gespeichert.</summary>
        /// <remarks>
        /// Mit <paramref name="schluessel"/> wird gleich festgehalten, unter welchem Aktivierungsschluessel die Lizenz gelaufen ist
        /// (<see cref="GespeicherterSchluessel"/>).
        /// </remarks>
        public Belegpruefung UebernehmeLizenz(string beleg, string schluessel = null)
        {
            var pruefung = Beleg.Pruefe(beleg, _schluessel, Belegtyp.Jahr, _rechner);
            var lizenz = pruefung.Als<Jahreslizenz>();
            if (lizenz != null)
            {
                _ablage.Lizenz = beleg;
                // The issue date replaces the stored seen time even if that time was later, so a
                // newly accepted licence starts its clock check from its own date.
                _ablage.ZuletztGesehen = lizenz.Ausgestellt;
                // Nur wenn bekannt ist, wie der Beleg unter diesen Schluessel kam.
                if (schluessel != null && PasstZu(schluessel, lizenz))
                    _ablage.Schluessel = schluessel;
            }
            return pruefung;
        }

        /// <summary>
        /// Der abgelegte Aktivierungsschluessel, unter dem die gespeicherte Jahreslizenz gueltig ist; <c>null</c>, wenn keiner
        /// mehr nachweisbar hinter ihr steht.
        /// </summary>
        public string GespeicherterSchluessel()
        {
            string beleg = _ablage.Lizenz;
            var lizenz = beleg == null ? null : Beleg.Pruefe(beleg, _schluessel, Belegtyp.Jahr, _rechner).Als<Jahreslizenz>();
            if (lizenz == null) return null;

            string gemerkt = _ablage.Schluessel;
            // A stored key that no longer matches the current licence is not returned, even though
            // it stays in storage.
            return gemerkt != null && PasstZu(gemerkt, lizenz) ? gemerkt : null;
        }

        /// <summary>
        /// Passt der Aktivierungsschluessel zur Jahreslizenz? Der Schluessel hat kompakt 16 Zeichen, die Lizenz traegt
        /// dessen letzte vier.
        /// </summary>
        public static bool PasstZu(string schluessel, Jahreslizenz lizenz)
        {
            if (schluessel == null || lizenz == null) return false;
            string kompakt = Kompakt(schluessel), bindung = Kompakt(lizenz.Schluessel);
            // Both sides are compared without hyphens and whitespace and in upper case. Example:
            // "abcd-efgh-ijkl-mnop" becomes 16 characters ending in "MNOP", which matches a
            // licence carrying "mnop".
            return kompakt.Length == 16 && bindung.Length == 4 && kompakt.EndsWith(bindung, StringComparison.Ordinal);
        }

        static string Kompakt(string s) => new string((s ?? "").Where(c => c != '-' && !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();

        /// <summary>Legt einen Testbeleg ab; unlesbare oder fremde Belege werden nicht gespeichert.</summary>
        public Belegpruefung UebernehmeTest(string beleg)
        {
            var pruefung = Beleg.Pruefe(beleg, _schluessel, Belegtyp.Test, _rechner);
            // Only a valid receipt replaces the stored test receipt. The stored repair counter is
            // not reset here.
            if (pruefung.Gueltig) _ablage.Test = beleg;
            return pruefung;
        }

        /// <summary>
        /// Legt eine Bestätigung ab. Bestätigungen stapeln sich; eine zu derselben Adresse ersetzt die frühere.
        /// </summary>
        public Belegpruefung UebernehmeBestaetigung(string beleg)
        {
            var pruefung = Beleg.Pruefe(beleg, _schluessel, Belegtyp.Bestaetigung, _rechner);
            var neu = pruefung.Als<Bestaetigung>();
            if (neu == null) return pruefung;

            // Stored confirmations that no longer verify are dropped while rewriting, because only
            // readable ones come back from Bestaetigungen().
            var behalten = Bestaetigungen().Where(b => !GleicheAdresse(b.Email, neu.Email)).Select(b => b.Text).ToList();
            behalten.Add(beleg);
            _ablage.Bestaetigungen = behalten;
            return pruefung;
        }

        /// <summary>Die gerade prüfbaren Bestätigungen; nicht mehr gültige fallen heraus.</summary>
        public System.Collections.Generic.IReadOnlyList<Bestaetigung> Bestaetigungen()
        {
            var liste = new System.Collections.Generic.List<Bestaetigung>();
            foreach (string text in _ablage.Bestaetigungen)
            {
                var gelesen = Beleg.Pruefe(text, _schluessel, Belegtyp.Bestaetigung, _rechner).Als<Bestaetigung>();
                if (gelesen != null) liste.Add(gelesen);
            }
            return liste;
        }

        /// <summary>Liegt eine gültige Bestätigung für diese Adresse vor?</summary>
        public bool IstBestaetigt(string email) => Bestaetigungen().Any(b => GleicheAdresse(b.Email, email));

        /// <summary>
        /// Addresses compare with surrounding whitespace trimmed and ignoring case. A null address
        /// is treated as an empty one.
        /// </summary>
        static bool GleicheAdresse(string a, string b)
            => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

        #endregion
    }
}
