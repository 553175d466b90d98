using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Windows.Forms;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// Eine Fläche, deren Inhalt höher sein kann als die Sicht und die hoch und runter rollt: von Hand, mit dem
    /// Rollrad, den Tasten und einem dünnen Rollbalken am Rand, der nur erscheint, wenn der Inhalt die Sicht verlässt.
    /// </summary>
    internal abstract class Rollflaeche : Flaeche
    {
        protected Rollflaeche(Gestaltung g) : base(g)
        {
            SetStyle(ControlStyles.Selectable, true);
            TabStop = true;
            // _rollen comes from a field initialiser and already exists here. Any position change
            // repaints, so the bar follows.
            Rollen.Geaendert += (s, e) => Invalidate();
        }

        private readonly Rollbalken _rollen = new Rollbalken();
        protected Rollbalken Rollen => _rollen;

        protected void RollGroessen(int inhalt)
        {
            // The bar is at least 3 px wide, 3 px from the right edge and 4 px from top and
            // bottom. Sicht is the full height, not the track.
            int breit = Math.Max(3, G.Px(5f));
            _rollen.Bahn = new Rectangle(Width - breit - G.Px(3f), G.Px(4f), breit, Math.Max(0, Height - G.Px(8f)));
            _rollen.Groessen(inhalt, Height);
        }

        /// <summary>Die Maus über dem Inhalt, oder null, wenn sie auf dem Rollbalken oder nicht mehr da ist.</summary>
        protected virtual void MausUeberInhalt(Point? p) { }
        /// <summary>Maus auf dem Inhalt, nicht auf dem Rollbalken.</summary>
        protected virtual void MausRunterInhalt(MouseEventArgs e) { }
        protected abstract int Zeilenschritt { get; }

        /// <summary>Die Pfeil-, Blätter-, Pos1- und Ende-Taste rollen die Fläche.</summary>
        protected virtual void Taste(Keys taste)
        {
            switch (taste)
            {
                case Keys.Up: _rollen.Position -= Zeilenschritt; break;
                case Keys.Down: _rollen.Position += Zeilenschritt; break;
                // Paging moves one height less one line step, so one line of the previous view
                // stays visible.
                case Keys.PageUp: _rollen.Position -= Height - Zeilenschritt; break;
                case Keys.PageDown: _rollen.Position += Height - Zeilenschritt; break;
                case Keys.Home: _rollen.Position = 0; break;
                case Keys.End: _rollen.Position = _rollen.Hoechstwert; break;
            }
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            // Multiplying before dividing keeps small touchpad deltas: Delta 30 with a step of 40
            // scrolls 10, where 30 / 120 first would give 0. One notch of -120 scrolls down one
            // step.
            _rollen.Position -= e.Delta * Zeilenschritt / 120; // eine Rastung, ein Zeilenschritt
            base.OnMouseWheel(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus(); // damit die Tasten danach hier ankommen
            // Only a left click can land on the bar. Any other button, or a left click beside the
            // bar, goes to the content.
            if (e.Button != MouseButtons.Left || !_rollen.MausRunter(e.Location)) MausRunterInhalt(e);
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            _rollen.MausBewegt(e.Location);
            // Only the widened bar band is repainted, and only when the hover state changes.
            bool ht = _rollen.Trifft(e.Location);
            if (ht != _rollen.Hervorgehoben)
            {
                _rollen.Hervorgehoben = ht;
                Invalidate(Rectangle.Inflate(_rollen.Bahn, _rollen.Bahn.Width, 0));
            }
            // While dragging or over the bar the content sees no mouse, so it drops its hover.
            MausUeberInhalt(_rollen.Zieht || ht ? (Point?)null : e.Location);
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (_rollen.Zieht) { _rollen.MausHoch(); Invalidate(); }
            base.OnMouseUp(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            if (_rollen.Hervorgehoben) { _rollen.Hervorgehoben = false; Invalidate(); }
            MausUeberInhalt(null);
            base.OnMouseLeave(e);
        }

        /// <summary>Die Roll- und Blättertasten gehören der Fläche.</summary>
        protected override bool IsInputKey(Keys keyData)
        {
            // Masking with KeyCode claims these keys with modifiers too. Without this, the arrows
            // would move focus and never reach OnKeyDown. Delete is claimed so a derived Taste can
            // receive it.
            switch (keyData & Keys.KeyCode)
            {
                case Keys.Up:
                case Keys.Down:
                case Keys.PageUp:
                case Keys.PageDown:
                case Keys.Home:
                case Keys.End:
                case Keys.Delete:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Every key reaches Taste, not only the claimed ones.
            Taste(e.KeyCode);
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Repaint so drawing that depends on focus follows it.
        /// </summary>
        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    }
}
