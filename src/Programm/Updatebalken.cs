using System;
using System.Drawing;
using System.Windows.Forms;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// Der orange Balken am oberen Rand: eine neuere Programmfassung liegt zum Holen bereit. Links die Meldung,
    /// rechts „Was ist neu?" und „Jetzt aktualisieren".
    /// </summary>
    internal sealed class Updatebalken : Flaeche
    {
        public Updatebalken(Gestaltung g) : base(g)
        {
            Dock = DockStyle.Top;
            BackColor = Farben.IcOrange;
            _wasNeu = new Knopf(g, "Was ist neu?", Knopfart.Hell) { Untergrund = Farben.IcOrange, Radius = 4f, Innen = 4f };
            _jetzt = new Knopf(g, "Jetzt aktualisieren", Knopfart.Dunkel) { Untergrund = Farben.IcOrange, Radius = 4f, Innen = 4f };
            // The clicks are passed on with the bar, not the button, as sender.
            _wasNeu.Click += (s, e) => WasNeuGeklickt?.Invoke(this, EventArgs.Empty);
            _jetzt.Click += (s, e) => AktualisierenGeklickt?.Invoke(this, EventArgs.Empty);
            // Die Tastenfolge von links nach rechts: „Jetzt aktualisieren" kommt nach „Was ist neu?".
            _wasNeu.TabIndex = 0;
            _jetzt.TabIndex = 1;
            Controls.Add(_wasNeu);
            Controls.Add(_jetzt);
            MassAnwenden();
        }

        private readonly Knopf _wasNeu;
        private readonly Knopf _jetzt;

        /// <summary>
        /// Der Balken meldet nur die Klicks; was darauf folgt, entscheidet das Fenster.
        /// </summary>
        public event EventHandler WasNeuGeklickt;
        public event EventHandler AktualisierenGeklickt;

        private string _meldung = "";
        /// <summary>
        /// The message is also the bar's accessible name.
        /// </summary>
        public string Meldung { get => _meldung; set { _meldung = value; AccessibleName = value; Invalidate(); } }

        /// <summary>Ein neues Maß verlangt auch eine neue Höhe; die Knöpfe richten sich selbst neu ein.</summary>
        public override void MassAnwenden()
        {
            Height = G.Px(34f); // so hoch, dass die Knöpfe hineinpassen
            PerformLayout();    // die Knöpfe sitzen am rechten Rand: ihr Platz folgt der Fensterbreite
        }

        /// <summary>Die Knöpfe rechtsbündig, „Jetzt aktualisieren" ganz außen.</summary>
        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            int rand = G.Px(14f);
            int zwischen = G.Px(10f);
            int rechts = Width - rand;
            // _jetzt goes first so it takes the outermost place, 14 px from the edge, with _wasNeu
            // 10 px to its left.
            foreach (var k in new[] { _jetzt, _wasNeu })
            {
                Size s = k.GetPreferredSize(new Size(0, 0));
                rechts -= s.Width;
                k.SetBounds(rechts, (Height - s.Height) / 2, s.Width, s.Height);
                rechts -= zwischen;
            }
        }

        protected override void Malen(Graphics g)
        {
            g.Clear(Farben.IcOrange);
            var schrift = G.Schrift(12.5f, Gewicht.Halbfett);
            int rand = G.Px(14f);
            // The message ends 10 px before "Was ist neu?", so it depends on the buttons having
            // been laid out. A long message is cut with "…".
            var rahmen = new Rectangle(rand, 0, _wasNeu.Left - rand - G.Px(10f), Height);
            Zeichnen.Text(g, _meldung, schrift, Color.White, rahmen, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
        }
    }
}
