/*
 * Supplies simple painted panels and a small rich-text layout engine. Fliesstext takes a list of
 * Lauf runs, each with its own font and colour, splits their text into unbreakable pieces, packs
 * them greedily into lines of a fixed width and records for each piece its run and x offset. Malen
 * and MalenMittig then paint those pieces left-aligned or centred, line by line at one fixed line
 * height. Einfach wraps a single run and derives the line height from the font size.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// Spalte in einer eigenen Hintergrundfarbe mit einer Trennlinie am rechten Rand.
    /// </summary>
    internal sealed class Spalte : Flaeche
    {
        public Spalte(Gestaltung g, Color farbe) : base(g) { BackColor = farbe; }

        // Der Anzeigebereich spart die Trennlinie am rechten Rand aus.
        public override Rectangle DisplayRectangle => new Rectangle(0, 0, Math.Max(0, Width - 1), Height);

        protected override void Malen(Graphics g)
        {
            g.Clear(BackColor);
            using var b = new SolidBrush(Farben.Linie);
            // The last pixel column is kept free of children by DisplayRectangle and painted here
            // as the divider.
            g.FillRectangle(b, Width - 1, 0, 1, Height);
        }
    }

    /// <summary>
    /// Schmaler orangefarbener Balken am oberen Rand.
    /// </summary>
    internal sealed class Trennlinie : Flaeche
    {
        public Trennlinie(Gestaltung g) : base(g) { Dock = DockStyle.Top; BackColor = Farben.IcOrange; MassAnwenden(); }
        /// <summary>
        /// At least one pixel tall, even when 3 scaled pixels round to 0 at small factors.
        /// </summary>
        public override void MassAnwenden() { Height = Math.Max(1, G.Px(3f)); }
        protected override void Malen(Graphics g) { g.Clear(Farben.IcOrange); }
    }

    /// <summary>Ein unteilbares Textstueck in einer einheitlichen Schrift.</summary>
    internal sealed class Lauf
    {
        public Lauf(string text, Font schrift, Color farbe) { Text = text; Schrift = schrift; Farbe = farbe; }
        public string Text { get; }
        public Font Schrift { get; }
        public Color Farbe { get; }
    }

    /// <summary>
    /// Fliesstext mit fester Breite, der Laeufe in verschiedenen Schriften zu Zeilen setzt.
    /// </summary>
    internal sealed class Fliesstext
    {
        private sealed class Stueck
        {
            public Stueck(string text, Lauf lauf, int x) { Text = text; Lauf = lauf; X = x; }
            /// <summary>
            /// Mutable because later words of the same run are appended to this piece; X is the
            /// offset from the line start.
            /// </summary>
            public string Text;
            public readonly Lauf Lauf;
            public readonly int X;
        }

        private readonly int _zeilenhoehe;
        private readonly List<List<Stueck>> _zeilen = new List<List<Stueck>>();
        private Fliesstext(int zeilenhoehe) { _zeilenhoehe = zeilenhoehe; }

        /// <summary>
        /// All lines share one height, so the block height is the line count times the line height.
        /// </summary>
        public int Hoehe => _zeilen.Count * _zeilenhoehe;

        /// <summary>Zahl der gesetzten Zeilen.</summary>
        public int Zeilen => _zeilen.Count;

        /// <summary>
        /// Der gesetzte Text zeilenweise.
        /// </summary>
        public IReadOnlyList<string> ZeilenTexte
        {
            get
            {
                var ausgabe = new List<string>();
                foreach (var zeile in _zeilen)
                {
                    var wort = new List<string>();
                    foreach (var stueck in zeile) wort.Add(stueck.Text);
                    // Pieces are joined with a single space, whether or not a gap was drawn
                    // between them.
                    ausgabe.Add(string.Join(" ", wort));
                }
                return ausgabe;
            }
        }

        /// <summary>
        /// Zerlegt den Text in Bausteine. Ziffern und Zahleneinheiten bleiben am Baustein davor.
        /// </summary>
        public static List<string> Bausteine(string text)
        {
            var bausteine = new List<string>();
            // Splits on ordinary and no-break spaces, dropping empty parts; a word starting with a
            // digit, € or % is glued to the previous piece, so "Seite 3 von 5" gives "Seite 3" and
            // "von 5". A leading number stays on its own, and an empty text gives no pieces.
            foreach (var wort in text.Split(new[] { ' ', '\u00A0' }, StringSplitOptions.RemoveEmptyEntries))
            {
                char beginn = wort[0];
                if (bausteine.Count > 0 && (char.IsDigit(beginn) || beginn == '€' || beginn == '%'))
                {
                    bausteine[bausteine.Count - 1] += " " + wort;
                }
                else
                {
                    bausteine.Add(wort);
                }
            }
            return bausteine;
        }

        /// <summary>
        /// Setzt in Zeilen von hoechstens der gegebenen Breite und merkt sich je Stueck seine
        /// Schrift.
        /// </summary>
        public static Fliesstext Setzen(IReadOnlyList<Lauf> laeufe, int breite, int zeilenhoehe)
        {
            var f = new Fliesstext(zeilenhoehe);
            var zeile = new List<Stueck>();
            int x = 0;
            Lauf letzter = null;
            foreach (var lauf in laeufe)
            {
                // Width of one space in this run's font, taken as the difference between measuring
                // "a a" and "aa".
                int leerzeichen = Zeichnen.Messen("a a", lauf.Schrift).Width - Zeichnen.Messen("aa", lauf.Schrift).Width;
                bool beginntMitLeerzeichen = lauf.Text.StartsWith(" ", StringComparison.Ordinal);

                // Bausteine, die allein nicht in eine Zeile passen, wieder in Woerter teilen.
                var bausteine = new List<string>();
                foreach (var b in Bausteine(lauf.Text))
                {
                    // A glued piece wider than the line is split back into words; a single word
                    // wider than the line stays whole and ends up alone on an overfull line.
                    if (b.IndexOf(' ') > 0 && Zeichnen.Messen(b, lauf.Schrift).Width > breite)
                    {
                        bausteine.AddRange(b.Split(' '));
                    }
                    else
                    {
                        bausteine.Add(b);
                    }
                }

                for (int i = 0; i < bausteine.Count; i++)
                {
                    string wort = bausteine[i];
                    int w = Zeichnen.Messen(wort, lauf.Schrift).Width;
                    // A space goes before the word when the line already has content and the word
                    // is not the first of its run, the run text starts with a space, or the run
                    // changed.
                    bool trennen = zeile.Count > 0 && (i > 0 | beginntMitLeerzeichen || lauf != letzter);
                    int v = x + (trennen ? leerzeichen : 0);
                    // Greedy wrap: the current line is closed only if it already has content, so
                    // each line holds at least one piece.
                    if (zeile.Count > 0 && v + w > breite)
                    {
                        f._zeilen.Add(zeile);
                        zeile = new List<Stueck>();
                        v = 0;
                    }
                    Stueck letztes = zeile.Count > 0 ? zeile[zeile.Count - 1] : null;
                    // Consecutive words of one run on one line share a piece, and the next x is
                    // measured over the whole joined text; with width 100, a 4-pixel space and two
                    // 30-pixel words, the second starts at 34 and ends at 64, so both fit.
                    if (letztes != null && letztes.Lauf == lauf)
                    {
                        letztes.Text += " " + wort;
                        x = letztes.X + Zeichnen.Messen(letztes.Text, lauf.Schrift).Width;
                    }
                    else
                    {
                        zeile.Add(new Stueck(wort, lauf, v));
                        x = v + w;
                    }
                    letzter = lauf;
                }
            }
            // The last line is kept only if it has content, so empty input yields zero lines and
            // height 0.
            if (zeile.Count > 0) f._zeilen.Add(zeile);
            return f;
        }

        public void Malen(Graphics g, int x, int y)
        {
            // A font taller than the line height gives a negative centring offset, so such a piece
            // reaches above its line.
            for (int z = 0; z < _zeilen.Count; z++)
                foreach (var stueck in _zeilen[z])
                {
                    // Jedes Stueck senkrecht in seiner Zeile zentrieren.
                    int versatz = (_zeilenhoehe - stueck.Lauf.Schrift.Height) / 2;
                    Zeichnen.Text(g, stueck.Text, stueck.Lauf.Schrift, stueck.Lauf.Farbe,
                        x + stueck.X, y + z * _zeilenhoehe + versatz);
                }
        }

        /// <summary>
        /// Malt jede Zeile waagerecht mittig in der gegebenen Breite.
        /// </summary>
        public void MalenMittig(Graphics g, int x, int y, int breite)
        {
            for (int z = 0; z < _zeilen.Count; z++)
            {
                var zeile = _zeilen[z];
                var letztes = zeile[zeile.Count - 1];
                // The line width is the end of its last piece; a line wider than the given width
                // gets a negative margin and starts left of x.
                int gesamt = letztes.X + Zeichnen.Messen(letztes.Text, letztes.Lauf.Schrift).Width;
                int x0 = x + (breite - gesamt) / 2;
                foreach (var stueck in zeile)
                {
                    int versatz = (_zeilenhoehe - stueck.Lauf.Schrift.Height) / 2;
                    Zeichnen.Text(g, stueck.Text, stueck.Lauf.Schrift, stueck.Lauf.Farbe,
                        x0 + stueck.X, y + z * _zeilenhoehe + versatz);
                }
            }
        }

        /// <summary>
        /// Line height is the font size times the factor, rounded; with Gestaltung's pixel fonts at
        /// factor 1, size 12.5 and factor 1.35 give 16.875 and so 17.
        /// </summary>
        public static Fliesstext Einfach(string text, Font f, Color farbe, int breite, float zeilenfaktor)
            => Setzen(new[] { new Lauf(text, f, farbe) }, breite,
                      (int)Math.Round(f.Size * zeilenfaktor));
    }
}
