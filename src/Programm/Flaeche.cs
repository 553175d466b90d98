using System;
using System.Drawing;
using System.Windows.Forms;

namespace Talrolor.ERechnung.Programm;

/// <summary>
/// Gerüst für alles, was unter Windows selbst malt: Listen, Flächen, der
/// Bilanzstreifen.
/// </summary>
abstract class Flaeche : Control
{
    protected Flaeche(Gestaltung gestaltung)
    {
        G = gestaltung;
        // UserPaint with AllPaintingInWmPaint and double buffering means every pixel comes from
        // Malen, with no separate background erase and no flicker.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
               | ControlStyles.SupportsTransparentBackColor
               | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Farben.Flaeche;
        // Flächen ohne eigene Tastaturbedienung dürfen die Reihenfolge nicht
        // aufhalten.
        SetStyle(ControlStyles.Selectable, false);
        TabStop = false;
        // Subscribing to the shared scale object keeps this control reachable from it; Dispose
        // must unsubscribe again.
        G.Geaendert += MassstabGeaendert;
    }

    protected Gestaltung G { get; }

    /// <summary>Neuer Messstab: abhängige Maße neu rechnen. Flächen ohne
    /// eigene Maße tun nichts.</summary>
    public virtual void MassAnwenden() { }

    /// <summary>
    /// A new scale first recomputes measurements and only then repaints, so Malen already uses the
    /// new sizes.
    /// </summary>
    void MassstabGeaendert(object? sender, EventArgs e) { MassAnwenden(); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Smoothing is set once here so every subclass paints with the same quality settings.
        Zeichnen.Glatt(e.Graphics);
        Malen(e.Graphics);
    }

    /// <summary>Rahmen nur bei Fokus und sichtbaren Fokushinweisen.</summary>
    protected void Fokusrahmen(Graphics g, Rectangle r, float radius)
    {
        // The frame is at least 2 px wide even at small scales.
        if (Focused && ShowFocusCues)
            Zeichnen.Rahmen(g, r, radius, Farben.IcOrange, Math.Max(2f, G.Pxf(2)));
    }

    protected abstract void Malen(Graphics g);

    protected override void Dispose(bool disposing)
    {
        if (disposing) G.Geaendert -= MassstabGeaendert;
        base.Dispose(disposing);
    }
}
