/*
 * Draws an answer card and computes its height from the same layout code. Callers fill it through
 * fluent methods that append parts (paragraphs, section labels, old/new changes, bullet points),
 * optionally add a chip and child controls, and then ask `HoeheFuer` for the height at a given
 * width. `Setzen` walks the title, parts, chip and children in order. With no `Graphics` it only
 * measures and places the children; with a `Graphics` it paints at the same positions.
 * `OnSizeChanged` repeats the measuring pass when the final width differs from the last measured
 * one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Talrolor.ERechnung.Programm;

/// <summary>Eine Antwort: ein Umriss mit feinem Rand und einem Symbol an der Kante. Die Mitte bleibt weiß.</summary>
sealed class Karte : Flaeche, IBaustein
{
    /// <summary>
    /// Kinds of parts; each kind decides which fields of `Teil` are read and how much space comes
    /// before it.
    /// </summary>
    enum Art { Absatz, Wechsel, Punkt, Abschnitt }

    /// <summary>
    /// One queued part. Only the fields that fit its `Art` are set; the rest keep their defaults.
    /// </summary>
    sealed class Teil
    {
        public Art Art;
        public string Text = "";
        public string? Alt, Neu, Zusatz;
        public Color Farbe;
        public float Groesse;
        public Gewicht Gewicht;
        public Zeichen Zeichen;
        public Ton Ton;
        public string? Roh;   // die Meldung, so sie vom Prüfbericht kommt
        public bool Einzug;   // der Wechsel geht tiefer in einen eigenen Zweig
    }

    /// <summary>
    /// Parts in the order they were added; `Setzen` lays them out top to bottom in this order.
    /// </summary>
    readonly List<Teil> _teile = new();
    /// <summary>
    /// Embedded controls in insertion order, placed below all text parts.
    /// </summary>
    readonly List<Control> _kinder = new();
    /// <summary>
    /// Width of the last measuring pass. It starts at -1, so the first real size change always
    /// triggers a layout.
    /// </summary>
    int _breite = -1;

    /// <summary>
    /// When off, no outline is painted and the top, left and right margins drop to zero, unless a
    /// symbol still needs the left margin.
    /// </summary>
    public bool Rahmen { get; set; } = true;
    /// <summary>
    /// Tone used for the edge symbol's colouring.
    /// </summary>
    public Ton Ton { get; set; } = Ton.Info;

    public Karte(Gestaltung g) : base(g) => BackColor = Color.White;

    public Zeichen? Symbol { get; set; }
    public string? Titel { get; set; }
    /// <summary>Ein Kürzel neben dem Titel, in Festbreitenschrift auf leiser Fläche.</summary>
    public string? Code { get; set; }
    /// <summary>Ein Abzeichen unter dem Text, in der Farbe seines Tons.</summary>
    public Tuple<string, Ton>? Chip { get; set; }
    /// <summary>
    /// Makes the title a larger heading (19 instead of 13.5) in blue.
    /// </summary>
    public bool Kopf { get; set; }

    /// <summary>
    /// Appends a paragraph; by default it uses the normal text colour, size 12.5 and normal weight.
    /// Returns the card so calls can be chained.
    /// </summary>
    public Karte Absatz(string text, Color? farbe = null, float groesse = 12.5f,
        Gewicht gewicht = Gewicht.Normal)
    { _teile.Add(new Teil { Art = Art.Absatz, Text = text, Farbe = farbe ?? Farben.Text,
        Groesse = groesse, Gewicht = gewicht }); return this; }

    /// <summary>
    /// Appends a small grey uppercase group label, which gets a larger gap above it than other
    /// parts.
    /// </summary>
    public Karte Abschnitt(string text)
    { _teile.Add(new Teil { Art = Art.Abschnitt, Text = text }); return this; }

    /// <summary>
    /// The optional field name is stored in `Text`, and an empty string means no label line is
    /// drawn. `roh` feeds `Rohtext`, and `einzug` indents the block by 24 px.
    /// </summary>
    public Karte Wechsel(string alt, string neu, string? feld = null, string? roh = null,
        bool einzug = false)
    { _teile.Add(new Teil { Art = Art.Wechsel, Text = feld ?? "", Alt = alt, Neu = neu,
        Roh = roh, Einzug = einzug }); return this; }

    /// <summary>
    /// A bullet line with its own symbol and tone. It can also carry an old/new pair and a smaller
    /// supplementary line below it.
    /// </summary>
    public Karte Punkt(string text, Zeichen zeichen, Ton ton,
        string? alt = null, string? neu = null, string? zusatz = null, string? roh = null)
    { _teile.Add(new Teil { Art = Art.Punkt, Text = text, Zeichen = zeichen, Ton = ton,
        Alt = alt, Neu = neu, Zusatz = zusatz, Roh = roh }); return this; }

    /// <summary>Ein Bauteil im Umriss, in seiner Reihenfolge.</summary>
    public T Kind<T>(T c) where T : Control
    { _kinder.Add(c); Controls.Add(c); return c; }

    /// <summary>
    /// Only controls added through `Kind` appear here and take part in the layout.
    /// </summary>
    public IReadOnlyList<Control> Kinder => _kinder;

    /// <summary>Die Meldungen aus dem Prüfbericht, jede einmal.</summary>
    public string? Rohtext => _teile.Any(t => t.Roh != null)
        ? string.Join("\n", _teile.Where(t => t.Roh != null).Select(t => t.Roh!).Distinct())
        : null;

    /// <summary>Der Text der Antwort ohne die Farben: Barrierefreiheit.</summary>
    public string Inhalt => string.Join(
        " | ",
        new[] { Titel }.Concat(_teile.Select(t => t.Art == Art.Wechsel || t.Alt != null || t.Neu != null
            ? (t.Text.Length > 0 ? t.Text + ": " : "") + (t.Alt ?? "–") + " → " + (t.Neu ?? "–")
            : t.Text)).Where(s => !string.IsNullOrEmpty(s)));

    /// <summary>
    /// With a symbol, the left margin is 44 px so text clears the 20 px symbol drawn from x = 13.
    /// Otherwise it is 16 px with a frame and 0 px without.
    /// </summary>
    int Links => Symbol != null ? G.Px(44) : G.Px(Rahmen ? 16 : 0);
    int Rechts => G.Px(Rahmen ? 14 : 0);
    int Oben => G.Px(Rahmen ? 11 : 0);

    public int HoeheFuer(int breite)
    {
        // Recording the width first lets `OnSizeChanged` skip a second layout when the control
        // later gets exactly this width.
        _breite = breite;
        // Measuring pass without `Graphics`; this call also places the child controls.
        var hoehe = Setzen(null, breite);
        AccessibleName = Titel;
        // The accessible description is the title followed by each part's text, joined with " | ".
        // Changes read as "field: old → new", with "–" standing in for a missing value.
        AccessibleDescription = Inhalt;
        return hoehe;
    }

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        // Nach der endgültigen Breite nachziehen, damit die Bauteile darin zur Breite passen.
        if (Width != _breite && Width > 0) Setzen(null, Width);
    }

    protected override void Malen(Graphics g)
    {
        // Clears first, because every part is repainted in full on each paint.
        g.Clear(Color.White);
        // Subtracting 1 keeps the 1 px frame line inside the visible area on the right and bottom
        // edges.
        var rahmen = new RectangleF(0, 0, Width - 1, Height - 1);
        if (Rahmen)
            Zeichnen.Rahmen(g, rahmen, G.Pxf(6), Farben.Linie, 1);
        if (Symbol != null)
        {
            var groesse = G.Pxf(20);
            Zeichnen.Kantensymbol(g, Symbol.Value,
                new RectangleF(G.Pxf(13), Oben, groesse, groesse), G.Pxf(5),
                Ton);
        }
        // Paints the title, parts and chip at exactly the positions measured earlier; children are
        // not moved during painting.
        Setzen(g, Width);
    }

    /// <summary>Zeichnet und misst zugleich.</summary>
    int Setzen(Graphics? g, int breite)
    {
        // The inner width never falls below 60 px, even when the card is narrower than its
        // margins.
        var innen = Math.Max(G.Px(60), breite - Links - Rechts);
        var x = Links;
        var y = Oben;
        var vor = G.Px(5);
        // Suppresses the gap before the first element, whether that is the title or the first
        // part.
        var erstes = true;

        if (Titel is { } titel)
        {
            var schrift = Kopf ? G.Schrift(19, Gewicht.Halbfett) : G.Schrift(13.5f, Gewicht.Halbfett);
            // The code badge is as wide as its monospace text plus 6 px padding on each side, and
            // 2 px taller than the font.
            var marke = Code == null ? Size.Empty
                : new Size(Zeichnen.Messen(Code, G.Mono(11)).Width + 2 * G.Px(6), G.Mono(11).Height + G.Px(2));
            // Narrows the title by the badge width plus an 8 px gap so the badge fits to the right
            // of the first title line.
            var breiteTitel = Code == null ? innen : innen - marke.Width - G.Px(8);
            var zeilen = Fliesstext.Einfach(titel, schrift, Kopf ? Farben.IcBlau : Farben.Text,
                Math.Max(G.Px(60), breiteTitel), 1.3f);
            if (g != null)
            {
                zeilen.Malen(g, x, y);
                if (Code != null)
                {
                    // The badge sits directly after the measured width of the first title line, or
                    // at the left edge if there are no lines.
                    var erste = zeilen.ZeilenTexte.Count == 0 ? 0 : Zeichnen.Messen(zeilen.ZeilenTexte[0], schrift).Width;
                    // Average line height, used to centre the badge on the first line; `Math.Max`
                    // prevents a division by zero.
                    var zh = zeilen.Hoehe / Math.Max(1, zeilen.Zeilen);
                    var mr = new Rectangle(x + erste + G.Px(8), y + (zh - marke.Height) / 2 + G.Px(1), marke.Width, marke.Height);
                    Zeichnen.Flaeche(g, mr, G.Pxf(3), Farben.Leise);
                    Zeichnen.Text(g, Code, G.Mono(11), Farben.Text2, mr.X + G.Px(6), mr.Y + (mr.Height - G.Mono(11).Height) / 2);
                }
            }
            y += zeilen.Hoehe;
            erstes = false;
        }

        foreach (var t in _teile)
        {
            // There are 10 px before a section label and 5 px before anything else. For example, a
            // title followed by a label and a paragraph adds 10 px, then 5 px.
            if (!erstes) y += t.Art == Art.Abschnitt ? G.Px(10) : vor;
            erstes = false;

            switch (t.Art)
            {
                case Art.Absatz:
                {
                    var z = Fliesstext.Einfach(t.Text, G.Schrift(t.Groesse, t.Gewicht),
                        t.Farbe, innen, 1.45f);
                    if (g != null) z.Malen(g, x, y);
                    y += z.Hoehe;
                    break;
                }
                case Art.Abschnitt:
                {
                    // die Feld-Gruppen der Prüfung: klein, grau, gesperrt
                    var schrift = G.Schrift(11, Gewicht.Halbfett);
                    // The label is drawn in uppercase with 0.6 px extra spacing between letters.
                    if (g != null) Zeichnen.Gesperrt(g, t.Text.ToUpperInvariant(), schrift,
                        Farben.IcGrau, x, y, G.Pxf(0.6f));
                    y += schrift.Height;
                    break;
                }
                case Art.Wechsel:
                {
                    // An indented change moves 24 px to the right and loses the same 24 px of
                    // width.
                    var (wx, wb) = t.Einzug ? (x + G.Px(24), innen - G.Px(24)) : (x, innen);
                    y = Wechsel(g, t, wx, y, wb);
                    break;
                }
                case Art.Punkt:
                {
                    // The bullet symbol is 16 px, and its text, old/new pair and supplementary
                    // line all start 24 px to the right.
                    var punkt = G.Pxf(16);
                    var tx = x + G.Px(24);
                    var zeile = Fliesstext.Einfach(t.Text, G.Schrift(12.5f, Gewicht.Normal),
                        Farben.Text, innen - G.Px(24), 1.4f);
                    if (g != null)
                    {
                        Zeichnen.Kantensymbol(g, t.Zeichen, new RectangleF(x, y + G.Pxf(1),
                            punkt, punkt), G.Pxf(4), t.Ton);
                        zeile.Malen(g, tx, y);
                    }
                    y += zeile.Hoehe;
                    if (t.Alt != null || t.Neu != null)
                        y = Wechsel(g, t, tx, y + G.Px(2), innen - G.Px(24));
                    if (t.Zusatz is { } z)
                    {
                        // The supplementary line uses a smaller font in the secondary text colour
                        // and adds a 2 px gap above it.
                        var bei = Fliesstext.Einfach(z, G.Schrift(11.5f, Gewicht.Normal),
                            Farben.Text2, innen - G.Px(24), 1.35f);
                        if (g != null) bei.Malen(g, tx, y + G.Px(2));
                        y += bei.Hoehe + G.Px(2);
                    }
                    break;
                }
            }
        }

        // das Abzeichen unter dem Text
        if (Chip is { } ch)
        {
            // The chip gets the normal 5 px gap plus 2 px more.
            y += vor + G.Px(2);
            var maß = Zeichnen.ChipMessen(G, ch.Item1, false, 11);
            if (g != null) Zeichnen.Chip(g, G, new Rectangle(new Point(x, y), maß), ch.Item1, ch.Item2, false, 11);
            y += maß.Height;
        }

        // die Bauteile im Umriss: unter dem Text, mit Abstand, in derselben Breite
        foreach (var b in _kinder)
        {
            // Only hidden children tagged "versteckt" are skipped. Other hidden controls still
            // take up space.
            if (!b.Visible && b.Tag as string == "versteckt") continue;
            y += G.Px(8);
            // Nested cards and other `IBaustein` controls measure themselves at the inner width.
            // Other controls report a preferred size with that width as a constraint.
            var h = b is IBaustein c ? c.HoeheFuer(innen)
                : b.GetPreferredSize(new Size(innen, 0)).Height;
            // Children are positioned only in the measuring pass, so painting never changes their
            // bounds.
            if (g == null) b.SetBounds(x, y, innen, h);
            y += h;
        }
        // Rahmenlos bleiben zwei Pixel Raum unten zur Kante.
        return y + Oben + (Rahmen ? 0 : G.Px(2));
    }

    /// <summary>Vorher und Nachher untereinander, die neue Zahl farbig und halbfett, zwischen den Namen und dem Wert ein weiter Raum. Mitgemessen und gemalt.</summary>
    int Wechsel(Graphics? g, Teil teil, int x, int y, int innen)
    {
        // Labels use size 11. The old value uses 12.5 normal weight, and the new value uses 12.5
        // semibold.
        var normal = G.Schrift(11, Gewicht.Normal);
        var zahl = G.Schrift(12.5f, Gewicht.Normal);
        var neu = G.Schrift(12.5f, Gewicht.Halbfett);
        // Only standalone changes draw a field name line; for bullet points, the text was already
        // drawn above.
        if (teil.Art == Art.Wechsel && teil.Text.Length > 0)
        {
            var feld = Fliesstext.Einfach(teil.Text, G.Schrift(12, Gewicht.Halbfett), Farben.Text, innen, 1.35f);
            if (g != null) feld.Malen(g, x, y);
            y += feld.Hoehe + G.Px(2);
        }
        // The label column is the wider of "bisher" and "neu" plus 10 px, so both values start at
        // the same x position.
        var links = Math.Max(Zeichnen.Messen("bisher", normal).Width,
            Zeichnen.Messen("neu", normal).Width) + G.Px(10);
        // A missing old value reads "fehlt" and a missing new value reads "entfernt".
        foreach (var (beschriftung, wert, schrift, farbe) in new[]
        {
            ("bisher", teil.Alt ?? "fehlt", zahl, Farben.Text2),
            ("neu", teil.Neu ?? "entfernt", neu, Farben.IcBlau),
        })
        {
            // The value wraps within the space right of the label column, but never narrower than
            // 40 px.
            var block = Fliesstext.Einfach(wert, schrift, farbe, Math.Max(G.Px(40), innen - links), 1.35f);
            if (g != null)
            {
                // Centres the small label against the first line of the larger value font, shifted
                // down 1 px.
                Zeichnen.Text(g, beschriftung, normal, Farben.IcGrau, x,
                    y + (schrift.Height - normal.Height) / 2 + G.Px(1));
                block.Malen(g, x + links, y);
            }
            y += block.Hoehe;
        }
        // Returns the y position below the new value, which the caller continues from.
        return y;
    }
}
