/*
 * Custom-drawn WinForms controls that all derive from Flaeche, scale sizes and fonts through the
 * shared Gestaltung G (Px, Pxf, Schrift) and paint in an overridden Malen. Ablageflaeche is a drop
 * area that draws an icon and two centred lines and passes clicks on its two buttons on as its own
 * DateienWaehlen and OrdnerWaehlen events. Haken is a checkbox or radio button, Eingabe wraps a
 * borderless TextBox, Meldezeile shows a wrapped message, and Knopfreihe places buttons along one
 * line. The types that implement IBaustein report HoeheFuer(width), so a container can learn the
 * height for a given width before it sets bounds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// Die Ablagefläche — Überschrift, Unterzeile, zwei Knöpfe. Ohne
    /// gewählte Datei steht genau das hier.
    /// </summary>
    internal sealed class Ablageflaeche : Flaeche
    {
        public const string Ueberschrift = "Rechnungen hier ablegen";

        public const string Unterzeile = "PDF oder XML, einzeln oder ganze Ordner";

        /// <summary>
        /// The two buttons are child controls, so repainting the area does not repaint them on its
        /// own.
        /// </summary>
        private readonly Knopf _dateien;
        private readonly Knopf _ordner;
        /// <summary>
        /// Drag state, set from outside through Ziehen; _ueber is the mouse-hover state and gives
        /// the same orange frame.
        /// </summary>
        private bool _ziehen;
        private bool _ueber;

        public Ablageflaeche(Gestaltung g) : base(g)
        {
            // Docked to the top; the Leise back colour fills the 14 px margin around the rounded
            // box.
            Dock = DockStyle.Top;
            BackColor = Farben.Leise;

            _dateien = new Knopf(g, "Dateien wählen", Knopfart.Haupt);
            _ordner = new Knopf(g, "Ordner wählen", Knopfart.Normal);
            // The area raises its own events with itself as sender, so the owner subscribes here
            // and never to the inner buttons.
            _dateien.Click += (s, e) => DateienWaehlen?.Invoke(this, EventArgs.Empty);
            _ordner.Click += (s, e) => OrdnerWaehlen?.Invoke(this, EventArgs.Empty);

            // Tab order puts "Dateien wählen" first.
            _dateien.TabIndex = 0;
            _ordner.TabIndex = 1;
            Controls.Add(_dateien);
            Controls.Add(_ordner);

            AccessibleName = Ueberschrift;
            // Has to run after _dateien exists, because MassAnwenden reads that button's preferred
            // height.
            MassAnwenden();
        }

        public event EventHandler DateienWaehlen;
        public event EventHandler OrdnerWaehlen;

        /// <summary>
        /// Beim Ziehen einer Datei über die Fläche: Rahmen orange.
        /// </summary>
        public bool Ziehen
        {
            get => _ziehen;
            set
            {
                // Skips the repaint when the value does not change, because a drag sets it on
                // every event.
                if (_ziehen == value) return;
                _ziehen = value;
                Invalidate();
                // Die Knöpfe sitzen auf der Fläche: steht der Untergrund in
                // ihnen, muß er mit
                foreach (Control c in Controls) c.Invalidate();
            }
        }

        /// <summary>Aufhellung gegen Weiß: Orange auf 7 % (0.07).</summary>
        private Color Innenfarbe => _ziehen
            ? Farben.Mischen(Color.White, Farben.IcOrange, 0.07f)
            : Color.White;

        /// <summary>
        /// The rounded box is inset by 14 px on every side, so at a scale of 1 and a width of 600
        /// it is (14, 14, 572, Height − 28).
        /// </summary>
        private Rectangle Kasten => new Rectangle(
            G.Px(14f), G.Px(14f),
            Width - 2 * G.Px(14f),
            Height - G.Px(14f) - G.Px(14f));

        public override void MassAnwenden()
        {
            // The inner height adds up the stack in the order Malen draws it: top padding 18,
            // circle 42, gap 6, title line, subtitle line, gap 10, button, bottom padding 18. For
            // example, with Px at scale 1, font heights 19 and 15 and a button 32 high, innen is
            // 160 and Height is 14 + 4 + 160 + 14 = 192.
            int knopf = _dateien.GetPreferredSize(Size.Empty).Height;
            int innen = G.Px(18f) + G.Px(42f) + G.Px(6f)
                      + G.Schrift(14f, Gewicht.Halbfett).Height
                      + G.Schrift(11.5f, Gewicht.Normal).Height
                      + G.Px(10f) + knopf + G.Px(18f);
            Height = G.Px(14f) + 2 * G.Px(2f) + innen
                   + G.Px(14f);
            // Moves the buttons again after the height has changed.
            PerformLayout();
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            var a = _dateien.GetPreferredSize(Size.Empty);
            var o = _ordner.GetPreferredSize(Size.Empty);
            int abstand = G.Px(8f);
            // Centres the pair of buttons with an 8 px gap. If the area is narrower than the pair,
            // x goes negative and the pair spills past both edges equally.
            int x = (Width - a.Width - abstand - o.Width) / 2;
            // Puts the button bottom 2 + 18 px above the box bottom, which mirrors the 2 + 18 px
            // that Malen leaves above the circle.
            int y = Kasten.Bottom - G.Px(2f) - G.Px(18f) - a.Height;
            _dateien.SetBounds(x, y, a.Width, a.Height);
            _ordner.SetBounds(x + a.Width + abstand, y, o.Width, o.Height);

            // Auf der Ablagefläche haben die Knöpfe IHREN Untergrund (Weiß,
            // beim Ziehen leicht orange wie der Kasten selbst).
            _dateien.Untergrund = _ordner.Untergrund = Innenfarbe;
        }

        protected override void Malen(Graphics g)
        {
            // Clearing with Leise paints the corners outside the rounded box in the panel colour.
            g.Clear(Farben.Leise);
            var r = Kasten;
            float rk = G.Pxf(10f);
            Zeichnen.Flaeche(g, r, rk, Innenfarbe);
            // Eine Änderung des Ziehens ist kein Layout: der Untergrund der
            // Knöpfe wird hier mitgestellt.
            _dateien.Untergrund = _ordner.Untergrund = Innenfarbe;

            // Wasserzeichen, beschnitten auf den gerundeten Kasten.
            GraphicsPath pfad = Zeichnen.Abgerundet(r, rk);
            using (pfad)
            {
            // The previous clip is saved so it can be restored after the stripes.
            Region zuvor = g.Clip;
            g.SetClip(pfad, CombineMode.Intersect);
            // Alpha 0 hides the stripes while a drag is in progress; otherwise they are blue at 7
            // of 255.
            using (var streifen = new Pen(Color.FromArgb(_ziehen ? 0 : 7, Farben.IcBlau),
                                      G.Pxf(10f) * 1.4142f))
            {
                // The lines run at 45°, so a horizontal step of 20·√2 puts them 20 px apart. The
                // pen is 10·√2 ≈ 14 px wide, which leaves a gap of about 6 px between stripes.
                float breit = G.Pxf(20f) * 1.4142f;
                // Starting one box height to the left lets the diagonals that end at the top-left
                // corner cover it as well.
                for (float x = r.X - r.Height; x < r.Right + r.Height; x += breit)
                    g.DrawLine(streifen, x, r.Bottom, x + r.Height, r.Y);
            }
            // Zurückstellen, der Rahmen gehört nicht unter den Clip.
            g.Clip = zuvor;
            }

            // Der Rahmen gestrichelt, ganz innerhalb des Kastens.
            Color farbe = _ziehen || _ueber ? Farben.IcOrange : Farben.Ablagerand;
            // The frame is never thinner than 1.5 px at small scales.
            float d = Math.Max(1.5f, G.Pxf(2f));
            // The dash pattern counts in multiples of the pen width. The path is shrunk by half
            // the pen width because the stroke is centred on it.
            using (var rahmen = new Pen(farbe, d) { DashPattern = new float[] { 3, 2 } })
            using (GraphicsPath linie = Zeichnen.Abgerundet(
                       RectangleF.Inflate(r, -d / 2, -d / 2), rk))
            g.DrawPath(rahmen, linie);

            int mitte = r.X + r.Width / 2;
            // Starts below the 2 px frame allowance and the 18 px padding, the same values
            // MassAnwenden counts.
            int y = r.Y + G.Px(2f) + G.Px(18f);

            float durchmesser = G.Pxf(42f);
            var kreis = new RectangleF(mitte - durchmesser / 2, y, durchmesser, durchmesser);
            // The circle turns orange during a drag, like the frame.
            using (var fuell = new SolidBrush(_ziehen ? Farben.IcOrange : Farben.IcBlau))
                g.FillEllipse(fuell, kreis);
            Pfeil(g, kreis);
            // Steps past the circle and the 6 px gap, matching the sum in MassAnwenden.
            y += G.Px(42f) + G.Px(6f);

            var oFont = G.Schrift(14f, Gewicht.Halbfett);
            var uFont = G.Schrift(11.5f, Gewicht.Normal);
            // Each line is centred by subtracting half of its measured width from the box centre.
            Zeichnen.Text(g, Ueberschrift, oFont, Farben.IcBlau,
                          mitte - Zeichnen.Messen(Ueberschrift, oFont).Width / 2, y);
            y += oFont.Height;
            Zeichnen.Text(g, Unterzeile, uFont, Farben.Text2,
                          mitte - Zeichnen.Messen(Unterzeile, uFont).Width / 2, y);
        }

        // Ein Pfeil nach unten mit Sockellinie, weiß im Kreis.
        private void Pfeil(Graphics g, RectangleF k)
        {
            // The pen is at least 1.6 px wide. Round caps and joins soften the ends of the arrow.
            var stift = new Pen(Color.White, Math.Max(1.6f, G.Pxf(2.2f))) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
            using (stift)
            {
                float mitte = k.X + k.Width / 2f;
                float h = k.Height;
                // Schaft, Spitze und Sockellinie relativ zur Kreishöhe.
                g.DrawLine(stift, mitte, k.Y + h * 0.27f, mitte, k.Y + h * 0.60f);
                // With a circle 42 high, the chevron arms start 6.3 px either side at y + 19.3 and
                // meet at the tip at y + 25.6, just below the end of the shaft at y + 25.2.
                g.DrawLines(stift, new[] {
                    new PointF(mitte - h * 0.15f, k.Y + h * 0.46f),
                    new PointF(mitte,              k.Y + h * 0.61f),
                    new PointF(mitte + h * 0.15f, k.Y + h * 0.46f)});
                // The base line sits at 72 % of the height and is 0.38 of the height wide.
                g.DrawLine(stift, mitte - h * 0.19f, k.Y + h * 0.72f,
                                  mitte + h * 0.19f, k.Y + h * 0.72f);
            }
        }

        protected override void OnMouseEnter(EventArgs e) { _ueber = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Moving onto a child button also raises MouseLeave, so the hover stays on while the
        /// cursor is still inside the area.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e)
        { _ueber = ClientRectangle.Contains(PointToClient(MousePosition)); Invalidate(); base.OnMouseLeave(e); }
    }

    /// <summary>
    /// Der Haken mit Fließtext rechts — als Kästchen oder, rund, als
    /// Einzelauswahlfeld.
    /// </summary>
    internal sealed class Haken : Flaeche, IBaustein
    {
        private bool _an;
        private bool _ueber;
        /// <summary>
        /// Stays −1 until HoeheFuer has run; until then Malen wraps the text at the current Width.
        /// </summary>
        private int _breite = -1;

        public Haken(Gestaltung g, string text, bool rund = false) : base(g)
        {
            Text = text;
            Rund = rund;
            Cursor = Cursors.Hand;
            // StandardClick and Selectable let the control take focus and receive OnClick, like a
            // native check box.
            SetStyle(ControlStyles.StandardClick | ControlStyles.Selectable, true);
            TabStop = true;
            AccessibleRole = rund ? AccessibleRole.RadioButton : AccessibleRole.CheckButton;
            AccessibleName = text;
        }

        /// <summary>Rund = als Einzelauswahlfeld.</summary>
        public bool Rund { get; }

        /// <summary>
        /// Die zweite, kleinere Aussage in derselben Leiste. Das ganze Feld
        /// schaltet dann — der Text darunter ist keine zweite, unabhängige
        /// Angabe, sondern erklärt die erste, und steht in der Leiste.
        /// Ohne Wert bleibt es wie bisher eine Zeile.
        /// </summary>
        public string Zusatz { get; set; }

        public event EventHandler Geaendert;

        public bool An
        {
            get => _an;
            set
            {
                if (_an == value) return;
                _an = value;
                // Screen readers get the state as the description.
                AccessibleDescription = value ? "gewählt" : "nicht gewählt";
                Invalidate();
                // Fires only on a real change, also when An is set in code; Gruppe relies on this.
                Geaendert?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Seitenlänge des Kästchens.</summary>
        private int Kasten => G.Px(16f);

        /// <summary>
        /// Einzug des Textes rechts vom Kästchen.
        /// </summary>
        private int Einzug => Kasten + G.Px(9f);

        /// <summary>
        /// Text wraps in the width left of the indent, but never in less than 40 px; the line
        /// spacing is 1.4.
        /// </summary>
        private Fliesstext Satz(int breite) => Fliesstext.Einfach(
            Text, G.Schrift(12.5f, Gewicht.Normal), Farben.Text,
            Math.Max(G.Px(40f), breite - Einzug), 1.4f);

        private List<Fliesstext> Zweite(int breite)
        {
            var liste = new List<Fliesstext>();
            // Without Zusatz there are no extra paragraphs. An empty string still gives one empty
            // paragraph.
            if (Zusatz == null) return liste;
            // Ein Absatz je Zeile.
            foreach (string s in Zusatz.Split('\n'))
                liste.Add(Fliesstext.Einfach(s,
                    G.Schrift(11.5f, Gewicht.Normal), Farben.Text2,
                    Math.Max(G.Px(40f), breite - Einzug), 1.35f));
            return liste;
        }

        public int HoeheFuer(int breite)
        {
            _breite = breite;
            int h = 0;
            foreach (Fliesstext t in Zweite(breite)) h += t.Hoehe;
            // The height is the larger of the box (+2) and all text, plus 2. With a 16 px box and
            // one 18 px text line, that is max(18, 18) + 2 = 20.
            return Math.Max(Kasten + G.Px(2f), Satz(breite).Hoehe + h) + G.Px(2f);
        }

        protected override void Malen(Graphics g)
        {
            g.Clear(Parent?.BackColor ?? Color.White);

            // Uses the width from the last height query, so painting wraps the same way as the
            // measurement did.
            int b = _breite > 0 ? _breite : Width;
            Fliesstext t = Satz(b);
            // The height of one line centres the box on the first line. For example, text 36 high
            // in 2 lines gives 18, so a 16 px box is offset by 1 px.
            int h1 = t.Hoehe / Math.Max(1, t.Zeilen);
            var kasten = new RectangleF(0.5f, Math.Max(0, (h1 - Kasten) / 2) + 0.5f,
                                        Kasten - 1, Kasten - 1);
            Color rand = _ueber ? Farben.IcBlau : Farben.Ablagerand;

            if (Rund)
            {
                using (var fuell = new SolidBrush(Color.White))
                    g.FillEllipse(fuell, kasten);
                using (var stift = new Pen(_an ? Farben.IcBlau : rand,
                                          Math.Max(1f, G.Pxf(1.2f))))
                    g.DrawEllipse(stift, kasten);
                if (_an)
                    using (var fuell = new SolidBrush(Farben.IcBlau))
                        g.FillEllipse(fuell, RectangleF.Inflate(kasten, -G.Pxf(4f), -G.Pxf(4f)));
            }
            else
            {
                Zeichnen.Flaeche(g, kasten, G.Pxf(3f),
                                _an ? Farben.IcBlau : Color.White);
                Zeichnen.Rahmen(g, kasten, G.Pxf(3f), _an ? Farben.IcBlau : rand,
                                Math.Max(1f, G.Pxf(1.2f)));
                if (_an)
                    Zeichnen.Symbol(g, Zeichen.Haken,
                                    RectangleF.Inflate(kasten, -G.Pxf(2f), -G.Pxf(2f)),
                                    Color.White, Math.Max(1.4f, G.Pxf(1.8f)));
            }

            // Der Tastaturfokus sichtbar: ein Rand außerhalb des Kastens.
            if (Focused && ShowFocusCues)
            {
                var f = RectangleF.Inflate(kasten, G.Pxf(2f), G.Pxf(2f));
                // Round uses the box width as the corner radius, so the focus ring stays circular.
                Zeichnen.Rahmen(g, f, Rund ? kasten.Width : G.Pxf(4f), Farben.IcOrange,
                                Math.Max(1.5f, G.Pxf(1.5f)));
            }

            // The main text starts at the indent at the top; each Zusatz paragraph is stacked
            // below it.
            t.Malen(g, Einzug, 0);
            int y = t.Hoehe;
            foreach (Fliesstext zweite in Zweite(b))
            {
                zweite.Malen(g, Einzug, y);
                y += zweite.Hoehe;
            }
        }

        protected override void OnClick(EventArgs e)
        {
            Focus();
            // Die Runde wählt endgültig (Einzelauswahlfeld), das Kästchen schaltet um.
            if (Rund) An = true; else An = !An;
            base.OnClick(e);
        }

        /// <summary>Zugang für die Gruppe — dieselbe Auslösung wie ein Klick.</summary>
        internal void Klicken() => OnClick(EventArgs.Empty);

        /// <summary>
        /// Space counts as an input key, so it reaches OnKeyUp instead of being taken by the
        /// dialog.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
            => keyData == Keys.Space || base.IsInputKey(keyData);

        protected override void OnKeyUp(KeyEventArgs e)
        {
            // Toggles when Space is released, through the same path as a mouse click.
            if (e.KeyCode == Keys.Space) OnClick(EventArgs.Empty);
            base.OnKeyUp(e);
        }

        protected override void OnMouseEnter(EventArgs e) { _ueber = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _ueber = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        /// <summary>Einzelauswahl: die anderen rücken aus.</summary>
        public static void Gruppe(IReadOnlyList<Haken> knoepfe)
        {
            // Each button gets a handler that switches off the others when it turns on. Their own
            // handlers then return at once because they are off, so nothing recurses. Calling
            // Gruppe twice adds the handlers twice.
            foreach (var k in knoepfe)
                k.Geaendert += (s, e) =>
                {
                    if (!k.An) return;
                    foreach (var anderer in knoepfe)
                        if (!ReferenceEquals(anderer, k)) anderer.An = false;
                };
        }
    }

    /// <summary>
    /// Die einzeilige Eingabe mit selbst gezeichnetem, gerundetem Rahmen.
    /// </summary>
    internal sealed class Eingabe : Flaeche, IBaustein
    {
        private bool _fehler;
        // Rahmenlos, die Fläche malt den Rahmen.
        private readonly TextBox _feld = new TextBox { BorderStyle = BorderStyle.None };

        public Eingabe(Gestaltung g) : base(g)
        {
            // The inner TextBox draws no border; Malen paints the border around it.
            Controls.Add(_feld);
            _feld.Font = g.Schrift(12.5f, Gewicht.Normal);
            _feld.ForeColor = Farben.Text;
            // Fokus- und Fehlerrand zeichnet die Fläche.
            _feld.GotFocus += (s, e) => Invalidate();
            // The border is repainted first, and then Verlassen is raised.
            _feld.LostFocus += (s, e) => { Invalidate(); Verlassen?.Invoke(this, EventArgs.Empty); };
            _feld.TextChanged += (s, e) => Geaendert?.Invoke(this, EventArgs.Empty);
            Cursor = Cursors.IBeam;
        }

        /// <summary>
        /// Das innere Textfeld.
        /// </summary>
        public TextBox Feld => _feld;

        /// <summary>Bei jeder Änderung des Textes.</summary>
        public event EventHandler Geaendert;
        public event EventHandler Verlassen;

        /// <summary>
        /// Null is stored as an empty string, because the TextBox text is never null.
        /// </summary>
        public string Wert { get => _feld.Text; set => _feld.Text = value ?? ""; }

        /// <summary>
        /// Nur lesbar, ohne Tabulatorhalt und mit gesperrter Färbung — in
        /// EINER Eigenschaft.
        /// </summary>
        public bool Gesperrt
        {
            get => _feld.ReadOnly;
            set
            {
                // Read-only, tab stop and colour change together, so a locked field is skipped
                // with the Tab key and looks locked.
                _feld.ReadOnly = value;
                _feld.TabStop = !value;
                _feld.BackColor = value ? Farben.Leise : Color.White;
                Invalidate();
            }
        }

        /// <summary>Rand in der Fehlerfarbe.</summary>
        public bool Fehler { get => _fehler; set { _fehler = value; Invalidate(); } }

        /// <summary>Der zugängliche Name des Textfelds.</summary>
        public string Name2 { get => _feld.AccessibleName; set => _feld.AccessibleName = value; }

        /// <summary>
        /// The height is the font height, 7 px padding above and below, and 2 px for the border. It
        /// does not depend on the width.
        /// </summary>
        public int HoeheFuer(int breite)
            => _feld.Font.Height + 2 * G.Px(7f) + 2;

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            // The font is set again on each layout so that a change of scale in G takes effect.
            _feld.Font = G.Schrift(12.5f, Gewicht.Normal);
            int f = _feld.PreferredHeight;
            // The field is centred vertically, inset 9 px at each side, and is at least 20 px
            // wide.
            _feld.SetBounds(G.Px(9f), (Height - f) / 2,
                            Math.Max(G.Px(20f), Width - 2 * G.Px(9f)), f);
        }

        /// <summary>
        /// A click on the padding around the field moves focus into the field.
        /// </summary>
        protected override void OnClick(EventArgs e) { _feld.Focus(); base.OnClick(e); }

        protected override void Malen(Graphics g)
        {
            g.Clear(Parent?.BackColor ?? Color.White);
            var r = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
            Zeichnen.Flaeche(g, r, G.Pxf(5f), Gesperrt ? Farben.Leise : Color.White);
            // Rand: bei Fokus orange, sonst beim Fehler die Fehlerfarbe.
            Color rand = _feld.Focused ? Farben.IcOrange : _fehler ? Farben.Schlecht : Farben.Ablagerand;
            Zeichnen.Rahmen(g, r, G.Pxf(5f), rand,
                            _feld.Focused || _fehler
                                ? Math.Max(1.5f, G.Pxf(1.5f)) : 1f);
        }
    }

    /// <summary>
    /// Eine Meldungszeile. Ihre Höhe kommt aus dem Text; leer ist sie 0 hoch.
    /// </summary>
    internal sealed class Meldezeile : Flaeche, IBaustein
    {
        private string _text = "";

        public Meldezeile(Gestaltung g, Color farbe) : base(g) { Farbe = farbe; }

        public Color Farbe { get; set; }

        /// <summary>
        /// Der Inhalt. Der Accessible Name trägt ihn mit.
        /// </summary>
        public string Text
        {
            get => _text;
            // Null becomes an empty string; the accessible name follows the text.
            set { _text = value ?? ""; AccessibleName = _text; Invalidate(); }
        }

        private Fliesstext Satz(int breite) => Fliesstext.Einfach(
            _text, G.Schrift(11.5f, Gewicht.Halbfett), Farbe,
            Math.Max(G.Px(40f), breite), 1.35f);

        /// <summary>
        /// An empty line reports a height of 0, so a container can leave it out of the layout.
        /// </summary>
        public int HoeheFuer(int breite) => _text.Length == 0 ? 0 : Satz(breite).Hoehe;

        protected override void Malen(Graphics g)
        {
            g.Clear(Parent?.BackColor ?? Color.White);
            if (_text.Length > 0) Satz(Width).Malen(g, 0, 0);
        }
    }

    /// <summary>
    /// Die Zeile mit den Knöpfen am Fuß. Links meint am Anfang der Zeile,
    /// rechts am Ende.
    /// </summary>
    internal sealed class Knopfreihe : Flaeche, IBaustein
    {
        private readonly List<Knopf> _knoepfe = new List<Knopf>();

        public Knopfreihe(Gestaltung g) : base(g) { }

        /// <summary>Knöpfe rechtsbündig setzen.</summary>
        public bool Rechts { get; set; }

        /// <summary>
        /// Returns the button it was given, so the caller can keep a reference or wire it up in one
        /// expression.
        /// </summary>
        public Knopf Dazu(Knopf k) { _knoepfe.Add(k); Controls.Add(k); return k; }

        public int HoeheFuer(int breite)
        {
            // The row is as tall as its tallest button; with no buttons it is 0.
            int h = 0;
            foreach (var k in _knoepfe) h = Math.Max(h, k.GetPreferredSize(Size.Empty).Height);
            return h;
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            int abstand = G.Px(8f);
            if (Rechts)
            {
                // Walks from the last button, so the order stays the same and the last button ends
                // at the right edge. For a width of 400, buttons of 100 and 80 and a gap of 8, the
                // second goes to 320 and the first to 212.
                int rx = Width;
                for (int i = _knoepfe.Count - 1; i >= 0; i--)
                {
                    var s = _knoepfe[i].GetPreferredSize(Size.Empty);
                    rx -= s.Width;
                    _knoepfe[i].SetBounds(rx, (Height - s.Height) / 2, s.Width, s.Height);
                    rx -= abstand;
                }
            }
            else
            {
                // Places the buttons from the left, each followed by an 8 px gap; each is centred
                // vertically.
                int lx = 0;
                foreach (var k in _knoepfe)
                {
                    var s = k.GetPreferredSize(Size.Empty);
                    k.SetBounds(lx, (Height - s.Height) / 2, s.Width, s.Height);
                    lx += s.Width + abstand;
                }
            }
        }

        protected override void Malen(Graphics g)
        {
            // Only the background is drawn; the buttons paint themselves as child controls.
            g.Clear(Parent?.BackColor ?? Color.White);
        }
    }
}
