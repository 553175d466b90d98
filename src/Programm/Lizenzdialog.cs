/*
 * Shows the licence dialog: the current licence state, a field for entering a key, and depending
 * on the state a card for refreshing a renewed licence and a card for buying one. ZeigeStand
 * rebuilds the whole card layout from Freischaltung.Stand() every time, so each failed or declined
 * action redraws the dialog with the typed key kept. Activating and refreshing run through
 * ImHintergrund, and their success path replaces the layout with a confirmation view via
 * ZeigeErfolg. Geaendert and Schluessel let the caller read the outcome and the typed key once the
 * dialog is closed.
 */
using System;
using System.Windows.Forms;
using Talrolor.ERechnung.Aktualisierung;
using Talrolor.ERechnung.Lizenz;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// Die Lizenz: der eingegebene Schlüssel, der Stand und der Weg zum
    /// Kauf.
    /// </summary>
    internal sealed class Lizenzdialog : Kartendialog
    {
        public const string Titel = "Lizenz";
        public const string TextAktivieren = "Aktivieren";
        public const string TextAktualisieren = "Lizenz aktualisieren";
        public const string TextKaufen = "Jahreslizenz kaufen";
        public const string TextFertig = "Fertig";

        public const string TitelVerlaengert = "Verlängert?";
        public const string TextVerlaengert = "Hast du deine Jahreslizenz verlängert, holen wir den neuen Stand. Das passiert auch von selbst, wenn das Programm nach Updates sucht.";
        public const string TextSchluesselEingeben = "Hast du deine Jahreslizenz verlängert, gib deinen Lizenzschlüssel oben ein und tipp auf „Aktivieren“. Dann holen wir den neuen Stand. Danach passiert das auch von selbst, wenn das Programm nach Updates sucht.";

        private readonly Freischaltung _freischaltung;
        private readonly Action _kaufen;

        private Eingabe _feld;
        private Meldezeile _feldmeldung;
        private Knopf _haupt;

        /// <summary>
        /// Ob die Lizenz aktiviert oder aktualisiert wurde. Das Fenster, aus dem
        /// es kommt, zeigt dann den neuen Stand.
        /// </summary>
        public bool Geaendert { get; private set; }

        /// <summary>
        /// Eine Meldung unter dem Feld, wenn das Aktivieren misslang.
        /// </summary>
        public string Feldmeldung => _feldmeldung?.Text.Length > 0 ? _feldmeldung.Text : null;

        /// <summary>Der eingegebene Schlüssel, für das nächste Mal.</summary>
        public string Schluessel
        {
            // After ZeigeErfolg sets _feld to null, the getter returns an empty string and the
            // setter does nothing.
            get => _feld?.Wert ?? "";
            set { if (_feld != null) _feld.Wert = value; }
        }

        public Lizenzdialog(float faktor, Freischaltung freischaltung, Action kaufen)
            : base(faktor, Titel, 580, 500)
        {
            _freischaltung = freischaltung;
            _kaufen = kaufen;
            // The first layout is built right in the constructor, so the dialog is complete before
            // it is shown.
            ZeigeStand();
        }

        /// <summary>
        /// Der Standsatz unter der Lizenzkarte.
        /// </summary>
        public static string Standsatz(LizenzstandErgebnis e)
        {
            // Example for Test with ReparaturenUebrig 3 and ReparaturenFrei 10: "Du hast noch 3
            // von 10 kostenlosen Reparaturen." Abgelaufen with 0 left gives only the expiry
            // sentence, and every state not handled above falls to the default text.
            switch (e.Zustand)
            {
                case Lizenzzustand.Jahr:
                    return $"Deine Jahreslizenz gilt bis {Freischaltung.Datum(e.GueltigBis)}. Du reparierst ohne Grenze.";
                case Lizenzzustand.Abgelaufen:
                    return $"Deine Jahreslizenz ist am {Freischaltung.Datum(e.GueltigBis)} abgelaufen."
                        + (e.ReparaturenUebrig > 0 ? $" Du hast noch {e.ReparaturenUebrig} kostenlose Reparaturen." : "");
                case Lizenzzustand.UhrZurueckgestellt:
                    return "Datum und Uhrzeit stehen vor dem Tag, an dem du das Programm zuletzt genutzt hast. Deshalb gilt deine Jahreslizenz gerade nicht. Stell bitte Datum und Uhrzeit richtig ein, dann geht es sofort weiter.";
                case Lizenzzustand.Test:
                    return e.ReparaturenUebrig > 0
                        ? $"Du hast noch {e.ReparaturenUebrig} von {e.ReparaturenFrei} kostenlosen Reparaturen."
                        : $"Du hast alle {e.ReparaturenFrei} kostenlosen Reparaturen genutzt.";
                default:
                    return "Reparieren ist noch nicht freigeschaltet. Mit der ersten bestätigten E-Mail-Adresse bekommst du 10 kostenlose Reparaturen.";
            }
        }

        /// <summary>
        /// Clears and rebuilds everything; fehler marks the field as faulty and fills the message
        /// line below it, and vorher puts the previously typed key back, since the rebuild creates
        /// a new Eingabe.
        /// </summary>
        private void ZeigeStand(string fehler = null, string vorher = null)
        {
            var stand = _freischaltung.Stand();
            Neu();

            // Only Jahr counts as valid; it picks the check mark and good tone, UhrZurueckgestellt
            // gets the exclamation mark, and every other state gets no symbol but the warning
            // tone.
            bool gueltig = stand.Zustand == Lizenzzustand.Jahr;
            Kopf(Titel, null,
                gueltig ? Zeichen.Haken
                    : stand.Zustand == Lizenzzustand.UhrZurueckgestellt ? Zeichen.Ausrufe : (Zeichen?)null,
                gueltig ? Ton.Gut : Ton.Warn)
                .Absatz(Standsatz(stand), Farben.Text);

            var eingabe = Karte("Lizenz eingeben", Zeichen.Info);
            eingabe.Absatz("Den Lizenzschlüssel findest du in der Mail nach dem Kauf. Er gilt auf bis zu drei Rechnern.", Farben.Text2, 11.5f);
            _feld = eingabe.Kind(new Eingabe(G) { Wert = vorher ?? "", Name2 = "Lizenzschlüssel" });
            // Forty characters leave room for pasted keys with extra separators or spaces; upper
            // casing happens as the user types.
            _feld.Feld.MaxLength = 40;
            _feld.Feld.CharacterCasing = CharacterCasing.Upper;
            _feld.Fehler = fehler != null;
            eingabe.Absatz("Format: XXXX-XXXX-XXXX-XXXX", Farben.Text2, 11.5f);
            _feldmeldung = eingabe.Kind(new Meldezeile(G, Farben.Schlecht) { Text = fehler ?? "" });

            // Verlängert eine Firma die Lizenz im Dienst, ändert sich der Schlüssel nicht.
            // Dann ist „Aktualisieren“ der Weg, der neue Stand zu holen.
            if (stand.Lizenz != null)
            {
                // The refresh button is offered only when a key is stored, because Aktualisieren
                // takes no key; without one the user is told to activate first.
                if (_freischaltung.SchluesselGespeichert)
                {
                    var hinweis = Karte(TitelVerlaengert, Zeichen.Info);
                    hinweis.Absatz(TextVerlaengert, Farben.Text2, 11.5f);
                    Kartenknopf(hinweis, TextAktualisieren, Knopfart.Normal, Aktualisieren);
                }
                else
                {
                    Karte(TitelVerlaengert, Zeichen.Info).Absatz(TextSchluesselEingeben, Farben.Text2, 11.5f);
                }
            }

            // The buy card shows in every state except a valid annual licence, including an
            // expired one and a reset clock.
            if (!gueltig)
            {
                var kauf = Karte("Noch keine Lizenz?", Zeichen.Info);
                kauf.Absatz("Mit der Jahreslizenz für 79 € netto reparierst du ein Jahr lang ohne Grenze, auf bis zu drei Rechnern.", Farben.Text2, 11.5f);
                Kartenknopf(kauf, TextKaufen, Knopfart.Orange, _kaufen);
            }

            Fussknopf(TextSchliessen, Knopfart.Normal, Close);
            // _haupt is reassigned on every rebuild, so OnKeyDown always triggers the main button
            // of the current layout.
            _haupt = Fussknopf(TextAktivieren, Knopfart.Haupt, Aktivieren);
            Fertigstellen(_feld.Feld);
        }

        private void Aktivieren()
        {
            string eingabe = Schluessel;
            // Malformed input never reaches the background call; the dialog is redrawn with the
            // format error and the typed text left in place.
            if (Lizenzschluessel.Normalisieren(eingabe) == null)
            {
                ZeigeStand("Der Lizenzschlüssel hat 16 Zeichen in vier Vierergruppen, etwa ABCD-EFGH-JKLM-NPQR.", vorher: eingabe);
                return;
            }
            // On success the result of Aktivieren, a date, goes to ZeigeErfolg; on failure its
            // Nutzertext is shown under the field along with the key just tried.
            ImHintergrund(
                "Wir aktivieren die Lizenz …",
                () => _freischaltung.Aktivieren(eingabe),
                bis => ZeigeErfolg("Lizenz aktiviert", bis),
                f => ZeigeStand(f.Nutzertext, eingabe));
        }

        private void Aktualisieren()
        {
            // The key is read before the background call, because the rebuild in either callback
            // replaces the field and would otherwise lose what was typed.
            string eingabe = Schluessel;
            ImHintergrund(
                "Wir holen den neuen Stand …",
                () => _freischaltung.Aktualisieren(),
                ja =>
                {
                    // A false result means nothing new was fetched: the state is redrawn with no
                    // error. If the new state has no GueltigBis, today's date is shown.
                    if (ja)
                        ZeigeErfolg("Lizenz aktualisiert", _freischaltung.Stand().GueltigBis ?? DateTime.Today);
                    else
                        ZeigeStand(vorher: eingabe);
                },
                f =>
                {
                    ZeigeStand(vorher: eingabe);
                    // Here the failure appears as a warning message rather than under the field,
                    // since no key was checked.
                    Meldung(f.Nutzertext, warnung: true);
                });
        }

        private void ZeigeErfolg(string titel, DateTime bis)
        {
            // Set before the rebuild so the caller sees the change even if the dialog is then
            // closed with Escape or the window button rather than Fertig.
            Geaendert = true;
            Neu();
            Kopf(titel, null, Zeichen.Haken, Ton.Gut)
                .Absatz($"Deine Jahreslizenz gilt bis {Freischaltung.Datum(bis)}. Du reparierst ohne Grenze.");
            _haupt = Fussknopf(TextFertig, Knopfart.Haupt, () => { DialogResult = DialogResult.OK; Close(); });
            // Both references pointed to controls of the discarded layout; clearing them makes
            // Schluessel and Feldmeldung report empty.
            _feld = null;
            _feldmeldung = null;
            Fertigstellen(_haupt);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Return fires the main button only while a text box has focus, the button is not
            // locked and no background work is running, so pressing Return cannot start a second
            // activation.
            if (e.KeyCode == Keys.Return && _haupt != null && !_haupt.Gesperrt && !Arbeitet && ActiveControl is TextBox)
            {
                e.Handled = e.SuppressKeyPress = true;
                _haupt.PerformClickIntern();
                return;
            }
            base.OnKeyDown(e);
        }
    }
}
