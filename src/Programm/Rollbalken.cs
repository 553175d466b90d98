using System;
using System.Drawing;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// Ein dünner Rollbalken am rechten Rand – nur, wenn der Inhalt die Sicht verlässt; kräftig, wo die Maus ist
    /// oder gezogen wird, sonst blass; gerundet.
    /// </summary>
    internal sealed class Rollbalken
    {
        public event EventHandler Geaendert;

        public int Inhalt { get; private set; }
        public int Sicht { get; private set; }
        /// <summary>Die Bahn, auf der der Balken geht.</summary>
        public Rectangle Bahn { get; set; }
        public bool Hervorgehoben { get; set; }

        /// <summary>
        /// A Sicht of 0 also hides the bar. Together with Inhalt &gt; Sicht this keeps Inhalt above
        /// zero for the division in Daumen.
        /// </summary>
        public bool Noetig => Inhalt > Sicht && Sicht > 0;
        public int Hoechstwert => Math.Max(0, Inhalt - Sicht);

        private int _position;
        public int Position
        {
            get => _position;
            set
            {
                // Every assignment is clamped to 0..Hoechstwert, and Geaendert fires only when the
                // clamped value differs.
                int neu = Math.Max(0, Math.Min(Hoechstwert, value));
                if (neu == _position) return;
                _position = neu;
                Geaendert?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Groessen(int inhalt, int sicht)
        {
            Inhalt = inhalt;
            Sicht = sicht;
            // Assigning the old value clamps it again. When content shrinks below Position +
            // Sicht, Position drops to the new maximum and Geaendert fires.
            Position = _position; // kürzt sich von selbst, wenn hinten Luft aufkommt
        }

        /// <summary>
        /// Der Daumen: mindestens dreimal so hoch wie breit, und so weit vom oberen Rand weg, wie es die
        /// Position vorgibt.
        /// </summary>
        public Rectangle Daumen
        {
            get
            {
                if (!Noetig) return Rectangle.Empty;
                // The thumb is proportional to Sicht / Inhalt and is computed in long so large
                // sizes cannot overflow. Example: a 5 × 400 track with Sicht 500 and Inhalt 2000
                // gives max(15, 100) = 100 px. At Position 750 of 1500 the thumb sits 150 px down
                // the remaining 300.
                int hoehe = Math.Max(Bahn.Width * 3, (int)((long)Bahn.Height * Sicht / Inhalt));
                int bahn = Bahn.Height - hoehe;
                int y = Bahn.Y + (Hoechstwert == 0 ? 0 : (int)((long)bahn * _position / Hoechstwert));
                return new Rectangle(Bahn.X, y, Bahn.Width, hoehe);
            }
        }

        /// <summary>
        /// _ziehStart is -1 whenever no drag is running.
        /// </summary>
        public bool Zieht => _ziehStart >= 0;

        public void Malen(Graphics g)
        {
            if (!Noetig) return;
            Rectangle d = Daumen;
            Color farbe = Zieht || Hervorgehoben ? Farben.IcGrau : Farben.Mischen(Farben.IcGrau, Color.White, 0.45f);
            Zeichnen.Flaeche(g, d, d.Width / 2f, farbe);
        }

        // -----------------------------------------------------------------------------------------
        // Maus
        // -----------------------------------------------------------------------------------------

        /// <summary>
        /// Auf die Bahn gedrückt? Daumen greifen und ziehen, die Bahn darüber mit einem Sprung um eine Sicht –
        /// wie eine Scrollleiste auch.
        /// </summary>
        private int _ziehStart = -1;

        public bool MausRunter(Point p)
        {
            // The hit band reaches one bar width beyond each side of the track, the same band
            // Trifft uses. A return of true means the bar took the click.
            if (!Noetig || p.X < Bahn.X - Bahn.Width || p.X > Bahn.Right + Bahn.Width) return false;
            Rectangle d = Daumen;
            // A press inside the thumb starts a drag; a press above or below it jumps by one
            // Sicht.
            if (p.Y >= d.Y && p.Y < d.Bottom) { _ziehStart = p.Y; _ziehPosition = _position; }
            else Position += p.Y < d.Y ? -Sicht : Sicht;
            return true;
        }

        private int _ziehPosition;

        public void MausBewegt(Point p)
        {
            if (!Zieht) return;
            int bahn = Bahn.Height - Daumen.Height;
            if (bahn <= 0) return;
            // The offset is measured from the grab point and the grab position, not added up step
            // by step, so rounding cannot drift. Moving across the whole free track covers the
            // full Hoechstwert.
            Position = _ziehPosition + (int)((long)(p.Y - _ziehStart) * Hoechstwert / bahn);
        }

        public void MausHoch() => _ziehStart = -1;

        /// <summary>Die Bahn, damit auch ein Balken zum Greifen kommt, der im Ruhezustand nur ein Wink ist.</summary>
        public bool Trifft(Point p) => Noetig && p.X >= Bahn.X - Bahn.Width && p.X <= Bahn.Right + Bahn.Width;
    }
}
