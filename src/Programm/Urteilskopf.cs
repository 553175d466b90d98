/*
 * Shows the verdict header above the findings: the Ergebnis setter decides whether the repair
 * button appears and with which label, Setzen wraps the texts to the free width, places both
 * buttons and sets the control's own height, and Malen draws the symbol and the texts measured
 * there. Setzen runs in the constructor, on every resize, in MassAnwenden and for each new result.
 * Text, button positions and height therefore always follow the current width.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// Der Kopf über den Befunden: das Urteil als Symbol und Titel, darunter die Zusammenfassung
    /// und was selbst nachzutragen ist; rechts „Fehler reparieren“ und „Prüfbericht speichern“.
    /// </summary>
    internal sealed class Urteilskopf : Flaeche
    {
        private const string BerichtText = "Prüfbericht speichern";

        private Ansichtsergebnis _ergebnis;
        private Fliesstext _titel;
        private Fliesstext _zusammenfassung;
        private Fliesstext _selbst;
        /// <summary>
        /// Combined height of title, summary and the optional note, including the gaps between
        /// them; it is 0 without a result and drives both the header height and the vertical
        /// centring in Malen.
        /// </summary>
        private int _textHoehe;
        // Visible of a child reads false while the window is hidden, so the state is kept here.
        private bool _reparierbar;

        public Urteilskopf(Gestaltung g) : base(g)
        {
            Dock = DockStyle.Top;
            AccessibleRole = AccessibleRole.Grouping;
            Reparieren = new Knopf(g, "Reparieren", Knopfart.Orange) { Visible = false, TabIndex = 0 };
            // The report button starts locked; nothing in this class unlocks it.
            Bericht = new Knopf(g, BerichtText, Knopfart.Normal) { Gesperrt = true, TabIndex = 1 };
            Controls.Add(Reparieren);
            Controls.Add(Bericht);
            MassAnwenden();
        }

        public Knopf Reparieren { get; }
        public Knopf Bericht { get; }

        /// <summary>Das gezeigte Ergebnis; null lässt den Kopf leer.</summary>
        public Ansichtsergebnis Ergebnis
        {
            get { return _ergebnis; }
            set
            {
                _ergebnis = value;
                // A null label hides the repair button and leaves its previous text untouched.
                var knopf = value == null ? null : Darstellung.Reparaturknopf(value);
                if (knopf != null) Reparieren.Text = knopf;
                _reparierbar = knopf != null;
                Reparieren.Visible = _reparierbar;
                AccessibleName = value == null ? null : Darstellung.Titel(value.Urteil);
                AccessibleDescription = value == null ? null : Darstellung.Zusammenfassung(value);
                Setzen();
            }
        }

        private int Seite => G.Px(24);
        private int Symbolgroesse => G.Px(44);

        public override void MassAnwenden() => Setzen();

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            Setzen();
        }

        /// <summary>
        /// Knöpfe rechts neben der Textspalte; bliebe dem Text so zu wenig Breite, stehen sie unter
        /// ihm. Die Höhe folgt dem umbrochenen Text.
        /// </summary>
        private void Setzen()
        {
            var bericht = Bericht.GetPreferredSize(Size.Empty);
            var reparieren = _reparierbar ? Reparieren.GetPreferredSize(Size.Empty) : Size.Empty;
            // Worked example at a scale where Px returns its argument: Bericht 160 wide,
            // Reparieren 120, so knoepfe = 160 + 120 + 8 = 288 and textLinks = 24 + 44 + 14 = 82.
            // At Width 800, daneben = 800 − 82 − 288 − 16 − 24 = 390, and the buttons sit beside
            // the text. At Width 650 it is 240, below 300, so they move underneath.
            int knoepfe = bericht.Width + (_reparierbar ? reparieren.Width + G.Px(8) : 0);
            int textLinks = Seite + Symbolgroesse + G.Px(14);
            int daneben = Width - textLinks - knoepfe - G.Px(16) - Seite;
            bool darunter = daneben < G.Px(300);
            int breite = Math.Max(G.Px(80), darunter ? Width - textLinks - Seite : daneben);

            // Clearing first lets a null result empty the header instead of keeping the previous
            // texts.
            _titel = _zusammenfassung = _selbst = null;
            _textHoehe = 0;
            if (_ergebnis != null)
            {
                _titel = Fliesstext.Einfach(Darstellung.Titel(_ergebnis.Urteil), G.Schrift(19, Gewicht.Halbfett), Farben.IcBlau, breite, 1.3f);
                _zusammenfassung = Fliesstext.Einfach(Darstellung.Zusammenfassung(_ergebnis), G.Schrift(12.5f), Farben.Text2, breite, 1.4f);
                var selbst = Darstellung.Selbsthinweis(_ergebnis);
                if (selbst != null)
                    _selbst = Fliesstext.Einfach(selbst, G.Schrift(12, Gewicht.Halbfett), Farben.Warn, breite, 1.4f);
                // The gaps of 2 and 4 must match the offsets Malen uses, otherwise the drawn text
                // overruns the computed height.
                _textHoehe = _titel.Hoehe + G.Px(2) + _zusammenfassung.Hoehe + (_selbst == null ? 0 : G.Px(4) + _selbst.Hoehe);
            }

            int oben = G.Px(20);
            int y, x, innen;
            if (darunter)
            {
                y = oben + Math.Max(Symbolgroesse, _textHoehe) + G.Px(12);
                // This x puts the left edge of the button row at the text column, whether or not
                // the repair button is shown to the left of Bericht.
                x = textLinks + knoepfe - bericht.Width;
                innen = y - oben + bericht.Height;
            }
            else
            {
                // Beside the text, Bericht is centred vertically on the symbol and its right edge
                // keeps the side margin.
                y = oben + (Symbolgroesse - bericht.Height) / 2;
                x = Width - Seite - bericht.Width;
                innen = Math.Max(Math.Max(Symbolgroesse, _textHoehe), bericht.Height);
            }
            // The extra pixel makes room for the separator line that Malen draws at Height − 1.
            int hoehe = oben + innen + G.Px(18) + 1;
            // Changing Height raises OnSizeChanged, which calls Setzen again; comparing first
            // stops that repeat once the height is stable.
            if (Height != hoehe) Height = hoehe;

            Bericht.SetBounds(x, y, bericht.Width, bericht.Height);
            if (_reparierbar)
                Reparieren.SetBounds(x - G.Px(8) - reparieren.Width, y, reparieren.Width, reparieren.Height);
            Invalidate();
        }

        protected override void Malen(Graphics g)
        {
            g.Clear(Color.White);
            using (var linie = new SolidBrush(Farben.Linie))
                g.FillRectangle(linie, Seite, Height - 1, Width - 2 * Seite, 1);
            if (_ergebnis == null || _titel == null) return;

            int oben = G.Px(20);
            var u = _ergebnis.Urteil;
            Zeichnen.Rundsymbol(g, Darstellung.ZeichenFuer(u), new RectangleF(Seite, oben, Symbolgroesse, Symbolgroesse),
                Farben.Symbolgrund(Darstellung.TonFuer(u)), Color.White);

            int x = Seite + Symbolgroesse + G.Px(14);
            // A short text block is centred on the symbol; a longer one starts at its top.
            int y = oben + Math.Max(0, (Symbolgroesse - _textHoehe) / 2);
            _titel.Malen(g, x, y);
            y += _titel.Hoehe + G.Px(2);
            _zusammenfassung.Malen(g, x, y);
            y += _zusammenfassung.Hoehe;
            // Uses the same 4-pixel gap before the note that Setzen counted in _textHoehe.
            if (_selbst != null) _selbst.Malen(g, x, y + G.Px(4));
        }
    }
}
