/*
 * Serves a fixed set of sample check results as an IPruefquelle, built once in memory from
 * hard-coded data. The constructor runs Erzeugen a single time, keeps the results in yield order
 * and also indexes them by file name without regard to case. PruefeAsync may wait a random 50 to
 * 300 ms while honouring cancellation, then hands off to Pruefe. Pruefe returns a stored result
 * only when both the file name and the whole path match; any other path yields a fresh
 * NichtGeprueft result. Startpfade exposes the sample paths in the order Erzeugen yields them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// Die fest eingebaute Prüfquelle mit Beispielrechnungen. Keine Datei und kein Netz:
    /// die Ergebnisse liegen im Code.
    /// </summary>
    internal sealed class Beispieldaten : IPruefquelle
    {
        /// <summary>
        /// Every sample path is this folder joined with a file name, so Pruefe recognises only
        /// files that lie directly in it.
        /// </summary>
        public const string Ordner = @"C:\Rechnungen\November";
        /// <summary>
        /// Set as the Hinweis of every result built for a path that is not one of the samples.
        /// </summary>
        public const string HinweisNichtGeprueft = "Prüfung folgt in der nächsten Version";

        /// <summary>
        /// Karte puts this name and address as the recipient on every sample card, so all samples
        /// share one recipient.
        /// </summary>
        private const string BergerName = "Hausverwaltung Berger";
        private const string BergerAnschrift = "Am Markt 3, 36037 Fulda";

        /// <summary>
        /// The samples in yield order. Startpfade reads this list, so this is the order callers
        /// see.
        /// </summary>
        private readonly List<Ansichtsergebnis> _reihe;
        /// <summary>
        /// The same result objects keyed by file name alone, compared ignoring case. ToDictionary
        /// throws on a duplicate key, so no two samples may share a file name, even if they differ
        /// in letter case or folder.
        /// </summary>
        private readonly Dictionary<string, Ansichtsergebnis> _beispiele;
        /// <summary>
        /// When false, PruefeAsync skips the wait and its task completes without delay.
        /// </summary>
        private readonly bool _verzoegern;
        /// <summary>
        /// Random is not thread-safe, and several workers may call PruefeAsync at once, so every
        /// draw is taken under a lock on this instance.
        /// </summary>
        private readonly Random _zufall = new();

        public Beispieldaten(bool verzoegern = true)
        {
            _verzoegern = verzoegern;
            // ToList runs the iterator exactly once, so the list and the dictionary hold the same
            // instances and Erzeugen is never re-run.
            _reihe = Erzeugen().ToList();
            _beispiele = _reihe.ToDictionary(e => e.Name, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A fixed text; it does not depend on any loaded rules.
        /// </summary>
        public string Regelstand => "Prüfregeln: XRechnung 3.0.2 · EN 16931 · Factur-X 1.07.2 (Stand 31.08.2026)";

        /// <summary>
        /// Returns null on every call; this source never reports a Stoerung.
        /// </summary>
        public string Stoerung => null;

        public string StoerungTitel => "Die Prüfregeln fehlen";

        /// <summary>
        /// There is nothing to load, so an already completed task is returned.
        /// </summary>
        public Task VorladenAsync() => Task.FromResult(0);

        /// <summary>Die Pfade der Beispielrechnungen.</summary>
        public IEnumerable<string> Startpfade => _reihe.Select(e => e.Pfad).ToList();

        public async Task<Ansichtsergebnis> PruefeAsync(string pfad, CancellationToken abbruch)
        {
            if (_verzoegern)
            {
                int warte;
                // The upper bound of Next is exclusive, so the wait is between 50 and 300 ms.
                lock (_zufall) warte = _zufall.Next(50, 301);
                // If abbruch fires during the wait, Task.Delay throws OperationCanceledException
                // and Pruefe is never reached. ConfigureAwait(false) lets the rest run on a pool
                // thread instead of the caller's context.
                await Task.Delay(warte, abbruch).ConfigureAwait(false);
            }
            return Pruefe(pfad);
        }

        public Ansichtsergebnis Pruefe(string pfad)
        {
            // The name lookup only finds a candidate; the second test also requires the full path
            // to match, ignoring case. A sample's file name in another folder therefore finds the
            // entry, fails the path test and falls through. A null pfad makes GetFileName return
            // null, and the dictionary lookup then throws ArgumentNullException.
            if (_beispiele.TryGetValue(System.IO.Path.GetFileName(pfad), out var beispiel)
                && string.Equals(pfad, beispiel.Pfad, StringComparison.OrdinalIgnoreCase))
                return beispiel;
            // Each unknown path gets a new result object, unlike the samples, which are returned
            // as shared instances.
            return NichtGeprueft(pfad);
        }

        /// <summary>
        /// Needs no instance state, so it is static and builds the result from the path and the
        /// fixed hint only.
        /// </summary>
        public static Ansichtsergebnis NichtGeprueft(string pfad) =>
            new Ansichtsergebnis(pfad, Urteil.NichtGeprueft) { Hinweis = HinweisNichtGeprueft };

        /// <summary>
        /// Ordner has no trailing separator, so Path.Combine inserts one between folder and name.
        /// </summary>
        private static string Pfad(string name) => System.IO.Path.Combine(Ordner, name);

        /// <summary>
        /// Builds the invoice card of a sample. The sender comes from the arguments and the
        /// recipient always from the constants, followed by six rows in fixed order. All values
        /// arrive as finished text and are neither computed nor checked against each other. The tax
        /// row label is "USt. " plus the rate text, for example "USt. 19 %". A null value, such as
        /// leistung in the first sample, is passed into its row unchanged.
        /// </summary>
        private static Rechnungsangaben Karte(string von, string vonAnschrift, string nummer, string datum,
            string leistung, string positionen, string netto, string steuersatz, string steuer, string zuZahlen) =>
            new Rechnungsangaben
            {
                Absender = Parteiangaben.Einfach(von, vonAnschrift),
                Empfaenger = Parteiangaben.Einfach(BergerName, BergerAnschrift),
                Zeilen = new[]
                {
                    new Kartenzeile("Nummer", nummer, false),
                    new Kartenzeile("Datum", datum, false),
                    new Kartenzeile("Leistung", leistung, false),
                    new Kartenzeile("Positionen", positionen, false),
                    new Kartenzeile("Netto", netto, false),
                    new Kartenzeile("USt. " + steuersatz, steuer, false),
                },
                ZuZahlen = zuZahlen,
            };

        /// <summary>
        /// Lazy iterator over the samples, covering the verdicts Gueltig, Hinweise, Ungueltig and
        /// KeineERechnung. The amounts in the finding texts are fixed prose and are not derived
        /// from the card values. Every yielded file name must be unique, because the constructor
        /// keys results by name.
        /// </summary>
        private static IEnumerable<Ansichtsergebnis> Erzeugen()
        {
            // Invalid sample with five findings: four Fehler and one Hinweis. Three are repaired
            // automatically, one needs the user (Reparatur.Selbst), and the Hinweis has no
            // Reparatur set. The card passes null as the service date, matching the missing-date
            // finding, and 1.284,05 € + 244,06 € gives the 1.528,11 € due.
            yield return new Ansichtsergebnis(Pfad("RE-2026-11-0417.pdf"), Urteil.Ungueltig)
            {
                Profil = "ZUGFeRD EN 16931", Partner = "Müller Haustechnik", Grundlage = "EN 16931 und ZUGFeRD 2.3",
                Befunde = new[]
                {
                    new Befundansicht(Schwere.Fehler, "Summe der Positionen stimmt nicht",
                        "Die Summe der Nettobeträge aller Positionen ergibt 1.284,50 €, in der Rechnung steht 1.284,05 €.")
                    { Code = "BR-CO-10", Loesung = "Die Summe wird aus den Positionen neu berechnet.", Reparatur = Reparatur.Automatisch },
                    new Befundansicht(Schwere.Fehler, "Umsatzsteuer ist falsch gerundet",
                        "Die Steuer in der Aufschlüsselung (244,06 €) passt nicht zur Summe der Kategorien (244,05 €).")
                    { Code = "BR-CO-14", Loesung = "Der Steuerbetrag wird kaufmännisch auf zwei Stellen gerundet.", Reparatur = Reparatur.Automatisch },
                    new Befundansicht(Schwere.Fehler, "Leistungsdatum fehlt",
                        "Weder ein Liefer- noch ein Leistungszeitraum ist angegeben.")
                    { Code = "BR-DE-TMP-32", Loesung = "Trag das Datum der Lieferung oder Leistung nach. Wir merken es uns für diesen Kunden nicht, weil es sich je Rechnung ändert.", Reparatur = Reparatur.Selbst },
                    new Befundansicht(Schwere.Fehler, "Ländercode ist kein ISO-Code",
                        "Beim Käufer steht „Deutschland“, erwartet wird ein Ländercode wie DE.")
                    { Code = "BR-CL-14", Fundstelle = "Käufer › Anschrift", Reparatur = Reparatur.Automatisch },
                    new Befundansicht(Schwere.Hinweis, "Anhang heißt nicht factur-x.xml",
                        "Der XML-Anhang heißt „rechnung.xml“. Manche Empfänger finden ihn dann nicht.")
                    { Code = "IC-PDF-NAME" },
                },
                Rechnung = Karte("Müller Haustechnik GmbH", "Ringstraße 12, 34117 Kassel", "RE-2026-11-0417",
                    "12.11.2026", null, "14", "1.284,05 €", "19 %", "244,06 €", "1.528,11 €"),
            };

            // Valid sample that sets no Befunde and no Hinweis.
            yield return new Ansichtsergebnis(Pfad("RE-2026-11-0416.pdf"), Urteil.Gueltig)
            {
                Profil = "ZUGFeRD EN 16931", Partner = "Stadtwerke Kassel", Grundlage = "EN 16931 und ZUGFeRD 2.3",
                Rechnung = Karte("Stadtwerke Kassel AG", "Königstor 3, 34117 Kassel", "RE-2026-11-0416",
                    "11.11.2026", "01.10.2026 – 31.10.2026", "3", "412,60 €", "19 %", "78,39 €", "490,99 €"),
            };

            // Verdict Hinweise from a single Hinweis finding marked for automatic repair. The card
            // uses a 0 % rate, so net and amount due are both 85,00 €.
            yield return new Ansichtsergebnis(Pfad("RE-2026-11-0415.xml"), Urteil.Hinweise)
            {
                Profil = "XRechnung 3.0", Partner = "Landkreis Fulda", Grundlage = "XRechnung 3.0.2",
                Befunde = new[]
                {
                    new Befundansicht(Schwere.Hinweis, "Kennung der Spezifikation weicht ab",
                        "Die Kennung in BT-24 soll der Kennung des Standards XRechnung entsprechen. Das ist nur eine Warnung, die Rechnung wurde trotzdem als XRechnung geprüft.")
                    { Code = "BR-DE-21", Loesung = "Verwende die Kennung „urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0“. Das stellt das Programm ein, das die Rechnung erzeugt.", Reparatur = Reparatur.Automatisch },
                },
                Rechnung = Karte("Landkreis Fulda", "Wörthstraße 15, 36037 Fulda", "RE-2026-11-0415",
                    "10.11.2026", "04.11.2026", "1", "85,00 €", "0 %", "0,00 €", "85,00 €"),
            };

            // Valid sample at the reduced rate: 96,26 € + 6,74 € = 103,00 €.
            yield return new Ansichtsergebnis(Pfad("RE-2026-11-0414.pdf"), Urteil.Gueltig)
            {
                Profil = "Factur-X BASIC", Partner = "Bäckerei Rauch", Grundlage = "EN 16931 und Factur-X 1.07.2",
                Rechnung = Karte("Bäckerei Rauch", "Lindenstraße 4, 36037 Fulda", "RE-2026-11-0414",
                    "10.11.2026", "07.11.2026", "6", "96,26 €", "7 %", "6,74 €", "103,00 €"),
            };

            // Invalid with two Fehler, one repaired automatically and one left to the user. The
            // card agrees with the first finding: 406,60 € is 19 % of 2.140,00 €, the base without
            // the 40,00 € shipping, not of the 2.180,00 € net shown.
            yield return new Ansichtsergebnis(Pfad("RE-2026-11-0413.pdf"), Urteil.Ungueltig)
            {
                Profil = "ZUGFeRD EXTENDED", Partner = "Kühn GmbH", Grundlage = "EN 16931 und ZUGFeRD 2.3",
                Befunde = new[]
                {
                    new Befundansicht(Schwere.Fehler, "Steuerbasis passt nicht zu den Positionen",
                        "Für den Steuersatz 19 % ergibt die Summe der Positionen 2.180,00 €, in der Steueraufschlüsselung stehen 2.140,00 €. Die Versandkosten von 40,00 € fehlen in der Basis.")
                    { Code = "BR-S-08", Loesung = "Die Basis wird aus Positionen, Zuschlägen und Nachlässen neu berechnet.", Reparatur = Reparatur.Automatisch },
                    new Befundansicht(Schwere.Fehler, "Fälligkeit oder Zahlungsbedingungen fehlen",
                        "Bei einem positiven Zahlbetrag braucht die Rechnung ein Fälligkeitsdatum oder Zahlungsbedingungen.")
                    { Code = "BR-CO-25", Loesung = "Gib Zahlungsziel oder Zahlungsbedingungen in der Rechnung an.", Reparatur = Reparatur.Selbst },
                },
                Rechnung = Karte("Kühn GmbH", "Industriestraße 40, 34123 Kassel", "RE-2026-11-0413",
                    "09.11.2026", "05.11.2026", "8", "2.180,00 €", "19 %", "406,60 €", "2.586,60 €"),
            };

            // Valid sample: 240,00 € at 19 % gives 45,60 €, and 285,60 € is due.
            yield return new Ansichtsergebnis(Pfad("RE-2026-11-0412.xml"), Urteil.Gueltig)
            {
                Profil = "XRechnung 3.0", Partner = "Bezirksamt Mitte", Grundlage = "XRechnung 3.0.2",
                Rechnung = Karte("Bezirksamt Mitte", "Karl-Marx-Allee 31, 10178 Berlin", "RE-2026-11-0412",
                    "08.11.2026", "30.10.2026", "2", "240,00 €", "19 %", "45,60 €", "285,60 €"),
            };

            // Not an e-invoice, so Profil, Partner, Grundlage and Rechnung are left unset. There
            // is only a Hinweis and one Info finding without Reparatur, so no card is shown.
            yield return new Ansichtsergebnis(Pfad("Lieferschein_0412.pdf"), Urteil.KeineERechnung)
            {
                Hinweis = "PDF-Datei ohne eingebettete Rechnungsdaten",
                Befunde = new[]
                {
                    new Befundansicht(Schwere.Info, "In der PDF steckt keine E-Rechnung",
                        "Die PDF-Datei hat keinen XML-Anhang. Eine ZUGFeRD-Rechnung besteht aus einem PDF mit eingebetteter XML-Datei. Ist das ein Lieferschein oder ein anderes Begleitpapier, ist alles in Ordnung.")
                    { Code = "IC-PDF-NONE", Loesung = "Ist es eine Rechnung, lass sie im ZUGFeRD-Format (Profil EN 16931 oder höher) oder als XRechnung erzeugen." },
                },
            };

            // Two Hinweis findings, both repaired automatically. The IC-PDF-NAME code also appears
            // in the first sample without Loesung or Reparatur, so the same code can carry
            // different repair settings per sample.
            yield return new Ansichtsergebnis(Pfad("RE-2026-11-0411.pdf"), Urteil.Hinweise)
            {
                Profil = "ZUGFeRD EN 16931", Partner = "Schreinerei Lutz", Grundlage = "EN 16931 und ZUGFeRD 2.3",
                Befunde = new[]
                {
                    new Befundansicht(Schwere.Hinweis, "Verknüpfung des Anhangs fehlt",
                        "Im PDF fehlt die Angabe, wie der XML-Anhang zur Rechnung steht (AFRelationship). Strenge Empfänger und Prüfprogramme bemängeln das.")
                    { Code = "IC-PDF-REL", Loesung = "Die Verknüpfung wird als „Alternative“ eingetragen, wie in Deutschland üblich.", Reparatur = Reparatur.Automatisch },
                    new Befundansicht(Schwere.Hinweis, "Anhang heißt nicht factur-x.xml",
                        "Der XML-Anhang heißt „ZUGFeRD-invoice.xml“. Manche Empfänger finden ihn dann nicht.")
                    { Code = "IC-PDF-NAME", Loesung = "Der Anhang wird in „factur-x.xml“ umbenannt.", Reparatur = Reparatur.Automatisch },
                },
                Rechnung = Karte("Schreinerei Lutz", "Am Hopfengarten 7, 36041 Fulda", "RE-2026-11-0411",
                    "07.11.2026", "03.11.2026 – 06.11.2026", "5", "3.460,00 €", "19 %", "657,40 €", "4.117,40 €"),
            };

            // Valid sample: 58,32 € + 11,08 € = 69,40 €.
            yield return new Ansichtsergebnis(Pfad("RE-2026-11-0410.pdf"), Urteil.Gueltig)
            {
                Profil = "ZUGFeRD EN 16931", Partner = "Apotheke am Markt", Grundlage = "EN 16931 und ZUGFeRD 2.3",
                Rechnung = Karte("Apotheke am Markt", "Marktplatz 9, 36037 Fulda", "RE-2026-11-0410",
                    "06.11.2026", "06.11.2026", "4", "58,32 €", "19 %", "11,08 €", "69,40 €"),
            };

            // Invalid with one Fehler that the user must fix. It is the only sample finding that
            // sets both a Loesung and a Fundstelle.
            yield return new Ansichtsergebnis(Pfad("RE-2026-11-0409.xml"), Urteil.Ungueltig)
            {
                Profil = "XRechnung 3.0", Partner = "Uni Marburg", Grundlage = "XRechnung 3.0.2",
                Befunde = new[]
                {
                    new Befundansicht(Schwere.Fehler, "Käuferreferenz (Leitweg-ID) fehlt",
                        "Eine XRechnung braucht eine Käuferreferenz (BT-10). Bei Behörden ist das die Leitweg-ID, bei Firmen reicht eine Referenz des Kunden, zum Beispiel seine Bestellnummer.")
                    { Code = "BR-DE-15", Loesung = "Trag die Leitweg-ID oder Bestellnummer des Kunden nach. Wir merken sie uns für diesen Kunden.", Fundstelle = "Käufer › Referenz", Reparatur = Reparatur.Selbst },
                },
                Rechnung = Karte("Philipps-Universität Marburg", "Biegenstraße 10, 35037 Marburg", "RE-2026-11-0409",
                    "05.11.2026", "28.10.2026", "2", "1.150,00 €", "19 %", "218,50 €", "1.368,50 €"),
            };
        }
    }
}
