/*
 * Lays out and paints the result view of an invoice check. One type draws a single finding as a
 * card, one stacks those cards in a scrollable, screen-reader-aware list, one draws the welcome or
 * fault screen, and one runs the address-confirmation dialog. Befundkarte measures everything in
 * its constructor and reuses the same layout routine for painting, so measured height and drawn
 * content cannot drift apart. Befundliste rebuilds its cards only when the usable width changes
 * and keeps card positions in a parallel list. The dialog moves through Frage, Eingabe and Fertig,
 * rebuilding its card stack on each step.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>Eine Prüfung als Karte: Schwere links am Rand, Titel, Erklärung, Lösung, Fundstelle, Reparaturhinweis.</summary>
    internal sealed class Befundkarte
    {
        /// <summary>
        /// Layout constants in unscaled pixels, passed through Px or Pxf before use. Links leaves
        /// room for the severity symbol drawn at 13 px with a 20 px circle.
        /// </summary>
        private const float Links = 44, Rechts = 14, Oben = 11, Luecke = 5;
        /// <summary>
        /// Shared with KartenZugang.Description, so the screen-reader text uses the same lead-in as
        /// the painted solution line.
        /// </summary>
        public const string LoesungVorsatz = "So behebst du es:";
        private readonly Gestaltung _g;
        private readonly Befundansicht _befund;
        private readonly Zeichen _zeichen;
        private readonly Ton _ton;
        private readonly Fliesstext _titel;
        private readonly bool _codeDaneben;
        private readonly Size _code;
        private readonly Fliesstext _erklaerung, _loesung, _fundstelle;
        private readonly Tuple<string, Ton> _chip;
        private readonly Size _chipGroesse;

        /// <summary>
        /// Chooses the severity symbol and tone from the finding's Schwere. The other constructor
        /// lets the list force a success look instead.
        /// </summary>
        public Befundkarte(Gestaltung g, Befundansicht b, int breite)
            : this(g, b, breite, Darstellung.ZeichenFuer(b.Schwere), Darstellung.TonFuer(b.Schwere))
        { }

        public Befundkarte(Gestaltung g, Befundansicht b, int breite, Zeichen zeichen, Ton ton)
        {
            _g = g; _befund = b; _zeichen = zeichen; _ton = ton;
            Breite = breite;
            // Text column width is the card width minus both margins, but never below 60 scaled
            // pixels, so a very narrow card still wraps text instead of getting zero or negative
            // width.
            int innen = Math.Max(g.Px(60f), breite - g.Px(Links) - g.Px(Rechts));
            Font schriftTitel = g.Schrift(13.5f, Gewicht.Halbfett);
            // The code badge gets 6 px padding on each side and 2 px extra height over the
            // monospace font. Without a code it is Size.Empty, and Berechnen skips it.
            _code = b.Code == null ? Size.Empty : new Size(Zeichnen.Messen(b.Code, g.Mono(11f)).Width + 2 * g.Px(6f), g.Mono(11f).Height + g.Px(2f));
            int titelBreite = Zeichnen.Messen(b.Titel, schriftTitel).Width;
            // True when there is no code, or when the unwrapped title, an 8 px gap and the badge
            // fit on one line. Otherwise the badge goes on its own line below the title.
            _codeDaneben = b.Code == null || titelBreite + g.Px(8f) + _code.Width <= innen;
            // Only when the badge sits beside the title is the title's wrap width reduced by the
            // badge and gap.
            int titelBreiteText = _codeDaneben && b.Code != null ? innen - g.Px(8f) - _code.Width : innen;
            _titel = Fliesstext.Einfach(b.Titel, schriftTitel, Farben.Text, titelBreiteText, 1.3f);
            var schriftText = g.Schrift(12.5f, Gewicht.Normal);
            _erklaerung = Fliesstext.Einfach(b.Erklaerung, schriftText, Farben.Text, innen, 1.45f);
            if (b.Loesung != null)
            {
                var lauf = new List<Lauf>
                {
                    new Lauf(LoesungVorsatz, g.Schrift(12.5f, Gewicht.Halbfett), Farben.IcBlau),
                    new Lauf(b.Loesung, schriftText, Farben.IcBlau),
                };
                // The bold lead-in and the solution text are set as runs of one paragraph. The
                // line height is 12.5 × 1.45 ≈ 18 font units, rounded, matching the explanation's
                // 1.45 factor.
                _loesung = Fliesstext.Setzen(lauf, innen, (int)Math.Round(schriftText.Size * 1.45f));
            }
            if (b.Fundstelle != null)
                _fundstelle = Fliesstext.Einfach(b.Fundstelle, g.Schrift(11f, Gewicht.Normal), Farben.Text2, innen, 1.35f);
            // A missing Reparatur is treated as Reparatur.Keine. A null tuple from Reparaturchip
            // means no chip and leaves _chipGroesse empty.
            _chip = Darstellung.Reparaturchip(b.Reparatur ?? Reparatur.Keine);
            if (_chip != null) _chipGroesse = Zeichnen.ChipMessen(g, _chip.Item1, false, 11f);
            // Layout-only pass: with no Graphics, Berechnen paints nothing and only returns the
            // total height.
            Hoehe = Berechnen(null, Point.Empty);
        }

        public int Hoehe { get; }
        public int Breite { get; }

        /// <summary>
        /// Paints the card background, border and severity circle itself, then calls Berechnen with
        /// the Graphics so text and badge land where the constructor measured them.
        /// </summary>
        public void Malen(Graphics g, Point oben)
        {
            var rahmen = new Rectangle(oben.X, oben.Y, Breite, Hoehe);
            float eck = _g.Pxf(6f);
            Zeichnen.Flaeche(g, rahmen, eck, Color.White);
            Zeichnen.Rahmen(g, rahmen, eck, Farben.Linie, 1f);
            float kreis = _g.Pxf(20f);
            Zeichnen.Kantensymbol(g, _zeichen, new RectangleF(rahmen.X + _g.Pxf(13f), rahmen.Y + _g.Pxf(Oben), kreis, kreis), _g.Pxf(5f), _ton);
            Berechnen(g, oben);
        }

        /// <summary>Malt, wenn eines gegeben ist, und gibt die Höhe zurück.</summary>
        private int Berechnen(Graphics g, Point oben)
        {
            int x = oben.X + _g.Px(Links);
            int y = oben.Y + _g.Px(Oben);
            int luecke = _g.Px(Luecke);
            int hoehe = _titel.Hoehe;
            int mitte = _g.Px(10f);
            // Centres the first title line on the symbol circle, whose centre is Oben + 10 px.
            // With a 2-line title of height 40, the line height is 20 and 10 − 10 = 0, so titelY =
            // y. A 16 px line gives an offset of 2. The offset is clamped at zero, and Zeilen is
            // guarded against 0.
            int titelY = y + Math.Max(0, mitte - _titel.Hoehe / Math.Max(1, _titel.Zeilen) / 2);
            if (g != null) _titel.Malen(g, x, titelY);
            // Height of the title block including its centring offset. Later elements stack below
            // this.
            hoehe = (titelY - y) + _titel.Hoehe;
            if (_befund.Code != null)
            {
                int codeX, codeY;
                if (_codeDaneben)
                {
                    // The badge is placed after the unwrapped title width. The constructor's
                    // _codeDaneben check already ensured that width plus gap and badge fits the
                    // inner column.
                    codeX = x + Zeichnen.Messen(_befund.Titel, _g.Schrift(13.5f, Gewicht.Halbfett)).Width + _g.Px(8f);
                    int zeilenhoehe = _titel.Hoehe / Math.Max(1, _titel.Zeilen);
                    // Vertically centres the badge within the first title line, plus 1 px.
                    codeY = titelY + (zeilenhoehe - _code.Height) / 2 + _g.Px(1f);
                }
                else
                {
                    codeX = x;
                    codeY = y + hoehe + _g.Px(4f);
                    // With the badge below the title, it adds its height and a 4 px gap to the
                    // title block.
                    hoehe += _g.Px(4f) + _code.Height;
                }
                if (g != null)
                {
                    var feld = new Rectangle(codeX, codeY, _code.Width, _code.Height);
                    Zeichnen.Flaeche(g, feld, _g.Pxf(3f), Farben.Leise);
                    var mono = _g.Mono(11f);
                    Zeichnen.Text(g, _befund.Code, mono, Farben.Text2, feld.X + _g.Px(6f), feld.Y + (feld.Height - mono.Height) / 2);
                }
            }
            // The explanation always follows the title block. Solution, location and chip each add
            // a Luecke gap only if present, so absent parts leave no empty space.
            y += hoehe + luecke;
            if (g != null) _erklaerung.Malen(g, x, y);
            y += _erklaerung.Hoehe;
            if (_loesung != null)
            {
                y += luecke;
                if (g != null) _loesung.Malen(g, x, y);
                y += _loesung.Hoehe;
            }
            if (_fundstelle != null)
            {
                y += luecke;
                if (g != null) _fundstelle.Malen(g, x, y);
                y += _fundstelle.Hoehe;
            }
            if (_chip != null)
            {
                // The repair chip gets 2 px more space above it than the other gaps.
                y += luecke + _g.Px(2f);
                if (g != null) Zeichnen.Chip(g, _g, new Rectangle(new Point(x, y), _chipGroesse), _chip.Item1, _chip.Item2, false, 11f);
                y += _chipGroesse.Height;
            }
            // Converts the absolute y back to a height relative to the card top and adds Oben as
            // bottom padding, mirroring the top padding.
            return y + _g.Px(Oben) - oben.Y;
        }
    }

    /// <summary>Das Ergebnis, rollbar: Überschrift oben, eine Karte je Prüfung, nach Schwere geordnet.</summary>
    internal sealed class Befundliste : Rollflaeche
    {
        /// <summary>
        /// Above this card count, resizing is debounced through _spaeter instead of rebuilding
        /// every card on each size step.
        /// </summary>
        private const int VieleKarten = 30;
        /// <summary>
        /// Exposes each card as an accessible child, so screen readers can step through findings
        /// that are only painted, not real controls.
        /// </summary>
        private sealed class Zugang : Control.ControlAccessibleObject
        {
            private readonly Befundliste _liste;
            public Zugang(Befundliste liste) : base(liste) { _liste = liste; }
            public override int GetChildCount() { return _liste._karten.Count; }
            public override AccessibleObject GetChild(int index)
            { return index < 0 || index >= _liste._karten.Count ? null : new KartenZugang(_liste, index); }
        }

        private sealed class KartenZugang : AccessibleObject
        {
            private readonly Befundliste _liste;
            private readonly int _index;
            public KartenZugang(Befundliste liste, int index) { _liste = liste; _index = index; }
            /// <summary>
            /// Reads by index from _befunde. This stays consistent with _karten and _lagen because
            /// Setzen replaces all three lists together.
            /// </summary>
            private Befundansicht Befund { get { return _liste._befunde[_index].Item1; } }
            public override string Name
            {
                get { return Befund.Code == null ? Befund.Titel : Befund.Titel + " (" + Befund.Code + ")"; }
                // Setter intentionally ignored; the name is always derived from title and code.
                set { }
            }
            public override string Description
            {
                get
                {
                    return Befund.Loesung == null
                        ? Befund.Erklaerung
                        : Befund.Erklaerung + " " + Befundkarte.LoesungVorsatz + " " + Befund.Loesung;
                }
            }
            public override AccessibleRole Role { get { return AccessibleRole.StaticText; } }
            public override AccessibleObject Parent { get { return _liste.AccessibilityObject; } }
            public override AccessibleStates State { get { return AccessibleStates.ReadOnly; } }
            public override Rectangle Bounds
            {
                get
                {
                    var karte = _liste._karten[_index];
                    // Converts the card's content position to screen coordinates, subtracting the
                    // scroll position so the bounds follow what is visible.
                    return _liste.RectangleToScreen(new Rectangle(_liste.Seite, _liste._lagen[_index] - _liste.Rollen.Position, karte.Breite, karte.Hoehe));
                }
            }
        }

        private Ansichtsergebnis _ergebnis;
        /// <summary>
        /// One-shot debounce timer: each tick stops it before rebuilding. Stopping and restarting
        /// it on every resize means it fires only 150 ms after the last resize.
        /// </summary>
        private readonly Timer _spaeter = new Timer { Interval = 150 };
        private List<Tuple<Befundansicht, string>> _befunde = new List<Tuple<Befundansicht, string>>();
        private List<Befundkarte> _karten = new List<Befundkarte>();
        private List<int> _lagen = new List<int>();
        /// <summary>
        /// Width for which _karten were last built. −1 forces the next Setzen to rebuild even if
        /// the width is unchanged.
        /// </summary>
        private int _gesetztFuer = -1;

        public Befundliste(Gestaltung g) : base(g)
        {
            Dock = DockStyle.Fill;
            AccessibleRole = AccessibleRole.Grouping;
            // After the debounce pause, rebuilds at the current width and repaints.
            _spaeter.Tick += (s, e) => { _spaeter.Stop(); Setzen(); Invalidate(); };
        }

        public Ansichtsergebnis Ergebnis
        {
            get { return _ergebnis; }
            // A new result resets scrolling and forces a rebuild. Otherwise cards of the previous
            // result would survive a same-width assignment.
            set
            {
                _ergebnis = value;
                Rollen.Position = 0;
                _gesetztFuer = -1;
                AccessibleName = value == null ? null : Darstellung.Ueberschrift(value);
                Setzen();
                Invalidate();
            }
        }

        /// <summary>Bei großer Liste wird erst nach einer kurzen Pause neu gesetzt, statt bei jedem Größenschritt alle Karten neu zu messen.</summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            // While the debounce is pending, the scroll range is updated with the old cards'
            // content height, so the scrollbar stays usable until the rebuild.
            if (_karten.Count > VieleKarten && Breite != _gesetztFuer)
            {
                _spaeter.Stop();
                _spaeter.Start();
                RollGroessen(Inhaltshoehe);
            }
            else
            {
                Setzen();
            }
        }

        /// <summary>
        /// After a scale change, all measurements are stale, so the width check is bypassed by
        /// resetting _gesetztFuer.
        /// </summary>
        public override void MassAnwenden() { _gesetztFuer = -1; Setzen(); }
        protected override int Zeilenschritt { get { return G.Px(40f); } }

        private int Seite { get { return G.Px(24f); } }
        /// <summary>
        /// Card width: control width minus a 24 px side margin on each side.
        /// </summary>
        private int Breite { get { return Width - 2 * Seite; } }

        /// <summary>
        /// Space above the first card: top margin, the header line in its font, and a gap. The
        /// cards start at this offset.
        /// </summary>
        private int Kopf { get { return G.Px(16f) + G.Schrift(11.5f, Gewicht.Halbfett).Height + G.Px(12f); } }
        private int Inhaltshoehe
        {
            // Bottom of the last card plus 16 px padding. With no cards, only the header height.
            get { return _lagen.Count == 0 ? Kopf : _lagen[_lagen.Count - 1] + _karten[_karten.Count - 1].Hoehe + G.Px(16f); }
        }

        private void Setzen()
        {
            int breite = Breite;
            // A zero or negative width, as before the first layout, builds nothing and keeps the
            // previous lists.
            if (breite <= 0) return;
            if (breite != _gesetztFuer)
            {
                _gesetztFuer = breite;
                _befunde = new List<Tuple<Befundansicht, string>>(Befunde());
                _karten = new List<Befundkarte>(System.Linq.Enumerable.Select(_befunde, b =>
                    b.Item2 == null ? new Befundkarte(G, b.Item1, breite) : new Befundkarte(G, b.Item1, breite, Zeichen.Haken, Ton.Gut)));
                _lagen = new List<int>();
                int y = Kopf;
                // Positions are cumulative: each card starts after the previous card's height and
                // a 12 px gap. Malen relies on them increasing.
                foreach (var karte in _karten) { _lagen.Add(y); y += karte.Hoehe + G.Px(12f); }
            }
            RollGroessen(Inhaltshoehe);
        }

        private IEnumerable<Tuple<Befundansicht, string>> Befunde()
        {
            if (_ergebnis == null) yield break;
            if (_ergebnis.Befunde.Count == 0)
            {
                // An empty finding list is shown as a success card only for the Gueltig verdict.
                // For any other verdict the list stays empty.
                if (_ergebnis.Urteil != Urteil.Gueltig) yield break;
                var erwartet = "Keine Fehler, keine Hinweise";
                // Adds the rule basis sentence only when the result names one.
                string gruende = _ergebnis.Grundlage != null ? " Geprüft nach " + _ergebnis.Grundlage + "." : "";
                yield return Tuple.Create<Befundansicht, string>(new Befundansicht(Schwere.Info, erwartet,
                    "Die Rechnung erfüllt alle Regeln, nach denen wir prüfen." + gruende), "gut");
            }
            else
            {
                // Stable ordering by the numeric value of Schwere, so findings of equal severity
                // keep their original order.
                foreach (var b in System.Linq.Enumerable.OrderBy(_ergebnis.Befunde, b => (int)b.Schwere))
                    yield return Tuple.Create<Befundansicht, string>(b, null);
            }
        }

        protected override void Malen(Graphics g)
        {
            g.Clear(Color.White);
            if (_ergebnis != null)
            {
                // In Arbeit steht ein Hinweis an der Stelle, an der das Ergebnis erscheint.
                if (Darstellung.InArbeit(_ergebnis.Urteil))
                    Zeichnen.Text(g, "Das Ergebnis erscheint hier, sobald die Prüfung fertig ist.", G.Schrift(12.5f, Gewicht.Normal), Farben.Text2, Seite, G.Px(16f));
                string ueberschrift = Darstellung.Ueberschrift(_ergebnis);
                var schriftUeberschrift = G.Schrift(11.5f, Gewicht.Halbfett);
                if (ueberschrift.Length > 0)
                    Zeichnen.Gesperrt(g, ueberschrift.ToUpperInvariant(), schriftUeberschrift, Farben.IcGrau, Seite, G.Px(16f) - Rollen.Position, G.Pxf(0.7f));
                for (int i = 0; i < _karten.Count; i++)
                {
                    int y = _lagen[i] - Rollen.Position;
                    // Positions increase, so once a card starts below the visible area, all later
                    // ones do too. Cards ending above the top are skipped individually.
                    if (y > Height) break;
                    if (y + _karten[i].Hoehe < 0) continue;
                    _karten[i].Malen(g, new Point(Seite, y));
                }
            }
            Rollen.Malen(g);
            Fokusrahmen(g, new Rectangle(G.Px(3f), G.Px(3f), Width - 2 * G.Px(3f), Height - 2 * G.Px(3f)), G.Pxf(6f));
        }

        protected override AccessibleObject CreateAccessibilityInstance() { return new Zugang(this); }

        protected override void Dispose(bool disposing)
        {
            // The timer is owned by this control and disposed with it.
            if (disposing) _spaeter.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>Die Begrüßung im Gerät: eine große Überschrift, ein Absatz, was geprüft wird.</summary>
    internal sealed class Begruessung : Flaeche
    {
        public const string Ueberschrift = "Zieh deine erste Rechnung herein";

        public const string Absatz = "Wir prüfen sie nach denselben Regeln wie die Prüfstelle der Verwaltung. Die Datei verlässt deinen Rechner dabei nicht.";

        private string _stoerung;

        public const string StoerungTitel = "Die Prüfregeln fehlen";
        /// <summary>
        /// Starts as the default fault heading; a caller may replace it.
        /// </summary>
        private string _stoerungUeberschrift = StoerungTitel;

        public Begruessung(Gestaltung g) : base(g)
        {
            Dock = DockStyle.Fill;
            AccessibleName = Ueberschrift;
            AccessibleDescription = Absatz;
        }

        /// <summary>Wird eine Störung gesetzt, steht sie anstelle des Absatzes, nicht darüber, und die Überschrift sagt es.</summary>
        public string Stoerung
        {
            get { return _stoerung; }
            // Setting a fault, or clearing it with null, updates the accessible texts and
            // repaints.
            set { _stoerung = value; Beschriften(); }
        }

        public string StoerungUeberschrift
        {
            get { return _stoerungUeberschrift; }
            set { _stoerungUeberschrift = value; Beschriften(); }
        }

        private void Beschriften()
        {
            // Accessibility mirrors what Malen shows: with a fault, its heading and text replace
            // the welcome heading and paragraph.
            AccessibleName = _stoerung == null ? Ueberschrift : _stoerungUeberschrift;
            AccessibleDescription = _stoerung ?? Absatz;
            Invalidate();
        }

        /// <summary>Der Inhalt, wie ihn Malen an der Mitte ausrichtet.</summary>
        private int Blockbreite { get { return Math.Min(Width - 2 * G.Px(40f), G.Px(520f)); } }

        protected override void Malen(Graphics g)
        {
            g.Clear(Color.White);
            int breite = Blockbreite;
            if (breite <= 0) return;
            var schriftAufmacher = G.Schrift(20f, Gewicht.Halbfett);
            var schriftText = G.Schrift(13f, Gewicht.Normal);
            var titel = Fliesstext.Einfach(_stoerung == null ? Ueberschrift : _stoerungUeberschrift,
                schriftAufmacher, _stoerung == null ? Farben.IcBlau : Farben.Schlecht, breite, 1.25f);
            // Limits the paragraph to about 46 widths of the digit "0", then narrows it further so
            // its lines are balanced.
            int textbreite = Math.Min(breite, 46 * Zeichnen.Messen("0", schriftText).Width);
            Fliesstext absatz = Ausgewogen(_stoerung ?? Absatz, schriftText, textbreite, out textbreite);
            // Chips are shown only in the welcome state. A fault hides them, and chipHoehe then
            // falls to zero.
            var chips = _stoerung == null ? ChipsAnordnen(breite) : new List<Rectangle>();
            int chipHoehe = chips.Count == 0 ? 0 : chips[chips.Count - 1].Bottom;
            // Total block height: the 150 px sheet, gaps, title, paragraph and the chip rows'
            // bottom edge. It is used to centre the block vertically, but never above 40 px from
            // the top.
            int hoehe = G.Px(150f) + G.Px(18f) + titel.Hoehe + G.Px(6f) + absatz.Hoehe + G.Px(16f) + chipHoehe;
            int top = Math.Max(G.Px(40f), (Height - hoehe) / 2);
            int links = (Width - breite) / 2;
            Blatt(g, new RectangleF(Width / 2f - G.Pxf(60f), top, G.Pxf(120f), G.Pxf(150f)));
            top += G.Px(150f) + G.Px(18f);
            titel.MalenMittig(g, links, top, breite);
            top += titel.Hoehe + G.Px(6f);
            absatz.MalenMittig(g, (Width - textbreite) / 2, top, textbreite);
            top += absatz.Hoehe + G.Px(16f);
            var schriftChip = G.Schrift(12f, Gewicht.Normal);
            for (int i = 0; i < chips.Count; i++)
            {
                var r = chips[i];
                // ChipsAnordnen returns positions relative to the block, so each one is shifted to
                // the block's left edge and current top here.
                r.Offset(links, top);
                Zeichnen.Flaeche(g, r, r.Height / 2f, Color.White);
                Zeichnen.Rahmen(g, r, r.Height / 2f, Farben.Linie, 1f);
                Zeichnen.Text(g, Merkmale[i], schriftChip, Farben.Text, r.X + G.Px(11f), r.Y + (r.Height - schriftChip.Height) / 2);
            }
        }

        /// <summary>Die schmalste Breite mit derselben Zeilenzahl, kein Mittelzeilenbruch, der nach rechts zieht.</summary>
        private static Fliesstext Ausgewogen(string text, Font f, int breite, out int genutzt)
        {
            int zeilen = Fliesstext.Einfach(text, f, Farben.Text2, breite, 1.5f).Zeilen;
            int lo = breite / 2, hi = breite;
            while (lo < hi)
            {
                int mitte = (lo + hi) / 2;
                if (Fliesstext.Einfach(text, f, Farben.Text2, mitte, 1.5f).Zeilen <= zeilen) hi = mitte; else lo = mitte + 1;
            }
            // Returns the found width through the out parameter so the caller can centre the
            // paragraph on it.
            genutzt = hi;
            return Fliesstext.Einfach(text, f, Farben.Text2, hi, 1.5f);
        }

        /// <summary>Legt die Merkmalchips in Zeilen, jede Zeile mittig.</summary>
        private List<Rectangle> ChipsAnordnen(int breite)
        {
            var schriftChip = G.Schrift(12f, Gewicht.Normal);
            int luecke = G.Px(10f);
            int hoehe = schriftChip.Height + 2 * G.Px(4f) + 2;
            var kacheln = new List<Rectangle>();
            var zeile = new List<int>();
            int x = 0;
            // Ends a row by shifting all its chips right by half the free space. x includes a
            // trailing gap after the last chip, hence x − luecke. Example: width 400, chips 100
            // and 120, gap 10 gives x = 240, row width 230, offset 85.
            System.Func<int> umbruch = () => {
                if (zeile.Count == 0) return 0;
                int versatz = (breite - (x - luecke)) / 2;
                foreach (int index in zeile)
                    kacheln[index] = new Rectangle(kacheln[index].X + versatz, kacheln[index].Y, kacheln[index].Width, kacheln[index].Height);
                zeile.Clear();
                return 0;
            };
            int y = 0;
            foreach (string merkmal in Merkmale)
            {
                int breiteChip = Zeichnen.Messen(merkmal, schriftChip).Width + 2 * G.Px(11f) + 2;
                // Wraps only if the row already holds a chip, so a chip wider than the block still
                // gets its own row instead of looping.
                if (x > 0 && x + breiteChip > breite) { umbruch(); x = 0; y += hoehe + luecke; }
                zeile.Add(kacheln.Count);
                kacheln.Add(new Rectangle(x, y, breiteChip, hoehe));
                x += breiteChip + luecke;
            }
            // Centres the final, unfinished row.
            umbruch();
            return kacheln;
        }

        /// <summary>Ein leicht gedrehtes Blatt mit Zeilen und einem Rundsymbol an der Ecke.</summary>
        private void Blatt(Graphics g, RectangleF r)
        {
            // Saves the transform so the 4° rotation about the sheet's centre does not leak into
            // later drawing.
            var alt = g.Transform;
            float mx = r.X + r.Width / 2f, my = r.Y + r.Height / 2f;
            g.TranslateTransform(mx, my);
            g.RotateTransform(-4);
            g.TranslateTransform(-mx, -my);
            Zeichnen.Schatten(g, r, G.Pxf(8f), G.Pxf(10f), 90);
            Zeichnen.Flaeche(g, r, G.Pxf(8f), Color.White);
            Zeichnen.Rahmen(g, r, G.Pxf(8f), Farben.Linie, 1f);
            using (var zeilenpinsel = new SolidBrush(Farben.Linie))
                for (float zz = r.Y + G.Pxf(18f); zz < r.Y + G.Pxf(88f); zz += G.Pxf(12f))
                    g.FillRectangle(zeilenpinsel, r.X + G.Pxf(14f), zz, r.Width - G.Pxf(28f), G.Pxf(3f));
            float eck = G.Pxf(40f);
            // The corner icon overhangs the sheet's bottom-right corner by 14 px. A slightly
            // larger white circle behind it separates it from the border.
            var ecke = new RectangleF(r.Right + G.Pxf(14f) - eck, r.Bottom + G.Pxf(14f) - eck, eck, eck);
            using (var zarter = new SolidBrush(Color.White))
                g.FillEllipse(zarter, RectangleF.Inflate(ecke, G.Pxf(5f), G.Pxf(5f)));
            Zeichnen.Rundsymbol(g, _stoerung == null ? Zeichen.Haken : Zeichen.Ausrufe,
                ecke, _stoerung == null ? Farben.Gut : Farben.Schlecht, Color.White);
            g.Transform = alt;
        }

        public static readonly string[] Merkmale = { "ZUGFeRD 2.x", "Factur-X", "XRechnung 3.0", "ganze Ordner", "unbegrenzt kostenlos prüfen" };
    }

    /// <summary>Bestätigung der E-Mail-Adresse, ein Kartenstapel: Frage, Code eingeben, Fertig.</summary>
    internal sealed class Bestaetigungsdialog : Kartendialog
    {
        /// <summary>
        /// Shown in this order, except that a failed code request returns to Frage, or stays on
        /// Eingabe if already there.
        /// </summary>
        public enum Schritt { Frage, Eingabe, Fertig }

        public const string Titel = "E-Mail bestätigen";

        public const string TextSchicken = "Code schicken";
        public const string TextBestaetigen = "Bestätigen";
        public const string TextNeuerCode = "Neuen Code anfordern";
        public const string TextWeiter = "Weiter";

        public const string TextZiffern = "Bitte gib die sechs Ziffern aus der Mail ein.";
        public const string TextKostenlos = "Die 10 kostenlosen Reparaturen gibt es einmal je Rechner und einmal je E-Mail-Adresse.";

        private readonly Freischaltung _freischaltung;
        private readonly string _email;
        private Eingabe _feld;
        private Meldezeile _feldmeldung;
        private Knopf _haupt;
        /// <summary>
        /// Code validity shown to the user. It is replaced by the server's value once a code has
        /// been requested.
        /// </summary>
        private int _minuten = 15;

        public Bestaetigungsdialog(float faktor, Freischaltung freischaltung, string email)
            : base(faktor, Titel, 560, 430)
        {
            _freischaltung = freischaltung;
            // Trimmed once, so every request and every displayed text use the same address.
            _email = email.Trim();
            ZeigeFrage();
        }

        public Schritt Stand { get; private set; }
        public int Versuche { get; private set; }
        public bool Bestaetigt { get; private set; }
        public Bestaetigungsergebnis Ergebnis { get; private set; }
        /// <summary>
        /// Null rather than empty when no error text is shown, and null before the input step
        /// exists.
        /// </summary>
        public string Feldmeldung { get { return _feldmeldung != null && _feldmeldung.Text.Length > 0 ? _feldmeldung.Text : null; } }
        /// <summary>
        /// Empty before the input step. Setting the code before then is ignored.
        /// </summary>
        public string Code { get { return _feld?.Wert ?? ""; } set { if (_feld != null) _feld.Wert = value; } }

        public static string Frage(string email) { return "Dürfen wir einen Bestätigungscode an " + email + " schicken?"; }

        private void ZeigeFrage(string fehler = null)
        {
            // Each step clears the dialog and rebuilds all cards and buttons. Controls from the
            // previous step are gone afterwards.
            Neu();
            Stand = Schritt.Frage;
            Kopf(Titel, null, null, Ton.Info).Absatz(Frage(_email), Farben.Text, 13.5f, Gewicht.Halbfett);
            Karte warum = this.Karte("Warum wir fragen", Zeichen.Info, Ton.Info);
            warum.Absatz("Reparieren darfst du Rechnungen, deren Ersteller-Adresse du bestätigt hast. So stellen wir sicher, dass die Rechnung von dir stammt.");
            warum.Absatz("Je Adresse brauchst du den Code auf diesem Rechner nur einmal. " + TextKostenlos, Farben.Text2, 11.5f);
            Fussknopf(TextAbbrechen, Knopfart.Normal, Close);
            Knopf schicken = Fussknopf(TextSchicken, Knopfart.Orange, Anfordern);
            // Remembers the main button for OnKeyDown. It is not a real AcceptButton.
            AcceptButtonSetzen(schicken);
            Meldung(fehler);
            Fertigstellen(schicken);
        }

        private void Anfordern()
        {
            ImHintergrund("Wir schicken den Code …", () => _freischaltung.CodeAnfordern(_email), a =>
            {
                // Stores validity and allowed attempts from the reply before building the input
                // step, because ZeigeEingabe reads both.
                _minuten = a.Minuten;
                Versuche = a.Versuche;
                ZeigeEingabe(null, true);
            }, (LizenzFehler f) =>
            {
                // Neuer Code gefordert: das Eingabefeld bleibt stehen, sonst stünde die Antwort auf
                // einem Bildschirm, den der Nutzer nicht mehr sieht.
                if (Stand == Schritt.Eingabe) ZeigeEingabe(f.Nutzertext, false); else ZeigeFrage(f.Nutzertext);
            });
        }

        private void ZeigeEingabe(string fehler, bool frisch = false)
        {
            // A fresh code clears the field. Redisplaying after an error keeps what the user
            // typed.
            string wert = frisch ? "" : Code;
            Neu();
            Stand = Schritt.Eingabe;
            Kopf("Code eingeben", "Wir haben dir einen Code an " + _email + " geschickt. Er gilt " + _minuten + " Minuten.", null, Ton.Info);
            Karte karte = this.Karte("Bestätigungscode", Zeichen.Info, Ton.Info);
            karte.Absatz("Die Mail kommt von talrolor-systems. Findest du sie nicht, schau bitte auch im Spam-Ordner nach.", Farben.Text2, 11.5f);
            _feld = karte.Kind(new Eingabe(G) { Wert = wert, Name2 = "Bestätigungscode, sechs Ziffern" });
            // Allows more than six characters, presumably so separators can be typed.
            // Bestaetigungscode.Normalisieren decides validity.
            _feld.Feld.MaxLength = 12;
            _feld.Fehler = fehler != null;
            _feldmeldung = karte.Kind(new Meldezeile(G, Farben.Schlecht) { Text = fehler ?? "" });
            karte.Absatz(Versuche > 0 ? (Versuche == 1 ? "Noch 1 Versuch." : "Noch " + Versuche + " Versuche.")
                : "Für diesen Code gibt es keine Versuche mehr. Fordere bitte einen neuen an.",
                Versuche > 0 ? Farben.Text2 : Farben.Schlecht, 11.5f);
            Kartenknopf(karte, TextNeuerCode, Knopfart.Normal, Anfordern);
            Fussknopf(TextAbbrechen, Knopfart.Normal, Close);
            Knopf bestaetigen = Fussknopf(TextBestaetigen, Knopfart.Orange, Pruefen);
            // With no attempts left, confirmation is disabled and only requesting a new code
            // helps.
            bestaetigen.Gesperrt = Versuche <= 0;
            AcceptButtonSetzen(bestaetigen);
            // The input field gets the focus, so the user can type at once.
            Fertigstellen(_feld.Feld);
        }

        private void Pruefen()
        {
            // Guards against triggering via Enter or a call after attempts ran out.
            if (Versuche <= 0) return;
            string code = Bestaetigungscode.Normalisieren(Code);
            // A code that does not normalise is rejected locally with no server request and costs
            // no attempt.
            if (code == null) { FeldFehler(TextZiffern); return; }
            ImHintergrund("Wir prüfen den Code …", () => _freischaltung.Bestaetigen(_email, code), e =>
            {
                Ergebnis = e;
                Bestaetigt = true;
                ZeigeFertig(e);
            }, (LizenzFehler f) =>
            {
                // Ein falscher Code zählt einen Versuch ab; ist der Code abgelaufen oder sind die Versuche
                // aufgebraucht, bleibt keiner mehr.
                if (f.Code == "code_falsch") Versuche = Math.Max(0, Versuche - 1);
                else if (f.Code == "code_abgelaufen" || f.Code == "zu_viele_versuche") Versuche = 0;
                // The input step is rebuilt with the server's message and the typed code, and
                // shows the updated attempt count.
                ZeigeEingabe(f.Nutzertext, false);
            });
        }

        private void FeldFehler(string text)
        {
            // Does nothing outside the input step, where the field and message line do not exist.
            if (_feld == null || _feldmeldung == null) return;
            _feldmeldung.Text = text;
            _feld.Fehler = true;
            // Re-lays out the card stack, since the message line's text and height changed.
            Stapel.Setzen();
        }

        private void ZeigeFertig(Bestaetigungsergebnis e)
        {
            Neu();
            Stand = Schritt.Fertig;
            Karte k = Kopf("Deine Adresse ist bestätigt", _email, Zeichen.Haken, Ton.Gut);
            if (e.Testlizenz)
                this.Karte("10 kostenlose Reparaturen", Zeichen.Haken, Ton.Gut).Absatz("Damit kannst du jetzt reparieren. Wir zählen jede gespeicherte reparierte Rechnung, auch wenn sie nur Hinweise behebt.");
            else if (_freischaltung.Rest() is int rest && rest <= 0)
                this.Karte("Keine kostenlosen Reparaturen mehr", Zeichen.Info, Ton.Info)
                    .Absatz("Die kostenlosen Reparaturen wurden für diese Adresse oder diesen Rechner schon genutzt.")
                    .Absatz("Mit der Jahreslizenz für 79 € netto reparierst du ein Jahr lang ohne Grenze, auf bis zu drei Rechnern.", Farben.Text2, 11.5f);
            else
                k.Absatz("Du kannst die Rechnungen dieser Adresse jetzt reparieren.", Farben.Text2);
            // The only path that closes with DialogResult.OK. Cancel closes without setting it.
            Knopf fertig = Fussknopf(TextWeiter, Knopfart.Haupt, delegate { DialogResult = DialogResult.OK; Close(); });
            AcceptButtonSetzen(fertig);
            Fertigstellen(fertig);
        }

        private void AcceptButtonSetzen(Knopf k) { _haupt = k; }

        /// <summary>Die Eingabetaste in einem Textfeld löst den Hauptknopf aus.</summary>
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Triggers only from a text box, when a main button exists, is enabled and no
            // background request is running. Otherwise Enter goes through normal handling.
            if (e.KeyCode == Keys.Return && _haupt != null && !_haupt.Gesperrt && !Arbeitet && ActiveControl is TextBox)
            {
                // Marks the key as handled and suppresses its KeyPress, so the text box does not
                // also process the Enter.
                e.Handled = true; e.SuppressKeyPress = true;
                _haupt.PerformClickIntern();
                return;
            }
            base.OnKeyDown(e);
        }
    }
}
