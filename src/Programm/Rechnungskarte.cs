/*
 * Shows invoice data as a scrollable receipt-style card docked on the right, with the parties,
 * item rows, the amount to pay, payment rows and remarks, and a scalloped tear-off edge at the
 * bottom. One layout routine, Anordnen, serves two purposes. Called with a null Graphics, it only
 * adds up heights, and that height sets the scroll range whenever the data, the width or the
 * expanded state changes. Called with a Graphics, it paints the same layout shifted by the scroll
 * position. The remarks can collapse to two lines, and the clickable more/less rectangle is stored
 * only while painting, so mouse and keyboard toggling use its last painted position.
 */
namespace Talrolor.ERechnung.Programm
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Windows.Forms;

    internal sealed class Rechnungskarte : Rollflaeche
    {
        /// <summary>
        /// Shown in the semibold font and the Schlecht colour wherever a required value is null,
        /// such as a party name, the amount, a row value or a party line.
        /// </summary>
        public const string Fehlt = "fehlt";
        public const string Mehr = "mehr";
        public const string Weniger = "weniger";
        /// <summary>
        /// Number of remark lines, summed across all remarks, that stay visible while the remarks
        /// are collapsed.
        /// </summary>
        public const int ZugeklappteZeilen = 2;

        private Rechnungsangaben _angaben;
        private bool _aufgeklappt;
        /// <summary>
        /// Hit area of the more/less toggle as last painted, in painted coordinates. It is empty
        /// when no toggle is shown, and Return/Space toggling is then disabled.
        /// </summary>
        private Rectangle _mehr;
        private bool _ueberMehr;

        public Rechnungskarte(Gestaltung g) : base(g)
        {
            Dock = DockStyle.Right;
            BackColor = Farben.Leise;
            AccessibleName = "Die Rechnung";
            MassAnwenden();
        }

        /// <summary>
        /// Assigning new data collapses the remarks, scrolls back to the top and hides the card
        /// when the value is null. The scroll range is then recomputed from the new content height.
        /// </summary>
        public Rechnungsangaben Angaben
        {
            get { return _angaben; }
            set
            {
                _angaben = value;
                _aufgeklappt = false;
                Rollen.Position = 0;
                Visible = value != null;
                Setzen();
                Invalidate();
            }
        }

        /// <summary>
        /// Toggling changes how many remark lines are laid out, so the scroll range is recomputed
        /// before the repaint.
        /// </summary>
        public bool Aufgeklappt
        {
            get { return _aufgeklappt; }
            set
            {
                _aufgeklappt = value;
                Setzen();
                Invalidate();
            }
        }

        /// <summary>
        /// Measured by a full layout pass without drawing, so each read wraps all the text again.
        /// It is 0 when there is no data or no usable width.
        /// </summary>
        public int Inhaltshoehe
        {
            get { return Anordnen(null); }
        }

        public bool Rollbar
        {
            get { return Inhaltshoehe > Height; }
        }

        public void ZumEnde()
        {
            Rollen.Position = Rollen.Hoechstwert;
        }

        protected override int Zeilenschritt
        {
            get { return G.Px(40); }
        }

        /// <summary>
        /// The scroll range depends on this width, because every text wraps to the card width.
        /// </summary>
        public override void MassAnwenden()
        {
            Width = G.Px(270);
            Setzen();
        }

        /// <summary>
        /// A new size changes both the wrapping width and the visible height, and the scroll range
        /// depends on both.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            Setzen();
        }

        private void Setzen()
        {
            RollGroessen(Anordnen(null));
        }

        /// <summary>
        /// Uses _mehr from the last paint, so a click before the first paint, or while no toggle is
        /// shown, hits nothing.
        /// </summary>
        protected override void MausRunterInhalt(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && _mehr.Contains(e.Location))
                Aufgeklappt = !_aufgeklappt;
        }

        /// <summary>
        /// Repaints only when the hover state changes, and then only the toggle's rectangle.
        /// </summary>
        protected override void MausUeberInhalt(Point? p)
        {
            var ueber = p.HasValue && _mehr.Contains(p.Value);
            if (ueber == _ueberMehr) return;
            _ueberMehr = ueber;
            Cursor = ueber ? Cursors.Hand : Cursors.Default;
            Invalidate(_mehr);
        }

        /// <summary>
        /// Return and Space toggle the remarks only while a toggle is on screen; otherwise they,
        /// and all other keys, go to the base handling.
        /// </summary>
        protected override void Taste(Keys taste)
        {
            if ((taste == Keys.Return || taste == Keys.Space) && !_mehr.IsEmpty)
            {
                Aufgeklappt = !_aufgeklappt;
                return;
            }
            base.Taste(taste);
        }

        /// <summary>
        /// Paints the background, a one-pixel hairline at the left edge, the content at the current
        /// scroll position, the scrollbar over it and finally a focus frame inset by 3 scaled
        /// pixels.
        /// </summary>
        protected override void Malen(Graphics g)
        {
            g.Clear(Farben.Leise);
            using (var haarlinie = new SolidBrush(Farben.Linie))
                g.FillRectangle(haarlinie, 0, 0, 1, Height);

            Anordnen(g);
            Rollen.Malen(g);
            Fokusrahmen(g, new Rectangle(G.Px(3), G.Px(3), Width - 2 * G.Px(3), Height - 2 * G.Px(3)), G.Pxf(6));
        }

        /// <summary>
        /// Lays out the card from top to bottom and returns the total content height. When
        /// measuring, it starts at offset 0. When painting, it starts at minus the scroll position
        /// and adds that position back on return, so both modes return the same height. Example: at
        /// position 50 the heading is drawn at 16 - 50 = -34, and the result is y + 16 + 50.
        /// </summary>
        private int Anordnen(Graphics g)
        {
            var angaben = _angaben;
            if (angaben == null) return 0;

            // The left margin begins after the one-pixel hairline painted in Malen.
            var links = 1 + G.Px(18);
            var breite = Width - links - G.Px(18);
            // A card too narrow for any content yields height 0 instead of wrapping to a negative
            // width.
            if (breite <= 0) return 0;

            var versatz = g == null ? 0 : Rollen.Position;
            var y = G.Px(16) - versatz;
            var ueberschrift = G.Schrift(11.5f, Gewicht.Halbfett);
            if (g != null) Zeichnen.Gesperrt(g, "DIE RECHNUNG", ueberschrift, Farben.IcGrau, links, y, G.Pxf(0.7f));
            y += ueberschrift.Height + G.Px(12);

            // The receipt is measured first so its white rounded background and border can be
            // drawn beneath it. A second call then paints the text on top, and the tear-off edge
            // comes last so it covers the card's bottom.
            var hoeheBeleg = Beleg(null, angaben, links, y, breite);
            if (g != null)
            {
                var karte = new Rectangle(links, y, breite, hoeheBeleg);
                var r = G.Pxf(8);
                Zeichnen.Flaeche(g, karte, r, Color.White);
                Zeichnen.Rahmen(g, karte, r, Farben.Linie, 1f);
                Beleg(g, angaben, links, y, breite);
                Abrisskante(g, karte, r);
            }
            y += hoeheBeleg;

            if (angaben.Hinweis != null)
            {
                y += G.Px(10);
                var hinweis = Fliesstext.Einfach(angaben.Hinweis, G.Schrift(10.5f, Gewicht.Normal), Farben.Text2, breite, 1.4f);
                if (g != null) hinweis.Malen(g, links, y);
                y += hinweis.Hoehe;
            }

            return y + G.Px(16) + versatz;
        }

        /// <summary>
        /// Lays out the receipt inside 14 scaled pixels of padding. The returned height includes
        /// that padding plus 4 extra pixels at the bottom.
        /// </summary>
        private int Beleg(Graphics g, Rechnungsangaben a, int x0, int y0, int breite)
        {
            var pad = G.Px(14);
            var x = x0 + pad;
            var w = breite - 2 * pad;
            var y = y0 + pad;
            var abstand = G.Px(10);

            y += Partei(g, "VON", a.Absender, x, y, w) + abstand;
            y += Partei(g, "AN", a.Empfaenger, x, y, w) + abstand;
            if (a.Lieferung != null) y += Partei(g, "LIEFERUNG AN", a.Lieferung, x, y, w) + abstand;

            y += Zeilen(g, a.Zeilen, x, y, w);

            y += abstand - G.Px(4);
            Strich(g, x, y, w);
            y += G.Px(8);

            var gross = G.Schrift(18, Gewicht.Fett);
            var normal = G.Schrift(14, Gewicht.Normal);
            var halbfett = G.Schrift(12, Gewicht.Halbfett);
            // The total line is as tall as the large font, and both the label and the amount are
            // bottom-aligned to it, the label raised by one pixel.
            var zeile = gross.Height;
            if (g != null)
            {
                Zeichnen.Text(g, "Zu zahlen", normal, Farben.Text, x, y + zeile - normal.Height - G.Px(1));
                var wert = a.ZuZahlen ?? Fehlt;
                // A missing amount shows "fehlt" in the smaller semibold font. The value is
                // right-aligned by measuring its width.
                Font schrift = a.ZuZahlen == null ? halbfett : gross;
                var breiteWert = Zeichnen.Messen(wert, schrift).Width;
                Zeichnen.Text(g, wert, schrift, a.ZuZahlen == null ? Farben.Schlecht : Farben.IcBlau, x + w - breiteWert, y + zeile - schrift.Height);
            }
            y += zeile;

            if (a.Zahlung.Count > 0)
            {
                y += Abschnitt(g, "ZAHLUNG", x, y, w);
                // The trailing gap after the last payment row is shortened by 4 pixels.
                y += Zeilen(g, a.Zahlung, x, y, w) - G.Px(4);
            }

            // Without remarks there is no toggle, so a painting pass clears _mehr while measuring
            // passes leave it unchanged.
            if (a.Bemerkungen.Count > 0)
            {
                y += Abschnitt(g, "BEMERKUNGEN", x, y, w);
                y += Bemerkungen(g, a, x, y, w);
            }
            else if (g != null)
                _mehr = Rectangle.Empty;

            return y + pad + G.Px(4) - y0;
        }

        // Überschrift über einem Abschnitt - durch einen gestrichelten Strich getrennt, wie alles
        // innerhalb der Karte.
        private int Abschnitt(Graphics g, string titel, int x, int y, int w)
        {
            var oben = y;
            y += G.Px(10);
            Strich(g, x, y, w);
            y += G.Px(8);
            var schrift = G.Schrift(10.5f, Gewicht.Normal);
            if (g != null) Zeichnen.Gesperrt(g, titel, schrift, Farben.Text2, x, y, G.Pxf(0.5f));
            return y + schrift.Height + G.Px(4) - oben;
        }

        private Fliesstext Notiz(string text, int w)
        {
            return Fliesstext.Einfach(text, G.Schrift(12, Gewicht.Normal), Farben.Text, w, 1.35f);
        }

        // Die Bemerkungen der Rechnung, auf zwei Zeilen zugeklappt. Über zwei Zeilen gibt es eine
        // Mehr-/Weniger-Schaltfläche.
        private int Bemerkungen(Graphics g, Rechnungsangaben a, int x, int y, int w)
        {
            var oben = y;
            // The line height is the font size times 1.35, the same factor Notiz wraps with, so
            // line counts convert to pixel heights and clip heights.
            var zeile = (int)Math.Round(G.Schrift(12, Gewicht.Normal).Size * 1.35f);
            var texte = new System.Collections.Generic.List<Fliesstext>();
            var gesamt = 0;
            foreach (var b in a.Bemerkungen)
            {
                var t = Notiz(b, w);
                texte.Add(t);
                gesamt += t.Zeilen;
            }
            // Collapsing applies only when all remarks together exceed two lines; otherwise, or
            // when expanded, the line budget is unlimited. Example: remarks of 1 and 3 lines total
            // 4. Collapsed, the first shows its line, the second shows 1 of its 3, and the loop
            // stops with no budget left.
            var zuklappbar = gesamt > ZugeklappteZeilen;
            var uebrig = zuklappbar && !_aufgeklappt ? ZugeklappteZeilen : int.MaxValue;

            for (var i = 0; i < texte.Count && uebrig > 0; i++)
            {
                if (i > 0) y += G.Px(4);
                var zeilen = Math.Min(texte[i].Zeilen, uebrig);
                if (g != null)
                {
                    // The clip is narrowed to the visible lines of this remark and then restored,
                    // so a partly shown remark is cut at a line boundary.
                    var al = g.Clip;
                    g.SetClip(new Rectangle(x, y, w, zeilen * zeile), CombineMode.Intersect);
                    texte[i].Malen(g, x, y);
                    g.Clip = al;
                }
                y += zeilen * zeile;
                uebrig -= zeilen;
            }

            // The toggle reads "weniger" when expanded and "mehr" when collapsed. It is sized to
            // the measured word, underlined, and drawn orange while hovered.
            var mehr = Rectangle.Empty;
            if (zuklappbar)
            {
                var schrift = G.Schrift(12, Gewicht.Halbfett);
                var wort = _aufgeklappt ? Weniger : Mehr;
                mehr = new Rectangle(x, y + G.Px(2), Zeichnen.Messen(wort, schrift).Width, schrift.Height);
                if (g != null)
                {
                    var farbe = _ueberMehr ? Farben.IcOrange : Farben.IcBlau;
                    Zeichnen.Text(g, wort, schrift, farbe, mehr.X, mehr.Y);
                    using (var pen = new Pen(farbe, Math.Max(1, G.Pxf(1))))
                        g.DrawLine(pen, mehr.X, mehr.Bottom - G.Px(1), mehr.Right, mehr.Bottom - G.Px(1));
                }
                y += schrift.Height + G.Px(4);
            }
            // Only painting passes store the rectangle, because it must match the position the
            // user sees.
            if (g != null) _mehr = mehr;
            return y - oben;
        }

        // Der gestrichelte Strich innerhalb der Karte.
        private void Strich(Graphics g, int x, int y, int w)
        {
            // When measuring it does nothing; it has no height of its own, and callers add the
            // spacing around it.
            if (g == null) return;
            using (var pen = new Pen(Farben.Linie, Math.Max(1, G.Pxf(1))))
            {
                pen.DashStyle = DashStyle.Dash;
                // Smoothing is switched off only for the dashed line. The mode stays set on the
                // Graphics, so Zeichnen.Glatt is called before any further drawing.
                g.SmoothingMode = SmoothingMode.None;
                g.DrawLine(pen, x, y, x + w, y);
                Zeichnen.Glatt(g);
            }
        }

        /// <summary>
        /// A row marked Absatz with a value puts its label on its own line and wraps each
        /// newline-separated part of the value to the full width. Any other row keeps label and
        /// value on one line, with the value right-aligned after the label and cut with an
        /// ellipsis.
        /// </summary>
        private int Zeilen(Graphics g, System.Collections.Generic.IReadOnlyList<Kartenzeile> zeilen, int x, int y, int w)
        {
            var schrift = G.Schrift(12, Gewicht.Normal);
            var halbfett = G.Schrift(12, Gewicht.Halbfett);
            var oben = y;

            foreach (var z in zeilen)
            {
                if (z.Absatz && z.Wert != null)
                {
                    if (g != null) Zeichnen.Text(g, z.Bezeichnung, schrift, Farben.Text2, x, y);
                    y += schrift.Height + G.Px(1);
                    foreach (var zeile in z.Wert.Split('\n'))
                    {
                        var t = Fliesstext.Einfach(zeile, schrift, Farben.Text, w, 1.35f);
                        if (g != null) t.Malen(g, x, y);
                        y += t.Hoehe;
                    }
                    y += G.Px(4);
                    continue;
                }

                if (g != null)
                {
                    Zeichnen.Text(g, z.Bezeichnung, schrift, Farben.Text2, x, y);
                    // A null value shows "fehlt" in the Schlecht colour. An Absatz row with a null
                    // value also ends up in this one-line form.
                    var wert = z.Wert ?? Fehlt;
                    Font font = z.Wert == null ? halbfett : schrift;
                    var links = Zeichnen.Messen(z.Bezeichnung, schrift).Width + G.Px(10);
                    var feld = new Rectangle(x + links, y, w - links, font.Height);
                    Zeichnen.Text(g, wert, font, z.Wert == null ? Farben.Schlecht : Farben.Text, feld,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.Right);
                }
                // Each single-line row advances by the normal font height plus 4, whether it is
                // drawn or only measured.
                y += schrift.Height + G.Px(4);
            }
            return y - oben;
        }

        /// <summary>
        /// Lays out one party under a spaced role caption: first the name, or "fehlt" if it is
        /// null, then one wrapped paragraph per group in p.Zeilen. Each entry becomes a run
        /// prefixed with a space, null entries become " fehlt", and empty groups are skipped. Every
        /// block advances by at least one line height.
        /// </summary>
        private int Partei(Graphics g, string rolle, Parteiangaben p, int x, int y, int w)
        {
            var klein = G.Schrift(10.5f, Gewicht.Normal);
            var schrift = G.Schrift(12, Gewicht.Normal);
            var fett = G.Schrift(12, Gewicht.Halbfett);
            var oben = y;
            if (g != null) Zeichnen.Gesperrt(g, rolle, klein, Farben.Text2, x, y, G.Pxf(0.5f));
            y += klein.Height;

            var zeilenhoehe = (int)Math.Round(schrift.Size * 1.4f);
            var name = p.Name == null
                ? Fliesstext.Einfach(Fehlt, fett, Farben.Schlecht, w, 1.4f)
                : Fliesstext.Einfach(p.Name, schrift, Farben.Text, w, 1.4f);
            if (g != null) name.Malen(g, x, y);
            y += Math.Max(zeilenhoehe, name.Hoehe);

            foreach (var zeilen in p.Zeilen)
            {
                if (zeilen.Count == 0) continue;
                var laeufe = new System.Collections.Generic.List<Lauf>();
                foreach (var z in zeilen)
                    laeufe.Add(z == null
                        ? new Lauf(" " + Fehlt, fett, Farben.Schlecht)
                        : new Lauf(" " + z, schrift, Farben.Text));
                var t = Fliesstext.Setzen(laeufe, w, zeilenhoehe);
                if (g != null) t.Malen(g, x, y);
                y += Math.Max(zeilenhoehe, t.Hoehe);
            }
            return y - oben;
        }

        // Die gezackte Abrisskante unten, über die volle Kartenbreite.
        private void Abrisskante(Graphics g, Rectangle karte, float radius)
        {
            // Clips to the inner rounded outline and a bottom strip 6 scaled pixels high, then
            // fills the strip with the background colour. White circles of radius 6, spaced 12
            // apart and centred 2 above the strip, each reach 4 into it, leaving
            // background-coloured teeth between them and a thin band below. The previous clip is
            // restored afterwards.
            var hoehe = G.Pxf(6);
            var schritt = G.Pxf(12);
            var kreisradius = G.Pxf(6);
            var umriss = new RectangleF(karte.X + 1, karte.Bottom - 1 - hoehe, karte.Width - 2, hoehe);
            using (var weg = Zeichnen.Abgerundet(new RectangleF(karte.X + 1, karte.Y + 1, karte.Width - 2, karte.Height - 2), radius - 1))
            {
                var alClip = g.Clip;
                g.SetClip(weg, CombineMode.Intersect);
                g.SetClip(umriss, CombineMode.Intersect);
                using (var leise = new SolidBrush(Farben.Leise))
                    g.FillRectangle(leise, umriss);
                using (var weiss = new SolidBrush(Color.White))
                {
                    var x = umriss.X + schritt / 2;
                    // Each circle has a radius of kreisradius and is centred every schritt. The
                    // loop runs until a circle's left edge passes the strip, so the last partial
                    // scallop reaches the right edge.
                    while (x - kreisradius < umriss.Right)
                    {
                        g.FillEllipse(weiss, x - kreisradius, umriss.Y - G.Pxf(2) - kreisradius, 2 * kreisradius, 2 * kreisradius);
                        x += schritt;
                    }
                }
                g.Clip = alClip;
            }
        }
    }
}
