using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// Die Leiste am unteren Rand des Fensters: links eine Meldung, rechts die Schaltflächen, auf grauem Grund
    /// (<see cref="Farben.Leise"/>) mit einer Linie oben.
    /// </summary>
    internal sealed class Fussleiste : Flaeche
    {
        private readonly List<Knopf> _knoepfe = new List<Knopf>();
        private string _meldung;

        public Fussleiste(Gestaltung g) : base(g)
        {
            Dock = DockStyle.Bottom;
            BackColor = Farben.Leise;
            MassAnwenden();
        }

        /// <summary>Die Farbe der Meldung links neben den Knöpfen.</summary>
        public Color MeldungFarbe { get; set; } = Farben.Schlecht;

        public IReadOnlyList<Knopf> Knoepfe => _knoepfe;

        /// <summary>Null oder leer: keine Meldung.</summary>
        public string Meldung { get => _meldung; set { _meldung = value; AccessibleDescription = value; Invalidate(); } }

        /// <summary>
        /// Each button takes the bar's grey as its background and joins the row at the right end.
        /// </summary>
        public Knopf Dazu(Knopf k)
        {
            k.Untergrund = Farben.Leise;
            _knoepfe.Add(k);
            Controls.Add(k);
            PerformLayout();
            return k;
        }

        /// <summary>Nimmt alle Knöpfe und die Meldung weg.</summary>
        public void Leeren()
        {
            // Buttons are disposed as well as removed, so a button handed to Dazu must not be used
            // again after Leeren.
            foreach (Knopf b in _knoepfe)
            {
                Controls.Remove(b);
                b.Dispose();
            }
            _knoepfe.Clear();
            _meldung = null;
            MeldungFarbe = Farben.Schlecht;
            Invalidate();
        }

        public override void MassAnwenden()
        {
            // The bar is at least as tall as a 34 px button plus line and padding, and grows for
            // taller buttons. With Px(34) = 34 and Px(12) = 12 that gives 1 + 24 + 34 = 59.
            int h = G.Px(34f);
            foreach (Knopf b in _knoepfe) h = Math.Max(h, b.GetPreferredSize(new Size(0, 0)).Height);
            Height = 1 + 2 * G.Px(12f) + h; // die Linie oben, das Polster, der Knopf
        }

        /// <summary>Die Breite aller Knöpfe samt den Abständen dazwischen.</summary>
        private int Knopfbreite => _knoepfe.Sum(k => k.GetPreferredSize(Size.Empty).Width) + Math.Max(0, _knoepfe.Count - 1) * G.Px(8f);

        /// <summary>Die Knöpfe rechtsbündig, in der Reihenfolge, in der sie dazukamen.</summary>
        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            int rechts = Width - G.Px(24f);
            // Walking backwards puts the button added last at the right edge, 24 px in, and each
            // earlier one 8 px to its left. The + 1 centres them below the top line.
            for (int i = _knoepfe.Count - 1; i >= 0; i--)
            {
                Size s = _knoepfe[i].GetPreferredSize(Size.Empty);
                rechts -= s.Width;
                _knoepfe[i].SetBounds(rechts, 1 + (Height - 1 - s.Height) / 2, s.Width, s.Height);
                rechts -= G.Px(8f);
            }
        }

        protected override void Malen(Graphics g)
        {
            g.Clear(Farben.Leise);
            using (var linie = new SolidBrush(Farben.Linie)) g.FillRectangle(linie, 0, 0, Width, 1);
            if (string.IsNullOrEmpty(_meldung)) return;

            int links = G.Px(24f);
            // The message gets what is left after the left margin, the buttons, the right margin
            // and a gap of one margin before the buttons, but never less than 80 px.
            int breite = Math.Max(G.Px(80f), Width - links - Knopfbreite - 2 * G.Px(24f));
            var text = Fliesstext.Einfach(_meldung, G.Schrift(12f, Gewicht.Halbfett), MeldungFarbe, breite, 1.3f);
            // Text taller than the bar starts right under the line instead of above it.
            text.Malen(g, links, 1 + Math.Max(0, (Height - 1 - text.Hoehe) / 2));
        }
    }
}
