/*
 * Shows the dialog for news and updates: a header line with the installed version, a change list
 * and a footer whose update button appears only when a newer version was found. The window opens
 * right away with a loading text; OnShown fetches the update check and the change list on a worker
 * task and hands both to Anzeigen on the UI thread. Anzeigen picks one of three header texts,
 * records NeueFassung and passes comparison predicates to the list. Clicking the update button
 * sets AktualisierenGewuenscht and DialogResult.OK, which the caller reads after closing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Talrolor.ERechnung.Aktualisierung;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// Die Neuigkeiten und Updates: wo steht das Programm, was hat sich zuletzt
    /// geändert.
    ///
    /// Die Liste steht sofort da; die Updateprüfung und die Änderungen werden
    /// nebenläufig geladen.
    /// </summary>
    internal sealed class Neuigkeiten : Form
    {
        public const string TextLaden = "Neuigkeiten werden geladen …";
        public const string TextNichtGeladen = "Die Neuigkeiten ließen sich gerade nicht laden. Prüf bitte deine Internetverbindung und versuch es später noch einmal.";

        private readonly Gestaltung _g;
        private readonly Aktualisierung _aktualisierung;
        private readonly Version _installiert;

        private readonly Kopf _kopf;
        private readonly Changelogansicht _liste;
        private readonly Fuss _fuss;

        private readonly Panel _wurzel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };

        /// <summary>
        /// Die geprüfte Fassung, wenn sie neuer ist.
        /// </summary>
        public Fassung NeueFassung { get; private set; } = null;

        public bool AktualisierenGewuenscht { get; private set; }

        /// <summary>Der Kopf, wie er da steht.</summary>
        internal string Kopftext => _kopf.Text;

        /// <summary>
        /// Ob der Fuß die Schaltfläche zum Aktualisieren zeigt. Angeboten wird
        /// sie nur, wenn eine neuere Fassung geladen ist.
        /// </summary>
        internal bool UpdateAngeboten => _fuss.Aktualisieren.Visible;

        internal Changelogansicht Liste => _liste;

        public Neuigkeiten(float faktor, Aktualisierung aktualisierung, Version installiert = null)
        {
            _g = new Gestaltung(faktor);
            _aktualisierung = aktualisierung;
            // Falls back from the explicit version to the one known by Aktualisierung and finally
            // to the program's own version, so _installiert is set even when aktualisierung is
            // null.
            _installiert = installiert ?? aktualisierung?.Installiert ?? Aktualisierung.EigeneVersion;

            Text = "Neuigkeiten und Updates";
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9f);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            // KeyPreview lets the form's OnKeyDown see Escape even while a child control has
            // focus.
            KeyPreview = true;
            ClientSize = _g.Px(720f, 620f);
            MinimumSize = SizeFromClientSize(_g.Px(520f, 400f));

            _kopf = new Kopf(_g) { Text = TextLaden };
            _liste = new Changelogansicht(_g);
            _fuss = new Fuss(_g);
            _fuss.Schliessen.Click += (s, e) => Close();
            _fuss.Aktualisieren.Click += (s, e) => { AktualisierenGewuenscht = true; DialogResult = DialogResult.OK; Close(); };

            // Dock in umgekehrter Reihenfolge der Aufbauten: der Füllung zuletzt.
            _wurzel.Controls.Add(_liste);
            // Windows Forms docks the last-added control first, so the footer claims the bottom,
            // the header the top, and the list fills what is left.
            _wurzel.Controls.Add(new Trennlinie(_g));
            _wurzel.Controls.Add(_kopf);
            _wurzel.Controls.Add(_fuss);
            Controls.Add(_wurzel);

            // Tab stops go from the list to the footer.
            _liste.TabIndex = 0;
            _fuss.TabIndex = 1;
        }

        /// <summary>Was das Fenster aufnimmt, wie es angezeigt wird.</summary>
        public Bitmap Aufnahme()
        {
            // Forces layout first so the bitmap matches the current size; the caller receives the
            // new bitmap and must dispose it.
            _wurzel.PerformLayout();
            var bild = new Bitmap(_wurzel.Width, _wurzel.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            _wurzel.DrawToBitmap(bild, new Rectangle(Point.Empty, _wurzel.Size));
            return bild;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape) Close();
            base.OnKeyDown(e);
        }

        // --- Das Laden --------------------------------------------------------

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Without an update source nothing is fetched, and Anzeigen(null, null) shows the
            // "could not check" header and the not-loaded message.
            if (_aktualisierung == null)
            {
                Anzeigen(null, null);
                return;
            }
            // The field is copied into a local so the worker holds its own reference independent
            // of the form.
            var arbeit = _aktualisierung;
            Task.Run(() =>
                {
                    Fassung fassung = null;
                    IReadOnlyList<ChangelogEintrag> liste = null;
                    // Each fetch has its own try/catch, so a failed update check still lets the
                    // change list load and the reverse; a failure just leaves that value null and
                    // writes a log line.
                    try { fassung = arbeit.Abrufen(arbeit.ZeitDialog); }
                    catch (Exception ex) { Protokoll.Info("Updateprüfung nicht möglich: " + ex.GetType().Name + ": " + Protokoll.Bereinige(ex.Message)); }
                    try { liste = arbeit.Changelog(arbeit.ZeitDialog); }
                    catch (Exception ex) { Protokoll.Info("Changelog nicht ladbar: " + ex.GetType().Name + ": " + Protokoll.Bereinige(ex.Message)); }
                    return (Fassung: fassung, Liste: liste);
                })
                .ContinueWith(t =>
                {
                    // Ist das Fenster schon zu, wenn die Abfrage fertig ist,
                    // wird das Ergebnis verworfen.
                    if (IsDisposed || !IsHandleCreated) return;
                    // BeginInvoke moves Anzeigen onto the UI thread, because the continuation runs
                    // on the default scheduler, not the window's thread.
                    try { BeginInvoke(new Action(() => Anzeigen(t.Result.Fassung, t.Result.Liste))); }
                    catch (InvalidOperationException) { /* Handle verschwand zwischen Prüfung und Aufruf */ }
                },
                TaskScheduler.Default);
        }

        // --- Die Anzeige ------------------------------------------------------

        private bool Neuer(Version v) => Aktualisierung.Vergleichbar(v) > Aktualisierung.Vergleichbar(_installiert);

        /// <summary>
        /// Zeigt den geprüften Stand und die Änderungen.
        /// </summary>
        internal void Anzeigen(Fassung fassung, IReadOnlyList<ChangelogEintrag> liste)
        {
            // Example: installed 1.2.0 and fetched 1.3.0 gives "Version 1.3.0 steht bereit.
            // Installiert ist Version 1.2.0." with the header highlighted; a fetched 1.2.0 gives
            // the "aktuelle Version" text; no fetch result gives the "ließ sich gerade nicht
            // prüfen" text.
            string installiert = _installiert.ToString(3);
            bool neuer = fassung != null && Neuer(fassung.Nummer);
            NeueFassung = neuer ? fassung : null;

            _kopf.Hervorgehoben = neuer;
            _kopf.Text = neuer
                ? "Version " + fassung.Nummer.ToString(3) + " steht bereit. Installiert ist Version " + installiert + "."
                : fassung != null
                    ? "Du hast die aktuelle Version " + installiert + "."
                    : "Installiert ist Version " + installiert + ". Ob es eine neuere gibt, ließ sich gerade nicht prüfen.";
            _fuss.UpdateZeigen(neuer);
            // A failed change list still goes to the list as an empty array, with the message set,
            // so the list always receives a non-null collection.
            _liste.Meldung = liste == null ? TextNichtGeladen : null;
            // The list receives two predicates: one marking entries newer than the installed
            // version and one marking the entry for the installed version itself.
            _liste.Zeigen(liste ?? Array.Empty<ChangelogEintrag>(), Neuer,
                v => Aktualisierung.Vergleichbar(v) == Aktualisierung.Vergleichbar(_installiert));
        }

        protected override void Dispose(bool disposing)
        {
            // The font is captured before base.Dispose and released only on an explicit dispose,
            // together with the Gestaltung created in the constructor.
            var font = disposing ? Font : null;
            base.Dispose(disposing);
            if (!disposing) return;
            font?.Dispose();
            _g.Dispose();
        }

        // --- Der Kopf ---------------------------------------------------------

        private sealed class Kopf : Flaeche
        {
            private bool _hervor;

            public Kopf(Gestaltung g) : base(g)
            {
                Dock = DockStyle.Top;
                AccessibleRole = AccessibleRole.StaticText;
                MassAnwenden();
            }

            public bool Hervorgehoben
            {
                get => _hervor;
                // Every change repaints, because Malen chooses both background and text colour
                // from this flag.
                set { _hervor = value; Invalidate(); }
            }

            public override void MassAnwenden() => Height = G.Px(54f);

            /// <summary>
            /// Keeps the accessible name equal to the visible header text so screen readers
            /// announce the current state.
            /// </summary>
            protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); AccessibleName = Text; Invalidate(); }

            protected override void Malen(Graphics g)
            {
                // Highlighted means white text on orange; otherwise blue on white. Long text is
                // cut with an ellipsis rather than wrapped, because the height is fixed.
                g.Clear(_hervor ? Farben.IcOrange : Color.White);
                int rand = G.Px(24f);
                Zeichnen.Text(g, Text, G.Schrift(14f, Gewicht.Halbfett),
                    _hervor ? Color.White : Farben.IcBlau,
                    new Rectangle(rand, 0, Width - 2 * rand, Height),
                    TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }
        }

        // --- Der Fuß ----------------------------------------------------------

        /// <summary>
        /// Schließen und Update rechtsbündig, grau auf grau.
        /// </summary>
        private sealed class Fuss : Flaeche
        {
            private bool _update;

            public Fuss(Gestaltung g) : base(g)
            {
                Dock = DockStyle.Bottom;
                BackColor = Farben.Leise;

                Schliessen = new Knopf(g, "Schließen", Knopfart.Normal) { Untergrund = Farben.Leise };
                Aktualisieren = new Knopf(g, "Jetzt aktualisieren", Knopfart.Orange) { Untergrund = Farben.Leise, Visible = false };

                Aktualisieren.TabIndex = 0;
                Schliessen.TabIndex = 1;
                Controls.Add(Aktualisieren);
                Controls.Add(Schliessen);
                MassAnwenden();
            }

            public Knopf Schliessen { get; }
            public Knopf Aktualisieren { get; }

            public void UpdateZeigen(bool ja)
            {
                // The flag decides which buttons OnLayout places, so layout is forced at once
                // after visibility changes.
                _update = ja;
                Aktualisieren.Visible = ja;
                PerformLayout();
            }

            public override void MassAnwenden()
            {
                Height = G.Px(60f);
                PerformLayout();
            }

            protected override void OnLayout(LayoutEventArgs levent)
            {
                base.OnLayout(levent);
                // Rechtsbündig von rechts herein: der zuerst gelegte liegt außen.
                int right = Width - G.Px(24f);
                // Buttons are placed from the right edge inward, each at least 110 scaled pixels
                // wide with a 10-pixel gap. Example at width 700 with Px returning its argument:
                // Schliessen goes to x 566, and a 150-wide Aktualisieren to x 406, so Schliessen
                // stays outermost.
                foreach (var k in _update ? new[] { Schliessen, Aktualisieren } : new[] { Schliessen })
                {
                    Size s = k.GetPreferredSize(Size.Empty);
                    s.Width = Math.Max(s.Width, G.Px(110f));
                    right -= s.Width;
                    k.SetBounds(right, (Height - s.Height) / 2, s.Width, s.Height);
                    right -= G.Px(10f);
                }
            }

            protected override void Malen(Graphics g)
            {
                g.Clear(Farben.Leise);
                // A one-pixel line along the top edge separates the footer from the list.
                using (var linie = new SolidBrush(Farben.Linie))
                    g.FillRectangle(linie, 0, 0, Width, 1);
            }
        }
    }
}
