/*
 * Builds every screen of the invoice repair view inside one WinForms panel: loading, message,
 * result or preview, the batch repair question, progress and summary, and the per-invoice repair
 * plan with its confirmations, input fields and save location. Each Zeige… method first calls Neu
 * to set the mode and empty the card stack and footer, then adds cards and footer buttons, and
 * ends with Fertigstellen for tooltips and layout. Buttons only raise events; the host reacts to
 * them, reads choices back through Eingaben, reports field errors through Fehler and switches the
 * busy lock with Beschaeftigt and Frei. _gesperrt holds the buttons that must stay locked after
 * Frei, and _bestaetigungen and _felder map plan items to the controls that ZeigePlan creates. The
 * save folder and its hint live in fields that Neu does not reset, so they carry over from one
 * screen to the next.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// A scrolling stack of cards above a footer of buttons and a status line; all content is
    /// rebuilt for each screen, not updated in place.
    /// </summary>
    internal sealed class Reparaturansicht : Panel
    {
        /// <summary>
        /// The shared style object, passed to every card, button and checkbox this view creates.
        /// </summary>
        private readonly Gestaltung _g;
        private readonly Stapel _stapel;
        private readonly Fussleiste _fuss;

        /// <summary>
        /// The stack is added before the footer, and tab order follows the same order: cards first,
        /// then footer buttons.
        /// </summary>
        public Reparaturansicht(Gestaltung g)
        {
            _g = g;
            Dock = DockStyle.Fill;
            BackColor = Color.White;
            _stapel = new Stapel(g);
            _fuss = new Fussleiste(g);
            Controls.Add(_stapel);
            Controls.Add(_fuss);
            _stapel.TabIndex = 0;
            _fuss.TabIndex = 1;
        }

        /// <summary>
        /// Set only through Neu; ZeigeSammelFortschritt reads it to decide between a full rebuild
        /// and refreshing only the header.
        /// </summary>
        public Ansichtsmodus Modus { get; private set; }
        /// <summary>Ob gerade etwas vorbereitet wird. Alles ist gesperrt, die Statuszeile zeigt, was passiert.</summary>
        public bool Arbeitet { get; private set; }
        public Stapel Stapel { get { return _stapel; } }
        /// <summary>
        /// Passes straight through to the footer's status line, so the next Beschaeftigt or Frei
        /// call overwrites it.
        /// </summary>
        public string Fussmeldung { get { return _fuss.Meldung; } set { _fuss.Meldung = value; } }

        /// <summary>Was sichtbar ist, ohne Formen und Modus.</summary>
        public string Inhalt
        {
            get
            {
                // Joins the Inhalt of each card in stack order with line breaks; stack parts that
                // are not cards are skipped, so nested controls only count through their card's
                // own text.
                return string.Join("\n", _stapel.Teile.OfType<Karte>().Select(k => k.Inhalt));
            }
        }

        /// <summary>
        /// A fresh list of footer button labels in the order they were added; buttons inside cards
        /// are not included.
        /// </summary>
        public IReadOnlyList<string> Knoepfe { get { return _fuss.Knoepfe.Select(k => k.Text).ToList(); } }

        /// <summary>Knopf mit diesem Text; auch in Abschnitten.</summary>
        public Knopf Knopf(string text)
        {
            // Footer buttons are searched first, so a footer button wins over a card button with
            // the same label; inside the stack the search walks each part and its children depth
            // first and returns the first exact, case-sensitive match, or null.
            Knopf k = _fuss.Knoepfe.FirstOrDefault(w => w.Text == text);
            if (k == null) k = _stapel.Teile.SelectMany(Nachfahren).OfType<Knopf>().FirstOrDefault(w => w.Text == text);
            return k;
        }

        /// <summary>
        /// Yields the control itself and then all its children recursively, parent before child, so
        /// the search also reaches buttons nested in button rows.
        /// </summary>
        private static IEnumerable<Control> Nachfahren(Control c)
        {
            return new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(Nachfahren));
        }

        /// <summary>Drückt genau den Knopf mit dem Text, wie ein Klick. Ohne Treffer oder gesperrt nichts.</summary>
        public bool Druecke(string text)
        {
            Knopf k = Knopf(text);
            // A missing or locked button counts as not pressed; that covers buttons locked by
            // Beschaeftigt as well as by Sperren.
            if (k == null || k.Gesperrt) return false;
            k.PerformClickIntern();
            return true;
        }

        /// <summary>
        /// These labels also serve as lookup keys for Knopf and Druecke, so changing a text changes
        /// what callers find by name.
        /// </summary>
        public const string TextReparieren = "Reparieren und speichern";
        public const string TextAbbrechen = "Abbrechen";
        public const string TextAlsText = "Änderungen als Text speichern";
        public const string TextBericht = "Prüfbericht speichern";
        public const string TextZurDatei = "Zur reparierten Datei";
        public const string TextSichern = "Speichern";
        public const string TextVerwerfen = "Verwerfen";
        /// <summary>Schließt eine Meldung oder ein Teilergebnis.</summary>
        public const string TextSammelSchliessen = "Schließen";
        public const string TextNichtGespeichert = "Noch nicht gespeichert";
        public const string TextKaufen = "Jahreslizenz kaufen";
        public const string TextLizenzEingeben = "Lizenz eingeben";
        public const string TextLizenzAktualisieren = "Lizenz aktualisieren";

        /// <summary>
        /// Shown under every confirmation card of a PDF invoice; Signatur filters this exact string
        /// out of the plan hints so it is not shown twice.
        /// </summary>
        public const string PdfHinweis = "Vergleiche mit der sichtbaren Rechnung. Weicht sie ab, musst du die Rechnung neu erstellen.";
        /// <summary>
        /// Label of the checkbox the user must tick to repair a signed PDF anyway.
        /// </summary>
        public const string SignaturHaken = "Ich weiß, dass die Signatur danach nicht mehr gilt, und will trotzdem reparieren.";

        public const string Uebernehmen = "Änderung übernehmen";
        public const string NichtsAendern = "Nichts ändern";

        /// <summary>
        /// Resets per-screen state: it clears the busy flag and drops the signature checkbox, but
        /// _vorlage, the save folder and _gesperrt are left as they are.
        /// </summary>
        private void Neu(Ansichtsmodus modus)
        {
            Modus = modus;
            Arbeitet = false;
            _signatur = null;
            _signaturVorher = false;
            _stapel.Leeren();
            _fuss.Leeren();
        }

        /// <summary>
        /// Appends a framed card to the stack; without arguments it is an untitled info card used
        /// as a plain list container.
        /// </summary>
        private Karte Karte(string titel = null, Zeichen? symbol = null, Ton ton = Ton.Info, bool rahmen = true)
        {
            return _stapel.Dazu(new Karte(_g) { Titel = titel, Symbol = symbol, Ton = ton, Rahmen = rahmen });
        }

        /// <summary>
        /// A frameless heading card; when satz is given it becomes a secondary-colour paragraph
        /// under the title.
        /// </summary>
        private Karte Kopf(string titel, string satz)
        {
            Karte k = _stapel.Dazu(new Karte(_g) { Titel = titel, Rahmen = false, Kopf = true });
            if (satz != null) k.Absatz(satz, Farben.Text2, 12.5f, Gewicht.Normal);
            return k;
        }

        /// <summary>
        /// A frameless card holding only a section heading, so headings and the cards below them
        /// are separate stack parts.
        /// </summary>
        private void Ueberschrift(string text)
        {
            _stapel.Dazu(new Karte(_g) { Rahmen = false }).Abschnitt(text);
        }

        /// <summary>
        /// Adds the button to the footer in call order, so the order of Fussknopf calls sets the
        /// left-to-right order of buttons.
        /// </summary>
        private Knopf Fussknopf(string text, Knopfart art, EventHandler klick)
        {
            Knopf k = _fuss.Dazu(new Knopf(_g, text, art));
            k.Click += klick;
            return k;
        }

        protected override void Dispose(bool disposing)
        {
            // The tooltip component is not a child control, so it has to be disposed here
            // explicitly.
            if (disposing) _tipp.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Must be the last step of each Zeige… method: only cards with raw text get a tooltip, and
        /// the stack, footer and panel are laid out once all parts exist.
        /// </summary>
        private void Fertigstellen()
        {
            foreach (Karte k in _stapel.Teile.OfType<Karte>())
            {
                if (k.Rohtext != null) _tipp.SetToolTip(k, k.Rohtext);
            }
            _stapel.Setzen();
            _fuss.MassAnwenden();
            PerformLayout();
        }

        // ------------------------------------------------------------------
        // Laden, Fehler, Ergebnis
        // ------------------------------------------------------------------

        public void ZeigeLaden(string text)
        {
            // Neu clears Arbeitet, so it is set again afterwards; while it is true any button
            // locked or unlocked through Sperren stays locked.
            Neu(Ansichtsmodus.Laden);
            Kopf(text, "Einen Moment bitte. Die Rechnung wird geprüft und die Reparatur geplant.");
            // On the loading screen the only way out is to cancel, which raises Abbrechen.
            Fussknopf(TextAbbrechen, Knopfart.Normal, (s, e) => { if (Abbrechen != null) Abbrechen(this, EventArgs.Empty); });
            Arbeitet = true;
            Fertigstellen();
        }

        public void ZeigeMeldung(string titel, string text)
        {
            Neu(Ansichtsmodus.Meldung);
            Karte(titel, Zeichen.Ausrufe, Ton.Warn).Absatz(text, null, 12.5f, Gewicht.Normal);

            // Closing a message raises Abbrechen, the same event as cancelling, so the host
            // handles both the same way.
            Fussknopf(TextSammelSchliessen, Knopfart.Normal, (s, e) => { if (Abbrechen != null) Abbrechen(this, EventArgs.Empty); });
            Fertigstellen();
        }

        /// <summary>Solange eine Schaltfläche arbeitet, lässt sie keinen zweiten Start zu.</summary>
        public void Beschaeftigt(string meldung)
        {
            // The footer cancel button stays usable so a running job can still be stopped; every
            // button inside the cards is locked, including ones labelled like cancel.
            Arbeitet = true;
            foreach (Knopf k in _fuss.Knoepfe) { if (k.Text != TextAbbrechen) k.Gesperrt = true; }
            foreach (Knopf k in _stapel.Teile.SelectMany(Nachfahren).OfType<Knopf>()) k.Gesperrt = true;
            _fuss.Meldung = meldung;
            _fuss.MeldungFarbe = Farben.Text2;
        }

        public void Frei(string meldung = null, bool warnung = true)
        {
            Arbeitet = false;
            // Locks are restored from _gesperrt instead of simply being released, so a button
            // locked through Sperren, such as the report button, stays locked after the work ends.
            foreach (Knopf k in _fuss.Knoepfe) k.Gesperrt = _gesperrt.Contains(k);
            foreach (Knopf k in _stapel.Teile.SelectMany(Nachfahren).OfType<Knopf>()) k.Gesperrt = _gesperrt.Contains(k);
            // A null message clears the status line; with warnung true (the default) any text is
            // shown in the error colour.
            _fuss.Meldung = meldung;
            _fuss.MeldungFarbe = warnung ? Farben.Schlecht : Farben.Text2;
        }

        private void Sperren(Knopf k, bool gesperrt)
        {
            // Records the wanted state in _gesperrt and applies it together with the busy flag;
            // for example Sperren(k, false) while Arbeitet is true keeps k locked until Frei runs.
            if (gesperrt) _gesperrt.Add(k); else _gesperrt.Remove(k);
            k.Gesperrt = gesperrt || Arbeitet;
        }

        private readonly ToolTip _tipp = new ToolTip();
        /// <summary>
        /// Buttons that must remain locked once the view is no longer busy; Frei reads this set for
        /// every button.
        /// </summary>
        private readonly HashSet<Knopf> _gesperrt = new HashSet<Knopf>();

        /// <summary>
        /// Every event is raised through a null check, so a screen works even when the host has not
        /// subscribed to an event.
        /// </summary>
        public event EventHandler Abbrechen;
        public event EventHandler Reparieren;
        public event Action<int> VorstufeGewaehlt;
        public event Action<string> ErstellerEingetragen;
        public event EventHandler Speichern;
        public event EventHandler Verwerfen;
        public event EventHandler TextSpeichern;
        public event EventHandler BerichtSpeichern;
        public event EventHandler ZurDatei;
        public event EventHandler SammelStarten;

        /// <summary>
        /// Remembered so the host can act on the shown result, for example when it handles the
        /// report or open-file buttons.
        /// </summary>
        public Reparaturausgang Ausgang { get; private set; }
        public string Datei { get; private set; }

        /// <summary>
        /// Only the result screen with a saved file sets this button; BerichtBereit works on it.
        /// </summary>
        private Knopf _berichtKnopf;

        public void ZeigeErgebnis(Reparaturausgang a, string datei, bool vorschau, string zusatz = null, bool nichtGespeichert = false)
        {
            // A preview shows a repair that has not been saved yet and gets Save and Discard
            // buttons; otherwise the saved outcome is shown.
            Neu(vorschau ? Ansichtsmodus.Vorschau : Ansichtsmodus.Ergebnis);
            Ausgang = a;
            Datei = datei;

            string titel;
            Zeichen zeichen;
            Ton ton;
            // The preview checks come first, so in a preview success and validity never decide the
            // title; for example not a preview, Erfolgreich true and Gueltig false gives
            // "Repariert, aber noch nicht gültig" with a cross in the bad tone.
            if (vorschau && a.Nachberechnet) { titel = "Bitte prüf die Änderungen"; zeichen = Zeichen.Ausrufe; ton = Ton.Warn; }
            else if (vorschau) { titel = TextNichtGespeichert; zeichen = Zeichen.Ausrufe; ton = Ton.Warn; }
            else if (!a.Erfolgreich) { titel = "Es wurde nichts repariert"; zeichen = Zeichen.Strich; ton = Ton.Grau; }
            else if (a.Gueltig) { titel = "Die reparierte Rechnung ist gültig"; zeichen = Zeichen.Haken; ton = Ton.Gut; }
            else { titel = "Repariert, aber noch nicht gültig"; zeichen = Zeichen.Kreuz; ton = Ton.Schlecht; }
            Karte kopf = _stapel.Dazu(new Karte(_g) { Titel = titel, Symbol = zeichen, Ton = ton, Rahmen = false, Kopf = true });
            if (vorschau)
            {
                // The save-failed sentence can only appear in a preview, because only the preview
                // offers another save attempt.
                if (nichtGespeichert) kopf.Absatz("Die Reparatur ist fertig, nur das Speichern hat nicht geklappt. Versuch es noch einmal oder verwirf die Änderungen.", Farben.Text, 12.5f);
                if (a.Nachberechnet)
                    kopf.Absatz("Einige Beträge wurden nach deiner Bestätigung neu berechnet, weil sich vorher andere Werte geändert haben. Speichere die Rechnung nur, wenn die neuen Werte stimmen.", Farben.Text, 12.5f);
            }
            else if (!a.Erfolgreich)
            {
                // Without a message of its own an unsuccessful result says there was nothing to
                // change.
                kopf.Absatz(a.Meldung ?? "Es gab nichts zu ändern.", Farben.Text, 12.5f);
            }
            else
            {
                // Only the file name is shown, not the folder.
                kopf.Absatz("Gespeichert als „" + Path.GetFileName(datei) + "“. Das Original bleibt unverändert.", Farben.Text, 12.5f);
                kopf.Absatz(Urteilssatz(a), Farben.Text2, 12.5f);
            }
            if (zusatz != null) kopf.Absatz(zusatz, Farben.Text2, 11.5f);

            // Each change becomes a bullet with old and new value, and its details follow as
            // indented old-to-new rows; lines recomputed after confirmation get the warning mark
            // instead of the check.
            if (a.Aenderungen.Count > 0)
            {
                Ueberschrift("Was geändert wurde (" + a.Aenderungen.Count + ")");
                Karte k = Karte(null);
                foreach (Aenderungszeile z in a.Aenderungen)
                {
                    k.Punkt(z.Titel, z.Nachberechnet ? Zeichen.Ausrufe : Zeichen.Haken,
                        z.Nachberechnet ? Ton.Warn : Ton.Gut, z.Alt, z.Neu, z.Zusatz, z.Roh);
                    foreach (Aenderungszeile e in z.Einzelheiten) k.Wechsel(e.Alt, e.Neu, e.Titel, e.Roh, einzug: true);
                }
            }
            if (a.Erfolgreich && a.Verbleibend.Count > 0)
            {
                // The heading sums Anzahl over the remaining findings; for example two entries
                // with Anzahl 3 and 1 give "(4)", and the first entry also reads "(3×)".
                Ueberschrift("Danach noch gefunden (" + a.Verbleibend.Sum(p => p.Anzahl) + ")");
                Karte k = Karte(null);
                foreach (Reparaturposten p in a.Verbleibend)
                    k.Punkt(p.Text + (p.Anzahl > 1 ? " (" + p.Anzahl + "×)" : "") + (p.Code != null ? " · " + p.Code : ""), Zeichen.Ausrufe, Ton.Warn);
            }
            if (a.Nicht.Count > 0)
            {
                // This heading counts entries, unlike the remaining findings above, which sum
                // Anzahl.
                Ueberschrift("Nicht repariert (" + a.Nicht.Count + ")");
                Karte k = Karte(null);
                foreach (Reparaturposten p in a.Nicht)
                    k.Punkt(p.Titel + (p.Code != null ? " · " + p.Code : ""), Zeichen.Strich, Ton.Grau, null, null, p.Text);
            }

            // Three footer sets: Discard and Save for a preview, text export, report and open-file
            // for a saved success, and only Close for everything else.
            if (vorschau)
            {
                Speicherortkarte();
                Fussknopf(TextVerwerfen, Knopfart.Normal, (s, e) => { if (Verwerfen != null) Verwerfen(this, EventArgs.Empty); });
                Fussknopf(TextSichern, Knopfart.Orange, (s, e) => { if (Speichern != null) Speichern(this, EventArgs.Empty); });
            }
            else if (a.Erfolgreich && datei != null)
            {
                Fussknopf(TextAlsText, Knopfart.Normal, (s, e) => { if (TextSpeichern != null) TextSpeichern(this, EventArgs.Empty); });
                // The report button starts locked through Sperren, so it stays locked after Frei
                // until the host sets BerichtBereit to true.
                _berichtKnopf = Fussknopf(TextBericht, Knopfart.Normal, (s, e) => { if (BerichtSpeichern != null) BerichtSpeichern(this, EventArgs.Empty); }); Sperren(_berichtKnopf, true);
                Fussknopf(TextZurDatei, Knopfart.Haupt, (s, e) => { if (ZurDatei != null) ZurDatei(this, EventArgs.Empty); });
            }
            else
            {
                Fussknopf(TextSammelSchliessen, Knopfart.Normal, (s, e) => { if (Abbrechen != null) Abbrechen(this, EventArgs.Empty); });
            }
            Fertigstellen();
        }

        /// <summary>
        /// Three cases: valid without hints, valid with hints, or not valid; for example Gueltig
        /// false with Fehler 2 and Hinweise 1 joins the error count and the hint count with „und“,
        /// and with Hinweise 0 that part is left out.
        /// </summary>
        private static string Urteilssatz(Reparaturausgang a)
        {
            if (a.Gueltig && a.Hinweise == 0) return "Die Prüfung danach findet keine Fehler und keine Hinweise.";
            if (a.Gueltig) return "Die Prüfung danach findet keine Fehler, aber " + Darstellung.Anzahl(a.Hinweise, "Hinweis", "Hinweise") + ".";
            return "Die Prüfung danach findet noch " + Darstellung.Anzahl(a.Fehler, "Fehler", "Fehler") +
                (a.Hinweise > 0 ? " und " + Darstellung.Anzahl(a.Hinweise, "Hinweis", "Hinweise") : "") + ".";
        }

        /// <summary>Ob der Knopf für den Prüfbericht frei ist.</summary>
        public bool BerichtBereit
        {
            // True only when a report button exists and is not in _gesperrt; the busy lock is not
            // considered here, and setting the value without a report button does nothing.
            get { return _berichtKnopf != null && !_gesperrt.Contains(_berichtKnopf); }
            set { if (_berichtKnopf != null) Sperren(_berichtKnopf, !value); }
        }

        // ------------------------------------------------------------------
        // Sammelreparatur
        // ------------------------------------------------------------------

        public static string SammelKnopf(int n)
        {
            // Only 1 takes the singular; 0 reads "0 Rechnungen reparieren".
            return n == 1 ? "1 Rechnung reparieren" : n + " Rechnungen reparieren";
        }

        public static string TextKontingentReicht(int rest, int verbraucht, int geplant)
        {
            // Example: rest 3, verbraucht 5, geplant 3 explains that only three invoices will be
            // repaired because five repairs would be needed.
            return "Du hast noch " + Darstellung.Anzahl(rest, "kostenlose Reparatur", "kostenlose Reparaturen") +
                ", gebraucht werden " + verbraucht + ". Wir reparieren deshalb nur " +
                Darstellung.Anzahl(geplant, "Rechnung", "Rechnungen") + ".";
        }

        public void ZeigeSammel(int automatisch, int angaben, Sperre sperre, bool entwickler, Sammelplan plan)
        {
            Neu(Ansichtsmodus.Sammel);
            // The planned count goes into the question only when nothing blocks and developer mode
            // is off; otherwise the question shows only the automatic and needs-input counts.
            Kopf("Alle reparieren", null).Absatz(sperre == null && !entwickler ? Darstellung.Sammelfrage(automatisch, angaben, plan.Geplant) : Darstellung.Sammelfrage(automatisch, angaben), Farben.Text, 13.5f, Gewicht.Halbfett);
            Karte k = Karte("So gehen wir vor", Zeichen.Info, Ton.Info);
            k.Absatz("Repariert werden nur Rechnungen, die keine Angaben von dir brauchen. Jede wird als Kopie „Name (repariert)“ gespeichert und gleich neu geprüft; die Originale bleiben unverändert.");
            if (angaben > 0) k.Absatz("Rechnungen mit Beträgen zum Bestätigen oder Angaben zum Nachtragen markieren wir in der Liste mit „braucht deine Angaben“. Die bearbeitest du einzeln.");
            // The note on used repairs appears in developer mode, or when a known rest covers all
            // needed repairs; with Rest null or a rest too small it is left out.
            if (entwickler) k.Absatz("Das " + (plan.Verbraucht == 1 ? "ist 1 Reparatur" : "sind " + plan.Verbraucht + " Reparaturen") + ". Im Entwicklermodus gibt es keine Grenze.", Farben.Text2, 11.5f);
            else if (plan.Rest is int rest && plan.Verbraucht > 0 && rest >= plan.Verbraucht)
                k.Absatz("Das " + (plan.Verbraucht == 1 ? "ist 1 Reparatur" : "sind " + plan.Verbraucht + " Reparaturen") + " von deinen " + rest + " kostenlosen.", Farben.Text2, 11.5f);

            // Only one block card is shown, in this priority: the given Sperre, then the plan's
            // quota block if anything would be used, then a warning when the known rest is smaller
            // than needed; for example Rest 2 and Verbraucht 4 gives the warning built from
            // TextKontingentReicht.
            if (sperre != null) Sperrkarte(sperre);
            else if (plan.Kontingent != null && plan.Verbraucht > 0) Sperrkarte(plan.Kontingent);
            else if (plan.Rest is int r && r < plan.Verbraucht)
                Sperrkarte(new Sperre("Nicht genug kostenlose Reparaturen", TextKontingentReicht(r, plan.Verbraucht, plan.Geplant) +
                    " Mit der Jahreslizenz für 79 € netto reparierst du ein Jahr lang ohne Grenze, auf bis zu drei Rechnern.", true, false),
                    Zeichen.Ausrufe, Ton.Warn);

            // Listed addresses need a confirmation code before the start; one address is named,
            // several are counted and joined with commas.
            if (sperre == null && plan.Offen.Count > 0)
            {
                Karte m = Karte("E-Mail-Adresse bestätigen", Zeichen.Info, Ton.Info);
                m.Absatz("Vor dem Start bestätigst du " + (plan.Offen.Count == 1 ? "die Adresse " + plan.Offen[0] :
                    plan.Offen.Count + " Adressen: " + string.Join(", ", plan.Offen)) + ". Wir schicken dir dafür " + (plan.Offen.Count == 1 ? "einen Code." : "je einen Code."));
            }

            // With a block the save location card is left out, because no repair can start.
            if (sperre == null) Speicherortkarte();
            Fussknopf(TextAbbrechen, Knopfart.Normal, (s, e) => { if (Abbrechen != null) Abbrechen(this, EventArgs.Empty); });
            Knopf knopf = Fussknopf(SammelKnopf(plan.Geplant), Knopfart.Orange,
                (s, e) => { if (SammelStarten != null) SammelStarten(this, EventArgs.Empty); });
            // The start button stays locked through Sperren, so also after Frei, while a block
            // exists or nothing is planned.
            Sperren(knopf, sperre != null || plan.Geplant == 0);
            Fertigstellen();
        }

        private Karte Sperrkarte(Sperre s, Zeichen zeichen = Zeichen.Info, Ton ton = Ton.Info)
        {
            // This one title gets the warning look whatever the caller passed; it is matched as an
            // exact string.
            if (s.Titel == "Die Uhr deines Rechners geht nach") { zeichen = Zeichen.Ausrufe; ton = Ton.Warn; }
            Karte k = Karte(s.Titel, zeichen, ton).Absatz(s.Text, null, 12.5f, Gewicht.Normal);
            // Without purchase or update options the card has no button row; the card is returned
            // in both cases so callers can append paragraphs.
            if (!s.Kaufen && !s.Aktualisieren) return k;
            Knopfreihe reihe = k.Kind(new Knopfreihe(_g));
            if (s.Kaufen)
            {
                reihe.Dazu(new Knopf(_g, TextKaufen, Knopfart.Orange)).Click += (o, e) => { if (Kaufen != null) Kaufen(this, EventArgs.Empty); };
                reihe.Dazu(new Knopf(_g, TextLizenzEingeben, Knopfart.Normal)).Click += (o, e) => { if (LizenzEingeben != null) LizenzEingeben(this, EventArgs.Empty); };
            }
            if (s.Aktualisieren)
            {
                reihe.Dazu(new Knopf(_g, TextLizenzAktualisieren, Knopfart.Normal)).Click += (o, e) => { if (LizenzAktualisieren != null) LizenzAktualisieren(this, EventArgs.Empty); };
            }
            return k;
        }

        public event EventHandler Kaufen;
        public event EventHandler LizenzEingeben;
        public event EventHandler LizenzAktualisieren;

        public void ZeigeSammelFortschritt(int erledigt, int gesamt, int repariert)
        {
            // Only the first progress call builds the mode, the cancel button and the busy state;
            // later calls only rebuild the header, so the footer and its lock state stay.
            if (Modus != Ansichtsmodus.SammelLaeuft)
            {
                Neu(Ansichtsmodus.SammelLaeuft);
                Fussknopf(TextAbbrechen, Knopfart.Normal, (s, e) => { if (Abbrechen != null) Abbrechen(this, EventArgs.Empty); });
                Arbeitet = true;
            }
            else
            {
                _stapel.Leeren();
            }
            Karte z = Kopf("Alle reparieren", null);
            z.Absatz(erledigt + " von " + gesamt + " bearbeitet · " + Darstellung.Anzahl(repariert, "Rechnung", "Rechnungen") + " repariert", Farben.Text, 13.5f, Gewicht.Halbfett);
            z.Absatz("Die reparierten Rechnungen erscheinen in der Liste jeweils unter ihrem Original.", Farben.Text2, 12.5f);
            Fertigstellen();
        }

        public static string TextOhneKontingent(int n)
        {
            // Example: n = 2 states that two invoices were not repaired because the free repairs
            // ran out.
            return Darstellung.Anzahl(n, "Rechnung haben", "Rechnungen haben") + " wir nicht repariert, weil die kostenlosen Reparaturen nicht mehr reichen.";
        }

        public void ZeigeSammelFertig(int repariert, int nicht, int angaben, bool abgebrochen, int ohneKontingent = 0, Sperre kontingent = null)
        {
            // The header uses the check and good tone only when at least one invoice was repaired,
            // otherwise the info look.
            Neu(Ansichtsmodus.SammelFertig);
            Karte k = _stapel.Dazu(new Karte(_g)
            {
                Titel = abgebrochen ? "Abgebrochen" : "Fertig",
                Symbol = repariert > 0 ? Zeichen.Haken : Zeichen.Info,
                Ton = repariert > 0 ? Ton.Gut : Ton.Info,
                Rahmen = false,
                Kopf = true
            });
            k.Absatz(Darstellung.Anzahl(repariert, "Rechnung", "Rechnungen") + " repariert und als Kopie gespeichert.", Farben.Text);
            if (nicht > 0) k.Absatz(Darstellung.Anzahl(nicht, "Rechnung ließ", "Rechnungen ließen") + " sich nicht automatisch reparieren.", Farben.Text2);
            if (angaben > 0) k.Absatz(Darstellung.Anzahl(angaben, "Rechnung braucht", "Rechnungen brauchen") +
                " deine Angaben; " + (angaben == 1 ? "sie ist" : "sie sind") + " in der Liste markiert.", Farben.Text2);
            // Without a given quota block a default purchase card is used, and the count of
            // skipped invoices is appended to it.
            if (ohneKontingent > 0) Sperrkarte(kontingent ?? new Sperre("Nicht genug kostenlose Reparaturen", "Mit der Jahreslizenz für 79 € netto reparierst du ein Jahr lang ohne Grenze, auf bis zu drei Rechnern.", true, false),
                Zeichen.Ausrufe, Ton.Warn).Absatz(TextOhneKontingent(ohneKontingent), Farben.Text2, 11.5f);
            Fussknopf(TextSammelSchliessen, Knopfart.Haupt, (s, e) => { if (Abbrechen != null) Abbrechen(this, EventArgs.Empty); });
            Fertigstellen();
        }

        // ------------------------------------------------------------------
        // Reparaturplan
        // ------------------------------------------------------------------

        private Reparaturvorlage _vorlage;
        /// <summary>
        /// The checkbox on a signed PDF, or null; _signaturVorher keeps its state for a follow-up
        /// plan of the same file.
        /// </summary>
        private Haken _signatur;
        private bool _signaturVorher;
        private Karte _nichtListe;
        /// <summary>
        /// Per confirmation number either a single "take this change" checkbox in kopf with an
        /// empty list, or kopf null with one choice box per repairable option and "Nichts ändern"
        /// last.
        /// </summary>
        private readonly Dictionary<int, (Haken kopf, List<Haken> wahl)> _bestaetigungen = new Dictionary<int, (Haken kopf, List<Haken> wahl)>();
        /// <summary>
        /// Input controls per field key, compared ordinally; filled by Nachtragen and read by
        /// Anwenden, Eingaben, Fehler and the field accessors.
        /// </summary>
        private readonly Dictionary<string, Feldteil> _felder = new Dictionary<string, Feldteil>(StringComparer.Ordinal);

        public Reparaturvorlage Vorlage { get { return _vorlage; } }

        public void ZeigePlan(Reparaturvorlage v, Sperre berechtigung, Reparatureingaben vorher = null, bool folge = false)
        {
            // Computed before Neu, which drops _signatur: the signature choice is kept only for a
            // follow-up plan of the same path, taken from the live checkbox if there is one, else
            // from the earlier kept value.
            bool a = folge && _vorlage?.Pfad == v.Pfad && (_signatur?.An ?? _signaturVorher);
            Neu(Ansichtsmodus.Plan);
            _vorlage = v;
            _signaturVorher = a;
            _bestaetigungen.Clear();
            _felder.Clear();
            _nichtListe = null;

            // A blocked invoice gets only a header, the reason and a Close button; none of the
            // plan maps are filled, so Eingaben returns only the signature flag.
            if (v.Sperrgrund != null)
            {
                Kopf("Rechnung reparieren", v.Name);
                Karte(	"Diese Rechnung lässt sich nicht reparieren", Zeichen.Strich, Ton.Grau)
                    .Absatz(v.Sperrgrund, null, 12.5f, Gewicht.Normal);
                Fussknopf(TextSammelSchliessen, Knopfart.Normal, (s, e) => { if (Abbrechen != null) Abbrechen(this, EventArgs.Empty); });
                Fertigstellen();
                return;
            }

            // From the second round on the heading says "Weiter reparieren"; the subtitle joins
            // the name with the Zusammenfassung counts.
            Kopf(v.Runde > 1 ? "Weiter reparieren" : "Rechnung reparieren", v.Name + " · " + Zusammenfassung(v));
            if (v.Meldung != null) Karte("Das hat nicht geklappt", Zeichen.Ausrufe, Ton.Warn).Absatz(v.Meldung, null, 12.5f, Gewicht.Normal);
            if (v.Zwischenstand != null) Karte("Noch nicht fertig", Zeichen.Info, Ton.Info).Absatz(v.Zwischenstand, null, 12.5f, Gewicht.Normal);
            if (berechtigung != null) Sperrkarte(berechtigung);

            if (v.SchonErledigt.Count > 0)
            {
                Karte z = Karte("Schon erledigt", Zeichen.Haken, Ton.Gut).Absatz(
                    "Danach haben wir die Rechnung neu geprüft. Unten siehst du, was jetzt noch zu tun ist.", Farben.Text2, 12.5f);
                foreach (Reparaturposten p in v.SchonErledigt) z.Punkt(p.Text, Zeichen.Haken, Ton.Gut, p.Alt, p.Neu, null, p.Roh);
            }

            // The sections are added in this order, so this is their order on screen; the save
            // location card always comes last.
            if (v.PdfSigniert) Signatur(v);
            Vorstufen(v);
            Automatisch(v);
            Bestaetigen(v);
            Nachtragen(v);
            Nicht(v);
            Speicherortkarte();

            Fussknopf(TextAbbrechen, Knopfart.Normal, (s, e) => { if (Abbrechen != null) Abbrechen(this, EventArgs.Empty); });
            Fussknopf(TextReparieren, Knopfart.Orange, (s, e) => { if (Reparieren != null) Reparieren(this, EventArgs.Empty); });

            // Earlier choices can only be applied after all sections exist, because Anwenden finds
            // the controls through _bestaetigungen and _felder.
            if (vorher != null) Anwenden(vorher);
            Fertigstellen();
        }

        /// <summary>
        /// Automatic and non-repairable findings sum Anzahl, confirmations count entries, and only
        /// unlocked fields count as missing; for example Anzahl 2 and 1 plus one confirmation gives
        /// "3 automatisch · 1 zu bestätigen", and no parts gives "nichts mehr zu tun".
        /// </summary>
        private static string Zusammenfassung(Reparaturvorlage v)
        {
            List<string> teile = new List<string>();
            int auto = v.Automatisch.Sum(p => p.Anzahl);
            if (auto > 0) teile.Add(auto + " automatisch");
            if (v.Bestaetigen.Count > 0) teile.Add(v.Bestaetigen.Count + " zu bestätigen");
            int fehlt = v.Felder.Count(x => !x.Gesperrt);
            if (fehlt > 0) teile.Add(Darstellung.Anzahl(fehlt, "Angabe", "Angaben") + " trägst du nach");
            if (v.Nicht.Count > 0) teile.Add(v.Nicht.Sum(p => p.Anzahl) + " nicht reparierbar");
            return teile.Count == 0 ? "nichts mehr zu tun" : string.Join(" · ", teile);
        }

        private void Signatur(Reparaturvorlage v)
        {
            Karte k = Karte("Die PDF-Datei ist signiert", Zeichen.Ausrufe, Ton.Warn);
            // The PDF hint is skipped here because every confirmation card of a PDF already shows
            // it.
            foreach (string h in v.Hinweise.Where(h => h != PdfHinweis))
                k.Absatz(h, null, 12.5f, Gewicht.Normal);
            // The checkbox starts in the state carried over from the previous round.
            _signatur = k.Kind(new Haken(_g, SignaturHaken) { An = _signaturVorher });
        }

        private void Vorstufen(Reparaturvorlage v)
        {
            // Each preliminary step gets its own card with a button labelled like its title; a
            // click reports the step's number through VorstufeGewaehlt.
            if (v.Vorstufen.Count == 0) return;
            Ueberschrift("Zuerst");
            foreach (Vorstufenposten p in v.Vorstufen)
            {
                Karte k = Karte(p.Titel, Zeichen.Info, Ton.Info)
                    .Absatz(p.Erklaerung, null, 12.5f, Gewicht.Normal);
                if (p.Alt != null || p.Neu != null) k.Wechsel(p.Alt, p.Neu, "Kennung (BT-24)", einzug: false);
                Knopfreihe reihe = k.Kind(new Knopfreihe(_g));
                Knopf b = reihe.Dazu(new Knopf(_g, p.Titel, Knopfart.Haupt));
                // The number is read into a local while the card is built, so each click handler
                // reports its own step.
                int nr = p.Nummer;
                b.Click += (s, e) => { if (VorstufeGewaehlt != null) VorstufeGewaehlt(nr); };
            }
        }

        private void Automatisch(Reparaturvorlage v)
        {
            if (v.Automatisch.Count == 0) return;
            // The heading sums Anzahl, and entries with Anzahl above 1 also show "(n×)".
            Ueberschrift("Wird automatisch repariert (" + v.Automatisch.Sum(p => p.Anzahl) + ")");
            Karte k = Karte(null);
            foreach (Reparaturposten p in v.Automatisch)
                k.Punkt(p.Text + (p.Anzahl > 1 ? " (" + p.Anzahl + "×)" : ""), Zeichen.Haken, Ton.Gut, p.Alt, p.Neu, null, p.Roh);
        }

        private void Bestaetigen(Reparaturvorlage v)
        {
            if (v.Bestaetigen.Count == 0) return;
            Ueberschrift("Bitte bestätigen (" + v.Bestaetigen.Count + ")");
            foreach (Bestaetigungsposten p in v.Bestaetigen)
            {
                Karte k = Karte(p.Titel, Zeichen.Ausrufe, Ton.Info);
                k.Code = p.Code;
                // Only repairable options become visible choices; options that are not repaired
                // still count for the dataset index used by Anwenden and Eingaben.
                List<Wahlmoeglichkeit> wahl = p.Alternativen.Where(a => a.Repariert).ToList();
                bool mehrere = wahl.Count > 1;
                // Old-to-new rows come from the item itself, otherwise from its only repairable
                // option; with several options each shows its own values through Wahlzusatz.
                IReadOnlyList<Aenderungszeile> einzel = p.Einzelheiten.Count > 0 ? p.Einzelheiten
                    : (wahl.Count == 1 ? wahl[0].Einzelheiten : Array.Empty<Aenderungszeile>());
                // When values are shown separately, the value list is cut from the description so
                // the numbers do not appear twice; the cut text may be null, and then no paragraph
                // is added.
                string beschreibung = mehrere || einzel.Count > 0 || p.Alt != null || p.Neu != null
                    ? OhneWerteliste(p.Beschreibung) : p.Beschreibung;
                if (beschreibung != null) k.Absatz(beschreibung, null, 12.5f, Gewicht.Normal);
                if (einzel.Count > 0)
                {
                    foreach (Aenderungszeile z in einzel) k.Wechsel(z.Alt, z.Neu, z.Titel, z.Roh, einzug: false);
                }
                else if (p.Alt != null || p.Neu != null) k.Wechsel(p.Alt, p.Neu, null, null, einzug: false);
                if (v.IstPdf) k.Absatz(PdfHinweis, Farben.Info, 12f, Gewicht.Halbfett);

                // An item without alternatives gets one checkbox; an item with alternatives gets
                // one box per visible option plus "Nichts ändern", switched on, so the default is
                // no change.
                if (p.Alternativen.Count == 0)
                {
                    _bestaetigungen[p.Nummer] = (k.Kind(new Haken(_g, Uebernehmen)), new List<Haken>());
                }
                else
                {
                    List<Haken> hs = new List<Haken>();
                    foreach (Wahlmoeglichkeit a in wahl)
                        hs.Add(k.Kind(new Haken(_g, a.Text, true) { Zusatz = mehrere ? Wahlzusatz(a) : null }));
                    Haken nichts = k.Kind(new Haken(_g, NichtsAendern, true) { An = true });
                    hs.Add(nichts);
                    Haken.Gruppe(hs);
                    _bestaetigungen[p.Nummer] = (null, hs);
                }
            }
        }

        private void Nachtragen(Reparaturvorlage v)
        {
            if (v.Felder.Count == 0) return;

            // The heading counts only unlocked fields, yet locked fields still get a card, shown
            // with a check in the info tone.
            Ueberschrift("Bitte nachtragen (" + v.Felder.Count(f => !f.Gesperrt) + ")");
            foreach (Eingabeposten p in v.Felder)
            {
                // The card carries the BT code of the field.
                Karte k = Karte(p.Bezeichnung, p.Gesperrt ? Zeichen.Haken : Zeichen.Ausrufe, p.Gesperrt ? Ton.Info : Ton.Warn);
                k.Code = p.Bt;
                k.Absatz(p.Erklaerung, Farben.Text);
                // Beginnt „Wegen“ mit der Bezeichnung, stünde derselbe Satz doppelt.
                if (p.Wegen != null && p.Wegen.Length > 0 && !p.Gesperrt && !p.Wegen.StartsWith(p.Bezeichnung, StringComparison.Ordinal))
                    k.Absatz("Wegen: " + p.Wegen, Farben.Text2, 11.5f);
                if (p.Gruppenhinweis != null) k.Absatz(p.Gruppenhinweis, Farben.Text2, 11.5f);

                Feldteil teil = new Feldteil(p, k, new Meldezeile(_g, Farben.Schlecht));
                if (p.Auswahl.Count > 0)
                {
                    // Each choice box keeps its value in Tag, and the box whose value equals the
                    // preset starts switched on.
                    foreach (Wahlmoeglichkeit a in p.Auswahl) teil.Auswahl.Add(k.Kind(new Haken(_g, a.Text, true) { An = a.Wert == p.Vorbelegung, Tag = a.Wert }));
                    Haken.Gruppe(teil.Auswahl);
                }
                else
                {
                    if (p.Muster != null && !p.Gesperrt) k.Absatz("Format: " + p.Muster, Farben.Text2, 11.5f);
                    // A null preset becomes an empty text, so Eingabe.Wert is never null from
                    // here; locked fields still show their value but cannot be edited.
                    Eingabe e = k.Kind(new Eingabe(_g) { Wert = p.Vorbelegung ?? "", Gesperrt = p.Gesperrt, Name2 = p.Bezeichnung });
                    teil.Eingabe = e;
                    // Editing clears a shown error and its red mark and lays the stack out again,
                    // but only when a message is showing.
                    e.Geaendert += (s, x) => { if (teil.Meldung.Text.Length > 0) { teil.Meldung.Text = ""; e.Fehler = false; _stapel.Setzen(); } };
                    // The creator field also reports its value when the input loses focus, so the
                    // host can react before the plan is submitted.
                    if (p.Schluessel == Eingabeposten.Ersteller)
                        e.Verlassen += (s, x) => { if (ErstellerEingetragen != null) ErstellerEingetragen(e.Wert); };
                }
                // The error line is placed after the input or choices, so Fehler shows messages
                // under the field.
                k.Kind(teil.Meldung);
                if (p.Gemerkt) k.Absatz("Aus deinen gemerkten Angaben vorbelegt.", Farben.Gut, 11.5f);
                // The remember box appears only for unlocked fields that can be remembered; its
                // label names the sender or the customer depending on Merken.
                if (p.Merken != Merkart.Keine && !p.Gesperrt)
                {
                    teil.Merken = k.Kind(new Haken(_g, p.Merken == Merkart.Absender ? "für diesen Absender merken" : "für diesen Kunden merken"));
                }
                // Keyed by Schluessel; a second field with the same key replaces the first entry,
                // so only the last card is read back.
                _felder[p.Schluessel] = teil;
            }
        }

        private void Nicht(Reparaturvorlage v)
        {
            if (v.Nicht.Count == 0) return;
            int n = v.Nicht.Sum(p => p.Anzahl);
            // The count sums Anzahl over all non-repairable findings.
            Karte k = Karte(Darstellung.Anzahl(n, "Befund lässt", "Befunde lassen") + " sich nicht reparieren", Zeichen.Strich, Ton.Grau);
            k.Absatz("Diese Punkte bleiben bestehen. Die Gründe stehen in der Liste.", Farben.Text2);
            Knopfreihe r = k.Kind(new Knopfreihe(_g));
            Knopf b = r.Dazu(new Knopf(_g, "Gründe anzeigen", Knopfart.Normal));
            Karte liste = Karte(null);
            // The list of reasons starts hidden and is kept in _nichtListe so NichtAufgeklappt can
            // report its state.
            liste.Tag = "versteckt"; liste.Visible = false;
            foreach (Reparaturposten p in v.Nicht)
                liste.Punkt(p.Titel + (p.Anzahl > 1 ? " (" + p.Anzahl + "×)" : "") + (p.Code != null ? " · " + p.Code : ""), Zeichen.Strich, Ton.Grau, null, null, p.Text);
            _nichtListe = liste;
            // The button toggles the list and its own label, then lays out the button row and the
            // stack, since the visible height changes.
            b.Click += (s, e) =>
            {
                liste.Visible = !liste.Visible;
                b.Text = liste.Visible ? "Gründe ausblenden" : "Gründe anzeigen";
                r.PerformLayout();
                _stapel.Setzen();
            };
        }

        // ------------------------------------------------------------------
        // Vorbelegung und Eingaben
        // ------------------------------------------------------------------

        private void Anwenden(Reparatureingaben e)
        {
            // Earlier choices overwrite the states set while building the plan, including the
            // carried signature choice.
            if (_signatur != null) _signatur.An = e.SignaturUeberschreiben;
            foreach (KeyValuePair<int, int> kv in e.Bestaetigt)
            {
                // Numbers without a matching confirmation in this plan are ignored.
                if (!_bestaetigungen.TryGetValue(kv.Key, out (Haken kopf, List<Haken> wahl) v)) continue;
                if (v.kopf != null)
                {
                    // -1: die Änderung übernehmen; sonst „nichts ändern“.
                    v.kopf.An = kv.Value == Reparatureingaben.Uebernehmen;
                    // With a single checkbox every other value leaves the box off.
                    continue;
                }
                // Die gespeicherte Zahl ist die im Datensatz, die sichtbare Reihenfolge zählt nur die
                // reparierbaren Möglichkeiten.
                Bestaetigungsposten p = _vorlage.Bestaetigen.FirstOrDefault(x => x.Nummer == kv.Key);
                if (p == null) continue;
                // Maps the stored dataset index to a visible position; for example options A
                // (repaired), B (not) and C (repaired) give [0, 2], so stored 2 ticks the second
                // visible box; a value not in the list ticks nothing and "Nichts ändern" stays on.
                List<int> repariert = p.Alternativen.Select((a, i) => new { a, i }).Where(x => x.a.Repariert).Select(x => x.i).ToList();
                int sichtbar = repariert.IndexOf(kv.Value);
                if (sichtbar >= 0 && sichtbar < v.wahl.Count) v.wahl[sichtbar].An = true;
            }
            foreach (KeyValuePair<string, Feldteil> kv in _felder)
            {
                Feldteil t = kv.Value;
                // Locked fields keep their shown value and their remember box is not touched.
                if (t.Posten.Gesperrt) continue;
                if (e.Angaben.TryGetValue(kv.Key, out string wert))
                {
                    if (t.Eingabe != null) t.Eingabe.Wert = wert;
                    else foreach (Haken h in t.Auswahl) if (h.Tag as string == wert) h.An = true;
                }
                // The remember state is set for every unlocked field that has a box, including
                // fields with no stored value.
                if (t.Merken != null) t.Merken.An = e.Merken.Contains(kv.Key);
            }
        }

        /// <summary>
        /// Reverses Anwenden: it turns the current control states into a Reparatureingaben that
        /// ZeigePlan can apply again in a later round.
        /// </summary>
        public Reparatureingaben Eingaben()
        {
            Reparatureingaben e = new Reparatureingaben
            {
                SignaturUeberschreiben = _signatur?.An ?? _signaturVorher
            };
            foreach (KeyValuePair<int, (Haken kopf, List<Haken> wahl)> kv in _bestaetigungen)
            {
                // A single checkbox adds an entry only when ticked; an unticked box leaves the
                // number out instead of recording a refusal.
                if (kv.Value.kopf != null) { if (kv.Value.kopf.An) e.Bestaetigt[kv.Key] = Reparatureingaben.Uebernehmen; continue; }
                List<(Wahlmoeglichkeit a, int i)> repariert = _vorlage.Bestaetigen.First(p => p.Nummer == kv.Key).Alternativen
                    .Select((a, i) => (a, i)).Where(x => x.a.Repariert).ToList();
                // Only the repairable options are visited, so a ticked "Nichts ändern" in the last
                // position adds no entry; a ticked visible position 1 with [0, 2] stores 2, and
                // when several are ticked the last wins.
                for (int i = 0; i < repariert.Count; i++)
                    if (kv.Value.wahl[i].An) e.Bestaetigt[kv.Key] = repariert[i].i;
            }
            foreach (KeyValuePair<string, Feldteil> kv in _felder)
            {
                Feldteil t = kv.Value;
                if (t.Posten.Gesperrt) continue;
                // The text input wins; for choice fields the Tag of the first ticked box is used.
                string wert = t.Eingabe?.Wert ?? t.Auswahl.FirstOrDefault(h => h.An)?.Tag as string;
                // Blank values are left out and the others are trimmed, so a field holding only
                // spaces counts as not filled in.
                if (!string.IsNullOrWhiteSpace(wert)) e.Angaben[kv.Key] = wert.Trim();
                // Remember flags are collected whether or not the field has a value.
                if (t.Merken?.An ?? false) e.Merken.Add(kv.Key);
            }
            return e;
        }

        /// <summary>
        /// Every field is updated: fields with a message get it and a red mark, all others are
        /// cleared, so each call replaces the previous set of errors entirely.
        /// </summary>
        public void Fehler(IReadOnlyDictionary<string, string> fehler)
        {
            Karte erstes = null;
            foreach (KeyValuePair<string, Feldteil> kv in _felder)
            {
                fehler.TryGetValue(kv.Key, out string t);
                kv.Value.Meldung.Text = t ?? "";
                if (kv.Value.Eingabe != null) kv.Value.Eingabe.Fehler = t != null;
                // The first failing field in the dictionary's enumeration order is remembered so
                // the stack can be scrolled to its card after layout.
                if (t != null && erstes == null) erstes = kv.Value.Karte;
            }
            _stapel.Setzen();
            if (erstes != null) _stapel.Zeige(erstes);
        }

        /// <summary>Aus den gemerkten Angaben. Nur Felder, die noch leer sind; der Nutzer war zuerst dran.</summary>
        public void Vorbelegen(IReadOnlyDictionary<string, string> werte)
        {
            foreach (KeyValuePair<string, string> kv in werte)
            {
                // Unknown keys are skipped and choice fields are left alone; only text inputs that
                // are empty or blank after trimming take the remembered value.
                if (!_felder.TryGetValue(kv.Key, out Feldteil t)) continue;
                if (t.Eingabe != null && t.Eingabe.Wert.Trim().Length == 0) t.Eingabe.Wert = kv.Value;
            }
        }

        /// <summary>Das Feld mit diesem Schlüssel setzen.</summary>
        public void Setze(string schluessel, string wert)
        {
            // The indexer throws KeyNotFoundException for an unknown key; for choice fields it
            // only switches matching boxes on and does not switch others off itself.
            Feldteil t = _felder[schluessel];
            if (t.Eingabe != null) { t.Eingabe.Wert = wert; return; }
            foreach (Haken h in t.Auswahl) if (h.Tag as string == wert) h.An = true;
        }

        public string Wert(string schluessel)
        {
            // Null for an unknown key and for choice fields, which have no text input.
            return _felder.TryGetValue(schluessel, out Feldteil t) ? t.Eingabe?.Wert : null;
        }

        /// <summary>
        /// Throws for an unknown key and reports false for choice fields.
        /// </summary>
        public bool IstGesperrt(string schluessel) { return _felder[schluessel].Eingabe?.Gesperrt ?? false; }
        /// <summary>
        /// Null when the key is unknown or the field has no remember box.
        /// </summary>
        public bool? Merkt(string schluessel) { return _felder.TryGetValue(schluessel, out Feldteil t) ? t.Merken?.An : null; }

        public void Merken(string schluessel, bool an)
        {
            // Throws for an unknown key; a field without a remember box is left unchanged.
            Haken h = _felder[schluessel].Merken;
            if (h != null) h.An = an;
        }

        /// <summary>
        /// A view of the live dictionary keys, so it changes when the next plan is shown.
        /// </summary>
        public IReadOnlyCollection<string> Feldschluessel { get { return _felder.Keys; } }

        public string Feldmeldung(string schluessel)
        {
            // Null when the key is unknown or no message is shown.
            return _felder.TryGetValue(schluessel, out Feldteil t) && t.Meldung.Text.Length > 0 ? t.Meldung.Text : null;
        }

        /// <summary>Eine Bestätigung setzen.</summary>
        public void Bestaetige(int nummer, int index = -1)
        {
            (Haken kopf, List<Haken> wahl) = _bestaetigungen[nummer];
            // index is a visible position, not the dataset index that Anwenden takes: the default
            // -1 becomes 0, the first visible option, and a position past the list throws
            // ArgumentOutOfRangeException.
            if (kopf != null) { kopf.An = true; return; }
            wahl[Math.Max(0, index)].An = true;
        }

        public bool SignaturSichtbar { get { return _signatur != null; } }
        /// <summary>
        /// Null when no signature checkbox is shown.
        /// </summary>
        public bool? SignaturAn { get { return _signatur?.An; } }

        /// <summary>So, als hätte der Nutzer auf „Ich weiß, dass die Signatur danach nicht mehr gilt“ geklickt.</summary>
        public void SignaturBestaetigen()
        {
            // Does nothing when the plan has no signature checkbox.
            if (_signatur != null) _signatur.An = true;
        }

        /// <summary>
        /// False when no reasons list exists on this screen.
        /// </summary>
        public bool NichtAufgeklappt { get { return _nichtListe?.Visible ?? false; } }

        // ------------------------------------------------------------------
        // Speicherort
        // ------------------------------------------------------------------

        public string SpeicherOrdner { get { return _speicherOrdner; } }
        /// <summary>
        /// The hint last passed to SpeicherortSetzen; it survives screen changes like the folder.
        /// </summary>
        public string SpeicherortHinweis { get { return _speicherHinweis; } }
        /// <summary>Der Text hinter „in einem Ordner“.</summary>
        public string SpeicherortZusatz { get { return _imOrdner?.Zusatz; } }
        /// <summary>
        /// SpeicherortNeben fires on the "next to the invoice" choice; SpeicherOrdnerWaehlen asks
        /// the host for a folder.
        /// </summary>
        public event EventHandler SpeicherortNeben;
        public event EventHandler SpeicherOrdnerWaehlen;

        public void SpeicherortSetzen(string ordner, string hinweis)
        {
            // A blank folder is kept as null, which means saving next to the invoice.
            _speicherOrdner = string.IsNullOrWhiteSpace(ordner) ? null : ordner;
            _speicherHinweis = hinweis;
            // The values are always stored, but the controls change only while a save location
            // card exists and is not disposed; the next card reads the stored values.
            if (_speicherKarte == null || _speicherKarte.IsDisposed || _neben == null || _imOrdner == null || _speicherMeldung == null) return;
            // Exactly one choice is on: the folder choice when a folder is set, else "next to the
            // invoice", and the folder line shows the path or the no-folder text.
            _neben.An = _speicherOrdner == null;
            _imOrdner.An = _speicherOrdner != null;
            _imOrdner.Zusatz = _speicherOrdner ?? TextKeinOrdner;
            _imOrdner.Invalidate();
            _speicherMeldung.Text = hinweis ?? "";
            // The hint line is hidden when the hint is null, so an empty string still shows an
            // empty line.
            _speicherMeldung.Visible = hinweis != null;
            _stapel.Setzen();
        }

        /// <summary>Die Auswahl umschalten, als hätte der Nutzer sie angeklickt.</summary>
        public void SpeicherortWaehlen(bool ordner)
        {
            // Does nothing when no save location card has been built yet.
            Haken h = ordner ? _imOrdner : _neben;
            h?.Klicken();
        }

        /// <summary>Wohin die Reparatur gespeichert wird.</summary>
        public const string TextNeben = "neben der Rechnung";
        /// <summary>
        /// Labels are also used as lookup keys for buttons and choices.
        /// </summary>
        public const string TextImOrdner = "in einem Ordner";
        public const string TextOrdnerWaehlen = "Ordner wählen …";
        public const string TextKeinOrdner = "noch kein Ordner gewählt";
        public const string TitelSpeichern = "Speichern";

        /// <summary>
        /// Kept across screens and rebuilt into each new card; the control references always point
        /// to the most recently built card.
        /// </summary>
        private string _speicherOrdner, _speicherHinweis;
        private Karte _speicherKarte;
        private Haken _neben, _imOrdner;
        private Meldezeile _speicherMeldung;

        /// <summary>
        /// Builds the card from the stored folder and hint and replaces the control references that
        /// SpeicherortSetzen updates.
        /// </summary>
        private void Speicherortkarte()
        {
            Karte k = Karte("Speichern", Zeichen.Info, Ton.Info);
            k.Absatz("Die reparierte Kopie und der Prüfbericht kommen hierhin. Das Original bleibt unverändert.", Farben.Text2, 11.5f);
            Haken neben = k.Kind(new Haken(_g, TextNeben, true) { An = _speicherOrdner == null });
            Haken ordner = k.Kind(new Haken(_g, TextImOrdner, true) { An = _speicherOrdner != null, Zusatz = _speicherOrdner ?? TextKeinOrdner });
            Haken.Gruppe(new[] { neben, ordner });
            Meldezeile meldung = k.Kind(new Meldezeile(_g, Farben.Warn) { Text = _speicherHinweis ?? "", Tag = "versteckt", Visible = _speicherHinweis != null });
            Knopfreihe reihe = k.Kind(new Knopfreihe(_g));
            Knopf waehlen = reihe.Dazu(new Knopf(_g, TextOrdnerWaehlen, Knopfart.Normal));
            waehlen.Click += (s, e) => { if (SpeicherOrdnerWaehlen != null) SpeicherOrdnerWaehlen(this, EventArgs.Empty); };
            neben.Click += (s, e) => { if (SpeicherortNeben != null) SpeicherortNeben(this, EventArgs.Empty); };
            // Choosing the folder option asks for a folder only while none is set; the "Ordner
            // wählen" button always asks.
            ordner.Click += (s, e) => { if (_speicherOrdner == null && SpeicherOrdnerWaehlen != null) SpeicherOrdnerWaehlen(this, EventArgs.Empty); };
            _speicherKarte = k; _neben = neben; _imOrdner = ordner; _speicherMeldung = meldung;
        }

        /// <summary>
        /// Bundles one input item with its card, its text input or choice boxes, its optional
        /// remember box and its error line.
        /// </summary>
        private sealed class Feldteil
        {
            public Feldteil(Eingabeposten posten, Karte karte, Meldezeile meldung) { Posten = posten; Karte = karte; Meldung = meldung; }
            public Eingabeposten Posten { get; private set; }
            public Karte Karte { get; private set; }
            public Eingabe Eingabe { get; set; }
            public List<Haken> Auswahl { get; } = new List<Haken>();
            public Haken Merken { get; set; }
            public Meldezeile Meldung { get; private set; }
        }

        /// <summary>Wertelisten, die an eine Erklärung angehängt werden.</summary>
        private static readonly string[] Wertelisten = { "Neu berechnet: ", "Fehlende Beträge berechnet: " };

        /// <summary>Der Teil einer Erklärung vor der Werteliste.</summary>
        private static string OhneWerteliste(string beschreibung)
        {
            // The markers are checked in list order and the text is cut before the first one found
            // and trimmed; for example "Summe passt nicht. Neu berechnet: 10 → 12" becomes "Summe
            // passt nicht.", and a text starting with a marker becomes null.
            foreach (string schutz in Wertelisten)
            {
                int i = beschreibung.IndexOf(schutz, StringComparison.Ordinal);
                if (i >= 0)
                {
                    string t = beschreibung.Substring(0, i).Trim();
                    return t.Length > 0 ? t : null;
                }
            }
            return beschreibung;
        }

        /// <summary>Der Text hinter einer Wahlmöglichkeit: erst die Werteliste, wenn es sie gibt, sonst der neue Wert.</summary>
        private static string Wahlzusatz(Wahlmoeglichkeit a)
        {
            // One row per detail, joined with line breaks; a row without values shows only its
            // title, otherwise for example Titel "Steuer", Alt null and Neu "19" gives "Steuer:
            // fehlt → 19".
            if (a.Einzelheiten.Count > 0)
                return string.Join("\n", a.Einzelheiten.Select(z => z.Alt == null && z.Neu == null ? z.Titel : z.Titel + ": " + (z.Alt ?? "fehlt") + " → " + (z.Neu ?? "entfernt")));
            // Without details only the new value is shown, or nothing when there is none.
            return a.Neu != null ? "neu: " + a.Neu : null;
        }

        /// <summary>
        /// Numbers for the batch screen: Verbraucht is the number of repairs needed, Geplant the
        /// number that will run; with Rest null the rest notes and the rest warning are skipped,
        /// and Offen lists e-mail addresses still to confirm.
        /// </summary>
        internal sealed class Sammelplan
        {
            public int Verbraucht { get; set; }
            public int Geplant { get; set; }
            public int? Rest { get; set; }
            public Sperre Kontingent { get; set; }
            public IReadOnlyList<string> Offen { get; set; } = Array.Empty<string>();
        }
    }
}
