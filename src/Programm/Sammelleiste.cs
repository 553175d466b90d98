using System.Drawing;
using System.Windows.Forms;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// Die Leiste oben: „Alle reparieren" und daneben, wie viele Fälle sich noch reparieren lassen.
    /// </summary>
    internal sealed class Sammelleiste : Flaeche
    {
        public Sammelleiste(Gestaltung g) : base(g)
        {
            Dock = DockStyle.Top;
            BackColor = Farben.Leise;
            Knopf = new Knopf(g, "Alle reparieren", Knopfart.Orange)
            { Untergrund = Farben.Leise, Schriftgroesse = 12f, Innen = 4f };
            Controls.Add(Knopf); // OnLayout setzt ihn links; der Zähler steht rechts daneben
            MassAnwenden();
        }

        public Knopf Knopf { get; }

        /// <summary>Wie viele Fälle noch offen sind.</summary>
        private int _anzahl;
        public int Anzahl => _anzahl;

        public void Zaehlen(int offen, int erledigt)
        {
            _anzahl = offen;
            // Sichtbar erst von zwei Fällen an.
            Sichtbar = offen + erledigt >= 2;
            // Sichtbar is kept separately because Visible also reads false while a parent is
            // hidden.
            Visible = Sichtbar;
            // With no open cases the button is locked, while the bar can stay visible showing
            // "alle repariert".
            Knopf.Gesperrt = offen == 0;
            Invalidate();
        }

        /// <summary>Ob die Leiste nach der letzten Zählung gezeigt wird.</summary>
        public bool Sichtbar { get; private set; }

        /// <summary>Der Zähler neben dem Knopf.</summary>
        public string Zaehlertext => _anzahl > 0
            ? $"{_anzahl} reparierbar"
            : "alle repariert";

        public override void MassAnwenden()
        {
            Height = Knopf.GetPreferredSize(new Size(0, 0)).Height + G.Px(10f); // der Knopf und die Luft darunter
        }

        protected override void OnLayout(LayoutEventArgs levent)
        {
            base.OnLayout(levent);
            Size s = Knopf.GetPreferredSize(new Size(0, 0));
            // The button sits at the top, 14 px in. MassAnwenden leaves the 10 px below it.
            Knopf.SetBounds(G.Px(14f), 0, s.Width, s.Height);
        }

        /// <summary>Der Zähler rechts neben dem Knopf, auf dessen Höhe mittig.</summary>
        protected override void Malen(Graphics g)
        {
            g.Clear(Farben.Leise);
            var schrift = G.Schrift(11.5f, Gewicht.Normal);
            // The count is centred on the button's height, and the button starts at y 0.
            Zeichnen.Text(g, Zaehlertext, schrift, Farben.Text2, Knopf.Right + G.Px(10f), (Knopf.Height - schrift.Height) / 2);
        }
    }
}
