using System.Linq;

namespace Talrolor.ERechnung.Reparatur;

/// <summary>Fasst Reparaturvorschläge zusammen, deren wirksame Eingriffe sich überschneiden, damit
/// dieselbe Änderung nur einmal ausgeführt wird.</summary>
static class Ueberschneidung
{
    /// <summary>Schlüssel eines Eingriffs aus Art, Knotenpfad und Beschreibung.</summary>
    public static string Schluessel(Eingriff e) => $"{(int)e.Art}|{e.Knotenpfad}|{e.Beschreibung}";

    /// <summary>Schlüssel eines Einfügens aus Knotenpfad und Inhalt; für andere Eingriffe <c>null</c>.</summary>
    public static string? Einfuegeschluessel(Eingriff e) =>
        e.Art == Eingriffsart.Einfuegen && e.Inhalt != null ? $"{e.Knotenpfad}|{e.Inhalt}" : null;

    /// <summary>Was ein Vorschlag wirklich tut: seine Vorgänge, oder die der ersten reparierenden Alternative.</summary>
    public static System.Collections.Generic.IReadOnlyList<Eingriff> Wirksam(Vorschlag v) =>
        v.Operationen.Count > 0
            ? v.Operationen
            : v.Alternativen.FirstOrDefault(a => a.Repariert)?.Operationen ?? System.Array.Empty<Eingriff>();

    /// <summary>Kurzform der Alternativen eines Vorschlags, für den Vergleich zweier Vorschläge.</summary>
    private static string Wahl(Vorschlag v) =>
        string.Join("\n", v.Alternativen.Select(a => a.Beschreibung));

    /// <summary>Ziel eines Eingriffs: Art, Knotenpfad und beim Einfügen der Inhalt, beim Attribut die Beschreibung.</summary>
    public static string Ziel(Eingriff e) =>
        $"{(int)e.Art}|{e.Knotenpfad}|" + (e.Art == Eingriffsart.Einfuegen ? e.Inhalt ?? e.Beschreibung
            : e.Art == Eingriffsart.Attribut ? e.Beschreibung : "");

    /// <summary>Korrigiert der Vorschlag eine Rechenkette?</summary>
    private static bool Rechnet(Vorschlag v) =>
        Vorschlagspruefung.IstRechnen(v);

    /// <summary>Gleiche Klasse und gleiche Wahl — oder zwei bestätigende Rechenkettenkorrekturen.</summary>
    private static bool Gleichartig(Vorschlag a, Vorschlag b) =>
        a.Klasse == b.Klasse && (Wahl(a) == Wahl(b)
            || (a.Klasse == Reparaturklasse.Bestaetigen && Rechnet(a) && Rechnet(b)));

