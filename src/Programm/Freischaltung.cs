using System;
using System.Globalization;
using Talrolor.ERechnung.Lizenz;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// Die tatsächliche Freischaltung. Sie hält den Lizenzstand in der Benutzerablage und
    /// spricht mit dem Server.
    ///
    /// Eine Jahreslizenz gilt erst, nachdem die Signatur mit dem eingebetteten
    /// öffentlichen Schlüssel bestätigt wurde.
    /// </summary>
    internal sealed class Freischaltung : IBerechtigung
    {
        public const string Kaufseite = "https://www.beispielanbieter.example/e-rechnung-lizenz.html";

        /// <summary>Der Preis, so wie er auf der Seite steht, damit beide sich nie widersprechen.</summary>
        public const string Preis = "79 €";

        public const string TitelAufgebraucht = "Deine kostenlosen Reparaturen sind aufgebraucht";
        public const string TitelKeineMehr = "Keine kostenlosen Reparaturen mehr";
        public const string TitelAbgelaufen = "Deine Jahreslizenz ist abgelaufen";
        public const string TitelUhr = "Die Uhr deines Rechners geht nach";

        public const string TextJahreslizenz =
            $"Mit der Jahreslizenz für {Preis} netto reparierst du ein Jahr lang ohne Grenze, auf bis zu drei Rechnern.";
        public const string TextUhr =
            "Datum und Uhrzeit stehen vor dem Tag, an dem du das Programm zuletzt genutzt hast. "
            + "Deshalb gilt deine Jahreslizenz gerade nicht. Stell bitte Datum und Uhrzeit richtig ein, "
            + "dann geht es sofort weiter.";
        public const string TextTestGenutzt =
            "Die kostenlosen Reparaturen wurden für diese Adresse oder diesen Rechner schon genutzt.";

        public const string AnzeigeKeine = "Reparieren: noch nicht freigeschaltet";
        public const string AnzeigeUhr = "Lizenz: bitte Uhrzeit prüfen";

        private readonly object _sperre = new object();
        private readonly Lizenzstand _stand;
        private readonly LizenzClient _client;
        private readonly Func<DateTimeOffset> _uhr;

        public Freischaltung(Lizenzstand stand, string rechner, LizenzClient client, Func<DateTimeOffset> uhr = null)
        {
            _stand = stand ?? throw new ArgumentNullException(nameof(stand));
            Rechner = rechner ?? throw new ArgumentNullException(nameof(rechner));
            _client = client ?? throw new ArgumentNullException(nameof(client));
            // Without a supplied clock the local time is used; tests can pass a fixed clock to
            // check expiry and the clock-set-back case.
            _uhr = uhr ?? (() => DateTimeOffset.Now);
        }

        /// <summary>
        /// Die Freischaltung für dieses Programm, gelesen aus der Benutzerablage.
        ///
        /// Lässt sich die Freischaltung nicht einrichten, gibt es stattdessen die gesperrte
        /// Berechtigung.
        /// </summary>
        public static IBerechtigung Standard()
        {
            try
            {
                Pruefschluessel schluessel = Pruefschluessel.Eingebettet();
                if (schluessel == null)
                {
                    // Kein Schlüssel eingebettet, also kann auch keine Signatur geprüft werden.
                    Protokoll.Info("Lizenz: kein öffentlicher Schlüssel eingebettet, Reparieren ist gesperrt");
                    return new Platzhalterberechtigung();
                }

                // The key for this computer is built once here and passed both to the stored state
                // and to every server call, so both see the same value.
                string rechner = Rechnerschluessel.Dieser(out bool gemischt);
                if (gemischt)
                {
                    Protokoll.Info("Lizenz: MachineGuid und Seriennummer unlesbar, Rechnerschlüssel aus der Benutzerkennung");
                }

                return new Freischaltung(
                    new Lizenzstand(LizenzAblage.Benutzer(), schluessel, rechner),
                    rechner,
                    LizenzClient.Standard());
            }
            catch (Exception fehler) when (fehler is FormatException
                                           || fehler is System.Security.SecurityException
                                           || fehler is UnauthorizedAccessException)
            {
                Protokoll.Fehler("Lizenz nicht einrichtbar, Reparieren ist gesperrt", fehler);
                return new Platzhalterberechtigung();
            }
        }

        public string Rechner { get; }

        public bool Entwickler => false;

        public LizenzstandErgebnis Stand()
        {
            // Stand is computed fresh on every call from the injected clock, so the result can
            // change between two calls without anything being stored.
            lock (_sperre) return _stand.Ermittle(_uhr());
        }

        public Sperre Grundsaetzlich() => null;

        public bool IstBestaetigt(string email)
        {
            if (string.IsNullOrWhiteSpace(email)) return false;
            lock (_sperre) return _stand.IstBestaetigt(email);
        }

        public int? Rest()
        {
            var ergebnis = Stand();
            // A valid annual licence has no limit, so null means unlimited; in every other state
            // the remaining free repairs are returned, which may be zero.
            return ergebnis.Zustand == Lizenzzustand.Jahr ? (int?)null : ergebnis.ReparaturenUebrig;
        }

        public bool HatJahreslizenz => Stand().Lizenz != null;

        public Sperre Kontingentsperre()
        {
            LizenzstandErgebnis ergebnis;
            bool bestaetigt;
            // State and confirmations are read under one lock so that a concurrent count or
            // confirmation cannot fall between the two reads.
            lock (_sperre)
            {
                ergebnis = _stand.Ermittle(_uhr());
                bestaetigt = _stand.Bestaetigungen().Count > 0;
            }

            // Null means no block: either an annual licence or at least one free repair is left.
            if (ergebnis.Zustand == Lizenzzustand.Jahr || ergebnis.ReparaturenUebrig > 0) return null;

            switch (ergebnis.Zustand)
            {
                case Lizenzzustand.UhrZurueckgestellt:
                    // Nicht abgelaufen, die Uhr geht nach. Eine Verlängerung brächte nichts.
                    return new Sperre(TitelUhr, TextUhr, kaufen: false, aktualisieren: true);

                case Lizenzzustand.Abgelaufen:
                    return new Sperre(TitelAbgelaufen,
                        $"Sie galt bis {Datum(ergebnis.GueltigBis)}. "
                        + $"Mit einer Verlängerung reparierst du wieder ohne Grenze. "
                        + $"Hast du schon verlängert, dann tipp auf „Lizenz aktualisieren“.",
                        kaufen: true, aktualisieren: true);

                case Lizenzzustand.Test:
                    return new Sperre(TitelAufgebraucht,
                        $"Du hast alle {ergebnis.ReparaturenFrei} kostenlosen Reparaturen genutzt. {TextJahreslizenz}",
                        kaufen: true, aktualisieren: false);

                // This covers states without a test licence. A block follows only once an address
                // is confirmed, meaning the free repairs were already used elsewhere.
                default:
                    // Ohne bestätigte Adresse sperrt das Kontingent noch nicht.
                    if (!bestaetigt) return null;
                    return new Sperre(TitelKeineMehr, $"{TextTestGenutzt} {TextJahreslizenz}",
                        kaufen: true, aktualisieren: false);
            }
        }

        public void Zaehle()
        {
            // The counter is updated under the same lock as the reads, so Stand and
            // Kontingentsperre never see a half-written count.
            lock (_sperre) _stand.ZaehleReparatur(_uhr());
        }

        public Lizenzanzeige Anzeige()
        {
            LizenzstandErgebnis ergebnis = Stand();
            if (ergebnis.Zustand == Lizenzzustand.Jahr)
            {
                return new Lizenzanzeige($"Lizenz gültig bis {Datum(ergebnis.GueltigBis)}", null, false);
            }

            // The free-repair bar is also shown at zero remaining while the state is still Test,
            // so the user sees 0 of N rather than the no-licence text.
            if (ergebnis.Testlizenz != null && (ergebnis.ReparaturenUebrig > 0 || ergebnis.Zustand == Lizenzzustand.Test))
            {
                return new Lizenzanzeige(
                    $"Reparaturen: {ergebnis.ReparaturenUebrig} von {ergebnis.ReparaturenFrei} kostenlos übrig",
                    ergebnis.ReparaturenFrei <= 0 ? 0f : (float)ergebnis.ReparaturenUebrig / ergebnis.ReparaturenFrei,
                    true);
            }

            if (ergebnis.Zustand == Lizenzzustand.UhrZurueckgestellt)
            {
                return new Lizenzanzeige(AnzeigeUhr, null, false);
            }

            if (ergebnis.Zustand == Lizenzzustand.Abgelaufen)
            {
                return new Lizenzanzeige(
                    $"Lizenz abgelaufen am {Datum(ergebnis.GueltigBis)}",
                    null, true);
            }

            return new Lizenzanzeige(AnzeigeKeine, null, true);
        }

        /// <summary>
        /// A fixed format with invariant culture gives for example 05.03.2025 on every system; a
        /// missing date gives an empty string.
        /// </summary>
        public static string Datum(DateTime? tag) => tag?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) ?? "";

        // Ab hier spricht das Programm mit dem Server.

        public Codeanfrage CodeAnfordern(string email)
            => _client.CodeAnfordern(email, Rechner);

        /// <summary>
        /// Bestätigt den Code, prüft die Signatur und gibt sie erst danach frei.
        ///
        /// Hat der Server einen Test mitgegeben, gilt er nur, wenn die Ablage ihn annimmt.
        /// Die Ablage nimmt nur Belege an, deren Signatur zum eingebetteten Schlüssel passt.
        /// </summary>
        public Bestaetigungsergebnis Bestaetigen(string email, string code)
        {
            // The network call runs outside the lock, so a slow server never blocks Stand or
            // Zaehle on other threads.
            Codepruefung pruefung = _client.CodePruefen(email, Rechner, code);

            lock (_sperre)
            {
                Belegpruefung ergebnis = _stand.UebernehmeBestaetigung(pruefung.Bestaetigung);
                Bestaetigung bestaetigung = ergebnis.Als<Bestaetigung>();
                if (bestaetigung == null)
                {
                    throw new LizenzFehler("beleg_ungueltig", LizenzClient.TextBeleg,
                        $"Bestätigung ungültig: {ergebnis.Grund}", null);
                }

                // Both addresses are trimmed and compared ignoring case; a mismatch is only
                // logged, and the address from the receipt is returned.
                if (!string.Equals(bestaetigung.Email.Trim(), email.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    // Weicht nur die Schreibweise der Adresse ab, ist das kein Fehler.
                    Protokoll.Info("Lizenz: Bestätigung gilt für eine andere Schreibweise der Adresse");
                }

                bool testGeprueft = false;
                if (pruefung.Test != null)
                {
                    Belegpruefung testErgebnis = _stand.UebernehmeTest(pruefung.Test);
                    if (testErgebnis.Gueltig)
                    {
                        testGeprueft = true;
                    }
                    else
                    {
                        // Eine verworfene Testlizenz macht die Bestätigung nicht ungültig. Die
                        // Adresse bleibt bestätigt, nur die Testlizenz setzt das Programm nicht frei.
                        Protokoll.Info($"Lizenz: Testlizenz ungültig: {testErgebnis.Grund}");
                    }
                }

                return new Bestaetigungsergebnis { Email = bestaetigung.Email, Testlizenz = testGeprueft };
            }
        }

        /// <summary>
        /// Aktiviert einen Lizenzschlüssel, prüft den Beleg und nimmt ihn an.
        /// </summary>
        /// <returns>Gültig bis, wie es im geprüften Beleg steht.</returns>
        public DateTime Aktivieren(string schluessel)
        {
            // The key is normalized before sending, so only the canonical XXXX-XXXX-XXXX-XXXX form
            // reaches the server and the storage.
            string normal = Lizenzschluessel.Normalisieren(schluessel);
            if (normal == null)
            {
                throw new LizenzFehler("ungueltige_eingabe", Lizenzschluessel.TextForm,
                    "Schlüssel hat nicht die Form XXXX-XXXX-XXXX-XXXX", null);
            }

            return Uebernehmen(_client.Aktivieren(normal, Rechner), "aktivieren", normal);
        }

        /// <summary>Ob ein Schlüssel gemerkt ist, damit man ihn nicht jedes Mal neu tippen muss.</summary>
        public bool SchluesselGespeichert
        {
            get { lock (_sperre) return _stand.GespeicherterSchluessel() != null; }
        }

        /// <summary>
        /// Holt den Beleg neu, zum Beispiel nach einer Verlängerung.
        /// </summary>
        /// <returns>Ob ein gespeicherter Schlüssel da war und die Lizenz neu geholt wurde.</returns>
        public bool Aktualisieren()
        {
            string schluessel;
            // Only the read of the stored key is locked; the server call afterwards runs without
            // the lock.
            lock (_sperre) schluessel = _stand.GespeicherterSchluessel();
            if (schluessel == null) return false;

            Uebernehmen(_client.LizenzHolen(schluessel, Rechner), "lizenz-holen", schluessel);
            return true;
        }

        private DateTime Uebernehmen(Lizenzantwort antwort, string was, string schluessel)
        {
            lock (_sperre)
            {
                // The storage checks the signature; only a receipt it accepts as an annual licence
                // yields a result, otherwise an exception is thrown.
                Belegpruefung ergebnis = _stand.UebernehmeLizenz(antwort.Lizenz, schluessel);
                var lizenz = ergebnis.Als<Jahreslizenz>();
                if (lizenz == null)
                {
                    throw new LizenzFehler("beleg_ungueltig", LizenzClient.TextBeleg,
                        $"{was}: Jahresbeleg ungültig: {ergebnis.Grund}", null);
                }

                // A mismatch between key and receipt is only logged; the licence is still returned
                // as valid.
                if (!Lizenzstand.PasstZu(schluessel, lizenz))
                {
                    Protokoll.Info("Lizenz: Schlüssel passt nicht zu den letzten Zeichen im Beleg, nicht gespeichert");
                }

                Protokoll.Info($"Lizenz: Jahreslizenz gültig bis {lizenz.GueltigBis.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)} ({was})");
                return lizenz.GueltigBis;
            }
        }
    }
}
