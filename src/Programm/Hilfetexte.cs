/*
 * Holds the help content as an ordered list of titled sections, each with an introduction and
 * optional bullet points. A fixed set of sections is written in code. The full license texts are
 * parsed at runtime from an embedded text file, where `== Title ==` lines start a section and
 * blank lines separate paragraphs. Both parts are joined once into the static list `Abschnitte`,
 * with the parsed license sections placed after the fixed ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Talrolor.ERechnung.Programm;

/// <summary>Der Inhalt der Hilfe.</summary>
internal static class Hilfetexte
{
    /// <summary>
    /// Heading shown above the help content.
    /// </summary>
    public const string Kopf = "Hilfe: so funktioniert das Programm";
    /// <summary>
    /// Shared as a constant because it also serves as the title of the third-party section in
    /// `Grundabschnitte`, so both places always carry the same wording.
    /// </summary>
    public const string Drittlizenzen = "Bestandteile anderer Herausgeber";

    /// <summary>
    /// Builds a new array on every call. For each `Abschnitt`, the first string is the title, the
    /// second is the introduction and any further strings become the bullet points.
    /// </summary>
    static Abschnitt[] Grundabschnitte() => new[]
    {
        new Abschnitt(
            "Was das Programm macht",
            "Es prüft E-Rechnungen (XRechnung, ZUGFeRD und Factur-X) nach denselben Regeln " +
            "wie die Prüfstelle der Verwaltung und repariert Fehler, wo sich der richtige Wert " +
            "sicher bestimmen lässt. Prüfen ist kostenlos und ohne Grenze. Deine Rechnungen " +
            "bleiben dabei auf deinem Rechner."),
        new Abschnitt(
            "Rechnungen prüfen",
            "Zieh PDF- oder XML-Dateien in das Fenster, auch ganze Ordner, oder tipp auf " +
            "„Dateien wählen“. Jede Datei bekommt ein Urteil:",
            "„Diese Rechnung ist gültig“: Sie erfüllt alle Regeln.",
            "„Gültig, aber mit Hinweisen“: Sie erfüllt alle Regeln. Die Hinweise zeigen, " +
            "was du trotzdem prüfen oder verbessern solltest.",
            "„Diese Rechnung ist nicht gültig“: Mindestens ein Fehler. Der Empfänger darf " +
            "sie zurückweisen.",
            "„Keine E-Rechnung enthalten“: Die Datei ist eine gewöhnliche PDF ohne " +
            "eingebettete Rechnungsdaten.",
            "„Diese Datei lässt sich nicht prüfen“: Sie ist beschädigt oder in keinem " +
            "bekannten Format.",
            "Zu jedem Fehler und Hinweis steht, was nicht stimmt und wie du es behebst. " +
            "Mit „Prüfbericht speichern“ legst du das Ergebnis als Datei ab, etwa für deine " +
            "Unterlagen oder den Aussteller."),
        new Abschnitt(
            "Rechnungen reparieren",
            "Tipp auf „Fehler reparieren“. Bevor sich etwas ändert, zeigt das Programm einen " +
            "Plan:",
            "„Zuerst“: Schritte, die vorher nötig sind, etwa „Auf XRechnung 3.0 heben“ bei " +
            "einer veralteten Fassung.",
            "„Wird automatisch repariert“: Korrekturen, bei denen es nur eine richtige Lösung " +
            "gibt, etwa Schreibweisen, Codes und Formate.",
            "„Bitte bestätigen“: Änderungen an Beträgen und Angaben, die du ansehen solltest. " +
            "Gibt es mehrere Möglichkeiten, wählst du eine aus. Was die Beträge der Rechnung " +
            "belegen, steht jeweils vorn.",
            "„Bitte nachtragen“: Angaben, die fehlen und die nur du kennst, etwa eine " +
            "Leitweg-ID oder eine E-Mail-Adresse. Manche Angaben merkt sich das Programm für " +
            "die nächste Rechnung. Fehlt das Leistungsdatum, steht dort schon das Rechnungsdatum, " +
            "denn meist sind beide gleich. Du kannst es ändern oder das Feld leeren, dann " +
            "bleibt nur der Hinweis.",
            "Nicht reparierbar: Fehler, bei denen nur der Aussteller weiß, was richtig ist. " +
            "Dann lass die Rechnung neu erstellen.",
            "Nach der Reparatur prüft das Programm die Rechnung neu und zeigt, was geändert " +
            "wurde. Gespeichert wird eine Kopie mit „(repariert)“ im Namen, das Original " +
            "bleibt unverändert. Eine PDF bleibt eine PDF, nur die Rechnungsdaten darin werden " +
            "ersetzt.",
            "Wohin die Kopie kommt, legst du unter „Ordner wählen“ fest: neben die Rechnung " +
            "oder in einen eigenen Ordner. Sind mehrere Rechnungen reparierbar, erledigt " +
            "„Alle reparieren“ sie in einem Durchgang."),
        new Abschnitt(
            "Kostenlos testen und Jahreslizenz",
            "Prüfen bleibt immer kostenlos. Zum Reparieren gibt es 10 kostenlose Reparaturen, " +
            "sobald du deine E-Mail-Adresse bestätigt hast. Dafür schicken wir dir einen Code " +
            "mit sechs Ziffern, den du im Programm eingibst. Jede gespeicherte reparierte " +
            "Rechnung zählt, auch wenn sie nur Hinweise behebt.",
            "Mit der Jahreslizenz für 79 € netto reparierst du ein Jahr lang ohne Grenze, auf " +
            "bis zu drei Rechnern. Sie ist für Unternehmen gedacht.",
            "Deinen Lizenzschlüssel gibst du so ein: unten rechts auf den Lizenzstand tippen, " +
            "Schlüssel eintragen, „Aktivieren“.",
            "Hast du verlängert, holt das Programm den neuen Stand von selbst. Sofort geht es " +
            "mit „Lizenz aktualisieren“ im selben Fenster."),
        new Abschnitt(
            "Datenschutz und Internet",
            "Prüfen und Reparieren laufen vollständig auf deinem Rechner. Wir laden keine " +
            "Rechnung hoch. Ins Internet geht das Programm nur:",
            "um nach Updates und Neuigkeiten zu sehen,",
            "um deine E-Mail-Adresse zu bestätigen (dabei senden wir die Adresse und eine " +
            "verschlüsselte Kennung dieses Rechners, aus der sich nichts über ihn ablesen " +
            "lässt),",
            "um eine Jahreslizenz zu aktivieren oder ihren Stand zu holen."),
        new Abschnitt(
            "Updates",
            "Beim Start sieht das Programm nach, ob es eine neue Version gibt, und zeigt dann " +
            "oben einen Hinweis. Unter „Neuigkeiten und Updates“ siehst du, was sich geändert " +
            "hat, und installierst mit „Jetzt aktualisieren“."),
        new Abschnitt(
            "Bedienung mit der Tastatur",
            "F1 öffnet diese Hilfe. Mit Tab springst du zum nächsten Bedienelement, Leertaste " +
            "oder Eingabetaste lösen einen Knopf aus, Esc schließt ein Fenster. In der Kopfleiste " +
            "wechselst du mit den Pfeiltasten zwischen „Hilfe“ und „Neuigkeiten und Updates“."),
        new Abschnitt(
            "Fragen?",
            "Schreib uns über das Kontaktformular auf rechnungspruefung.example. Hilft dir ein Fehler- " +
            "oder Hinweistext nicht weiter, schick uns gern den Prüfbericht mit, dann sehen wir " +
            "uns die Rechnung an."),
        new Abschnitt(
            Drittlizenzen,
            "Die Prüfregeln und Schemas im Programm stammen von anderen Herausgebern. Wir geben " +
            "sie unverändert weiter, unter diesen Lizenzen:",
            "XRechnung-Prüfregeln, Prüfszenarien und Berichtsschema der Koordinierungsstelle für " +
            "IT-Standards (KoSIT): Apache License 2.0. Die XRechnung beruht auf der Norm EN 16931, " +
            "das Urheberrecht an der Norm liegt beim CEN.",
            "Prüfregeln der EN 16931 der Europäischen Kommission (eInvoicing-EN16931): " +
            "European Union Public Licence (EUPL) 1.2.",
            "Schemas und Prüfregeln für Factur-X und ZUGFeRD aus dem Paket horstoeko/zugferd: " +
            "MIT-Lizenz, Copyright (c) 2020 A. Beispiel.",
            "Schemas für UBL 2.1: Copyright © OASIS Open 2001-2013. All Rights Reserved.",
            "Schemas für die Cross Industry Invoice D16B: Copyright © UN/CEFACT 2016. " +
            "All Rights Reserved.",
            "Den Wortlaut der Lizenzen findest du in den folgenden Abschnitten."),
    };

    /// <summary>Die Lizenztexte aus der eingebetteten Datei.</summary>
    internal static IEnumerable<Abschnitt> Lizenzabschnitte()
    {
        // Reads the resource by its exact manifest name. If the name does not match, the result is
        // null rather than an exception.
        using var stream = typeof(Hilfetexte).Assembly.GetManifestResourceStream("drittlizenzen.txt");
        // Without the resource, no license sections are added, and `Abschnitte` then holds only
        // the fixed sections.
        if (stream is null) return Array.Empty<Abschnitt>();
        using var reader = new StreamReader(stream, Encoding.UTF8);
        // The whole file is read into one string before parsing, so the stream and reader can be
        // disposed as soon as this method returns.
        return Zerlegen(reader.ReadToEnd());
    }

    /// <summary>Zerlegt `== Titel ==` in Absätze getrennt durch Leerzeilen in Abschnitte.</summary>
    internal static List<Abschnitt> Zerlegen(string text)
    {
        // Parser state: `titel` is the current heading, `absaetze` holds the finished paragraphs
        // of the current section, and `absatz` collects the lines of the current paragraph.
        var ergebnis = new List<Abschnitt>();
        string? titel = null;
        var absaetze = new List<string>();
        var absatz = new StringBuilder();
        // Ends the current paragraph. An empty builder adds nothing, so several blank lines in a
        // row never create empty paragraphs.
        void AbsatzEnde() { if (absatz.Length > 0) absaetze.Add(absatz.ToString()); absatz.Clear(); }
        // Ends the current section. A section is only emitted when it has a title and at least one
        // paragraph. Its first paragraph becomes the introduction and the rest become points.
        // Example: "== MIT ==", "A", "B", "", "C" yields title "Lizenztext: MIT", introduction "A
        // B" and one point "C".
        void AbschnittEnde()
        {
            AbsatzEnde();
            if (titel != null && absaetze.Count > 0)
                ergebnis.Add(new Abschnitt("Lizenztext: " + titel, absaetze[0], absaetze.Skip(1).ToArray())
                    { Lizenztext = true });
            // `titel` is not reset here because the caller overwrites it right after this call;
            // only the paragraphs are cleared.
            absaetze.Clear();
        }
        // Removing '\r' lets files with Windows line endings split cleanly on '\n'.
        foreach (var zeile in text.Replace("\r", "").Split('\n'))
        {
            // Lines are trimmed, so indentation and trailing spaces are lost, both in headings and
            // in paragraph text.
            var zn = zeile.Trim();
            // A heading must start with "== " and end with " ==" after trimming, so a line such as
            // "==Titel==" counts as ordinary text.
            if (zn.StartsWith("== ", StringComparison.Ordinal) && zn.EndsWith(" ==", StringComparison.Ordinal))
            {
                // Closes the previous section before switching titles. Any text before the first
                // heading has a null title and is dropped.
                AbschnittEnde();
                // Strips the three marker characters on each side. For example, "== MIT ==" has
                // length 9, so `Substring(3, 3)` gives "MIT".
                titel = zn.Substring(3, zn.Length - 6).Trim();
            }
            else if (zn.Length == 0) AbsatzEnde();
            else absatz.Append(absatz.Length > 0 ? " " : "").Append(zn);
        }
        // Flushes the last paragraph and section, because the text does not have to end with a
        // blank line.
        AbschnittEnde();
        return ergebnis;
    }

    /// <summary>
    /// Initialized once when the class is first used. The order is the fixed sections first, then
    /// the license texts in file order.
    /// </summary>
    public static readonly IReadOnlyList<Abschnitt> Abschnitte =
        Grundabschnitte().Concat(Lizenzabschnitte()).ToList();

    /// <summary>
    /// One help section: a title, an introduction and a read-only list of points.
    /// </summary>
    internal sealed class Abschnitt
    {
        public Abschnitt(string titel, string einleitung, params string[] punkte)
        {
            Titel = titel;
            Einleitung = einleitung;
            // Keeps the params array itself as the point list. With no extra arguments, this list
            // is empty, not null.
            Punkte = punkte;
        }

        public string Titel { get; }
        public string Einleitung { get; }
        public IReadOnlyList<string> Punkte { get; }
        /// <summary>
        /// Init-only flag that marks sections parsed from the license file; `Zerlegen` sets it on
        /// every section it creates.
        /// </summary>
        public bool Lizenztext { get; init; }
    }
}