    /// <summary>Fasst überschneidende Vorschläge zusammen. Ein Vorschlag, dessen Eingriffe ganz in denen
    /// eines gleichartigen anderen liegen, verweist auf diesen; sich überlappende bestätigende Vorschläge
    /// werden zu einem Hauptvorschlag vereinigt.</summary>
    public static System.Collections.Generic.List<Vorschlag> Zusammenfassen(
        System.Collections.Generic.IReadOnlyList<Vorschlag> liste,
        System.Func<Vorschlag, Vorschlag>? texte = null)
    {
        // Menge der Ziele, in die ein Vorschlag wirksam eingreift; Vorschläge mit Hauptvorschlag haben keine.
        var mengen = liste
            .Select(v => v.Hauptvorschlag == null ? new System.Collections.Generic.HashSet<string>(
                Wirksam(v).Select(Ziel), System.StringComparer.Ordinal) : null)
            .ToList();

        // Größere Mengen zuerst, bei gleichem Umfang in der Reihenfolge der Liste.
        var reihenfolge = Enumerable.Range(0, liste.Count)
            .Where(i => mengen[i] is { Count: > 0 })
            .OrderByDescending(i => mengen[i]!.Count).ThenBy(i => i)
            .ToList();

        // Ein Vorschlag, dessen Menge ganz in der eines gleichartigen Hauptvorschlags liegt, entfällt
        // zugunsten dessen — außer er korrigiert eine Position, die der andere nicht korrigiert.
        var teilVon = new Vorschlag[liste.Count];
        var haupt = new System.Collections.Generic.List<int>();
        foreach (int i in reihenfolge)
        {
            int teil = -1;
            foreach (int zu in haupt)
            {
                // Because larger sets are visited first, a candidate can only fall into a main
                // suggestion of equal or larger size; equal sets resolve to the earlier list
                // entry.
                if (Gleichartig(liste[zu], liste[i])
                    && !PositionGewinnt(liste[i], liste[zu])
                    && mengen[i]!.IsSubsetOf(mengen[zu]!)) { teil = zu; break; }
            }
            // The part points to the main suggestion object, not its index, so the lookup in
            // vereinigt later works by reference.
            if (teil >= 0) teilVon[i] = liste[teil];
            else haupt.Add(i);
        }

        // Überlappende bestätigende Hauptvorschläge werden zu einem vereinigt.
        var vereinigt = new System.Collections.Generic.Dictionary<Vorschlag, Vorschlag>();
        // Only confirming main suggestions that are not preliminary stages are merged; parts were
        // already assigned above.
        var vereinigbar = haupt.Where(i => liste[i].Klasse == Reparaturklasse.Bestaetigen && !liste[i].Vorstufe)
            .OrderBy(i => i).ToList();
        var gruppe = vereinigbar.ToDictionary(i => i, i => i);
        // Follows parent links to the group root; since links always go from a larger to a smaller
        // index, the walk ends.
        int Ahn(int i) { while (gruppe[i] != i) i = gruppe[i]; return i; }
        foreach (int i in vereinigbar)
            foreach (int j in vereinigbar.Where(j => j > i))
                if (Gleichartig(liste[i], liste[j])
                    && mengen[i]!.Overlaps(mengen[j]!)) gruppe[Ahn(j)] = Ahn(i);
        // Groups of one stay unchanged; only real overlaps produce a new main suggestion.
        foreach (var g in vereinigbar.GroupBy(Ahn).Where(g => g.Count() > 1))
        {
            // Vorschläge, die eine Position korrigieren, stehen vorn.
            var m = g.OrderBy(i => KorrigiertPosition(liste[i]) ? 0 : 1).ThenBy(i => i)
                .Select(i => liste[i]).ToList();
            var hauptvorschlag = Vereinige(m);
            if (texte != null) hauptvorschlag = texte(hauptvorschlag);
            foreach (var x in m) vereinigt[x] = hauptvorschlag;
        }

        var ergebnis = new System.Collections.Generic.List<Vorschlag>(liste.Count);
        for (int i = 0; i < liste.Count; i++)
        {
            var v = liste[i];
            var h = teilVon[i];
            // A part may point to a main suggestion that was later merged; redirecting it to the
            // merged result keeps every reference on a suggestion that actually appears in the
            // output.
            if (h != null && vereinigt.TryGetValue(h, out var hauptVonTeil)) h = hauptVonTeil;
            if (h == null && vereinigt.TryGetValue(v, out var hauptvorschlag))
            {
                // The merged suggestion replaces the entry whose finding it took over, which is
                // the first member after sorting; the other members of the group keep their own
                // entry and point to it instead.
                if (ReferenceEquals(hauptvorschlag.Befund, v.Befund))
                {
                    ergebnis.Add(hauptvorschlag);
                    continue;
                }
                h = hauptvorschlag;
            }
            ergebnis.Add(h == null ? v : Mit(v, h));
        }
        return ergebnis;
    }

    /// <summary>Vorschlag, der auf den Hauptvorschlag verweist, mit dem er repariert wird.</summary>
    private static Vorschlag Mit(Vorschlag v, Vorschlag h) =>
        new Vorschlag(v.Befund, v.Code, v.Klasse, v.Strategie,
            "Wird mit derselben Änderung repariert wie " + h.Code + ".",
            null, v.Alt, v.Neu, v.Knotenpfad, v.Feld, v.Vorstufe, null, null, h);

