using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Talrolor.ERechnung.Programm;

/// <summary>
/// Streifen mit Zählschildern, die in der Breite der Fläche umbrechen.
/// </summary>
sealed class Bilanz : Flaeche
{
    bool messt;

    public Bilanz(Gestaltung gestaltung) : base(gestaltung)
    {
        Dock = DockStyle.Top;
        BackColor = Farben.Leise;
    }

    IReadOnlyList<Zaehlchip> chips = Array.Empty<Zaehlchip>();

    public IReadOnlyList<Zaehlchip> Chips
    {
        get => chips;
        set
        {
            chips = value;
            AccessibleName  = string.Join(", ", value.Select(c => c.Text));
            MassAnwenden();
            Invalidate();
        }
    }

    /// <summary>
    /// Bricht die Zähler um, wenn sie in einer Zeile nicht alle Platz haben,
    /// und gibt der Fläche die Höhe der Zeilen, die sie tatsächlich braucht.
    /// </summary>
    public override void MassAnwenden()
    {
        // Setting Height inside this method raises OnSizeChanged, which calls back here; the flag
        // breaks that loop so the layout is measured once per change.
        if (messt is true) return;
        messt = true;
        try
        {
            var lagen = Anordnen();
            // Ten scaled pixels below the lowest badge; with no badges the strip collapses to
            // height zero.
            Height = lagen.Count == 0 ? 0 : lagen.Max(r => r.Bottom) + G.Px(10);
        }
        finally { messt = false; }
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        MassAnwenden();
    }

    /// <summary>Wo jedes Schild steht; in der Breite der Fläche umgebrochen.</summary>
    List<Rectangle> Anordnen()
    {
        var innen = G.Px(14);
        var luft  = G.Px(6);
        var ziel  = new List<Rectangle>();
        var links = innen;
        var oben  = 0;
        var reihe = 0;
        foreach (var chip in chips)
        {
            var groesse = Zeichnen.ChipMessen(G, chip.Text, true);
            // A badge wraps only if it is not already first in its row, so a badge wider than the
            // strip still gets a row of its own instead of looping to an empty one.
            if (links > innen && links + groesse.Width > Width - innen)
            {
                links = innen;
                // The next row starts below the height of the last badge placed, plus the gap, so
                // badges are assumed to share one height.
                oben += reihe + luft;
            }
            ziel.Add(new Rectangle(new Point(links, oben), groesse));
            links += groesse.Width + luft;
            reihe = groesse.Height;
        }
        return ziel;
    }

    protected override void Malen(Graphics g)
    {
        g.Clear(Farben.Leise);
        var lagen = Anordnen();
        // Layout is recomputed on every paint, so positions always match the current width and
        // scale.
        for (var i = 0; i < chips.Count; i++)
            Zeichnen.Chip(g, G, lagen[i], chips[i].Text, chips[i].Ton, mitAbschluss: true);
    }
}
