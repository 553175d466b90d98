using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// Die lange Mitte: die Teile Zeile auf Zeile, links und rechts um die gleichen 24 px eingerückt.
    ///
    /// Von Hand gerollt (<see cref="Rollflaeche"/>): der Rollbalken erscheint nur, wenn der Inhalt die Sicht
    /// verlässt.
    /// </summary>
    internal sealed class Stapel : Rollflaeche
    {
        protected override int Zeilenschritt => G.Px(40f);
        private int Seite => G.Px(24f);

        public Stapel(Gestaltung g) : base(g)
        {
            Dock = DockStyle.Fill;
            BackColor = Color.White;
            TabStop = false;         // den Tab nehmen die Teile, nicht die Fläche selbst
            // Each position change moves the parts. Ruecken relies on _lagen from the last Setzen.
            Rollen.Geaendert += (s, e) => Ruecken();
        }

        private readonly List<Control> _teile = new List<Control>();
        public IReadOnlyList<Control> Teile => _teile;

        private int _inhalt;

        public void Leeren()
        {
            SuspendLayout();
            foreach (Control c in _teile) { Controls.Remove(c); c.Dispose(); }
            _teile.Clear();
            // Setting Position to 0 runs Ruecken on the already empty list. Setzen then rebuilds
            // the sizes and the bar.
            Rollen.Position = 0;
            ResumeLayout(false);
            Setzen();
        }

        /// <summary>
        /// Dazu neither sizes nor places the part. Setzen must follow, so that _lagen again holds
        /// one entry per part.
        /// </summary>
        public T Dazu<T>(T teil) where T : Control
        {
            _teile.Add(teil);
            Controls.Add(teil);
            return teil;
        }

        private readonly List<int> _lagen = new List<int>();

        public void Setzen()
        {
            // Parts are never narrower than 120 px, even when the area is.
            int breite = Math.Max(G.Px(120f), Width - 2 * Seite);

            _lagen.Clear();
            // Example with Px(n) = n: parts 100 and 50 high get positions 16 and 128, and the
            // content height is 16 + 100 + 12 + 50 + 12 + 16 = 206.
            int y = G.Px(16f);
            foreach (Control c in _teile)
            {
                // Ein verstecktes Teil bekommt eine Lage, aber keinen Platz.
                if (!c.Visible && c.Tag as string == "versteckt") { _lagen.Add(y); continue; }
                // A hidden part without the Tag "versteckt" still takes its space. IBaustein parts
                // report their height for the width; others answer GetPreferredSize with the width
                // fixed.
                int h = c is IBaustein b ? b.HoeheFuer(breite) : c.GetPreferredSize(new Size(breite, 0)).Height;
                c.Size = new Size(breite, h);
                _lagen.Add(y);
                y += h + G.Px(12f);
            }
            _inhalt = y + G.Px(16f);
            RollGroessen(_inhalt);

            Ruecken();
        }

        private void Ruecken()
        {
            SuspendLayout();
            // Each part goes to its content y minus Position. ResumeLayout(false) skips a layout
            // pass, since the positions are set here.
            for (int i = 0; i < _teile.Count; i++)
                _teile[i].Location = new Point(Seite, _lagen[i] - Rollen.Position);
            ResumeLayout(false);
            Invalidate();
        }

        /// <summary>Ein Teil in die Sicht rollen, wenn es nicht ganz zu sehen ist.</summary>
        public void Zeige(Control teil)
        {
            int i = _teile.IndexOf(teil);
            if (i < 0) return;
            // The part lands 16 px below the top edge, subject to Position's clamping. A part that
            // is already fully in view is not moved.
            int o = _lagen[i] - G.Px(16f);
            if (o < Rollen.Position || _lagen[i] + teil.Height > Rollen.Position + Height)
                Rollen.Position = o;
        }

        public override void MassAnwenden()
        {
            Setzen(); // Breiten und Abstände hängen vom Maß ab
        }

        protected override void OnSizeChanged(System.EventArgs e)
        {
            base.OnSizeChanged(e);
            Setzen(); // die Breite der Teile folgt der Fläche
        }

        protected override void Malen(Graphics g)
        {
            g.Clear(Color.White);
            Rollen.Malen(g);
        }
    }
}
