namespace Talrolor.ERechnung.Programm
{
    /// <summary>Das Urteil über eine Datei, wie es Liste, Kopf und Bericht zeigen.</summary>
    internal enum Urteil { Gueltig, Hinweise, Ungueltig, KeineERechnung, NichtPruefbar, NichtGeprueft, Wartet, Laeuft }

    /// <summary>
    /// Die Schwere eines Befunds in der Anzeige. Die Reihenfolge ist die der Karten.
    /// Nicht zu verwechseln mit Kern.Schwere (Fehler, Warnung, Info).
    /// </summary>
    internal enum Schwere { Fehler, Hinweis, Info }

    /// <summary>Wie sich ein Befund reparieren lässt.</summary>
    internal enum Reparatur { Keine, Automatisch, Bestaetigen, Selbst }

    /// <summary>Der Farbton eines Symbols oder Schilds; die Farben stehen in Farben.</summary>
    internal enum Ton { Gut, Warn, Schlecht, Info, Grau }

    /// <summary>Die Symbole, die Zeichnen malt.</summary>
    internal enum Zeichen { Haken, Ausrufe, Kreuz, Info, Strich, Wartet, Laeuft }

    /// <summary>Schriftgewicht für Gestaltung.Schrift.</summary>
    internal enum Gewicht { Normal, Halbfett, Fett }

    /// <summary>Die Arten des Knopfs; Normal ist der umrandete.</summary>
    internal enum Knopfart { Normal, Haupt, Orange, Dunkel, Hell }

    /// <summary>Für wen sich das Programm eine nachgetragene Angabe merkt.</summary>
    internal enum Merkart { Keine, Absender, Kunde }

    /// <summary>Was die Reparaturansicht gerade zeigt; Keiner, bevor sie etwas zeigt.</summary>
    internal enum Ansichtsmodus { Keiner, Laden, Meldung, Plan, Vorschau, Ergebnis, Sammel, SammelLaeuft, SammelFertig }
}
