/*
 * Draws and runs a push button for the card dialogs. The look is worked out afresh on each paint
 * in Malen from Art and three flags: hover, left button held, and locked. The locked flag blocks
 * the Click event in OnClick, and every route leads through OnClick: mouse, Space or Return, and
 * PerformClickIntern. GetPreferredSize measures the same font that Malen draws with, so the
 * measured size fits the drawn text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>Ein selbst gezeichneter Knopf der Kartendialoge.</summary>
    internal sealed class Knopf : Flaeche
    {
        /// <summary>
        /// Hover and pressed state only change how the button is painted; they never trigger a
        /// click themselves.
        /// </summary>
        private bool _ueber;
        private bool _gedrueckt;
        private bool _gesperrt;

        public Knopf(Gestaltung g, string text, Knopfart art) : base(g)
        {
            Text = text;
            Art = art;
            Cursor = Cursors.Hand;
            // StandardClick und Selectable, damit der Knopf Fokus und Tastatur annimmt.
            SetStyle(ControlStyles.StandardClick | ControlStyles.Selectable, true);
            TabStop = true;
            AccessibleRole = AccessibleRole.PushButton;
        }

        public Knopfart Art { get; private set; }

        public float Schriftgroesse { get; set; } = 12.5F;
        public float Radius { get; set; } = 5F;
        public float Innen { get; set; } = 6F;
        public Color Untergrund { get; set; } = Farben.Flaeche;

        /// <summary>Sperrt den Knopf für Maus und Tastatur und zeichnet ihn abgeblendet.</summary>
        public bool Gesperrt
        {
            get { return _gesperrt; }
            // Besides the flag, the setter swaps the cursor, sets an accessibility note and
            // repaints, so a lock shows at once.
            set
            {
                _gesperrt = value;
                Cursor = value ? Cursors.Default : Cursors.Hand;
                AccessibleDescription = value ? "nicht verfügbar" : null;
                Invalidate();
            }
        }

        /// <summary>
        /// Normal and Haupt buttons use regular weight; Orange, Dunkel and Hell use bold.
        /// </summary>
        private Font Schrift { get { return G.Schrift(Schriftgroesse, Art == Knopfart.Normal || Art == Knopfart.Haupt ? Gewicht.Normal : Gewicht.Fett); } }

        public override Size GetPreferredSize(Size proposedSize)
        {
            Size t = Zeichnen.Messen(Text, Schrift);
            // The kinds with a 1-pixel border get one extra pixel per side. For a Normal button
            // whose text measures 80 pixels, the width is 80 + G.Px(24F) + 2.
            int r = Art == Knopfart.Normal || Art == Knopfart.Haupt || Art == Knopfart.Orange ? 1 : 0;
            return new Size(t.Width + G.Px(24F) + 2 * r, Schrift.Height + 2 * G.Px(Innen) + 2 * r);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Invalidate();
        }

        protected override void Malen(Graphics g)
        {
            g.Clear(Untergrund);
            Color flaeche, schrift, linie;
            // The kinds other than Normal start with border and fill in the same colour, so no
            // frame is drawn for them until hover or lock changes the fill.
            switch (Art)
            {
                case Knopfart.Orange: flaeche = Farben.IcOrange; schrift = Color.White; linie = Farben.IcOrange; break;
                case Knopfart.Dunkel: flaeche = Farben.IcBlau; schrift = Color.White; linie = Farben.IcBlau; break;
                case Knopfart.Haupt: flaeche = Farben.IcBlau; schrift = Color.White; linie = Farben.IcBlau; break;
                case Knopfart.Hell: flaeche = Color.White; schrift = Farben.IcBlau; linie = flaeche; break;
                default: flaeche = Color.White; schrift = Farben.Text; linie = Farben.Linie; break;
            }
            if (!_gesperrt && _ueber)
            {
                // On hover, Orange, Dunkel and Haupt darken by mixing in 8% black, or 16% while
                // pressed. Normal and Hell switch to Farben.Leise instead.
                flaeche = Art == Knopfart.Normal || Art == Knopfart.Hell ? Farben.Leise : Farben.Mischen(flaeche, Color.Black, _gedrueckt ? 0.16F : 0.08F);
                if (Art == Knopfart.Normal)
                {
                    linie = Farben.Ablagerand;
                }
            }
            if (_gesperrt)
            {
                // The order matters: the text colour is mixed toward the already faded fill, so
                // locked text keeps a fixed contrast to its own background.
                flaeche = Farben.Mischen(flaeche, Untergrund, 0.5F);
                schrift = Farben.Mischen(schrift, flaeche, 0.45F);
                linie = Farben.Mischen(linie, Untergrund, 0.5F);
            }
            RectangleF s = new RectangleF(0, 0, Width, Height);
            float r = G.Pxf(Radius);
            Zeichnen.Flaeche(g, s, r, flaeche);
            // After a hover on a filled kind, the fill is darker than the unchanged border colour,
            // so a thin frame in the original colour appears.
            if (linie != flaeche)
            {
                Zeichnen.Rahmen(g, s, r, linie, 1F);
            }
            if (Focused && ShowFocusCues)
            {
                // The focus ring is at least 2 pixels wide, even when G.Pxf(2F) is smaller.
                Zeichnen.Rahmen(g, s, r, Farben.IcOrange, Math.Max(2F, G.Pxf(2F)));
            }
            Font f = Schrift;
            Size t = Zeichnen.Messen(Text, f);
            // Integer halving centres the text; any odd leftover pixel falls to the right or
            // bottom.
            Zeichnen.Text(g, Text, f, schrift, (Width - t.Width) / 2, (Height - f.Height) / 2);
        }

        protected override void OnClick(EventArgs e)
        {
            // This single check covers mouse clicks, keyboard activation and PerformClickIntern,
            // since all of them call OnClick.
            if (!_gesperrt)
            {
                base.OnClick(e);
            }
        }

        /// <summary>Löst den Klick aus wie ein Mausklick; ist der Knopf gesperrt, bleibt er
        /// wirkungslos.</summary>
        internal void PerformClickIntern()
        {
            OnClick(EventArgs.Empty);
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            _ueber = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            _ueber = false;
            // Leaving clears the pressed look too, so dragging off with the button held does not
            // leave the button drawn as pressed.
            _gedrueckt = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Only the left button gives the pressed look; other buttons clear it.
            _gedrueckt = e.Button == MouseButtons.Left;
            Invalidate();
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            _gedrueckt = false;
            Invalidate();
            base.OnMouseUp(e);
        }

        protected override void OnGotFocus(EventArgs e)
        {
            Invalidate();
            base.OnGotFocus(e);
        }

        protected override void OnLostFocus(EventArgs e)
        {
            Invalidate();
            base.OnLostFocus(e);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // Marks Space and Return as input keys, so they reach OnKeyUp here instead of being
            // handled as dialog keys.
            return keyData == Keys.Space || keyData == Keys.Return || base.IsInputKey(keyData);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            // Activation happens on key release, matching how a mouse click completes on
            // button-up.
            if ((e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) && !_gesperrt)
            {
                OnClick(EventArgs.Empty);
            }
            base.OnKeyUp(e);
        }
    }
}
