/*
 * Paints the header bar of the dialogs: a logo on the left, or a bold wordmark if the image cannot
 * be loaded, and right-aligned title, subtitle and a line with the version and two clickable
 * links. Malen computes the link rectangles on every paint, and Treffer uses them for mouse hit
 * tests, so hover and clicks work only after the first paint. _ueber tracks the link under the
 * mouse and _gewaehlt the link chosen by keyboard. Clicks and Enter or Space raise
 * NeuigkeitenGeklickt or HilfeGeklickt.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>Die Kopfleiste der Dialoge: links das Wortzeichen, rechts Titel, Untertitel,
    /// die Version und die Verweise auf Hilfe und auf Neuigkeiten und Updates.</summary>
    internal sealed class Kopfleiste : Flaeche
    {
        public const string Titel = "E-Rechnungen prüfen und reparieren";
        public const string Untertitel = "ZUGFeRD · Factur-X · XRechnung, alles auf deinem Rechner";
        private const string LinkText = "Neuigkeiten und Updates";
        public const string HilfeText = "Hilfe";
        private readonly Image _logo;
        private readonly string _version;
        /// <summary>
        /// Both rectangles are empty until the first paint, so Treffer finds no link before then.
        /// </summary>
        private Rectangle _link;
        private Rectangle _hilfe;
        // 0 Link, 1 Hilfe, per Tastatur gewählt.
        private int _gewaehlt;
        // 0 Link, 1 Hilfe, -1 keiner unter dem Mauszeiger.
        private int _ueber = -1;

        public Kopfleiste(Gestaltung g, string version) : base(g)
        {
            _version = version;
            // The control owns this bitmap and frees it in Dispose.
            _logo = Bild("logo.png");
            Dock = DockStyle.Top;
            // Selectable with TabStop lets the bar take keyboard focus, so the links can be
            // reached without a mouse.
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
            AccessibleName = LinkText;
            AccessibleRole = AccessibleRole.Link;
            AccessibleDefaultActionDescription = "Öffnen";
            MassAnwenden();
        }

        public event EventHandler NeuigkeitenGeklickt;
        public event EventHandler HilfeGeklickt;

        /// <summary>
        /// Also updates AccessibleName, so screen readers announce the link that Enter or Space
        /// will open.
        /// </summary>
        internal void WaehleHilfe(bool hilfe)
        {
            _gewaehlt = hilfe ? 1 : 0;
            AccessibleName = hilfe ? HilfeText : LinkText;
            Invalidate();
        }

        public override void MassAnwenden()
        {
            Height = G.Px(62);
        }

        /// <summary>Ein eingebettetes Bild; null, wenn es fehlt oder nicht lesbar ist.</summary>
        public static Image Bild(string name)
        {
            try
            {
                // A missing resource gives a null stream, which is handled below as a null image.
                using (System.IO.Stream s = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                {
                    if (s == null)
                    {
                        return null;
                    }
                    using (Image i = Image.FromStream(s))
                    {
                        // The copy detaches the image from the stream: GDI+ needs the source
                        // stream to stay open for an image from Image.FromStream, but this stream
                        // is closed on return.
                        return new Bitmap(i);
                    }
                }
            }
            catch (ArgumentException)
            {
                // Image.FromStream throws ArgumentException for data that is not a readable image;
                // the caller then falls back to the text wordmark.
                return null;
            }
        }

        protected override void Malen(Graphics g)
        {
            g.Clear(Color.White);
            int rand = G.Px(14);
            if (_logo != null)
            {
                // The logo is scaled into a 240 by 60 box, vertically centred in the 62-unit-high
                // bar.
                Rectangle r = new Rectangle(rand, (Height - G.Px(60)) / 2, G.Px(240), G.Px(60));
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(_logo, r);
            }
            else
            {
                Font wort = G.Schrift(20, Gewicht.Fett);
                Zeichnen.Text(g, "talrolor-systems", wort, Farben.IcBlau, rand, (Height - wort.Height) / 2);
            }

            Font titel = G.Schrift(16, Gewicht.Normal);
            Font zeile2 = G.Schrift(11, Gewicht.Normal);
            Font zeile3 = G.Schrift(10, Gewicht.Normal);
            // The three text lines form one block, centred vertically by halving the free height.
            int hoehe = titel.Height + zeile2.Height + zeile3.Height;
            int y = (Height - hoehe) / 2;
            int rechts = Width - rand;
            Rechts(g, Titel, titel, Farben.IcBlau, rechts, y);
            y += titel.Height;
            Rechts(g, Untertitel, zeile2, Farben.IcGrau, rechts, y);
            y += zeile2.Height;

            string link = LinkText;
            int breiteLink = Zeichnen.Messen(link, zeile3).Width;
            int breiteHilfe = Zeichnen.Messen(HilfeText, zeile3).Width;
            int breiteSpur = Zeichnen.Messen("   ·   ", zeile3).Width;
            string version = "Version " + _version + "   ·   ";
            int breiteVersion = Zeichnen.Messen(version, zeile3).Width;
            // Lays out the third line from the right. With rand 14 and width 800, rechts is 786; a
            // 150-pixel link starts at 636. With a 20-pixel separator and 30-pixel Hilfe, Hilfe
            // starts at 586, its separator at 616, and the version text with its own trailing
            // separator ends at 586.
            int rechtsLink = rechts - breiteLink;
            int rechtsHilfe = rechtsLink - breiteSpur - breiteHilfe;
            Zeichnen.Text(g, version, zeile3, Farben.IcGrau, rechtsHilfe - breiteVersion, y);
            Zeichnen.Text(g, HilfeText, zeile3, _ueber == 1 ? Farben.IcOrange : Farben.IcBlau, rechtsHilfe, y);
            Zeichnen.Text(g, "   ·   ", zeile3, Farben.IcGrau, rechtsHilfe + breiteHilfe, y);
            Zeichnen.Text(g, link, zeile3, _ueber == 0 ? Farben.IcOrange : Farben.IcBlau, rechtsLink, y);
            // These rectangles are kept for hit testing, so they always match the most recent
            // layout.
            _link = new Rectangle(rechtsLink, y, breiteLink, zeile3.Height);
            _hilfe = new Rectangle(rechtsHilfe, y, breiteHilfe, zeile3.Height);
            // The focus ring is drawn only when the control has focus and Windows shows focus
            // cues.
            if (Focused && ShowFocusCues)
            {
                // Der Fokusrahmen umgibt den per Tastatur gewählten Verweis.
                Zeichnen.Rahmen(g, Rectangle.Inflate(_gewaehlt == 1 ? _hilfe : _link, G.Px(4), G.Px(1)), G.Pxf(3), Farben.IcOrange, Math.Max(1.5F, G.Pxf(1.5F)));
            }
            // Unterstreicht den Verweis unter dem Mauszeiger.
            if (_ueber >= 0)
            {
                Rectangle r = _ueber == 1 ? _hilfe : _link;
                using (Pen st = new Pen(Farben.IcOrange, Math.Max(1F, G.Pxf(1F))))
                {
                    // The underline sits 2 units above the bottom of the text line; smoothing is
                    // off so the thin line stays sharp.
                    int linie = y + zeile3.Height - G.Px(2);
                    g.SmoothingMode = SmoothingMode.None;
                    g.DrawLine(st, r.Left, linie, r.Right, linie);
                }
            }
        }

        /// <summary>Der Verweis an diesem Punkt: 0 Link, 1 Hilfe, -1 keiner.</summary>
        private int Treffer(Point p)
        {
            // Link takes precedence if the rectangles ever overlap; -1 means the point hit
            // neither.
            return _link.Contains(p) ? 0 : _hilfe.Contains(p) ? 1 : -1;
        }

        private void Ausloesen(int link)
        {
            // Any other value, such as -1 from a miss, raises nothing.
            if (link == 0)
            {
                if (NeuigkeitenGeklickt != null) NeuigkeitenGeklickt(this, EventArgs.Empty);
            }
            else if (link == 1)
            {
                if (HilfeGeklickt != null) HilfeGeklickt(this, EventArgs.Empty);
            }
        }

        private static void Rechts(Graphics g, string text, Font f, Color farbe, int rechts, int y)
        {
            // Right-aligns by subtracting the measured text width from the right edge.
            Zeichnen.Text(g, text, f, farbe, rechts - Zeichnen.Messen(text, f).Width, y);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            int u = Treffer(e.Location);
            // Repaints and swaps the cursor only when the hovered link changes, not on every mouse
            // move.
            if (u != _ueber)
            {
                _ueber = u;
                Cursor = u >= 0 ? Cursors.Hand : Cursors.Default;
                Invalidate();
            }
            base.OnMouseMove(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            // Leaving the control clears any hover highlight and underline.
            if (_ueber >= 0)
            {
                _ueber = -1;
                Cursor = Cursors.Default;
                Invalidate();
            }
            base.OnMouseLeave(e);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            // Only the left button activates a link, and a click outside both links does nothing.
            if (e.Button == MouseButtons.Left)
            {
                Ausloesen(Treffer(e.Location));
            }
            base.OnMouseClick(e);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            // These keys are claimed as input keys, so arrows and Enter reach OnKeyDown and
            // OnKeyUp instead of moving focus or closing the dialog.
            return keyData == Keys.Return || keyData == Keys.Space || keyData == Keys.Left || keyData == Keys.Right || base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Hilfe is drawn to the left of the link, so Left selects Hilfe and Right selects the
            // link.
            if (e.KeyCode == Keys.Left)
            {
                WaehleHilfe(true);
            }
            else if (e.KeyCode == Keys.Right)
            {
                WaehleHilfe(false);
            }
            base.OnKeyDown(e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            // Fires the keyboard-chosen link on key release; _gewaehlt starts at 0, so the updates
            // link is the default.
            if (e.KeyCode == Keys.Return || e.KeyCode == Keys.Space)
            {
                Ausloesen(_gewaehlt);
            }
            base.OnKeyUp(e);
        }

        protected override void OnGotFocus(EventArgs e)
        {
            // Repaints so the focus ring appears or disappears with focus.
            Invalidate();
            base.OnGotFocus(e);
        }

        protected override void OnLostFocus(EventArgs e)
        {
            Invalidate();
            base.OnLostFocus(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the logo is freed here; fonts come from G and are not released.
                if (_logo != null) _logo.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
