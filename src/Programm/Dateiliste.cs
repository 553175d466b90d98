/*
 * Paints checked files as fixed-height rows under a scroll offset and keeps selection, hover,
 * per-file marks and a spinner in step with them. A dictionary maps each path key to its row, and
 * each add, insert and remove updates it. The Auswahl setter clamps the new value, repaints the
 * old and new rows, scrolls the new row into view, raises AuswahlGeaendert and notifies
 * accessibility clients. A timer runs only while laufend, the count of rows whose verdict is
 * Laeuft, is above zero. Nested accessible objects expose each painted row as a list item.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Talrolor.ERechnung.Programm;

/// <summary>
/// Die geprüften Dateien untereinander, jede mit Urteil, Namen, Metazeile
/// und Zahl.
/// </summary>
sealed class Dateiliste : Rollflaeche
{
    readonly List<Ansichtsergebnis> eintraege = [];
    /// <summary>
    /// Maps each key from Dateisammlung.Schluessel to its row. If two entries share a key, only the
    /// later row stays in the map.
    /// </summary>
    readonly Dictionary<string, int> index = new();
    readonly System.Windows.Forms.Timer drehen = new() { Interval = 80 };
    /// <summary>
    /// Every list change adjusts this count, so DrehenAnpassen can switch the timer without
    /// scanning the list.
    /// </summary>
    int laufend;
    float phase;
    int auswahl = -1;
    int ueber = -1;
    /// <summary>
    /// Marks are keyed like index, by path rather than by row, so inserting or removing other rows
    /// does not move them.
    /// </summary>
    readonly Dictionary<string, string> marken = new();

    int zeilenhoehe;
    int schritt;
    Font name = null!, klein = null!;

    public Dateiliste(Gestaltung gestaltung) : base(gestaltung)
    {
        Dock = DockStyle.Fill;
        BackColor = Farben.Leise;
        AccessibleRole = AccessibleRole.List;
        AccessibleName = "Geprüfte Dateien";
        drehen.Tick += (_, _) => Drehen();
        Messen();
    }

    /// <summary>
    /// Eine Datei wurde aus der Liste genommen.
    /// </summary>
    public event Action<Ansichtsergebnis>? Entfernt;

    /// <summary>Die angezeigten Dateien in ihrer Reihenfolge.</summary>
    public IReadOnlyList<Ansichtsergebnis> Eintraege => eintraege;

    public Ansichtsergebnis? Ausgewaehlt =>
        auswahl >= 0 && auswahl < eintraege.Count ? eintraege[auswahl] : null;

    public int Auswahl
    {
        get => auswahl;
        set
        {
            // Out-of-range values are clamped rather than rejected. With 5 rows, 9 becomes 4 and
            // -3 becomes 0, so Up on the first row stays put. An empty list always gives -1.
            var neu = eintraege.Count == 0 ? -1 : Math.Max(0, Math.Min(eintraege.Count - 1, value));
            if (neu == auswahl) return;
            ZeileNeuMalen(auswahl);
            auswahl = neu;
            ZeileNeuMalen(neu);
            Zeige(neu);
            AuswahlGeaendert?.Invoke(this, EventArgs.Empty);
            // Accessibility notifications need a window handle, and the focus event is sent only
            // while the list itself has focus.
            if (neu >= 0 && IsHandleCreated)
            {
                AccessibilityNotifyClients(AccessibleEvents.Selection, neu);
                if (Focused)
                    AccessibilityNotifyClients(AccessibleEvents.Focus, neu);
            }
        }
    }

    public event EventHandler? AuswahlGeaendert;

    // ------------------------------------------------------------------
    // Liste halten
    // ------------------------------------------------------------------

    public int IndexVon(string pfad) => index.TryGetValue(Dateisammlung.Schluessel(pfad), out var i) ? i : -1;

    /// <summary>
    /// Appending leaves the existing row numbers valid, so only the new keys are added and the map
    /// is not rebuilt.
    /// </summary>
    public void Hinzufuegen(IEnumerable<Ansichtsergebnis> neue)
    {
        foreach (var e in neue)
        {
            index[Dateisammlung.Schluessel(e.Pfad)] = eintraege.Count;
            eintraege.Add(e);
            if (e.Urteil == Urteil.Laeuft) laufend++;
        }
        Messen();
        Invalidate();
        DrehenAnpassen();
    }

    public void Ersetzen(int index, Ansichtsergebnis ergebnis)
    {
        if (index < 0 || index >= eintraege.Count) return;
        // The count is corrected for both the old and the new verdict, so laufend stays equal to
        // the number of running rows.
        if (eintraege[index].Urteil == Urteil.Laeuft) laufend--;
        if (ergebnis.Urteil == Urteil.Laeuft) laufend++;
        eintraege[index] = ergebnis;
        ZeileNeuMalen(index);
        DrehenAnpassen();
    }

    /// <summary>Eine Datei an einer bestimmten Stelle; die Auswahl bleibt bei
    /// ihrer Datei.</summary>
    public void Einfuegen(int index, Ansichtsergebnis e)
    {
        index = Math.Max(0, Math.Min(eintraege.Count, index));
        eintraege.Insert(index, e);
        if (e.Urteil == Urteil.Laeuft) laufend++;
        IndexNeu();
        // Rows at or after the insertion point move down by one, so the selection moves with them
        // to stay on the same file. The field is set directly, so no change event is raised.
        if (auswahl >= index) auswahl++;
        Messen();
        Invalidate();
        DrehenAnpassen();
    }

    void IndexNeu()
    {
        index.Clear();
        for (var i = 0; i < eintraege.Count; i++)
            index[Dateisammlung.Schluessel(eintraege[i].Pfad)] = i;
    }

    /// <summary>
    /// Setzt oder löscht die Marke einer Datei; sie steht unter dem Namen,
    /// vor der Metazeile.
    /// </summary>
    public void Markieren(string pfad, string? text)
    {
        var schluessel = Dateisammlung.Schluessel(pfad);
        if (text is null) marken.Remove(schluessel); else marken[schluessel] = text;
        // IndexVon gives -1 for an unknown path, and ZeileNeuMalen ignores it, so a mark can be
        // set before its file is listed.
        ZeileNeuMalen(IndexVon(pfad));
    }

    public string? Marke(string pfad) =>
        marken.TryGetValue(Dateisammlung.Schluessel(pfad), out var m) ? m : null;

    public void Entfernen(int index)
    {
        if (index < 0 || index >= eintraege.Count) return;
        var entfernt = eintraege[index];
        if (entfernt.Urteil == Urteil.Laeuft) laufend--;
        eintraege.RemoveAt(index);
        // Removal shifts every later row, so the map is rebuilt. The hover index is cleared
        // because it could now point at a different file.
        this.index.Clear();
        for (var i = 0; i < eintraege.Count; i++)
            this.index[Dateisammlung.Schluessel(eintraege[i].Pfad)] = i;
        ueber = -1;
        Messen();
        Invalidate();
        DrehenAnpassen();
        Entfernt?.Invoke(entfernt);

        // Setting the field to -2 first means the setter never sees an unchanged value. It
        // therefore always repaints, scrolls and raises the event, even when the same index now
        // names the next file. Removing row 4 of 5 selects row 3; removing the only row gives -1.
        auswahl = -2;
        Auswahl = Math.Min(index, eintraege.Count - 1);
    }

    // ------------------------------------------------------------------
    // Das Bild
    // ------------------------------------------------------------------

    protected override int Zeilenschritt => schritt;

    int Oben => G.Px(3);

    /// <summary>
    /// The row rectangle in view coordinates: moved up by the scroll position and narrowed by Px(6)
    /// while the scroll mark is shown, so rows never run under the mark.
    /// </summary>
    Rectangle Zeile(int i)
    {
        var rand = G.Px(8);
        return new Rectangle(rand, Oben + i * schritt - Rollen.Position,
            Width - 2 * rand - (Rollen.Noetig ? G.Px(6) : 0), zeilenhoehe);
    }

    public override void MassAnwenden() => Messen();

    protected override void OnSizeChanged(EventArgs e)
    {
        base.OnSizeChanged(e);
        Messen();
    }

    void Messen()
    {
        name = G.Schrift(13f, Gewicht.Normal);
        klein = G.Schrift(11f, Gewicht.Normal);
        // Row height is the two text lines plus Px(8) above and below. The pitch adds a Px(2) gap,
        // and the scroll size adds the top offset and a bottom margin.
        zeilenhoehe = G.Px(8) + name.Height + klein.Height + G.Px(8);
        schritt = zeilenhoehe + G.Px(2);
        RollGroessen(Oben + eintraege.Count * schritt + G.Px(12));
    }

    /// <summary>
    /// Scrolls as little as needed. A row above the view is aligned with the top edge, and a row
    /// below it is brought up so its bottom sits Px(12) above the lower edge. A visible row leaves
    /// the position unchanged.
    /// </summary>
    public void Zeige(int i)
    {
        if (i < 0) return;
        var oben = Oben + i * schritt;
        if (oben - Oben < Rollen.Position)
            Rollen.Position = oben - Oben;
        else if (oben + zeilenhoehe > Rollen.Position + Height)
            Rollen.Position = oben + zeilenhoehe - Height + G.Px(12);
    }

    void ZeileNeuMalen(int i)
    {
        if (i < 0 || i >= eintraege.Count) return;
        // The area is enlarged so the shadow and border drawn just outside the row are repainted
        // too.
        Invalidate(Rectangle.Inflate(Zeile(i), G.Px(4), G.Px(4)));
    }

    int Treffer(Point p)
    {
        if (schritt <= 0) return -1;
        // Converts the point to content coordinates and divides by the pitch. With Oben at 3, a
        // pitch of 50 and a scroll position of 100, a click at y 60 maps to 157 and row 3.
        // Contains then rejects clicks in the gaps and margins.
        var oben = p.Y - Oben + Rollen.Position;
        if (oben < 0) return -1;
        var i = oben / schritt;
        if (i >= eintraege.Count) return -1;
        if (!Zeile(i).Contains(p)) return -1;
        return i;
    }

    /// <summary>
    /// The first row that can still be visible, so painting and the spinner skip rows scrolled off
    /// the top. The inner Math.Max avoids dividing by zero before Messen has run.
    /// </summary>
    int ErsteSichtbare => Math.Max(0, (Rollen.Position - Oben) / Math.Max(1, schritt));

    protected override void Malen(Graphics g)
    {
        g.Clear(Farben.Leise);
        for (var i = ErsteSichtbare; i < eintraege.Count; i++)
        {
            var r = Zeile(i);
            if (r.Y > Height) break;
            MaleZeile(g, eintraege[i], r, i == auswahl, i == ueber);
        }
        Rollen.Malen(g);
    }

    void MaleZeile(Graphics g, Ansichtsergebnis e, Rectangle r, bool aktiv, bool ueber)
    {
        var radius = G.Pxf(6);
        // The selected row gets a shadow and a white surface, plus an orange border only while the
        // list has focus and focus cues are shown. A hovered row gets just the white surface.
        if (aktiv)
        {
            Zeichnen.Schatten(g, r, radius, G.Pxf(2.5f));
            Zeichnen.Flaeche(g, r, radius, Color.White);
            if (Focused && ShowFocusCues)
                Zeichnen.Rahmen(g, r, radius, Farben.IcOrange, Math.Max(1.5f, G.Pxf(1.5f)));
        }
        else if (ueber)
            Zeichnen.Flaeche(g, r, radius, Color.White);

        var icon = new RectangleF(r.X + G.Px(10),
            r.Y + (r.Height - G.Pxf(20)) / 2f, G.Pxf(20), G.Pxf(20));
        var ton = Darstellung.TonFuer(e.Urteil);
        Zeichnen.Rundsymbol(g, Darstellung.ZeichenFuer(e.Urteil), icon,
            Farben.Symbolgrund(ton), Color.White, phase);

        var zahl = Darstellung.Zahltext(e);
        // The count on the right is measured first; the name and meta line get whatever width is
        // left between the icon and the count.
        var zahlB = zahl.Length == 0 ? 0 : Zeichnen.Messen(zahl, klein).Width;
        var rest = r.Right - G.Px(10);
        var textLinks = (int)icon.Right + G.Px(10);
        var textBreit = rest - zahlB - G.Px(10) - textLinks;
        var y = r.Y + G.Px(8);
        Zeichnen.Text(g, e.Name, name, Farben.Text,
            new Rectangle(textLinks, y, textBreit, name.Height),
            TextFormatFlags.EndEllipsis);

        var marke = Marke(e.Pfad);
        var zahlX = rest - zahlB;
        var zeile = r.Y + (r.Height - klein.Height) / 2;
        // The warning-coloured mark takes at most the full text width. The meta line starts Px(4)
        // after the mark, with a dot in front, and shrinks to the remaining width, possibly zero.
        if (marke is { } m)
        {
            var gross          = G.Schrift(11f, Gewicht.Halbfett);
            var markeBreite    = Math.Min(textBreit, Zeichnen.Messen(m, gross).Width);
            Zeichnen.Text(g, m, gross, Farben.Warn,
                new Rectangle(textLinks, y + name.Height, markeBreite, klein.Height),
                TextFormatFlags.EndEllipsis);
            var breiter        = markeBreite + G.Px(4);
            var restlinks = textLinks + breiter;
            var restbreit     = Math.Max(0, textBreit - breiter);
            Zeichnen.Text(g, "· " + Darstellung.Metazeile(e), klein, Farben.Text2,
                new Rectangle(restlinks, y + name.Height, restbreit, klein.Height),
                TextFormatFlags.EndEllipsis);
        }
        else
            Zeichnen.Text(g, Darstellung.Metazeile(e), klein, Farben.Text2,
                new Rectangle(textLinks, y + name.Height, textBreit, klein.Height),
                TextFormatFlags.EndEllipsis);
        if (zahlB > 0)
            Zeichnen.Text(g, zahl, klein, Farben.Text2, zahlX, zeile);
    }

    /// <summary>
    /// Der Takt fürs Drehen läuft nur, solange eine Datei noch geprüft wird.
    /// </summary>
    void DrehenAnpassen()
    {
        drehen.Enabled = laufend > 0 && !IsDisposed;
    }

    void Drehen()
    {
        // Advances the spinner by 30 degrees, wrapping at 360, and invalidates only visible rows
        // that are still running.
        phase = (phase + 30f) % 360f;
        for (var i = ErsteSichtbare; i < eintraege.Count; i++)
        {
            var r = Zeile(i);
            if (r.Y > Height) break;
            if (eintraege[i].Urteil == Urteil.Laeuft) Invalidate(r);
        }
    }

    // ------------------------------------------------------------------
    // Eingabe
    // ------------------------------------------------------------------

    protected override void MausRunterInhalt(MouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left) return;
        var i = Treffer(e.Location);
        if (i >= 0) Auswahl = i;
    }

    protected override void MausUeberInhalt(Point? p)
    {
        // Leaving the control passes null, which clears the hover like a miss. Only the rows whose
        // state changed are repainted, and the cursor becomes a hand over a row.
        var i = p is { } q ? Treffer(q) : -1;
        if (i == ueber) return;
        ZeileNeuMalen(ueber);
        ueber = i;
        ZeileNeuMalen(i);
        Cursor = i >= 0 ? Cursors.Hand : Cursors.Default;
    }

    protected override void Taste(Keys taste)
    {
        // A page is the number of whole rows that fit, minus one so one row stays in view as
        // context, and never less than one.
        var seite = Math.Max(1, Height / Math.Max(1, schritt) - 1);
        switch (taste)
        {
            case Keys.Up: Auswahl = auswahl - 1; break;
            case Keys.Down: Auswahl = auswahl + 1; break;
            case Keys.Home: Auswahl = 0; break;
            case Keys.End: Auswahl = eintraege.Count - 1; break;
            case Keys.PageUp: Auswahl = auswahl - seite; break;
            case Keys.PageDown: Auswahl = auswahl + seite; break;
            case Keys.Delete:
                Entfernen(auswahl);
                break;
        }
    }

    protected override void OnGotFocus(EventArgs e)
    {
        base.OnGotFocus(e);
        if (auswahl >= 0)
            AccessibilityNotifyClients(AccessibleEvents.Focus, auswahl);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) drehen.Dispose();
        base.Dispose(disposing);
    }

    // ------------------------------------------------------------------
    // Bedienungshilfen
    //
    // Eine Liste mit lauter gezeichneten Zeilen sähe sonst für alle
    // Hilfsmittel gleich aus.
    // ------------------------------------------------------------------

    protected override AccessibleObject CreateAccessibilityInstance() =>
        new ListeZugang(this);

    /// <summary>Die Liste selbst, und darin jede Zeile für sich.</summary>
    sealed class ListeZugang : ControlAccessibleObject
    {
        readonly Dateiliste liste;

        public ListeZugang(Dateiliste liste) : base(liste) => this.liste = liste;

        public override AccessibleRole Role => AccessibleRole.List;

        /// <summary>
        /// A child is built fresh for each request and holds only the list and an index, so it
        /// always reads whichever entry is at that position now.
        /// </summary>
        public override int GetChildCount() => liste.eintraege.Count;

        public override AccessibleObject? GetChild(int index) =>
            index < 0 || index >= liste.eintraege.Count ? null : new ZeileZugang(liste, index);

        public override AccessibleObject GetSelected() => GetChild(liste.auswahl)!;

        public override AccessibleObject? GetFocused() =>
            liste.Focused ? GetChild(liste.auswahl) : null;
    }

    /// <summary>Eine Zeile so, wie der Bildschirm sie hat: mit ihrem Urteil,
    /// ihrem Bereich und dem Ort, den auch die Maus findet.</summary>
    sealed class ZeileZugang : AccessibleObject
    {
        readonly Dateiliste liste;
        readonly int index;

        public ZeileZugang(Dateiliste liste, int index)
        {
            this.liste = liste;
            this.index = index;
        }

        Ansichtsergebnis Eintrag => liste.eintraege[index];

        public override string? Name
        {
            get => Eintrag.Name;
            set { }
        }

        public override string Description
        {
            get
            {
                var bereich = Darstellung.Zahltext(Eintrag);
                var urteil  = Darstellung.Titel(Eintrag.Urteil);
                return bereich.Length > 1 ? $"{urteil}, {bereich}" : urteil;
            }
        }

        public override string? Value
        {
            get => Darstellung.Metazeile(Eintrag);
            set { }
        }

        public override AccessibleRole Role => AccessibleRole.ListItem;

        public override AccessibleObject Parent => liste.AccessibilityObject;

        public override Rectangle Bounds => liste.RectangleToScreen(liste.Zeile(index));

        public override AccessibleStates State
        {
            get
            {
                var s = AccessibleStates.Focusable | AccessibleStates.Selectable;
                if (index == liste.auswahl)
                {
                    s |= AccessibleStates.Selected;
                    if (liste.Focused) s |= AccessibleStates.Focused;
                }
                var zeile = liste.Zeile(index);
                if (zeile.Bottom < 0 || zeile.Top > liste.Height)
                    s |= AccessibleStates.Offscreen;
                return s;
            }
        }

        public override string DefaultAction => "Auswählen";

        public override void DoDefaultAction() => liste.Auswahl = index;

        /// <summary>
        /// Either flag selects the row, but only TakeFocus also moves keyboard focus to the list.
        /// </summary>
        public override void Select(AccessibleSelection flags)
        {
            if ((flags & (AccessibleSelection.TakeFocus | AccessibleSelection.TakeSelection)) != 0)
            {
                liste.Auswahl = index;
                if ((flags & AccessibleSelection.TakeFocus) != 0) liste.Focus();
            }
        }
    }
}
