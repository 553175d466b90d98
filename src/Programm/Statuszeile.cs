using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// Die Statuszeile unten im Fenster: links der Fortschritt mit „Abbrechen", daneben die Meldung oder der
    /// Regelstand; rechts der Lizenzstand, wo nötig mit Balken und dem Link zum Kaufen, oder der Entwicklerzähler.
    /// </summary>
    internal sealed class Statuszeile : Flaeche
    {
        public const string Lizenztext = "Jahreslizenz 79 €";
        public const string AbbrechenText = "Abbrechen";

        public Statuszeile(Gestaltung g) : base(g)
        {
            Dock = DockStyle.Bottom;
            BackColor = Farben.Leise;
            SetStyle(ControlStyles.Selectable, true);
            AccessibleRole = AccessibleRole.StatusBar;
            MassAnwenden();
            Aktualisieren();
        }

        /// <summary>Der Klick auf „Abbrechen" neben dem Fortschritt.</summary>
        public event EventHandler AbbrechenGeklickt;

        /// <summary>
        /// Regelstand only repaints, since it changes neither focus nor the accessible texts.
        /// </summary>
        private string _regelstand = "";
        /// <summary>Steht links, solange weder Meldung noch Fortschritt da sind.</summary>
        public string Regelstand { get => _regelstand; set { _regelstand = value; Invalidate(); } }

        private string _fortschritt;
        public string Fortschritt { get => _fortschritt; set { _fortschritt = value; Aktualisieren(); } }

        private bool _abbrechbar;
        public bool Abbrechbar { get => _abbrechbar; set { _abbrechbar = value; Aktualisieren(); } }

        private string _meldung;
        public string Meldung { get => _meldung; set { _meldung = value; Aktualisieren(); } }

        private Lizenzanzeige _lizenz = new Lizenzanzeige("Reparieren: noch nicht freigeschaltet", null, false);

        /// <summary>Der Lizenzstand rechts; nie null.</summary>
        public Lizenzanzeige Lizenz { get => _lizenz; set { _lizenz = value ?? throw new ArgumentNullException(nameof(value)); Aktualisieren(); } }

        /// <summary>
        /// Gesetzt, zeigt die Zeile rechts den Zählerstand statt der Lizenz, ohne Link zum Kaufen.
        /// </summary>
        public int? Entwicklerzaehler
        {
            get => _entwickler;
            set { _entwickler = value; Aktualisieren(); }
        }

        /// <summary>Der Text rechts: der Zählerstand oder der Text der Lizenz.</summary>
        public string Reparaturtext => _entwickler is int z ? Darstellung.Reparaturzaehler(z) : _lizenz.Text;

        /// <summary>
        /// The buy link needs licence mode and a licence that asks for it. Otherwise it is neither
        /// drawn nor clickable.
        /// </summary>
        public bool KaufenSichtbar => _entwickler == null && _lizenz.Kaufen;

        /// <summary>
        /// Die Lizenz wird hier nicht gekauft und nicht geprüft: die Zeile meldet nur den Klick.
        /// </summary>
        public event EventHandler KaufenGeklickt;
        /// <summary>Der Klick auf den Text der Lizenz.</summary>
        public event EventHandler LizenzGeklickt;

        public override void MassAnwenden()
        {
            Height = 1 + 2 * G.Px(6f) + G.Schrift(11f, Gewicht.Normal).Height; // die Linie oben, das Polster, die Zeile
        }

        private Rectangle _abbrechen;
        private bool _ueberAbbrechen;
        private int? _entwickler;
        private Rectangle _kaufen;
        private Rectangle _lizenzText;
        private int _ueberLink;

        /// <summary>Solange „Abbrechen" zu sehen ist, gehört ihm der Fokus der Zeile.</summary>
        private bool Abbrechenfokus => _abbrechbar && _fortschritt != null;

        private void Aktualisieren()
        {
            // Per Tab erreichbar, wenn es etwas anzuklicken gibt.
            TabStop = Abbrechenfokus || _entwickler == null;
            // Focus belongs to Abbrechen while it shows, and otherwise to the licence text. In
            // developer mode without Abbrechen the bar is not reachable by Tab and the name is
            // null.
            AccessibleName = Abbrechenfokus ? "Prüfung abbrechen"
                : _entwickler == null ? "Lizenz: " + _lizenz.Text : null;
            // Null parts are left out, so with neither progress nor message the description is
            // empty.
            AccessibleDescription = string.Join(" · ", new[] { _fortschritt, _meldung }.Where(t => t != null));
            Invalidate();
        }

        protected override void Malen(Graphics g)
        {
            g.Clear(Farben.Leise);

            using (var linie = new SolidBrush(Farben.Linie)) g.FillRectangle(linie, 0, 0, Width, 1);

            var f = G.Schrift(11f, Gewicht.Normal);
            var fett = G.Schrift(11f, Gewicht.Halbfett);
            int y = 1 + (Height - 1 - f.Height) / 2; // unter der Linie
            int x = G.Px(14f);
            // The right side is drawn first because its left edge bounds the text on the left.
            int rechtsBis = RechtsMalen(g, f, y); // die rechte Grenze für den Text links

            // Hit areas are rebuilt on every paint and so match only what was drawn last. Before
            // the first paint they are empty.
            _abbrechen = Rectangle.Empty;
            // Abbrechen needs both a progress text and Abbrechbar.
            if (_fortschritt != null)
            {
                Zeichnen.Text(g, _fortschritt, fett, Farben.Text, x, y);
                x += Zeichnen.Messen(_fortschritt, fett).Width + G.Px(8f);

                // „Abbrechen" als Link: Blau und unterstrichen, Orange unter der Maus.
                if (_abbrechbar)
                {
                    int breit = Zeichnen.Messen(AbbrechenText, f).Width;
                    _abbrechen = new Rectangle(x, y, breit, f.Height);
                    Zeichnen.Text(g, AbbrechenText, f, _ueberAbbrechen ? Farben.IcOrange : Farben.IcBlau, x, y);
                    using (var strich = new Pen(_ueberAbbrechen ? Farben.IcOrange : Farben.IcBlau, Math.Max(1f, G.Pxf(1f))))
                        g.DrawLine(strich, x, y + f.Height - G.Px(1f), x + breit, y + f.Height - G.Px(1f));

                    // The focus frame around Abbrechen appears only when keyboard cues are on.
                    if (Focused && ShowFocusCues)
                        Zeichnen.Rahmen(g, Rectangle.Inflate(_abbrechen, G.Px(4f), G.Px(1f)), G.Pxf(3f), Farben.IcOrange, Math.Max(1.5f, G.Pxf(1.5f)));

                    x += breit + G.Px(12f);
                }
            }

            // Die Meldung fett in der Warnfarbe, sonst ohne Fortschritt der Regelstand; zu lang, gekürzt mit „…".
            string wort = _meldung ?? (_fortschritt == null ? _regelstand : "");
            // A message wins. With progress but no message the space stays empty, and the
            // Regelstand shows only when both are absent.
            Color farbe = _meldung != null ? Farben.Warn : Farben.Text2;
            // Max(0, …) gives an empty box when the right side reaches past x, so the text
            // vanishes instead of overlapping.
            Zeichnen.Text(g, wort, _meldung != null ? fett : f, farbe,
                new Rectangle(x, y, Math.Max(0, rechtsBis - x), f.Height),
                TextFormatFlags.EndEllipsis);
        }

        /// <summary>
        /// Von rechts: der Link zum Kaufen, dann der Entwicklerzähler oder der Balken und der Text der Lizenz.
        /// Gibt die rechte Grenze für den Text links zurück.
        /// </summary>
        private int RechtsMalen(Graphics g, Font f, int y)
        {
            // Items are drawn leftwards from 14 px inside the right edge, and each one moves ende
            // further left.
            int ende = Width - G.Px(14f);
            _kaufen = Rectangle.Empty;
            _lizenzText = Rectangle.Empty;

            // _ueberLink is 0 for nothing, 1 for the buy link and 2 for the licence text, as
            // Treffer reports.
            if (KaufenSichtbar)
            {
                int breit = Zeichnen.Messen(Lizenztext, f).Width;
                _kaufen = new Rectangle(ende - breit, y, breit, f.Height);
                var farbe = _ueberLink == 1 ? Farben.IcOrange : Farben.IcBlau;
                Zeichnen.Text(g, Lizenztext, f, farbe, _kaufen.X, y);
                if (_ueberLink == 1)
                    using (var strich = new Pen(farbe, Math.Max(1f, G.Pxf(1f))))
                        g.DrawLine(strich, _kaufen.Left, y + f.Height - G.Px(1f), _kaufen.Right, y + f.Height - G.Px(1f));
                ende -= breit + G.Px(8f);
            }

            // The developer counter gets no hit area and no focus frame, so _lizenzText stays
            // empty and a click on it does nothing.
            if (_entwickler.HasValue)
            {
                int breit = Zeichnen.Messen(Reparaturtext, f).Width;
                Zeichnen.Text(g, Reparaturtext, f, Farben.Text2, ende - breit - G.Px(6f), y);
                // That is 6 px extra on the right and a 14 px gap to the left text, 20 px in all.
                return ende - breit - G.Px(20f);
            }

            // Der Anteil der Lizenz als Balken, wenn es einen gibt.
            if (_lizenz.Anteil is float anteil)
            {
                // The track is 70 × 6 px, rounded and centred below the line. The share is clamped
                // to 0..1, and nothing orange is drawn at 0. A share of 0.5 fills 35 px.
                const float o = 70f, hoch = 6f;
                var balken = new RectangleF(ende - G.Pxf(o), 1 + (Height - 1 - G.Pxf(hoch)) / 2f, G.Pxf(o), G.Pxf(hoch));
                Zeichnen.Flaeche(g, balken, balken.Height / 2f, Farben.Linie);
                var belegt = Math.Max(0f, Math.Min(1f, anteil));
                if (belegt > 0f) Zeichnen.Flaeche(g, new RectangleF(balken.X, balken.Y, balken.Width * belegt, balken.Height), balken.Height / 2f, Farben.IcOrange);
                ende = (int)balken.X - G.Px(8f);
            }

            // Der Text der Lizenz lässt sich anklicken.
            int breitSilbe = Zeichnen.Messen(Reparaturtext, f).Width;
            _lizenzText = new Rectangle(ende - breitSilbe, y, breitSilbe, f.Height);
            Zeichnen.Text(g, Reparaturtext, f, _ueberLink == 2 ? Farben.IcBlau : Farben.Text2, ende - breitSilbe, y);
            // The frame goes on the licence text only while Abbrechen does not hold the focus.
            if (Focused && ShowFocusCues && !Abbrechenfokus)
                Zeichnen.Rahmen(g, Rectangle.Inflate(_lizenzText, G.Px(4f), G.Px(1f)), G.Pxf(3f), Farben.IcOrange, Math.Max(1.5f, G.Pxf(1.5f)));
            return ende - breitSilbe - G.Px(14f);
        }

        /// <summary>
        /// The buy link is tested before the licence text.
        /// </summary>
        private int Treffer(Point p) => _kaufen.Contains(p) ? 1 : _lizenzText.Contains(p) ? 2 : 0;

        protected override void OnMouseMove(MouseEventArgs e)
        {
            var ueberAbbrechen = _abbrechen.Contains(e.Location);
            int ueber = Treffer(e.Location);
            // Repaint and cursor change happen only when the hover target changes.
            if (ueberAbbrechen != _ueberAbbrechen || ueber != _ueberLink)
            {
                _ueberAbbrechen = ueberAbbrechen;
                _ueberLink = ueber;
                Cursor = ueberAbbrechen || ueber != 0 ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            if (_ueberAbbrechen || _ueberLink != 0) { _ueberAbbrechen = false; _ueberLink = 0; Cursor = Cursors.Default; Invalidate(); }
            base.OnMouseLeave(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Abbrechen is tested first. All hits rely on the rectangles from the last paint.
                if (_abbrechen.Contains(e.Location)) AbbrechenGeklickt?.Invoke(this, EventArgs.Empty);
                else if (Treffer(e.Location) == 1) KaufenGeklickt?.Invoke(this, EventArgs.Empty);
                else if (Treffer(e.Location) == 2) LizenzGeklickt?.Invoke(this, EventArgs.Empty);
            }
            base.OnMouseClick(e);
        }

        /// <summary>Wie ein Klick auf den Link zum Kaufen, solange er zu sehen ist.</summary>
        internal void KaufenKlicken() { if (KaufenSichtbar) KaufenGeklickt?.Invoke(this, EventArgs.Empty); }
        /// <summary>Wie ein Klick auf den Text der Lizenz; nicht beim Entwicklerzähler.</summary>
        internal void LizenzKlicken() { if (_entwickler == null) LizenzGeklickt?.Invoke(this, EventArgs.Empty); }

        protected override bool IsInputKey(Keys keyData)
        {
            // Matching the whole keyData claims only plain Enter and Space. With a modifier they
            // stay with the base handling.
            switch (keyData)
            {
                case Keys.Enter: case Keys.Space:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        /// <summary>
        /// Eingabe und Leertaste lösen beim Loslassen aus: „Abbrechen", solange es zu sehen ist, sonst den Text der Lizenz.
        /// </summary>
        protected override void OnKeyUp(KeyEventArgs e)
        {
            // Keys.Return and Keys.Enter are the same value. KeyCode ignores modifiers, so a
            // modified key also fires here once it reaches this method.
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)
            {
                // The precedence matches the focus frame: Abbrechen while it shows, otherwise the
                // licence text, which does nothing in developer mode.
                if (Abbrechenfokus) AbbrechenGeklickt?.Invoke(this, EventArgs.Empty);
                else LizenzKlicken();
            }
            base.OnKeyUp(e);
        }

        /// <summary>
        /// Repaint so the focus frame appears or goes.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    }
}
