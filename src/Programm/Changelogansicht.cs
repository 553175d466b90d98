/*
 * Shows release notes as a vertical stack of blocks, each a fixed height paired with a paint
 * callback. Zeigen stores the entries and the two version tests, resets scrolling and calls
 * Setzen; Setzen also runs after a size, scale or Meldung change. Setzen lays out every block top
 * to bottom, records its offset and passes the total height to the scroll logic. Entries for which
 * neuer returns true come first under their own heading, and the rest follow. Malen draws only the
 * blocks that overlap the view, shifted by the scroll position.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Talrolor.ERechnung.Programm;

/// <summary>
/// Die Änderungen je Version, die noch nicht installierten zuerst.
/// </summary>
sealed class Changelogansicht : Rollflaeche
{
    string? meldung;

    public Changelogansicht(Gestaltung gestaltung) : base(gestaltung)
    {
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        AccessibleRole = AccessibleRole.Document;
        AccessibleName = "Neuigkeiten";
    }

    protected override int Zeilenschritt => G.Px(40);

    /// <summary>Absatz über der Liste.</summary>
    public string? Meldung { get => meldung; set { meldung = value; Setzen(); } }

    IReadOnlyList<ChangelogEintrag> eintraege = Array.Empty<ChangelogEintrag>();

    /// <summary>
    /// Both tests answer false for every version until Zeigen replaces them, so entries shown
    /// before that count as already present and get no chip.
    /// </summary>
    Func<Version, bool> neuer = _ => false;
    Func<Version, bool> installiert = _ => false;

    /// <summary>Zeigt die Einträge; neuer und installiert sagen je Version, ob
    /// sie noch fehlt oder schon da ist.</summary>
    public void Zeigen(IReadOnlyList<ChangelogEintrag> eintraege,
        Func<Version, bool> neuer, Func<Version, bool> installiert)
    {
        this.eintraege  = eintraege;
        this.neuer      = neuer;
        this.installiert = installiert;
        Rollen.Position = 0;
        AccessibleDescription = string.Join(" ", eintraege.Select(e =>
            $"Version {e.Nummer.ToString(3)}: {e.Highlight}"));
        Setzen();
    }

    /// <summary>
    /// Each block with its top offset in content coordinates, before scrolling. Setzen adds them in
    /// order, so the offsets rise and Malen can stop at the first block below the view.
    /// </summary>
    readonly List<(int Top, Block Block)> bloecke = new();

    int inhalt;

    /// <summary>Wie hoch der Inhalt ist, für den die Rollmarke einsteht.</summary>
    public int Inhaltshoehe => inhalt;

    /// <summary>Neuer Messstab: alle Höhen, Abstände und Schriften.</summary>
    public override void MassAnwenden() => Setzen();

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        Setzen();
    }

    int Rand => G.Px(24);

    /// <summary>
    /// Baut die Blöcke auf und rechnet die Gesamthöhe.
    /// </summary>
    void Setzen()
    {
        bloecke.Clear();
        // Text width is the area minus both margins and a small reserve. If that leaves Px(40) or
        // less, the block list stays empty and inhalt keeps its previous value.
        var breite = Width - 2 * Rand - G.Px(8);
        if (breite <= G.Px(40)) return;
        var y = G.Px(18);

        // This local helper captures y: it records the block at the current offset, then advances
        // y by the block's height plus the gap after it.
        void Dazu(Block b, int abstand)
        {
            bloecke.Add((y, b));
            y += b.Hoehe + abstand;
        }

        if (Meldung is { } m)
            Dazu(Satz(m, G.Schrift(13f, Gewicht.Normal), Farben.Text2, breite), G.Px(12));

        var neue       = eintraege.Where(e =>  neuer(e.Nummer)).ToList();
        var schonHaben = eintraege.Where(e => !neuer(e.Nummer)).ToList();

        if (neue.Count > 0)
        {
            Dazu(Abschnitt("Noch nicht installiert", Farben.IcOrange), G.Px(10));
            foreach (var e in neue)
                Version(e, neu: true, installiert: false, breite, Dazu);
            // The second heading appears only when both groups have entries, so a list with
            // nothing new shows no headings at all.
            if (schonHaben.Count > 0)
                Dazu(Abschnitt("Installierte und frühere Versionen", Farben.IcGrau), G.Px(10));
        }

        foreach (var e in schonHaben)
            Version(e, neu: false, installiert: installiert(e.Nummer), breite, Dazu);

        // Content height is the final y plus a bottom margin. For example, a start of 18 followed
        // by two blocks of 30, each with a gap of 10, ends at y = 98.
        inhalt = y + G.Px(6);
        RollGroessen(inhalt);
        Invalidate();
    }

    Block Abschnitt(string text, Color farbe)
    {
        var f = G.Schrift(11.5f, Gewicht.Halbfett);
        var gross = text.ToUpperInvariant();
        return new Block(f.Height, (g, x, y) => Zeichnen.Gesperrt(g, gross, f, farbe, x, y, G.Pxf(0.7f)));
    }

    /// <summary>Ein umbrochener Absatz, um den Einzug nach rechts gesetzt.</summary>
    Block Satz(string text, Font f, Color farbe, int breite, int einzug = 0)
    {
        var satz = Fliesstext.Einfach(text, f, farbe, breite - einzug, 1.35f);
        return new Block(satz.Hoehe, (g, x, y) => satz.Malen(g, x + einzug, y));
    }

    void Version(ChangelogEintrag e, bool neu, bool installiert, int breite,
        Action<Block, int> dazu)
    {
        var kopf   = G.Schrift(15f, Gewicht.Halbfett);
        var datum  = G.Schrift(12.5f, Gewicht.Normal);
        var nummer = "Version " + e.Nummer.ToString(3);
        var tag    = e.Datum.Length > 0 ? e.Datum : null;
        // A new version always gets the "neu" chip, whatever installiert says. An older one gets
        // "installiert" only when that test confirms it, and otherwise no chip.
        var chip   = neu ? "neu" : installiert ? "installiert" : null;
        var ton    = neu ? Ton.Warn : Ton.Info;
        // The header row is as tall as the larger of the heading font and the chip, and the
        // number, date and chip are each centred vertically in it.
        var hoehe  = Math.Max(kopf.Height, chip is null ? 0 : Zeichnen.ChipMessen(G, chip).Height);
        dazu(new Block(hoehe, (g, x, y) =>
        {
            var w = Zeichnen.Messen(nummer, kopf).Width;
            Zeichnen.Text(g, nummer, kopf, Farben.IcBlau, x, y + (hoehe - kopf.Height) / 2);
            var rechts = x + w + G.Px(10);
            if (tag is not null)
            {
                var datumszeile = "·  " + tag;
                Zeichnen.Text(g, datumszeile, datum, Farben.Text2, rechts, y + (hoehe - datum.Height) / 2);
                rechts += Zeichnen.Messen(datumszeile, datum).Width + G.Px(10);
            }
            if (chip is not null)
            {
                var groesse = Zeichnen.ChipMessen(G, chip);
                Zeichnen.Chip(g, G, new Rectangle(rechts, y + (hoehe - groesse.Height) / 2,
                    groesse.Width, groesse.Height), chip, ton, mitAbschluss: false);
            }
        }), G.Px(6));

        if (e.Highlight.Length > 0)
            dazu(Satz(e.Highlight, G.Schrift(13f, Gewicht.Halbfett), Farben.Text, breite), G.Px(8));

        var schrift = G.Schrift(12.5f, Gewicht.Normal);
        var einzug  = G.Px(18);
        // Each change is its own block: the paragraph is indented, and a small grey bullet is
        // drawn in the indent, placed from the first text line's height.
        foreach (var stelle in e.Aenderungen)
        {
            var satz = Satz(stelle, schrift, Farben.Text, breite, einzug);
            dazu(new Block(satz.Hoehe, (g, x, y) =>
            {
                Zeichnen.Punkt(g, Farben.IcGrau, x + G.Pxf(5), y + schrift.Height * 0.62f, G.Pxf(2.5f));
                satz.Malen(g, x, y);
            }), G.Px(6));
        }

        dazu(new Block(G.Px(1), (g, x, y) =>
        {
            using var line = new SolidBrush(Farben.Linie);
            g.FillRectangle(line, x, y, breite, 1);
        }), G.Px(20));
    }

    sealed class Block
    {
        public Block(int hoehe, Action<Graphics, int, int> malen) { Hoehe = hoehe; Malen = malen; }
        public int Hoehe { get; }
        public Action<Graphics, int, int> Malen { get; }
    }

    protected override void Malen(Graphics g)
    {
        g.Clear(Color.White);
        // Subtracting the scroll position converts offsets to view coordinates. Blocks wholly
        // above the view are skipped, and the loop ends at the first block that starts below the
        // bottom edge.
        var oben = Rollen.Position;
        foreach (var (top, block) in bloecke)
        {
            var y = top - oben;
            if (y > Height) break;
            if (y + block.Hoehe < 0) continue;
            block.Malen(g, Rand, y);
        }
        Rollen.Malen(g);
        Fokusrahmen(g, new Rectangle(G.Px(3), G.Px(3), Width - 2 * G.Px(3), Height - 2 * G.Px(3)), G.Pxf(6));
    }
}