    /// <summary>Ändert der Vorschlag BT-131 oder BT-146?</summary>
    private static bool KorrigiertPosition(Vorschlag v) => Vorschlagspruefung.Wirksam(v).Any(
        f => f.Bt is "BT-131" or "BT-146");

    /// <summary>
    /// A part that corrects BT-131 or BT-146 stays independent when its containing suggestion
    /// corrects neither, so the position fix is not lost.
    /// </summary>
    private static bool PositionGewinnt(Vorschlag teil, Vorschlag ganz) =>
        KorrigiertPosition(teil) && !KorrigiertPosition(ganz);

    /// <summary>Vereinigt eine Gruppe von Vorschlägen zu einem; der erste gibt Befund und Kopfdaten vor.</summary>
    private static Vorschlag Vereinige(System.Collections.Generic.List<Vorschlag> m)
    {
        var b = m[0];
        var alle = Vereinigt(m.Select(Wirksam));

        if (b.Alternativen.Count > 0)
        {
            // Nur die erste reparierende Alternative erhält alle Eingriffe und den vereinigten neuen Wert.
            bool gesetzt = false;
            var alternativen = b.Alternativen.Select(a =>
            {
                // Other alternatives are copied unchanged; the flag ensures that only one receives
                // the merged changes even if several repair.
                if (!a.Repariert || gesetzt) return new Alternative(a.Beschreibung, a.Operationen, a.Neu);
                gesetzt = true;
                // The new value joins each member's first repairing alternative, or its own Neu if
                // none; for example "A; B" and "B; C" become "A; B; C".
                return new Alternative(a.Beschreibung, alle, Teile(m.Select(x => x.Alternativen.FirstOrDefault(y => y.Repariert)?.Neu ?? x.Neu)));
            }).ToList();
            var rep = alternativen.FirstOrDefault(a => a.Repariert);
            // A description of the form "Text: value" gets the merged value after the first ": ";
            // otherwise the distinct member descriptions are joined.
            var beschreibung = rep?.Neu is { } n && b.Beschreibung.Contains(": ")
                ? $"{b.Beschreibung.Substring(0, b.Beschreibung.IndexOf(": ", System.StringComparison.Ordinal) + 2)}{n}."
                : string.Join(" ", m.Select(x => x.Beschreibung).Distinct());
            return new Vorschlag(b.Befund, b.Code, b.Klasse, b.Strategie, beschreibung, null, b.Alt, b.Neu,
                b.Knotenpfad, b.Feld, b.Vorstufe, alternativen);
        }

        return new Vorschlag(b.Befund, b.Code, b.Klasse, b.Strategie,
            string.Join(" ", m.Select(x => x.Beschreibung).Distinct()), alle, b.Alt, b.Neu,
            b.Knotenpfad, b.Feld, b.Vorstufe);
    }

    /// <summary>Eingriffe ohne Doppel nach Ziel.</summary>
    private static System.Collections.Generic.List<Eingriff> Vereinigt(
        System.Collections.Generic.IEnumerable<System.Collections.Generic.IReadOnlyList<Eingriff>> listen)
    {
        var gesehen = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        // The first change per target wins, so the order of the members decides which description
        // or content survives.
        return listen.SelectMany(l => l).Where(e => gesehen.Add(Ziel(e))).ToList();
    }

    /// <summary>Verbindet Texte mit "; ", zerlegt sie dabei in ihre Teile und lässt Doppel weg.</summary>
    private static string Teile(System.Collections.Generic.IEnumerable<string> texte) =>
        string.Join("; ", texte.Where(t => t != null).SelectMany(t => t.Split(new[] { "; " }, System.StringSplitOptions.RemoveEmptyEntries)).Distinct());
}
