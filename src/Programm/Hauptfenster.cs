/*
 * Runs the main window of an invoice checker and repairer: paths from dialogs, drag and drop or
 * the start options are resolved into files on a background task, queued in a check queue, and
 * each start or finish event is written into the file list and the per-verdict counters. Selecting
 * a file shows its verdict, findings and invoice card on the right. The same pane can instead show
 * a repair view, where a prepared plan is filled in, validated, passed through the entitlement
 * gates, repaired, saved, and the new copy is inserted and checked. A batch mode repairs all
 * automatic-only files in one background loop. Background results come back through NachUi, which
 * drops them once the window handle is gone, and each kind of work has its own cancellation source
 * that is replaced rather than reused.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Talrolor.ERechnung.Programm
{
    internal sealed class Hauptfenster : Form
    {
        private readonly ToolTip _tipp = new ToolTip();
        /// <summary>
        /// Root panel holding the header, update banner, status line and content; Aufnahme renders
        /// it and Inhalt exposes it.
        /// </summary>
        private readonly Panel _wurzel = new Panel();
        /// <summary>
        /// Right-hand result pane with verdict header, invoice card and findings; it is shown only
        /// when neither the welcome nor the repair view is.
        /// </summary>
        private readonly Panel _ergebnisansicht = new Panel();

        /// <summary>
        /// User-facing texts; MeldungNichtBestaetigt is used by Freigeben when the address stays
        /// unconfirmed, MeldungKeinBrowser by KaufseiteOeffnen, and OrdnerSuche fills the progress
        /// slot while only a folder search runs.
        /// </summary>
        public const string FrageBerichtOeffnen = "Der Prüfbericht ist gespeichert. Möchtest du ihn jetzt öffnen?";
        public const string TextBerichtGescheitert = "Der Prüfbericht ließ sich nicht speichern. Wähl bitte einen anderen Ordner.";
        public const string MeldungNichtBestaetigt = "Ohne bestätigte E-Mail-Adresse können wir die Rechnung nicht reparieren. Du kannst es jederzeit noch einmal versuchen.";
        public const string MeldungKeinBrowser = "Die Kaufseite ließ sich nicht öffnen. Du findest die Jahreslizenz auch auf unserer Webseite.";
        public const string OrdnerSuche = "Ordner werden durchsucht …";

        /// <summary>
        /// Logical client size in 96-DPI units, converted through _g.Px both in the constructor and
        /// when OnHandleCreated detects a different window DPI.
        /// </summary>
        private const int LogischeBreite = 1280;
        private const int LogischeHoehe = 800;

        private readonly IPruefquelle _quelle;
        private readonly Gestaltung _g;
        /// <summary>
        /// True when the caller passed a fixed scale factor; OnHandleCreated and WM_DPICHANGED then
        /// leave the scale untouched.
        /// </summary>
        private readonly bool _festerFaktor;

        private readonly Kopfleiste _kopf;
        private readonly Updatebalken _update;
        private readonly Statuszeile _status;
        private readonly Spalte _links;
        private readonly Ablageflaeche _ablage;
        private readonly Bilanz _bilanz;
        private readonly Dateiliste _liste;
        private readonly Urteilskopf _urteil;
        private readonly Befundliste _befunde;
        private readonly Rechnungskarte _karte;
        private readonly Begruessung _begruessung;

        /// <summary>
        /// Returns the output folder for repaired files; by default it reloads the settings on
        /// every call, so a folder chosen in the repair view applies to the next save.
        /// </summary>
        internal System.Func<string> Ausgabeordner { get; set; } = () => Einstellungen.Laden().GueltigerAusgabeordner;
        /// <summary>
        /// Task of the most recent background run that remembers repair inputs after a save; it
        /// starts out already completed.
        /// </summary>
        internal Task MerkenFertig { get; private set; } = Task.CompletedTask;

        /// <summary>
        /// Paths to check once the form loads; left empty on a first start, which also makes the
        /// constructor show the welcome view.
        /// </summary>
        private readonly List<string> _startpfade;
        private readonly Pruefwarteschlange _schlange;
        /// <summary>
        /// Count of list entries per verdict, excluding verdicts that Darstellung.InArbeit reports
        /// as in progress; it feeds the summary chips.
        /// </summary>
        private readonly Dictionary<Urteil, int> _zahlen = new Dictionary<Urteil, int>();
        /// <summary>
        /// Jobs in the current check round; together with _erledigt it drives the progress text and
        /// both drop to zero once every job has finished.
        /// </summary>
        private int _auftrag;
        private int _erledigt;
        /// <summary>
        /// Number of folder resolutions still running; Hinzufuegen raises it and Aufgeloest lowers
        /// it, whatever the outcome.
        /// </summary>
        private int _suchlaeufe;
        /// <summary>
        /// Last status message; it takes precedence over the rule-state text in the status line.
        /// </summary>
        private string _meldung;
        /// <summary>
        /// Decided once on DragEnter from the dragged paths and reused by DragOver and DragDrop.
        /// </summary>
        private bool _ziehenAnnehmbar;
        /// <summary>
        /// Token source for folder searches; Abbrechen cancels and replaces it, so searches started
        /// later get a fresh token.
        /// </summary>
        private CancellationTokenSource _suche = new CancellationTokenSource();

        /// <summary>
        /// Windows message sent when the window's DPI changes, for example when it moves to another
        /// monitor.
        /// </summary>
        private const int WM_DPICHANGED = 0x02E0;

        public const string MeldungKeineReparatur = "In den Beispielen lässt sich nichts reparieren.";
        public const string MeldungVorbereitung = "Die Reparatur ließ sich nicht vorbereiten. Prüf die Datei bitte noch einmal oder starte das Programm neu.";
        public const string MeldungReparatur = "Bei der Reparatur ist etwas schiefgelaufen. Es wurde nichts gespeichert, das Original ist unverändert.";
        public const string MeldungSpeichern = "Die reparierte Rechnung ließ sich nicht speichern. Prüf, ob du in den Ordner schreiben darfst, oder wähl bei „Speichern“ einen anderen Ordner.";
        public const string MeldungText = "Die Änderungsliste ließ sich nicht speichern.";
        public const string MeldungPruefen = "Bitte prüf die markierten Angaben.";
        public const string MeldungSignatur = "Bestätige bitte oben, dass du die signierte PDF-Datei trotzdem reparieren willst.";
        public const string MeldungFolge = "Danach müssten sich weitere Beträge ändern. Bitte bestätige sie, bevor wir speichern.";

        /// <summary>
        /// Repair source; null when the check source does not implement IReparaturfaehig, in which
        /// case the repair entry points return early.
        /// </summary>
        private IReparaturquelle _rq;
        private Reparaturansicht _reparatur;
        private Sammelleiste _sammel;
        private bool _reparaturOffen;
        /// <summary>
        /// Number of ImHintergrund tasks whose result has not yet been handled on the UI thread.
        /// </summary>
        private int _arbeiten;
        /// <summary>
        /// Path of the file whose repair is open; it keys the draft that is kept or dropped on
        /// close.
        /// </summary>
        private string _original;
        /// <summary>
        /// Path of the last saved repaired copy; NachPruefung enables the report button once this
        /// copy's check finishes.
        /// </summary>
        private string _reparierteDatei;
        /// <summary>
        /// Token source for single-repair background work; NeuerAbbruch cancels and replaces it
        /// each time a repair or batch view opens.
        /// </summary>
        private CancellationTokenSource _reparaturAbbruch = new CancellationTokenSource();
        /// <summary>
        /// A finished repair waiting for confirmation, held when amounts were recalculated or the
        /// save failed; VorschauSpeichern consumes it and VorschauVerwerfen drops it.
        /// </summary>
        private (Reparaturvorlage Vorlage, Reparatureingaben Eingaben, Reparaturausgang Ausgang)? _vorschau;

        /// <summary>
        /// Drafts keyed by Dateisammlung.Schluessel of the original path: template, inputs, the
        /// file's last write time when stored, and earlier follow-up rounds; ReparaturOeffnen
        /// reuses a draft fully only if the file time is unchanged.
        /// </summary>
        private readonly Dictionary<string, (Reparaturvorlage Vorlage, Reparatureingaben Eingaben, DateTime Stand, List<(Reparaturvorlage Vorlage, Reparatureingaben Eingaben)> Folgen)> _entwuerfe
            = new Dictionary<string, (Reparaturvorlage, Reparatureingaben, DateTime, List<(Reparaturvorlage, Reparatureingaben)>)>();
        /// <summary>
        /// Template and input pairs of earlier rounds of the current repair that produced a
        /// follow-up template; after a save they are remembered before the final round.
        /// </summary>
        private readonly List<(Reparaturvorlage Vorlage, Reparatureingaben Eingaben)> _runden = new List<(Reparaturvorlage, Reparatureingaben)>();

        public const string MeldungEinstellungNichtGespeichert = "Die Wahl ließ sich nicht speichern. Prüf bitte, ob du in deinen Benutzerordner schreiben darfst.";

        /// <summary>
        /// True from SammelStarten until SammelFertig; it blocks single repairs and a second batch.
        /// </summary>
        private bool _sammelLaeuft;
        private CancellationTokenSource _sammelAbbruch = new CancellationTokenSource();
        /// <summary>
        /// Paths the last batch overview counted as repairable without input, and those needing
        /// input.
        /// </summary>
        private List<string> _sammelAuto = new List<string>();
        private List<string> _sammelAngaben = new List<string>();
        /// <summary>
        /// Keys of originals and their copies repaired during this session; Offen excludes them so
        /// a batch does not repair them again.
        /// </summary>
        private readonly HashSet<string> _repariertInSitzung = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Builds the whole window; ReparaturBauen must run before the control tree and event
        /// wiring because it creates _reparatur and _sammel, which both use.
        /// </summary>
        public Hauptfenster(Startoptionen optionen, IPruefquelle quelle, float? faktor = null, Aktualisierung aktualisierung = null, IBerechtigung berechtigung = null)
        {
            _quelle = quelle;
            _festerFaktor = faktor.HasValue;
            // Scale factor from the caller or from the system DPI; at 120 DPI this is 120 / 96 =
            // 1.25.
            _g = new Gestaltung(faktor ?? (SystemDpi() / 96f));
            // The queue receives NachUi so it can post its work to the UI thread.
            _schlange = new Pruefwarteschlange(quelle, NachUi, Pruefwarteschlange.StandardParallel);

            Text = "talrolor E-Rechnung";
            // WinForms autoscaling is off; every size comes from _g instead.
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.White;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9f);
            Fenstersymbol();

            _kopf = new Kopfleiste(_g, Programm.Version);
            // The banner shows the installed version and is visible only when the start options
            // report an update.
            _update = new Updatebalken(_g) { Meldung = "Version " + (aktualisierung?.Installiert ?? Aktualisierung.EigeneVersion).ToString(3) + " ist jetzt installiert.", Visible = optionen.Update };
            _status = new Statuszeile(_g) { Regelstand = quelle.Regelstand };
            _links = new Spalte(_g, Farben.Leise) { Dock = DockStyle.Left };
            _ablage = new Ablageflaeche(_g);
            _bilanz = new Bilanz(_g);
            _liste = new Dateiliste(_g);
            _urteil = new Urteilskopf(_g);
            _befunde = new Befundliste(_g);
            _karte = new Rechnungskarte(_g);
            _begruessung = new Begruessung(_g)
            {
                Stoerung = quelle.Stoerung,
                StoerungUeberschrift = quelle.StoerungTitel,
            };

            ReparaturBauen(optionen, berechtigung);

            _links.Controls.Add(_liste);
            _links.Controls.Add(_sammel);
            _links.Controls.Add(_bilanz);
            _links.Controls.Add(_ablage);

            _ergebnisansicht.Dock = DockStyle.Fill;
            _ergebnisansicht.BackColor = Color.White;
            _ergebnisansicht.Controls.Add(_befunde);
            _ergebnisansicht.Controls.Add(_karte);
            _ergebnisansicht.Controls.Add(_urteil);

            // _links is added last, so the left-docked column claims its edge before the
            // fill-docked views share the rest.
            var inhalt = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
            inhalt.Controls.Add(_ergebnisansicht);
            inhalt.Controls.Add(_reparatur);
            inhalt.Controls.Add(_begruessung);
            inhalt.Controls.Add(_links);

            _wurzel.Dock = DockStyle.Fill;
            _wurzel.BackColor = Color.White;
            _wurzel.Controls.Add(inhalt);
            _wurzel.Controls.Add(_status);
            _wurzel.Controls.Add(_update);
            _wurzel.Controls.Add(new Trennlinie(_g));
            _wurzel.Controls.Add(_kopf);
            Controls.Add(_wurzel);

            inhalt.TabIndex = 0;
            _links.TabIndex = 0;
            _ablage.TabIndex = 0;
            _liste.TabIndex = 1;
            _ergebnisansicht.TabIndex = 1;
            _urteil.TabIndex = 0;
            _befunde.TabIndex = 1;
            _kopf.TabIndex = 1;
            _update.TabIndex = 2;
            _status.TabIndex = 3;

            // Choosing another entry first closes an open repair, keeping its draft, then shows
            // the new selection.
            _liste.AuswahlGeaendert += delegate { ReparaturSchliessen(); Zeigen(_liste.Ausgewaehlt); };
            _liste.Entfernt += Entfernt;
            _ablage.DateienWaehlen += delegate { DateienWaehlen(); };
            _ablage.OrdnerWaehlen += delegate { OrdnerWaehlen(); };
            AktualisierungAnschliessen(aktualisierung);
            HilfeAnschliessen();
            BerichtAnschliessen();
            ReparaturAnschliessen();
            FreischaltungAnschliessen();
            SpeicherortAnschliessen();
            _status.AbbrechenGeklickt += delegate { Abbrechen(); };
            _schlange.Gestartet += Gestartet;
            _schlange.Fertig += Fertig;
            _g.Geaendert += delegate { MassAnwenden(); };

            // Drag handlers are attached recursively to the controls that exist at this point.
            ZiehenAnnehmen(this);
            MassAnwenden();
            ClientSize = new Size(_g.Px(LogischeBreite), _g.Px(LogischeHoehe));
            // On a first start the stored paths are ignored so the welcome view appears.
            _startpfade = optionen.Erststart ? new List<string>() : quelle.Startpfade.ToList();
            Ansicht(erststart: _startpfade.Count == 0);
        }

        // Testzugriff.
        public Control Inhalt { get { return _wurzel; } }
        public Gestaltung Gestaltung { get { return _g; } }
        public Dateiliste Liste { get { return _liste; } }
        public Ablageflaeche Ablage { get { return _ablage; } }
        public Rechnungskarte Karte { get { return _karte; } }
        public bool ZeigtBegruessung { get; private set; }
        internal Begruessung Begruessung { get { return _begruessung; } }
        internal Statuszeile Status { get { return _status; } }
        internal Bilanz Bilanz { get { return _bilanz; } }

        /// <summary>
        /// Forces handles for the whole tree first, then fits the window to the screen, starts
        /// preloading and the update check, and only then adds the start paths, whose resolution
        /// posts back through NachUi.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            FensterAnlegen(this);
            base.OnLoad(e);
            AnBildschirmAnpassen();
            Vorladen();
            UpdatePruefen();
            if (_startpfade.Count > 0) Hinzufuegen(_startpfade);
        }

        /// <summary>
        /// Bildet in Windows Forms die GDI-Oberfläche der Unterfenster.
        /// </summary>
        internal static void FensterAnlegen(Control eltern)
        {
            // Iterates a snapshot of the child collection while recursing into each child.
            var kinder = new Control[eltern.Controls.Count];
            eltern.Controls.CopyTo(kinder, 0);
            foreach (Control kind in kinder)
            {
                // Reading Handle creates the window handle if none exists; the empty block is only
                // there to force that read.
                if (kind.Handle == IntPtr.Zero) { }
                FensterAnlegen(kind);
            }
        }

        /// <summary>
        /// Runs at construction and whenever _g raises Geaendert: the left column is 340 logical
        /// units plus one pixel, and the minimum window size is derived from a 1000 by 660 logical
        /// client area.
        /// </summary>
        private void MassAnwenden()
        {
            _links.Width = _g.Px(340f) + 1;
            MinimumSize = SizeFromClientSize(new Size(_g.Px(1000f), _g.Px(660f)));
            _wurzel.PerformLayout();
            _wurzel.Invalidate(true);
        }

        /// <summary>
        /// Welcome view versus file view; in the file view the right side shows the repair view or
        /// the result pane depending on _reparaturOffen.
        /// </summary>
        private void Ansicht(bool erststart)
        {
            ZeigtBegruessung = erststart;
            _begruessung.Visible = erststart;
            _ergebnisansicht.Visible = !erststart && !_reparaturOffen;
            _reparatur.Visible = !erststart && _reparaturOffen;
            _bilanz.Visible = !erststart;
            _liste.Visible = !erststart;
        }

        /// <summary>
        /// A null result clears the verdict, findings and card and locks the report button.
        /// </summary>
        private void Zeigen(Ansichtsergebnis e)
        {
            _urteil.Ergebnis = e;
            _befunde.Ergebnis = e;
            _karte.Angaben = e == null ? null : e.Rechnung;
            BerichtKnopfSetzen(e);
        }

        private void DateienWaehlen()
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "Rechnungen wählen";
                dialog.Filter = "Rechnungen (PDF, XML)|*.pdf;*.xml|Alle Dateien|*.*";
                dialog.Multiselect = true;
                if (dialog.ShowDialog(this) == DialogResult.OK) Hinzufuegen(dialog.FileNames);
            }
        }

        /// <summary>
        /// The chosen folder is passed unchanged; Dateisammlung.Aufloesen expands it into files.
        /// </summary>
        private void OrdnerWaehlen()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Wähl einen Ordner mit Rechnungen. Unterordner werden mit geprüft.";
                dialog.ShowNewFolderButton = false;
                if (dialog.ShowDialog(this) == DialogResult.OK) Hinzufuegen(new[] { dialog.SelectedPath });
            }
        }

        /// <summary>
        /// Replacements for the confirmation and license dialogs; when set, the modal dialogs are
        /// not shown.
        /// </summary>
        internal Func<string, bool> BestaetigenErsatz { get; set; }
        internal Action LizenzdialogErsatz { get; set; }

        private void FreischaltungAnschliessen()
        {
            _status.KaufenGeklickt += delegate { KaufseiteOeffnen(); };
            _status.LizenzGeklickt += delegate { LizenzZeigen(); };
            _reparatur.Kaufen += delegate { KaufseiteOeffnen(); };
            _reparatur.LizenzEingeben += delegate { LizenzZeigen(); };
            _reparatur.LizenzAktualisieren += delegate { LizenzZeigen(); };
        }

        /// <summary>
        /// The repair counter appears only for a developer entitlement; otherwise null hides it.
        /// </summary>
        internal void LizenzAnzeigen()
        {
            _status.Entwicklerzaehler = _berechtigung.Entwickler
                ? (int?)Reparaturen
                : null;
            _status.Lizenz = _berechtigung.Anzeige();
        }

        /// <summary>
        /// The general lock takes precedence over the quota lock; null when neither applies.
        /// </summary>
        private Sperre Planhinweis(Reparaturvorlage v)
        {
            return _berechtigung.Grundsaetzlich() ?? _berechtigung.Kontingentsperre();
        }

        /// <summary>
        /// Applies three gates in order, general lock, confirmed e-mail address, then quota, and
        /// returns true only if all pass.
        /// </summary>
        private bool Freigeben(Reparaturvorlage v, Reparatureingaben ein, string email)
        {
            Sperre grundsaetzlich = _berechtigung.Grundsaetzlich();
            if (grundsaetzlich != null)
            {
                _reparatur.Frei(grundsaetzlich.Text, warnung: false);
                return false;
            }

            if (!_berechtigung.IstBestaetigt(email))
            {
                // While the modal dialog runs, posted callbacks can still change the repair view,
                // so afterwards the code stops silently unless the same template is still shown in
                // plan mode.
                bool bestaetigt = EmailBestaetigen(email);
                LizenzAnzeigen();
                if (!ReferenceEquals(_reparatur.Vorlage, v) || _reparatur.Modus != Ansichtsmodus.Plan) return false;
                if (!bestaetigt || !_berechtigung.IstBestaetigt(email))
                {
                    _reparatur.Frei(MeldungNichtBestaetigt, warnung: false);
                    return false;
                }
            }

            // A quota lock redraws the plan with the lock and the user's inputs and shows the lock
            // text.
            Sperre kontingent = _berechtigung.Kontingentsperre();
            if (kontingent == null) return true;
            _reparatur.ZeigePlan(v, kontingent, ein, folge: false);
            _reparatur.Frei(kontingent.Text, warnung: false);
            return false;
        }

        /// <summary>
        /// Uses the replacement if set; without a Freischaltung entitlement there is no dialog and
        /// the address counts as unconfirmed.
        /// </summary>
        private bool EmailBestaetigen(string email)
        {
            if (BestaetigenErsatz != null) return BestaetigenErsatz(email);
            var f = _berechtigung as Freischaltung;
            if (f == null) return false;
            using (var dialog = new Bestaetigungsdialog(_g.Faktor, f, email))
            {
                dialog.ShowDialog(this);
                return dialog.Bestaetigt;
            }
        }

        /// <summary>
        /// Each of the three paths ends in NachLizenzaenderung, so the status line and an open plan
        /// or batch view reflect the new license state.
        /// </summary>
        private void LizenzZeigen()
        {
            if (LizenzdialogErsatz != null) { LizenzdialogErsatz(); NachLizenzaenderung(); return; }
            var f = _berechtigung as Freischaltung;
            if (f != null)
            {
                using (var dialog = new Lizenzdialog(_g.Faktor, f, KaufseiteOeffnen))
                    dialog.ShowDialog(this);
                NachLizenzaenderung();
                return;
            }

            var sperre = _berechtigung.Grundsaetzlich();
            if (sperre != null)
                MessageBox.Show(this, sperre.Text, sperre.Titel, MessageBoxButtons.OK, MessageBoxIcon.Information);
            NachLizenzaenderung();
        }

        /// <summary>
        /// Refreshes the status line and, if a repair view is open and idle, redraws the plan with
        /// the current inputs (only for templates without Sperrgrund) or rebuilds the batch
        /// overview so its plan is recomputed.
        /// </summary>
        private void NachLizenzaenderung()
        {
            LizenzAnzeigen();
            if (!_reparaturOffen || _reparatur.Arbeitet) return;
            var vorlage = _reparatur.Vorlage;
            if (_reparatur.Modus == Ansichtsmodus.Plan && vorlage != null && vorlage.Sperrgrund == null)
                _reparatur.ZeigePlan(vorlage, Planhinweis(vorlage), _reparatur.Eingaben(), folge: false);
            else if (_reparatur.Modus == Ansichtsmodus.Sammel)
                SammelOeffnen();
        }

        private void KaufseiteOeffnen()
        {
            // Only the exceptions listed below are caught; they are logged and answered with a
            // hint to use the website.
            try { Browser(Freischaltung.Kaufseite); }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception || e is InvalidOperationException || e is FileNotFoundException)
            {
                Protokoll.Fehler("Kaufseite nicht geöffnet", e);
                MessageBox.Show(this, MeldungKeinBrowser, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Opens an address; replaceable so callers can intercept it.
        /// </summary>
        internal Action<string> Browser { get; set; } = new Action<string>(Oeffnen);

        internal Task LizenzHintergrund { get; private set; } = Task.CompletedTask;

        private static void Oeffnen(string adresse)
        {
            // UseShellExecute opens the address with its registered handler; the returned process
            // object, possibly null, is disposed at once.
            using (System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(adresse) { UseShellExecute = true })) { }
        }

        /// <summary>
        /// Refreshes an annual license on the thread pool, but only for a Freischaltung entitlement
        /// with an annual license and a stored key; the status line is updated only when
        /// Aktualisieren returns true, and errors are logged, never shown.
        /// </summary>
        private void LizenzImHintergrund()
        {
            IBerechtigung berechtigung = _berechtigung;
            var f = berechtigung as Freischaltung;
            if (f == null || !f.HatJahreslizenz) return;
            if (!f.SchluesselGespeichert)
            {
                Protokoll.Info("Lizenz beim Update-Check nicht aktualisiert: kein passender Lizenzschlüssel gespeichert");
                return;
            }
            LizenzHintergrund = Task.Run(() =>
            {
                try { if (f.Aktualisieren()) NachUi(LizenzAnzeigen); }
                catch (LizenzFehler e) { Protokoll.Info("Lizenz beim Update-Check nicht aktualisiert: " + e.Code + " (" + e.Message + ")"); }
                catch (Exception e) { Protokoll.Fehler("Lizenz beim Update-Check nicht aktualisiert", e); }
            });
        }

        private void HilfeAnschliessen()
        {
            _kopf.HilfeGeklickt += delegate { HilfeZeigen(); };
        }

        internal bool HilfeBeimStart { get; set; }
        internal Action HilfeErsatz { get; set; }

        internal void HilfeZeigen()
        {
            if (HilfeErsatz != null) { HilfeErsatz(); return; }
            using (var dialog = new Hilfedialog(_g.Faktor))
                dialog.ShowDialog(this);
        }

        /// <summary>
        /// The flag is cleared so help opens once; BeginInvoke defers the dialog until the Shown
        /// handling has returned.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (!HilfeBeimStart) return;
            HilfeBeimStart = false;
            BeginInvoke((Action)HilfeZeigen);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.F1)
            {
                HilfeZeigen();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// ContinueWith without options also runs after a faulted or cancelled preload, so the
        /// disturbance state is checked in every case.
        /// </summary>
        private void Vorladen()
        {
            _quelle.VorladenAsync().ContinueWith(delegate { NachUi(StoerungZeigen); }, TaskScheduler.Default);
        }

        /// <summary>
        /// Runs after preloading and after each finished check; it updates the welcome view and
        /// status only when the source's disturbance value differs from the one shown.
        /// </summary>
        private void StoerungZeigen()
        {
            if (_begruessung.Stoerung == _quelle.Stoerung) return;
            _begruessung.StoerungUeberschrift = _quelle.StoerungTitel;
            _begruessung.Stoerung = _quelle.Stoerung;
            _status.Regelstand = _quelle.Regelstand;
            StatusAktualisieren();
        }

        public string Meldung { get { return _meldung; } }
        public bool PruefungLaeuft { get { return _auftrag > 0 || _suchlaeufe > 0; } }

        /// <summary>
        /// Posts the action to the UI thread asynchronously; it is silently dropped once the form
        /// is disposed or has no handle.
        /// </summary>
        private void NachUi(Action a)
        {
            if (IsDisposed || !IsHandleCreated) return;
            BeginInvoke(a);
        }

        /// <summary>
        /// The path list is materialized once and an empty one is ignored; the search counter rises
        /// before the task so the status shows the search at once.
        /// </summary>
        public void Hinzufuegen(IEnumerable<string> pfade)
        {
            var liste = pfade.ToList();
            if (liste.Count == 0) return;

            _suchlaeufe++;
            StatusAktualisieren();
            // The token is captured now, so Abbrechen cancels this search even though _suche is
            // replaced afterwards.
            var abbruch = _suche.Token;
            Task.Run(delegate
            {
                Aufloesung a;
                // A cancelled search yields null, which Aufgeloest treats as only lowering the
                // counter; any other failure is logged and reported as one unreadable folder.
                try { a = Dateisammlung.Aufloesen(liste, null, abbruch, Dateisammlung.MaxDateien); }
                catch (OperationCanceledException) { a = null; }
                catch (Exception e) { Protokoll.Fehler("Ordnersuche gescheitert", e); a = new Aufloesung { UnlesbareOrdner = 1 }; }
                NachUi(delegate { Aufgeloest(a); });
            });
        }

        /// <summary>
        /// Merges resolved files into the list: new files are deduplicated by key and queued; files
        /// already listed are only requeued if an earlier check was aborted; with no new files the
        /// first already listed one is selected.
        /// </summary>
        private void Aufgeloest(Aufloesung a)
        {
            _suchlaeufe--;
            if (a == null) { StatusAktualisieren(); return; }

            var neu = new List<Ansichtsergebnis>();
            var erneut = new List<string>();
            var gesehen = new HashSet<string>();
            // Index of the first resolved file that is already listed, or -1.
            int vorhanden = -1;
            foreach (var datei in a.Dateien)
            {
                var stelle = _liste.IndexVon(datei);
                if (stelle >= 0)
                {
                    if (vorhanden < 0) vorhanden = stelle;

                    var alt = _liste.Eintraege[stelle];
                    // Prüfung wiederaufnehmen, erledigte Prüfprotokoll bleiben unverändert.
                    if (alt.Urteil == Urteil.NichtGeprueft && alt.Hinweis == Ergebnisse.HinweisAbgebrochen && gesehen.Add(Dateisammlung.Schluessel(datei)))
                    {
                        Einsetzen(alt.Pfad, Ergebnisse.Wartend(alt.Pfad));
                        erneut.Add(alt.Pfad);
                    }
                    continue;
                }
                // Example: a dropped folder with a.pdf already checked and b.pdf new adds only
                // b.pdf, while a.pdf is counted as present.
                if (!gesehen.Add(Dateisammlung.Schluessel(datei))) continue;
                neu.Add(Ergebnisse.Wartend(datei));
            }

            // Replaces the status message with the resolution hint, which also clears an older
            // message when the hint is null.
            _meldung = a.Hinweis;
            if (neu.Count > 0)
            {
                // Index the first new entry will get; it becomes the selection only if nothing is
                // selected, otherwise it is just scrolled into view.
                var erster = _liste.Eintraege.Count;
                _liste.Hinzufuegen(neu);
                Ansicht(erststart: false);
                if (_liste.Auswahl < 0) _liste.Auswahl = erster;
                else _liste.Zeige(erster); // gezeigt, nicht markiert

                // Each new and requeued file adds one job to the current round.
                _auftrag += neu.Count;
                _schlange.Einreihen(neu.Select(e => e.Pfad));
            }
            else if (vorhanden >= 0) _liste.Auswahl = vorhanden;

            if (erneut.Count > 0)
            {
                _auftrag += erneut.Count;
                _schlange.Einreihen(erneut);
            }
            StatusAktualisieren();
        }

        /// <summary>
        /// Marks a file as running when the queue starts it.
        /// </summary>
        private void Gestartet(string pfad)
        {
            Einsetzen(pfad, Ergebnisse.Laufend(pfad));
        }

        private void Fertig(string pfad, Ansichtsergebnis ergebnis)
        {
            _erledigt++;
            Einsetzen(pfad, ergebnis);
            StoerungZeigen();
            StatusAktualisieren();
        }

        /// <summary>
        /// Replaces a list entry with a new result and moves the verdict counts; paths no longer
        /// listed are ignored.
        /// </summary>
        private void Einsetzen(string pfad, Ansichtsergebnis ergebnis)
        {
            var stelle = _liste.IndexVon(pfad);
            if (stelle < 0) return;
            var alt = _liste.Eintraege[stelle];
            // A running state only replaces a waiting entry, so a late start event never
            // overwrites a finished or aborted result.
            if (ergebnis.Urteil == Urteil.Laeuft && alt.Urteil != Urteil.Wartet) return;

            Zaehlen(alt.Urteil, -1);
            Zaehlen(ergebnis.Urteil, +1);
            _liste.Ersetzen(stelle, ergebnis);
            // The right pane follows only the selected entry, and not while a repair view is open.
            if (stelle == _liste.Auswahl && !_reparaturOffen) Zeigen(ergebnis);
            NachPruefung(pfad, ergebnis);
        }

        /// <summary>
        /// Skips in-progress verdicts; for a waiting file that finishes, the -1 on the waiting
        /// verdict is skipped and only the +1 on the new verdict counts. A count that reaches zero
        /// stays in the dictionary.
        /// </summary>
        private void Zaehlen(Urteil u, int wert)
        {
            if (Darstellung.InArbeit(u)) return;
            int alt;
            _zahlen[u] = (_zahlen.TryGetValue(u, out alt) ? alt : 0) + wert;
            _bilanz.Chips = Darstellung.Zaehlchips(_zahlen);
        }

        /// <summary>
        /// Drops the removed file's draft and recounts the batch bar; an empty list with nothing
        /// running returns to the welcome view.
        /// </summary>
        private void Entfernt(Ansichtsergebnis alt)
        {
            Zaehlen(alt.Urteil, -1);
            _entwuerfe.Remove(Dateisammlung.Schluessel(alt.Pfad));
            SammelZaehlen();
            if (_liste.Eintraege.Count == 0 && !PruefungLaeuft) Ansicht(erststart: true);
        }

        /// <summary>
        /// Laufende sowie die schon gelisteten Prüfaufträge beenden. Danach steht bereits geprüft da, was fertig geworden ist.
        /// </summary>
        internal void Abbrechen()
        {
            _suche.Cancel();
            _suche = new CancellationTokenSource();
            // Each path the queue stopped counts as done and is marked aborted, so the round
            // reaches its total and resets; adding such a file again requeues it.
            foreach (var pfad in _schlange.Abbrechen())
            {
                _erledigt++;
                Einsetzen(pfad, Ergebnisse.Abgebrochen(pfad));
            }
            StatusAktualisieren();
        }

        /// <summary>
        /// Once every job is done both counters reset, e.g. 5 of 5 finished gives 0 and 0 and
        /// clears the progress; otherwise progress, then search text, then nothing. The rule state
        /// appears only during a disturbance and without another message.
        /// </summary>
        private void StatusAktualisieren()
        {
            if (_auftrag > 0 && _erledigt >= _auftrag) _auftrag = _erledigt = 0;
            _status.Fortschritt = _auftrag > 0 ? Darstellung.Fortschritt(_erledigt, _auftrag)
                : _suchlaeufe > 0 ? OrdnerSuche
                : null;
            _status.Abbrechbar = _auftrag > 0 || _suchlaeufe > 0;
            _status.Meldung = _meldung ?? (_quelle.Stoerung != null ? _quelle.Regelstand : null);
        }

        private void ZiehenAnnehmen(Control c)
        {
            c.AllowDrop = true;
            c.DragEnter += ZiehenHinein;
            c.DragOver += ZiehenDarueber;
            c.DragLeave += delegate { _ablage.Ziehen = false; };
            c.DragDrop += Ablegen;
            foreach (Control kind in c.Controls) ZiehenAnnehmen(kind);
        }

        private void ZiehenHinein(object sender, DragEventArgs e)
        {
            var pfade = e.Data == null ? null : e.Data.GetData(DataFormats.FileDrop) as string[];
            // Accepts the drag when at least one path is an invoice file or an existing folder.
            _ziehenAnnehmbar = pfade != null && pfade.Any(p => Dateisammlung.IstRechnungsdatei(p) || Directory.Exists(p));
            ZiehenDarueber(sender, e);
        }

        private void ZiehenDarueber(object sender, DragEventArgs e)
        {
            e.Effect = _ziehenAnnehmbar ? DragDropEffects.Copy : DragDropEffects.None;
            _ablage.Ziehen = _ziehenAnnehmbar;
        }

        private void Ablegen(object sender, DragEventArgs e)
        {
            _ablage.Ziehen = false;
            if (!_ziehenAnnehmbar) return;
            var daten = e.Data == null ? null : e.Data.GetData(DataFormats.FileDrop);
            string[] pfade;
            // Posted so the drop handler returns first; the drag source waits until DragDrop
            // returns.
            if ((pfade = daten as string[]) != null) BeginInvoke((Action)delegate { Hinzufuegen(pfade); });
        }

        /// <summary>
        /// Lays out the root panel and renders it into a new 24-bit bitmap, which the caller must
        /// dispose.
        /// </summary>
        public Bitmap Aufnahme()
        {
            _wurzel.PerformLayout();
            var bild = new Bitmap(_wurzel.Width, _wurzel.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            _wurzel.DrawToBitmap(bild, new Rectangle(Point.Empty, _wurzel.Size));
            return bild;
        }

        /// <summary>
        /// Loads the window icon from an embedded resource; a missing resource leaves the default
        /// icon and invalid icon data, reported as ArgumentException, is ignored.
        /// </summary>
        private void Fenstersymbol()
        {
            try
            {
                using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("symbol.ico"))
                    if (stream != null) Icon = new Icon(stream);
            }
            catch (ArgumentException) { }
        }

        /// <summary>
        /// Horizontal DPI of the screen device context.
        /// </summary>
        private static float SystemDpi()
        {
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero))
                return g.DpiX;
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hwnd);

        /// <summary>
        /// Replaces the constructor's system-wide scale with the DPI of this window's monitor
        /// unless a fixed factor was given; a result of zero keeps the old scale.
        /// </summary>
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (_festerFaktor) return;
            float dpi;
            try { dpi = GetDpiForWindow(Handle); }
            catch (EntryPointNotFoundException) { dpi = SystemDpi(); }   // vor Windows 10 1607
            if (dpi <= 0f) return;
            float zuvor = _g.Faktor;
            _g.FaktorSetzen(dpi / 96f);
            // The client size is recomputed only when the factor changed noticeably, e.g. from 1.0
            // to 1.5 at 144 DPI.
            if (Math.Abs(zuvor - _g.Faktor) > 0.001f)
                ClientSize = new Size(_g.Px(LogischeBreite), _g.Px(LogischeHoehe));
        }

        private void AnBildschirmAnpassen()
        {
            var frei = Screen.FromControl(this).WorkingArea;
            if (Width <= frei.Width && Height <= frei.Height) return;
            Size = new Size(Math.Min(Width, frei.Width), Math.Min(Height, frei.Height));
            CenterToScreen();
        }

        /// <summary>
        /// Matches the Win32 RECT layout that WM_DPICHANGED passes through lParam.
        /// </summary>
        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_DPICHANGED && !_festerFaktor)
            {
                // The low word of wParam is the new horizontal DPI; 144 gives a factor of 144 / 96
                // = 1.5.
                int neu = m.WParam.ToInt32() & 0xFFFF;
                var zielrechteck = (RECT)System.Runtime.InteropServices.Marshal.PtrToStructure(m.LParam, typeof(RECT));
                MinimumSize = Size.Empty;                 // der Sprung soll das Fenster auch verkleinern dürfen
                _g.FaktorSetzen(neu / 96f);
                // Applies the rectangle Windows suggests for the new DPI; a zero result marks the
                // message as handled and the base procedure is skipped.
                Bounds = new Rectangle(zielrechteck.Left, zielrechteck.Top, zielrechteck.Right - zielrechteck.Left, zielrechteck.Bottom - zielrechteck.Top);
                m.Result = IntPtr.Zero;
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Stops the check queue and cancels repair and batch tokens, so their pending results are
        /// discarded.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _schlange.Dispose();
            _reparaturAbbruch.Cancel();
            _sammelAbbruch.Cancel();
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            // The font is taken before base.Dispose and disposed after it, together with the
            // design object and the measuring surface.
            Font schrift = disposing ? Font : null;
            if (disposing)
            {
                _schlange.Dispose();
                _tipp.Dispose();
            }
            base.Dispose(disposing);
            if (disposing)
            {
                schrift?.Dispose();
                _g.Dispose();
                Zeichnen.MessflaecheFreigeben();
            }
        }

        /// <summary>
        /// Repairs saved through this window, single and batch; shown as the developer counter.
        /// </summary>
        public int Reparaturen { get; private set; }
        public bool ReparaturOffen { get { return _reparaturOffen; } }
        public bool ReparaturArbeitet { get { return _arbeiten > 0 || _sammelLaeuft; } }
        internal Reparaturansicht Reparaturansicht { get { return _reparatur; } }
        internal Sammelleiste Sammelleiste { get { return _sammel; } }

        /// <summary>
        /// Every assignment refreshes the status line from the new entitlement.
        /// </summary>
        internal IBerechtigung Berechtigung
        {
            get { return _berechtigung; }
            set
            {
                _berechtigung = value;
                LizenzAnzeigen(); // nach jedem Wechsel stimmt die Statuszeile
            }
        }
        /// <summary>
        /// Placeholder used until the constructor assigns the real entitlement.
        /// </summary>
        private IBerechtigung _berechtigung = new Platzhalterberechtigung();

        /// <summary>
        /// Creates the hidden repair view and batch bar and sets the entitlement, falling back to a
        /// placeholder derived from the start options.
        /// </summary>
        private void ReparaturBauen(Startoptionen optionen, IBerechtigung berechtigung)
        {
            _rq = (_quelle as IReparaturfaehig)?.Reparatur;
            _reparatur = new Reparaturansicht(_g) { Visible = false };
            _sammel = new Sammelleiste(_g) { Visible = false };
            Berechtigung = berechtigung ?? Platzhalterberechtigung.Fuer(optionen);
        }

        private void ReparaturAnschliessen()
        {
            _urteil.Reparieren.Click += delegate { ReparaturOeffnen(); };
            _sammel.Knopf.Click += delegate { SammelOeffnen(); };
            _reparatur.Abbrechen += delegate { ReparaturAbbrechen(); };
            _reparatur.Reparieren += delegate { ReparierenUndSpeichern(); };
            _reparatur.VorstufeGewaehlt += Vorstufe;
            _reparatur.ErstellerEingetragen += ErstellerEingetragen;
            _reparatur.Speichern += delegate { VorschauSpeichern(); };
            _reparatur.Verwerfen += delegate { VorschauVerwerfen(); };
            _reparatur.TextSpeichern += delegate { AenderungenSpeichern(); };
            _reparatur.BerichtSpeichern += delegate { ReparaturberichtSpeichern(); };
            _reparatur.ZurDatei += delegate { ZurReparierten(); };
            _reparatur.SammelStarten += delegate { SammelStarten(); };
        }

        /// <summary>
        /// The welcome view stays on top: while it shows, both right-hand views remain hidden.
        /// </summary>
        private void AnsichtRechts(bool reparatur)
        {
            _reparaturOffen = reparatur;
            _reparatur.Visible = reparatur && !ZeigtBegruessung;
            _ergebnisansicht.Visible = !reparatur && !ZeigtBegruessung;
        }

        /// <summary>
        /// Runs work on the thread pool and raises _arbeiten first; every outcome lowers it again
        /// on the UI thread, and once the token is cancelled results and errors are discarded so a
        /// closed or reopened repair is not overwritten by stale work.
        /// </summary>
        private void ImHintergrund<T>(Func<CancellationToken, T> arbeit, Action<T> fertig, Action<Exception> fehler, CancellationToken abbruch)
        {
            _arbeiten++;
            Task.Run(delegate
            {
                try
                {
                    T r = arbeit(abbruch);
                    NachUi(delegate { _arbeiten--; if (abbruch.IsCancellationRequested) return; fertig(r); });
                }
                catch (OperationCanceledException) { NachUi(delegate { _arbeiten--; }); }
                catch (Exception x) { NachUi(delegate { _arbeiten--; if (abbruch.IsCancellationRequested) return; fehler(x); }); }
            });
        }

        /// <summary>
        /// Cancels any running single-repair work and returns a token for the new one.
        /// </summary>
        private CancellationToken NeuerAbbruch()
        {
            _reparaturAbbruch.Cancel();
            _reparaturAbbruch = new CancellationTokenSource();
            return _reparaturAbbruch.Token;
        }

        /// <summary>
        /// A Reparaturhinweis supplies its own text and is logged as info, any other exception as
        /// an error; in plan or preview mode the text appears inline so inputs stay, otherwise as a
        /// full message page.
        /// </summary>
        private void Fehlschlag(string was, Exception x, string meldung)
        {
            var hinweis = x as Reparaturhinweis;
            if (hinweis != null)
            {
                Protokoll.Info(was + ": " + hinweis.Message);
                meldung = hinweis.Message;
            }
            else Protokoll.Fehler(was + " gescheitert", x);

            if (_reparatur.Modus == Ansichtsmodus.Plan || _reparatur.Modus == Ansichtsmodus.Vorschau)
                _reparatur.Frei(meldung, warnung: true);
            else
                _reparatur.ZeigeMeldung("Das hat nicht geklappt", meldung);
        }

        /// <summary>
        /// Öffnet die Reparatur zur aktuellen Auswahl. Während einer laufenden Sammelreparatur gibt es kein Ziel.
        /// </summary>
        public void ReparaturOeffnen()
        {
            var alt = _liste.Ausgewaehlt;
            if (alt == null || (ReparaturArbeitet && !_reparaturOffen)) return;
            if (_rq == null) { _meldung = MeldungKeineReparatur; StatusAktualisieren(); return; }
            if (_sammelLaeuft) return;

            var quelle = _rq;
            var pfad = alt.Pfad;
            _original = pfad;
            _reparierteDatei = null;
            _vorschau = null;
            _runden.Clear();
            var abbruch = NeuerAbbruch();
            AnsichtRechts(true);
            // Checks the output folder before anything else so the view shows where the result
            // will go.
            SpeicherortPruefen();

            // A draft whose stored file time matches restores its plan and rounds without new
            // preparation; if the file changed, only the user's entries are carried into a freshly
            // prepared plan.
            var merkstand = Entwurf(pfad);
            if (merkstand != null && merkstand.Value.Stand == Dateistand(pfad))
            {
                _runden.AddRange(merkstand.Value.Folgen);
                _reparatur.ZeigePlan(merkstand.Value.Vorlage, Planhinweis(merkstand.Value.Vorlage), merkstand.Value.Eingaben, folge: false);
                return;
            }
            var angaben = merkstand == null ? null : merkstand.Value.Eingaben;
            _reparatur.ZeigeLaden("Reparatur wird vorbereitet");

            ImHintergrund(
                t => quelle.Vorbereiten(pfad, t),
                v => _reparatur.ZeigePlan(v, Planhinweis(v), NurAngaben(angaben), folge: false),
                e => Fehlschlag(
                    "Vorbereitung der Reparatur von „" + Path.GetFileName(pfad) + "“",
                    e, MeldungVorbereitung),
                abbruch);
        }

        /// <summary>
        /// During a batch only the batch is cancelled and SammelFertig sets the view; otherwise the
        /// draft is dropped and the view closed.
        /// </summary>
        internal void ReparaturAbbrechen()
        {
            if (_reparatur.Modus == Ansichtsmodus.SammelLaeuft)
            { _sammelAbbruch.Cancel(); return; }                  // der Schluss setzt die Ansicht
            _reparaturAbbruch.Cancel();
            if (_original != null) _entwuerfe.Remove(Dateisammlung.Schluessel(_original));   // bewusst neu anfangen
            ReparaturSchliessen(behalten: false);
        }

        /// <summary>
        /// Cancels single-repair work even when no repair is open; by default the current inputs
        /// are kept as a draft.
        /// </summary>
        private void ReparaturSchliessen(bool behalten = true)
        {
            _reparaturAbbruch.Cancel();
            if (!_reparaturOffen) return;
            if (behalten) EntwurfAufheben();
            AnsichtRechts(false);
            Zeigen(_liste.Ausgewaehlt);
        }

        private (Reparaturvorlage Vorlage, Reparatureingaben Eingaben, DateTime Stand, List<(Reparaturvorlage, Reparatureingaben)> Folgen)? Entwurf(string pfad)
        {
            (Reparaturvorlage, Reparatureingaben, DateTime, List<(Reparaturvorlage, Reparatureingaben)>) e;
            return _entwuerfe.TryGetValue(Dateisammlung.Schluessel(pfad), out e) ? e : (((Reparaturvorlage, Reparatureingaben, DateTime, List<(Reparaturvorlage, Reparatureingaben)>)?)null);
        }

        internal bool HatEntwurf(string pfad) { return _entwuerfe.ContainsKey(Dateisammlung.Schluessel(pfad)); }

        /// <summary>
        /// Last write time in UTC, or DateTime.MinValue when it cannot be read, so two unreadable
        /// states compare equal.
        /// </summary>
        private static DateTime Dateistand(string pfad)
        {
            try { return File.GetLastWriteTimeUtc(pfad); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException) { return DateTime.MinValue; }
        }

        /// <summary>
        /// Merkt die Angaben der offenen Reparatur samt dem Stand der Datei.
        /// </summary>
        private void EntwurfAufheben()
        {
            if (_original == null) return;
            Reparaturvorlage vorlage = null;
            Reparatureingaben eingaben = null;
            if (_reparatur.Modus == Ansichtsmodus.Plan && !_reparatur.Arbeitet && _reparatur.Vorlage != null)
            {
                vorlage = _reparatur.Vorlage;
                eingaben = _reparatur.Eingaben();
            }
            else if (_reparatur.Modus == Ansichtsmodus.Vorschau && _vorschau != null)
            {
                var v = _vorschau.Value;
                vorlage = v.Vorlage;
                eingaben = v.Eingaben;
            }
            if (vorlage == null || eingaben == null || vorlage.Sperrgrund != null) return;
            _entwuerfe[Dateisammlung.Schluessel(_original)] = (vorlage, eingaben, Dateistand(_original), _runden.ToList());
        }

        /// <summary>
        /// Copies only Angaben and Merken, so settings such as SignaturUeberschreiben and Vorstufen
        /// are not carried into a new plan.
        /// </summary>
        private static Reparatureingaben NurAngaben(Reparatureingaben e)
        {
            if (e == null) return null;
            var neu = new Reparatureingaben();
            foreach (var paar in e.Angaben) neu.Angaben[paar.Key] = paar.Value;
            foreach (var name in e.Merken) neu.Merken.Add(name);
            return neu;
        }

        /// <summary>
        /// Applies a selected pre-stage in the background and shows the resulting plan as a
        /// follow-up without inputs; a signed PDF needs the override confirmed first.
        /// </summary>
        private void Vorstufe(int nummer)
        {
            var vorlage = _reparatur.Vorlage;
            if (vorlage == null || _rq == null || _reparatur.Arbeitet) return;
            var ein = _reparatur.Eingaben();
            if (vorlage.PdfSigniert && !ein.SignaturUeberschreiben)
            { _reparatur.Frei(MeldungSignatur, warnung: true); return; }
            ein.Vorstufen.Add(nummer);

            var quelle = _rq;
            _reparatur.Beschaeftigt("Wird angepasst und neu geprüft …");
            ImHintergrund(
                t => quelle.Heben(vorlage, ein, t),
                neu => _reparatur.ZeigePlan(neu, Planhinweis(neu), null, folge: true),
                e => Fehlschlag(
                    "Vorstufe der Reparatur", e, MeldungReparatur),
                _reparaturAbbruch.Token);
        }

        /// <summary>
        /// Loads remembered values for the entered creator and prefills them only if the same
        /// template is still shown; failures are only logged.
        /// </summary>
        private void ErstellerEingetragen(string wert)
        {
            var vorlage = _reparatur.Vorlage;
            if (vorlage == null || _rq == null || string.IsNullOrWhiteSpace(wert)) return;
            var quelle = _rq;
            ImHintergrund(
                t => quelle.Gemerkt(vorlage, wert),
                d => { if (ReferenceEquals(_reparatur.Vorlage, vorlage)) _reparatur.Vorbelegen(d); },
                e => Protokoll.Fehler("Gemerkte Angaben nicht geladen", e),
                _reparaturAbbruch.Token);
        }

        public void ReparierenUndSpeichern()
        {
            var vorlage = _reparatur.Vorlage;
            if (vorlage == null || _rq == null || _reparatur.Arbeitet || _reparatur.Modus != Ansichtsmodus.Plan) return;
            var ein = _reparatur.Eingaben();
            var fehler = _rq.Pruefen(vorlage, ein);
            _reparatur.Fehler(fehler);
            if (fehler.Count > 0)
            { _reparatur.Frei(MeldungPruefen, warnung: true); return; }
            if (vorlage.PdfSigniert && !ein.SignaturUeberschreiben)
            { _reparatur.Frei(MeldungSignatur, warnung: true); return; }

            if (!Freigeben(vorlage, ein, (vorlage.Ersteller ?? ein.Wert("@ersteller") ?? "").Trim())) return;
            // Freigeben may have shown modal dialogs, so the view state and repair source are
            // checked again.
            if (!ReferenceEquals(_reparatur.Vorlage, vorlage) || _reparatur.Modus != Ansichtsmodus.Plan || _rq == null) return;

            var quelle = _rq;
            _reparatur.Beschaeftigt("Wird repariert und neu geprüft …");
            ImHintergrund(
                t => quelle.Reparieren(vorlage, ein, t),
                a => Repariert(vorlage, ein, a),
                e => Fehlschlag(
                    "Reparatur von „" + vorlage.Name + "“", e, MeldungReparatur),
                _reparaturAbbruch.Token);
        }

        /// <summary>
        /// A follow-up template stores this round and opens the next plan; a failed result is
        /// shown; recalculated amounts wait for confirmation; anything else is saved at once.
        /// </summary>
        private void Repariert(Reparaturvorlage v, Reparatureingaben ein, Reparaturausgang a)
        {
            if (a.Folgevorlage != null)
            {
                _runden.Add((v, ein));
                _reparatur.ZeigePlan(a.Folgevorlage, Planhinweis(a.Folgevorlage), null, folge: true);
                return;
            }
            if (!a.Erfolgreich) { _reparatur.ZeigeErgebnis(a, null, vorschau: false); return; }
            if (a.Nachberechnet) { _vorschau = (v, ein, a); _reparatur.ZeigeErgebnis(a, null, vorschau: true); return; }
            Speichern(v, ein, a);
        }

        /// <summary>
        /// Clears the pending preview before saving; Speichern sets it again if the save fails.
        /// </summary>
        private void VorschauSpeichern()
        {
            if (_vorschau == null) return;
            var (v, ein, a) = _vorschau.Value;
            _vorschau = null;
            Speichern(v, ein, a);
        }

        private void VorschauVerwerfen()
        {
            var v = _vorschau;
            _vorschau = null;
            if (v == null) return;
            _reparatur.ZeigePlan(v.Value.Vorlage, Planhinweis(v.Value.Vorlage), v.Value.Eingaben, folge: false);
            _reparatur.Frei("Nichts gespeichert. Du kannst die Angaben ändern und noch einmal reparieren.", warnung: false);
        }

        /// <summary>
        /// Writes the repaired bytes via Reparaturablage with the current output folder; a storage
        /// error keeps the result as a preview so saving can be retried.
        /// </summary>
        private void Speichern(Reparaturvorlage v, Reparatureingaben ein, Reparaturausgang a)
        {
            string ziel;
            try { ziel = Reparaturablage.Speichern(v.Pfad, Ausgabeordner(), a.Bytes); }
            catch (Exception e) when (Reparaturablage.IstSpeicherfehler(e))
            {
                Protokoll.Fehler("Reparierte Rechnung nicht gespeichert", e);
                _reparatur.ZeigeErgebnis(a, null, vorschau: true, nichtGespeichert: true);
                _reparatur.Frei(MeldungSpeichern, warnung: true);
                _vorschau = (v, ein, a);
                return;
            }
            Protokoll.Info("Reparierte Rechnung gespeichert: " + Path.GetFileName(ziel));
            var quelle = _rq;
            // Rounds are copied and cleared on the UI thread; the task remembers each earlier
            // round and then the final inputs, logging each failure separately.
            var runden = _runden.ToList();
            _runden.Clear();
            _entwuerfe.Remove(Dateisammlung.Schluessel(v.Pfad));
            if (quelle != null)
                MerkenFertig = Task.Run(delegate
                {
                    foreach (var voraus in runden)
                        try { quelle.Merken(voraus.Vorlage, voraus.Eingaben); }
                        catch (Exception e) { Protokoll.Fehler("Angaben nicht gemerkt", e); }
                    try { quelle.Merken(v, ein); }
                    catch (Exception e) { Protokoll.Fehler("Angaben nicht gemerkt", e); }
                });

            // Counts the repair, lists and queues the new copy, and marks original and copy as
            // repaired this session.
            Gezaehlt();
            _reparierteDatei = ziel;
            NeueDateiEinfuegen(v.Pfad, ziel);
            Erledigt(v.Pfad, ziel);
            _reparatur.ZeigeErgebnis(a, ziel, vorschau: false);
        }

        private void Gezaehlt()
        {
            Reparaturen++;
            _berechtigung.Zaehle();
            LizenzAnzeigen();
        }

        /// <summary>
        /// Inserts the copy right after its original, or at the end if the original is gone, and
        /// queues its check; an already listed path adds nothing.
        /// </summary>
        private void NeueDateiEinfuegen(string original, string neu)
        {
            if (_liste.IndexVon(neu) >= 0) return;
            var neben = _liste.IndexVon(original);
            _liste.Einfuegen(neben < 0 ? _liste.Eintraege.Count : neben + 1, Ergebnisse.Wartend(neu));
            _auftrag++;
            _schlange.Einreihen(new[] { neu });
            StatusAktualisieren();
        }

        /// <summary>
        /// Enables the report in the repair view once the saved copy's check ends with a reportable
        /// verdict, then recounts the batch bar.
        /// </summary>
        private void NachPruefung(string pfad, Ansichtsergebnis e)
        {
            if (_reparierteDatei != null && Dateisammlung.Schluessel(pfad) == Dateisammlung.Schluessel(_reparierteDatei) && BerichtMoeglich(e))
                _reparatur.BerichtBereit = true;
            SammelZaehlen();
        }

        /// <summary>
        /// Writes the change list for the shown file; only storage errors are caught and reported
        /// inline.
        /// </summary>
        private void AenderungenSpeichern()
        {
            var ausgang = _reparatur.Ausgang;
            var datei = _reparatur.Datei;
            if (ausgang == null || datei == null) return;
            try
            {
                var ziel = Reparaturablage.TextSpeichern(datei, ausgang.Text(Path.GetFileName(datei), DateTime.Now));
                _reparatur.Frei("Gespeichert: " + Path.GetFileName(ziel), warnung: false);
            }
            catch (Exception e) when (Reparaturablage.IstSpeicherfehler(e))
            {
                Protokoll.Fehler("Änderungsliste nicht gespeichert", e);
                _reparatur.Frei(MeldungText, warnung: true);
            }
        }

        /// <summary>
        /// Needs the repaired file listed with a finished check; the report includes the repair's
        /// change lines.
        /// </summary>
        private void ReparaturberichtSpeichern()
        {
            var datei = _reparatur.Datei;
            if (_reparatur.Ausgang == null || datei == null) return;
            var stelle = _liste.IndexVon(datei);
            if (stelle < 0 || !BerichtMoeglich(_liste.Eintraege[stelle])) return;

            var ziel = BerichtSchreiben(
                _liste.Eintraege[stelle],
                Einstellungen.Laden().GueltigerAusgabeordner,
                _reparatur.Ausgang.Berichtszeilen);
            if (ziel != null) _reparatur.Frei("Prüfbericht gespeichert: " + Path.GetFileName(ziel), warnung: false);
        }

        private void ZurReparierten()
        {
            // The file is read before closing the view, then selected in the list if present.
            var datei = _reparatur.Datei;
            ReparaturSchliessen();
            var stelle = datei == null ? -1 : _liste.IndexVon(datei);
            if (stelle >= 0) _liste.Auswahl = stelle;
        }

        public bool SammelLaeuft { get { return _sammelLaeuft; } }
        // Die Zahlen der letzten Sammelreparatur
        public (int Repariert, int Nicht, int Angaben) SammelErgebnis { get; private set; }

        private bool IstErledigt(string pfad)
        {
            return _repariertInSitzung.Contains(Dateisammlung.Schluessel(pfad));
        }

        private void Erledigt(string original, string kopie)
        {
            _repariertInSitzung.Add(Dateisammlung.Schluessel(original));
            _repariertInSitzung.Add(Dateisammlung.Schluessel(kopie));
            SammelZaehlen();
        }

        /// <summary>
        /// Entries that are repairable, not info-only and not yet repaired in this session.
        /// </summary>
        private List<Ansichtsergebnis> Offen()
        {
            return _liste.Eintraege.Where(e => Sammelbar(e) && !IstErledigt(e.Pfad)).ToList();
        }

        private static bool Sammelbar(Ansichtsergebnis e)
        {
            return e.Reparaturstand?.Reparierbar == true && !e.Reparaturstand.NurInfo;
        }

        /// <summary>
        /// Passes the open count and the count of repairable entries already repaired.
        /// </summary>
        private void SammelZaehlen()
        {
            _sammel.Zaehlen(Offen().Count, _liste.Eintraege.Count(e => Sammelbar(e) && IstErledigt(e.Pfad)));
        }

        /// <summary>
        /// Blocked while single-repair work runs; during a batch it only brings the running view
        /// back.
        /// </summary>
        public void SammelOeffnen()
        {
            if (_rq == null || _arbeiten > 0) return;
            if (_sammelLaeuft) { AnsichtRechts(true); return; }          // gleicher Fortschritt, keine zweite Runde

            var offen = Offen();
            var auto = offen.Where(e => e.Reparaturstand.NurAutomatisch).ToList();
            _sammelAuto = auto.Select(e => e.Pfad).ToList();
            _sammelAngaben = offen.Where(e => !e.Reparaturstand.NurAutomatisch).Select(e => e.Pfad).ToList();

            // Cancels any single-repair work before the batch view takes the pane.
            NeuerAbbruch();
            AnsichtRechts(true);
            SpeicherortPruefen();
            _reparatur.ZeigeSammel(_sammelAuto.Count, _sammelAngaben.Count, _berechtigung.Grundsaetzlich(), _berechtigung.Entwickler, Sammelplan(auto));
        }

        /// <summary>
        /// Counts the automatic files, the confirmed-unneeded addresses still to confirm, and how
        /// many the quota allows.
        /// </summary>
        private Reparaturansicht.Sammelplan Sammelplan(List<Ansichtsergebnis> auto)
        {
            var ungeprueft = auto.Select(e => e.Reparaturstand.Ersteller).Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Where(a => !_berechtigung.IstBestaetigt(a)).ToList();
            int verbraucht = auto.Count;
            var kontingent = _berechtigung.Kontingentsperre();
            int? rest = _berechtigung.Rest();
            // A remainder of zero without a quota lock is treated as no limit.
            if (kontingent == null && rest == 0) rest = null;
            // Example: 7 files with 3 left gives 3; with a lock 0; with no limit 7.
            int geplant = kontingent != null ? 0 : rest == null ? auto.Count : Math.Min(verbraucht, rest.Value);
            return new Reparaturansicht.Sammelplan { Verbraucht = verbraucht, Geplant = geplant, Rest = rest, Kontingent = kontingent, Offen = ungeprueft };
        }

        public int SammelOhneKontingent { get; private set; }

        /// <summary>
        /// Guards against no repair source, a running batch or a general lock, then confirms each
        /// open creator address by dialog.
        /// </summary>
        public void SammelStarten()
        {
            if (_rq == null || _sammelLaeuft || _berechtigung.Grundsaetzlich() != null) return;
            var auto = _liste.Eintraege.Where(e => _sammelAuto.Contains(e.Pfad) && e.Reparaturstand != null && !IstErledigt(e.Pfad)).ToList();
            var plan = Sammelplan(auto);
            foreach (var adresse in plan.Offen)
            {
                if (!EmailBestaetigen(adresse)) Protokoll.Info("Alle reparieren: Adresse nicht bestätigt, ihre Rechnungen bleiben unrepariert");
                LizenzAnzeigen();
                // A dialog may have let another batch start or removed the repair source, so the
                // method stops.
                if (_sammelLaeuft || _rq == null) return;
            }
            // Refreshes and marks the files needing input; those are counted but not repaired.
            _sammelAngaben = _liste.Eintraege.Where(e => _sammelAngaben.Contains(e.Pfad) && !IstErledigt(e.Pfad)).Select(e => e.Pfad).ToList();
            foreach (var p in _sammelAngaben) _liste.Markieren(p, "braucht deine Angaben");
            var pfade = auto.Select(e => e.Pfad).ToList();
            int angaben = _sammelAngaben.Count;
            int repariert = 0, nicht = 0, erledigt = 0, ohneKontingent = 0, gezaehlt = 0;
            // Limit for this run: 0 under a quota lock, else the remainder, where null means
            // unlimited.
            int? grenze = _berechtigung.Kontingentsperre() != null ? 0 : _berechtigung.Rest();
            _sammelLaeuft = true;
            _sammelAbbruch = new CancellationTokenSource();
            var abbruch = _sammelAbbruch.Token;
            var quelle = _rq;
            var berechtigung = _berechtigung;
            // The output folder is fixed for the whole run.
            string ordner = Ausgabeordner();
            _reparatur.ZeigeSammelFortschritt(0, pfade.Count, 0);
            SammelStatus(0, pfade.Count);

            // Counters are changed only by this worker; the UI receives copies such as e2 and r2.
            Task.Run(delegate
            {
                foreach (var pfad in pfade)
                {
                    if (abbruch.IsCancellationRequested) break;
                    string angabe = null;
                    try
                    {
                        Reparaturvorlage vorlage = quelle.Vorbereiten(pfad, abbruch);
                        if (!vorlage.NurAutomatisch) angabe = "braucht deine Angaben";
                        else if (!berechtigung.IstBestaetigt(vorlage.Ersteller ?? ""))
                            nicht++;
                        else if (grenze is int rest && gezaehlt >= rest)
                            ohneKontingent++;
                        else
                        {
                            Reparaturausgang a = quelle.Reparieren(vorlage, new Reparatureingaben(), abbruch);
                            if (a.Folgevorlage != null || a.Nachberechnet) angabe = "braucht deine Angaben";
                            else if (!a.Erfolgreich) nicht++;
                            else
                            {
                                var ziel = Reparaturablage.Speichern(pfad, ordner, a.Bytes);
                                Protokoll.Info("Alle reparieren: " + Path.GetFileName(ziel));
                                repariert++;
                                gezaehlt++;
                                // Per saved file, the UI counts the repair, lists and queues the
                                // copy and marks it repaired.
                                NachUi(delegate { Gezaehlt(); NeueDateiEinfuegen(pfad, ziel); Erledigt(pfad, ziel); });
                            }
                        }
                    }
                    catch (OperationCanceledException) { break; }
                    catch (Exception e)
                    {
                        Protokoll.Fehler("Alle reparieren: „" + Path.GetFileName(pfad) + "“ gescheitert", e);
                        nicht++;
                    }
                    if (angabe != null) angaben++;
                    erledigt++;
                    int e2 = erledigt, r2 = repariert;
                    string a2 = angabe;
                    NachUi(delegate
                    {
                        if (a2 != null) _liste.Markieren(pfad, a2);
                        if (_reparaturOffen && _reparatur.Modus == Ansichtsmodus.SammelLaeuft)
                            _reparatur.ZeigeSammelFortschritt(e2, pfade.Count, r2);
                        SammelStatus(e2, pfade.Count);
                    });
                }
                // Read after the loop so a cancel during the last file is still reported.
                bool abgebrochen = abbruch.IsCancellationRequested;
                int r3 = repariert, n3 = nicht, a3 = angaben, o3 = ohneKontingent;
                NachUi(delegate { SammelFertig(r3, n3, a3, abgebrochen, o3); });
            });
        }

        private void SammelStatus(int erledigt, int gesamt)
        {
            _meldung = "Alle reparieren: " + erledigt + " von " + gesamt + " bearbeitet";
            StatusAktualisieren();
        }

        /// <summary>
        /// Ends the batch and writes the status summary; the batch view is updated only if still
        /// open, and the quota lock is passed only when files were skipped for it.
        /// </summary>
        private void SammelFertig(int repariert, int nicht, int angaben, bool abgebrochen, int ohneKontingent)
        {
            _sammelLaeuft = false;
            SammelErgebnis = (repariert, nicht, angaben);
            SammelOhneKontingent = ohneKontingent;
            _meldung = "Alle reparieren: " + Darstellung.Anzahl(repariert, "Rechnung", "Rechnungen") + " repariert"
                + (ohneKontingent > 0 ? ", " + ohneKontingent + " ohne kostenlose Reparatur" : "")
                + (abgebrochen ? ", abgebrochen" : "");
            StatusAktualisieren();
            LizenzAnzeigen();
            if (_reparaturOffen && _reparatur.Modus == Ansichtsmodus.SammelLaeuft)
                _reparatur.ZeigeSammelFertig(repariert, nicht, angaben, abgebrochen, ohneKontingent,
                    ohneKontingent > 0 ? _berechtigung.Kontingentsperre() : null);
        }

        public static string HinweisOrdnerFehlt(string ordner)
        {
            // Trailing separators are trimmed so GetFileName yields the folder name, e.g.
            // "Rechnungen" for a path ending in "Rechnungen\".
            return "Den Ordner „" + Path.GetFileName(ordner.TrimEnd('\\', '/')) + "“ gibt es nicht mehr. Wir speichern wieder neben der Rechnung.";
        }

        internal Func<string, string> OrdnerDialog { get; set; }

        /// <summary>
        /// A cancelled dialog or a folder that does not exist restores the view's previous folder
        /// and hint.
        /// </summary>
        private void SpeicherortAnschliessen()
        {
            OrdnerDialog = OrdnerDialogZeigen;
            _reparatur.SpeicherortNeben += delegate { SpeicherortMerken(null); };
            _reparatur.SpeicherOrdnerWaehlen += delegate
            {
                var gewaehlt = OrdnerDialog(_reparatur.SpeicherOrdner);
                if (!string.IsNullOrWhiteSpace(gewaehlt) && Directory.Exists(gewaehlt))
                {
                    SpeicherortMerken(gewaehlt);
                    return;
                }
                _reparatur.SpeicherortSetzen(_reparatur.SpeicherOrdner, _reparatur.SpeicherortHinweis);
            };
        }

        /// <summary>
        /// Resets a configured folder that is no longer valid to null, stores that and shows a
        /// hint; a failed store is only logged.
        /// </summary>
        private void SpeicherortPruefen()
        {
            var einstellungen = Einstellungen.Laden();
            string hinweis = null;
            if (!string.IsNullOrWhiteSpace(einstellungen.Ausgabeordner) && einstellungen.GueltigerAusgabeordner == null)
            {
                hinweis = HinweisOrdnerFehlt(einstellungen.Ausgabeordner);
                Protokoll.Info("Ausgabeordner fehlt, es gilt wieder: neben der Rechnung");
                einstellungen.Ausgabeordner = null;
                try { einstellungen.Speichern(); }
                catch (Exception e) when (Reparaturablage.IstSpeicherfehler(e))
                {
                    Protokoll.Fehler("Einstellungen nicht gespeichert", e);
                }
            }
            _reparatur.SpeicherortSetzen(einstellungen.GueltigerAusgabeordner, hinweis);
        }

        /// <summary>
        /// On a storage error the hint is shown and the view reverts to the folder still stored.
        /// </summary>
        private void SpeicherortMerken(string ordner)
        {
            string hinweis = null;
            try
            {
                var einstellungen = Einstellungen.Laden();
                einstellungen.Ausgabeordner = ordner;
                einstellungen.Speichern();
                Protokoll.Info(ordner == null ? "Speicherort: neben der Rechnung" : "Speicherort: eigener Ordner");
            }
            catch (Exception e) when (Reparaturablage.IstSpeicherfehler(e))
            {
                Protokoll.Fehler("Einstellungen nicht gespeichert", e);
                hinweis = MeldungEinstellungNichtGespeichert;
                ordner = Einstellungen.Laden().GueltigerAusgabeordner;
            }
            _reparatur.SpeicherortSetzen(ordner, hinweis);
        }

        private string OrdnerDialogZeigen(string vorher)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Wähl den Ordner für reparierte Rechnungen und Prüfberichte.";
                dialog.ShowNewFolderButton = true;
                if (vorher != null && Directory.Exists(vorher)) dialog.SelectedPath = vorher;
                return dialog.ShowDialog(this) == DialogResult.OK ? dialog.SelectedPath : null;
            }
        }

        /// <summary>
        /// Reportable when a result exists, is not in progress and is checked.
        /// </summary>
        internal static bool BerichtMoeglich(Ansichtsergebnis e)
        {
            return e != null && !Darstellung.InArbeit(e.Urteil) && e.Urteil != Urteil.NichtGeprueft;
        }

        internal Urteilskopf Urteilskopf { get { return _urteil; } }

        private void BerichtAnschliessen()
        {
            _urteil.Bericht.Click += delegate { BerichtSpeichern(); };
        }

        private void BerichtKnopfSetzen(Ansichtsergebnis e)
        {
            _urteil.Bericht.Gesperrt = !BerichtMoeglich(e);
        }

        /// <summary>
        /// Folder fallback: given folder, then the invoice's folder, then the documents folder; the
        /// HTML is written as UTF-8 without BOM.
        /// </summary>
        internal string BerichtSchreiben(Ansichtsergebnis e, string ausgabeordner, IReadOnlyList<string> aenderungen = null)
        {
            var ordner = ausgabeordner ?? Path.GetDirectoryName(e.Pfad) ?? Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            var html = Pruefbericht.Erzeugen(e, _quelle.Regelstand, DateTime.Now, aenderungen);
            var ziel = Pruefbericht.Dateiname(ordner, e.Name);
            try
            {
                File.WriteAllText(ziel, html, new UTF8Encoding(false));
                Protokoll.Info("Prüfbericht gespeichert: " + Path.GetFileName(ziel));
                return ziel;
            }
            catch (Exception x) when (x is IOException || x is UnauthorizedAccessException || x is System.Security.SecurityException)
            {
                Protokoll.Info("Prüfbericht nicht im Ordner der Rechnung speicherbar: " + x.GetType().Name);
            }

            // On failure a save dialog in the documents folder follows; cancelling returns null,
            // and a second failure shows a message and returns null.
            using (var dialog = new SaveFileDialog
            {
                Title = "Prüfbericht speichern",
                Filter = "Prüfbericht (HTML)|*.html",
                FileName = Path.GetFileName(ziel),
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                OverwritePrompt = true,
            })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return null;
                try
                {
                    File.WriteAllText(dialog.FileName, html, new UTF8Encoding(false));
                    return dialog.FileName;
                }
                catch (Exception x) when (x is IOException || x is UnauthorizedAccessException || x is System.Security.SecurityException)
                {
                    Protokoll.Fehler("Prüfbericht nicht gespeichert", x);
                    MessageBox.Show(this, TextBerichtGescheitert, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return null;
                }
            }
        }

        /// <summary>
        /// After saving, the user may open the report; a failure to open is only logged.
        /// </summary>
        private void BerichtSpeichern()
        {
            var ergebnis = _liste.Ausgewaehlt;
            if (!BerichtMoeglich(ergebnis)) return;
            var ziel = BerichtSchreiben(ergebnis, Einstellungen.Laden().GueltigerAusgabeordner);
            if (ziel == null) return;
            _meldung = "Prüfbericht gespeichert: " + Path.GetFileName(ziel);
            StatusAktualisieren();
            if (MessageBox.Show(this, FrageBerichtOeffnen, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                using (System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ziel) { UseShellExecute = true })) { }
            }
            catch (Exception x) when (x is System.ComponentModel.Win32Exception || x is InvalidOperationException)
            {
                Protokoll.Fehler("Prüfbericht ließ sich nicht öffnen", x);
            }
        }

        public const string FrageAktualisieren = "Das dauert nur einen Moment. Das Programm schließt sich dabei kurz und startet dann in der neuen Version. Deine Einstellungen bleiben erhalten.";

        private Aktualisierung _aktualisierung;
        private Fassung _neueFassung;
        private bool _laedtUpdate;

        internal Updatebalken Updatebalken { get { return _update; } }
        internal Fassung NeueFassung { get { return _neueFassung; } }

        private void AktualisierungAnschliessen(Aktualisierung a)
        {
            _aktualisierung = a;
            _kopf.NeuigkeitenGeklickt += delegate { NeuigkeitenZeigen(); };
            _update.WasNeuGeklickt += delegate { NeuigkeitenZeigen(); };
            _update.AktualisierenGeklickt += delegate { Aktualisieren(); };
        }

        /// <summary>
        /// Starts the background update check, whose result is posted to the UI, and the background
        /// license refresh.
        /// </summary>
        private void UpdatePruefen()
        {
            if (_aktualisierung == null) return;
            _aktualisierung.ImHintergrundPruefen(f => NachUi(delegate { UpdatebalkenZeigen(f); }));
            LizenzImHintergrund();
        }

        /// <summary>
        /// Without notes a generic invitation is shown, otherwise the notes follow the version.
        /// </summary>
        public static string Balkentext(Fassung f)
        {
            return f.Hinweise.Length == 0
                ? "Version " + f.Nummer.ToString(3) + " ist da. Jetzt aktualisieren und die neuen Funktionen nutzen."
                : "Version " + f.Nummer.ToString(3) + " ist da: " + f.Hinweise;
        }

        internal void UpdatebalkenZeigen(Fassung f)
        {
            _neueFassung = f;
            _update.Meldung = Balkentext(f);
            _update.Visible = true;
        }

        /// <summary>
        /// A version the dialog found is shown in the banner; an update requested there starts
        /// after the dialog is closed.
        /// </summary>
        private void NeuigkeitenZeigen()
        {
            bool jetzt;
            using (var dialog = new Neuigkeiten(_g.Faktor, _aktualisierung))
            {
                dialog.ShowDialog(this);
                // Ein nachgeholter Stand holt den Balken nach.
                if (dialog.NeueFassung != null) UpdatebalkenZeigen(dialog.NeueFassung);
                jetzt = dialog.AktualisierenGewuenscht;
            }
            if (jetzt) Aktualisieren();
        }

        /// <summary>
        /// Without a known version the news dialog opens instead; _laedtUpdate blocks a second
        /// download, and the question warns when checks are running.
        /// </summary>
        private void Aktualisieren()
        {
            Fassung f = _neueFassung;
            Aktualisierung a = _aktualisierung;
            if (f == null || a == null) { NeuigkeitenZeigen(); return; }
            if (_laedtUpdate) return;
            var frage = "Version " + f.Nummer.ToString(3) + " jetzt laden und einspielen?\r\n\r\nDas dauert nur einen Moment. Das Programm schließt sich dabei kurz und startet dann in der neuen Version. Deine Einstellungen bleiben erhalten."
                + (PruefungLaeuft ? "\r\n\r\nLaufende Prüfungen werden dabei abgebrochen." : "");
            if (MessageBox.Show(this, frage, "Aktualisieren", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            _laedtUpdate = true;
            _update.Meldung = "Version " + f.Nummer.ToString(3) + " wird geladen …";
            UseWaitCursor = true;
            // The download runs on the thread pool; the continuation posts to the UI, where flag,
            // cursor and banner are reset before Starten.
            Task.Run(() => a.Laden(f)).ContinueWith(t => NachUi(delegate
            {
                // Bei einem Fehler bleibt der Balken stehen und es geht noch einmal.
                _laedtUpdate = false;
                UseWaitCursor = false;
                _update.Meldung = Balkentext(f);
                try
                {
                    // t.Result rethrows a failed download wrapped in AggregateException; a
                    // successful start closes the window.
                    a.Starten(t.Result);
                    Close();
                }
                catch (Exception x)
                {
                    // Unwraps an UpdateFehler; its own message is logged without the exception,
                    // any other failure with it.
                    UpdateFehler ux = (x as AggregateException)?.InnerException as UpdateFehler ?? x as UpdateFehler;
                    Protokoll.Fehler("Aktualisierung gescheitert" + (ux != null ? ": " + ux.Message : ""), ux == null ? x : null);
                    MessageBox.Show(this, ux?.Nutzertext ?? "Die neue Version ließ sich gerade nicht laden. Prüf bitte deine Internetverbindung und versuch es später noch einmal.", "Aktualisieren", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }), TaskScheduler.Default);
        }

    }
}
