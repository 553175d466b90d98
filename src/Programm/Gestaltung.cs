/*
 * Provides the window's visual building blocks: a fixed palette with tone lookups and mixing, a
 * per-window scale factor that converts design pixels to device pixels and caches fonts, and a
 * scrollable help view with the dialog that hosts it. The help view lays out every help section
 * into absolutely positioned paint blocks whenever its size or scale changes, and paints only the
 * blocks that reach into the visible band. The dialog creates its own Gestaltung, passes it to
 * every child it builds, and disposes it, and with it every cached font, when the dialog itself is
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// Farben der Oberflaeche.
    /// </summary>
    internal static class Farben
    {
        public static readonly Color IcBlau   = Hex(0x14374E);
        public static readonly Color IcOrange = Hex(0xFC974E);
        public static readonly Color IcGrau   = Hex(0x798488);

        // Flaechen und Linien.
        public static readonly Color Grund = Hex(0xE9EDF0);
        public static readonly Color Flaeche = Color.White;
        public static readonly Color Leise = Hex(0xF4F6F8);
        public static readonly Color Linie = Hex(0xDCE2E6);

        // Text.
        public static readonly Color Text  = Hex(0x1E2A33);
        public static readonly Color Text2 = Hex(0x5B6770);

        public static readonly Color Ablagerand = Hex(0x9FB3C0);
        public static readonly Color Profil = Hex(0xE7EEF3);

        public static readonly Color Gut = Hex(0x1F9D63);
        public static readonly Color GutFlaeche = Hex(0xE6F5EE);
        public static readonly Color Warn = Hex(0xC98100);
        public static readonly Color WarnFlaeche = Hex(0xFFF4DE);
        public static readonly Color Schlecht = Hex(0xC2412D);
        public static readonly Color SchlechtFlaeche = Hex(0xFCE9E5);
        public static readonly Color Info = Hex(0x2F6FB0);
        public static readonly Color InfoFlaeche = Hex(0xE8F0FA);
        public static readonly Color Grau = Hex(0x8E9AA2);
        public static readonly Color GrauSymbol = Hex(0xB7C1C7);
        public static readonly Color GrauFlaeche = Hex(0xEEF1F3);

        /// <summary>
        /// Every tone other than Gut, Warn, Schlecht and Info, Grau included, falls through to the
        /// gray colour; Hell below follows the same pattern with the light surface colours.
        /// </summary>
        public static Color Kraeftig(Ton t) => t switch
        {
            Ton.Gut => Gut, Ton.Warn => Warn, Ton.Schlecht => Schlecht,
            Ton.Info => Info, _ => Grau
        };

        public static Color Hell(Ton t) => t switch
        {
            Ton.Gut => GutFlaeche, Ton.Warn => WarnFlaeche, Ton.Schlecht => SchlechtFlaeche,
            Ton.Info => InfoFlaeche, _ => GrauFlaeche
        };

        /// <summary>Grundfarbe eines Symbols; beim grauen Ton die hellere Symbolfarbe.</summary>
        public static Color Symbolgrund(Ton t) => t == Ton.Grau ? GrauSymbol : Kraeftig(t);

        /// <summary>Linear mischen.</summary>
        public static Color Mischen(Color a, Color b, float anteilB)
        {
            // A share of 0 yields a and 1 yields b; white mixed with black at 0.25 gives 255 *
            // 0.75 = 191.25 per channel, rounded to 191. The result is always opaque, and a share
            // outside 0..1 can push a channel past 0–255, which Color.FromArgb rejects with an
            // exception.
            float r = 1f - anteilB;
            return Color.FromArgb((int)Math.Round(a.R * r + b.R * anteilB),
                                  (int)Math.Round(a.G * r + b.G * anteilB),
                                  (int)Math.Round(a.B * r + b.B * anteilB));
        }

        /// <summary>
        /// Splits a 0xRRGGBB value into its three bytes and returns an opaque colour; any bits
        /// above the lowest 24 are dropped by the masks.
        /// </summary>
        public static Color Hex(int rgb) => Color.FromArgb((rgb >> 16) & 0xFF, (rgb >> 8) & 0xFF, rgb & 0xFF);
    }

    /// <summary>
    /// Schrift und Faktor eines Fensters. Schriften werden nach Familie, Groesse und Stil
    /// zwischengespeichert und hier freigegeben.
    /// </summary>
    internal sealed class Gestaltung : IDisposable
    {
        public Gestaltung(float faktor = 1f) { Faktor = faktor; }

        /// <summary>
        /// Scale from design pixels to device pixels; Px, Pxf and every font size handed out are
        /// multiplied by it.
        /// </summary>
        public float Faktor { get; private set; }
        /// <summary>
        /// Raised only after the factor really changed and the font cache was emptied, so handlers
        /// can fetch fresh fonts at once.
        /// </summary>
        public event EventHandler Geaendert;

        /// <summary>
        /// Setzt den Faktor. Bei einer Aenderung werden alle zwischengespeicherten Schriften
        /// freigegeben.
        /// </summary>
        public void FaktorSetzen(float faktor)
        {
            // Differences below 0.001 count as no change, so the cache stays filled and no event
            // is raised.
            if (Math.Abs(faktor - Faktor) < 0.001f) return;
            // The cache key holds only the unscaled size, so fonts built for the old factor must
            // go before the new factor is set; fonts handed out earlier are disposed here and
            // callers have to fetch them again.
            AlleSchriftenFreigeben();
            Faktor = faktor;
            Geaendert?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Uses Math.Round's default to-even rule: at factor 1.5, Px(12.5) gives 18.75 and so 19,
        /// while Px(5) gives 7.5 and so 8.
        /// </summary>
        public int Px(float wert) => (int)Math.Round(wert * Faktor);
        public float Pxf(float wert) => wert * Faktor;
        public Size Px(float breite, float hoehe) => new Size(Px(breite), Px(hoehe));

        public Font Schrift(float px, Gewicht gewicht = Gewicht.Normal)
        {
            // Ab 18 px die Display-Familie, darunter die Text-Familie.
            bool gross = px >= 18;
            // Halbfett is chosen by a semibold family name with regular style, Fett by bold style
            // on the normal family; the 18 threshold is tested on the unscaled size, so the family
            // choice does not shift with the factor.
            string name = gewicht == Gewicht.Halbfett
                ? (gross ? GrossHalbfett : TextHalbfett)
                : (gross ? GrossNormal : TextNormal);
            var stil = gewicht == Gewicht.Fett ? FontStyle.Bold : FontStyle.Regular;
            return Holen(name, px, stil);
        }

        /// <summary>
        /// Fixed-width text always uses regular style from the monospace family resolved at
        /// startup.
        /// </summary>
        public Font Mono(float px) => Holen(Festbreite, px, FontStyle.Regular);

        private Font Holen(string familie, float px, FontStyle stil)
        {
            // The key stores the unscaled size in hundredths, so 12.5 and 12.504 share key 1250
            // while 12.51 gets its own font.
            var schluessel = (familie, (int)Math.Round(px * 100), stil);
            if (!_schriften.TryGetValue(schluessel, out var f))
            {
                // Built in pixel units at the scaled size, never below 1: size 12.5 at factor 1.5
                // becomes an 18.75-pixel font. The cache owns it, so callers must not dispose it.
                f = new Font(familie, Math.Max(1f, px * Faktor), stil, GraphicsUnit.Pixel);
                _schriften[schluessel] = f;
            }
            return f;
        }

        private static string Familie(string gewuenscht, string ersatz)
        {
            // Probes whether a family is installed: when it is not, System.Drawing substitutes
            // another family, the probe font reports a different name and the replacement name is
            // returned instead.
            try
            {
                using var pruef = new Font(gewuenscht, 10f);
                return string.Equals(pruef.Name, gewuenscht, StringComparison.OrdinalIgnoreCase)
                    ? gewuenscht : ersatz;
            }
            catch (ArgumentException) { return ersatz; }
        }

        /// <summary>
        /// Fonts keyed by family, size in hundredths of a design pixel and style; this instance
        /// owns and disposes every font in it.
        /// </summary>
        private readonly Dictionary<(string, int, FontStyle), Font> _schriften = new Dictionary<(string, int, FontStyle), Font>();
        /// <summary>
        /// Resolved once per process during type initialization, before any Gestaltung exists; each
        /// falls back to its second name when the first is not installed.
        /// </summary>
        private static readonly string TextNormal = Familie("Segoe UI Variable Text", "Segoe UI");
        private static readonly string TextHalbfett = Familie("Segoe UI Variable Text Semibold", "Segoe UI Semibold");
        private static readonly string GrossNormal = Familie("Segoe UI Variable Display", "Segoe UI");
        private static readonly string GrossHalbfett = Familie("Segoe UI Variable Display Semib", "Segoe UI Semibold");
        private static readonly string Festbreite = Familie("Cascadia Mono", "Consolas");

        private void AlleSchriftenFreigeben()
        {
            // Disposes before clearing, so no disposed font can be returned from the cache
            // afterwards.
            foreach (var f in _schriften.Values) f.Dispose();
            _schriften.Clear();
        }

        /// <summary>
        /// Leaves Faktor unchanged; a later Schrift call would fill the cache again.
        /// </summary>
        public void Dispose() => AlleSchriftenFreigeben();
    }

    /// <summary>
    /// Rollbare Hilfeansicht. Die Abschnitt-Texte liegen in Hilfetexte.Abschnitte.
    /// </summary>
    internal sealed class Hilfeansicht : Rollflaeche
    {
        private int _inhalt;
        /// <summary>
        /// Each entry holds a block's top in content coordinates, its height and a painter taking
        /// graphics, left x and on-screen top; entries are appended in increasing top order, which
        /// Malen relies on.
        /// </summary>
        private readonly List<(int, int, Action<Graphics, int, int>)> _bloecke = new List<(int, int, Action<Graphics, int, int>)>();

        public Hilfeansicht(Gestaltung g) : base(g)
        {
            Dock = DockStyle.Fill;
            BackColor = Color.White;
            AccessibleRole = AccessibleRole.Document;
            AccessibleName = "Hilfe";
            // Screen readers get the whole help as one text, since the sections are painted rather
            // than held in child controls.
            AccessibleDescription = string.Join(" ", Hilfetexte.Abschnitte.Select(a =>
                a.Titel + ". " + a.Einleitung + " " + string.Join(" ", a.Punkte)));
        }

        /// <summary>
        /// The base class gets 40 design pixels, scaled, as its step value.
        /// </summary>
        protected override int Zeilenschritt => G.Px(40);
        // Hoehe des gesetzten Inhalts, sichtbar zur Pruefung, ob die gesamte
        // Hilfe rollbar erreichbar ist.
        public int Inhaltshoehe => _inhalt;

        /// <summary>
        /// Scale changes and resizes both lay out again, because every block position and line
        /// break depends on the width and the factor.
        /// </summary>
        public override void MassAnwenden() => Setzen();
        protected override void OnSizeChanged(EventArgs e) { base.OnSizeChanged(e); Setzen(); }

        private int Rand => G.Px(24);

        private void Setzen()
        {
            _bloecke.Clear();
            // Usable text width is the view minus a 24-pixel margin on each side and 8 more; at
            // factor 1 and width 760 this is 704.
            int breite = Width - 2 * Rand - G.Px(8);
            // When too narrow, the view is left empty while the previous content height and scroll
            // size stay as they were.
            if (breite <= G.Px(40)) return;

            int y = G.Px(18);
            // These fonts come from the shared cache and are held by the painters, so after a
            // factor change the blocks must be rebuilt before the next paint.
            var titel = G.Schrift(15, Gewicht.Halbfett);
            var text = G.Schrift(12.5f, Gewicht.Normal);
            var klein = G.Schrift(11, Gewicht.Normal);

            int einzug = G.Px(18);

            foreach (var abschnitt in Hilfetexte.Abschnitte)
            {
                int kopfY = y, kopfH = titel.Height;
                // The title block is exactly as tall as its font and is drawn in the brand blue.
                _bloecke.Add((kopfY, kopfH,
                    (gg, x, yy) => Zeichnen.Text(gg, abschnitt.Titel, titel, Farben.IcBlau, x, yy)));
                y += kopfH + G.Px(6);

                // Legal sections skip the bullet layout and the closing separator; introduction
                // and points alike become full-width paragraphs in the 11-pixel font with 1.3 line
                // spacing.
                if (abschnitt.Lizenztext)
                {
                    // Im rechtlichen Abschnitt steht jeder Satz als eigener Absatz in kleiner Schrift.
                    foreach (var satz in new[] { abschnitt.Einleitung }.Concat(abschnitt.Punkte))
                    {
                        var absatz = Fliesstext.Einfach(satz, klein, Farben.Text, breite, 1.3f);
                        _bloecke.Add((y, absatz.Hoehe, (gg, x, yy) => absatz.Malen(gg, x, yy)));
                        y += absatz.Hoehe + G.Px(6);
                    }
                    y += G.Px(18);
                    continue;
                }

                // Einleitung über die volle Textbreite; die Punkte eingerückt darunter.
                var einl = Fliesstext.Einfach(abschnitt.Einleitung, text, Farben.Text, breite, 1.35f);
                _bloecke.Add((y, einl.Hoehe, (gg, x, yy) => einl.Malen(gg, x, yy)));
                y += einl.Hoehe + G.Px(6);

                foreach (var s in abschnitt.Punkte)
                {
                    // Points get the text width less the indent, so wrapped lines stay under the
                    // first line of the point instead of under the bullet.
                    var satz = Fliesstext.Einfach(s, text, Farben.Text, breite - einzug, 1.35f);
                    _bloecke.Add((y, satz.Hoehe, (gg, x, yy) =>
                    {
                        // The bullet sits 5 pixels into the indent at 62 % of one text-line
                        // height, so it lines up with the first line of the point only.
                        Zeichnen.Punkt(gg, Farben.IcGrau, x + G.Pxf(5), yy + text.Height * 0.62f, G.Pxf(2.5f));
                        satz.Malen(gg, x + einzug, yy);
                    }));
                    y += satz.Hoehe + G.Px(6);
                }
                y += G.Px(8);
                // A 1-pixel separator spanning the text width closes every non-legal section,
                // followed by an 18-pixel gap.
                int linie = y;
                _bloecke.Add((linie, 1, (gg, x, yy) =>
                {
                    using var b = new SolidBrush(Farben.Linie);
                    gg.FillRectangle(b, x, yy, breite, 1);
                }));
                y += G.Px(18);
            }

            // The content height, including the last gap, becomes the scroll range handed to the
            // base class.
            _inhalt = y;
            RollGroessen(_inhalt);
            Invalidate();
        }

        protected override void Malen(Graphics g)
        {
            g.Clear(Color.White);
            // Blocks are shifted up by the scroll position; since they are ordered by top, the
            // loop stops at the first block starting below the view and skips those ending above
            // it.
            int versatz = Rollen.Position;
            foreach (var (by, hoehe, malen) in _bloecke)
            {
                int yy = by - versatz;
                if (yy > Height) break;
                if (yy + hoehe < 0) continue;
                malen(g, Rand, yy);
            }
            // Scroll bar and focus frame are drawn after the content so they stay on top; the
            // frame is inset by 3 scaled pixels.
            Rollen.Malen(g);
            Fokusrahmen(g, new Rectangle(G.Px(3), G.Px(3), Width - 2 * G.Px(3), Height - 2 * G.Px(3)), G.Pxf(6));
        }
    }

    /// <summary>
    /// Help window that sizes everything from the factor passed in and releases its own Gestaltung
    /// together with itself.
    /// </summary>
    internal sealed class Hilfedialog : Form
    {
        private readonly Gestaltung _g;
        private readonly Hilfeansicht _ansicht;
        private readonly Panel _wurzel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };

        public Hilfedialog(float faktor)
        {
            _g = new Gestaltung(faktor);
            Text = "Hilfe";
            // Automatic scaling is off because every size here is already multiplied by the
            // factor; scaling by WinForms as well would apply it twice.
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9f);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            // Lets the form see Escape even while the help view holds the focus.
            KeyPreview = true;
            // Client area of 760 by 660 design pixels, never smaller than 520 by 400.
            ClientSize = _g.Px(760, 660);
            MinimumSize = SizeFromClientSize(_g.Px(520, 400));

            _ansicht = new Hilfeansicht(_g) { TabIndex = 0 };
            var fuss = new Fuss(_g) { TabIndex = 1 };
            fuss.Schliessen.Click += (s, e) => Close();

            // Docking handles the last-added control first, so the footer takes the bottom, the
            // header the top, the orange bar sits under the header and the help view fills the
            // rest; another add order gives another stack.
            _wurzel.Controls.Add(_ansicht);
            _wurzel.Controls.Add(new Trennlinie(_g));
            _wurzel.Controls.Add(new Kopf(_g, "Hilfe: so funktioniert das Programm"));
            _wurzel.Controls.Add(fuss);
            Controls.Add(_wurzel);
        }

        internal Hilfeansicht Ansicht => _ansicht;

        /// <summary>Bild des Dialoginhalts.</summary>
        public Bitmap Aufnahme()
        {
            // Lays out first so the bitmap matches the current size; the caller owns the returned
            // bitmap and must dispose it.
            _wurzel.PerformLayout();
            var bmp = new Bitmap(_wurzel.Width, _wurzel.Height, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            _wurzel.DrawToBitmap(bmp, new Rectangle(Point.Empty, _wurzel.Size));
            return bmp;
        }
        /// <summary>
        /// Focus moves to the help view so keyboard input reaches it without a click.
        /// </summary>
        protected override void OnShown(EventArgs e) { base.OnShown(e); _ansicht.Focus(); }
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape) Close();
            base.OnKeyDown(e);
        }
        protected override void Dispose(bool disposing)
        {
            // The form font reference is taken before base disposal and released afterwards
            // together with the shared fonts, so the child controls are disposed before the fonts
            // they paint with.
            var alt = disposing ? Font : null;
            base.Dispose(disposing);
            if (disposing) { alt?.Dispose(); _g.Dispose(); }
        }

        private sealed class Kopf : Flaeche
        {
            public Kopf(Gestaltung g, string text) : base(g)
            {
                Dock = DockStyle.Top;
                Text = text;
                AccessibleRole = AccessibleRole.StaticText;
                AccessibleName = text;
                MassAnwenden();
            }
            /// <summary>
            /// Header height is fixed at 54 design pixels; the title is cut with an ellipsis when
            /// it does not fit between the 24-pixel margins.
            /// </summary>
            public override void MassAnwenden() => Height = G.Px(54);
            protected override void Malen(Graphics g)
            {
                g.Clear(Color.White);
                int px = G.Px(24);
                var schrift = G.Schrift(14, Gewicht.Halbfett);
                Zeichnen.Text(g, Text, schrift, Farben.IcBlau,
                    new Rectangle(px, 0, Width - 2 * px, Height),
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            }
        }

        private sealed class Fuss : Flaeche
        {
            public Fuss(Gestaltung g) : base(g)
            {
                Dock = DockStyle.Bottom;
                BackColor = Farben.Leise;
                Schliessen = new Knopf(g, "Schließen", Knopfart.Normal) { Untergrund = Farben.Leise };
                Controls.Add(Schliessen);
                MassAnwenden();
            }
            public Knopf Schliessen { get; }
            public override void MassAnwenden()
            {
                Height = G.Px(60);
                PerformLayout();
            }
            protected override void OnLayout(LayoutEventArgs levent)
            {
                base.OnLayout(levent);
                // The close button keeps its preferred height, is at least 110 design pixels wide,
                // sits 24 pixels from the right edge and is centred vertically.
                var bd = Schliessen.GetPreferredSize(Size.Empty);
                bd.Width = Math.Max(bd.Width, G.Px(110));
                Schliessen.SetBounds(Width - G.Px(24) - bd.Width, (Height - bd.Height) / 2, bd.Width, bd.Height);
            }
            protected override void Malen(Graphics g)
            {
                g.Clear(Farben.Leise);
                using var b = new SolidBrush(Farben.Linie);
                // A one-pixel line along the top separates the footer from the content above.
                g.FillRectangle(b, 0, 0, Width, 1);
            }
        }
    }
}
