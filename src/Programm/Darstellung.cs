/*
 * Turns checking results into what the interface shows: it maps a verdict (Urteil), a finding's
 * severity (Schwere) and a repair class (Reparatur) to a tone, a symbol and German text. All
 * members are static and keep no state beyond the constants and the de-DE culture. Fehler,
 * Hinweise and Anzahl are the counting and plural helpers behind Zahltext, Zusammenfassung,
 * Ueberschrift and the repair texts. Gruppenklasse, Sammelfrage and Zaehlchips work on whole
 * batches rather than on one result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// Kleiner Übersetzer aus Werten in Gesprochenes: Zeichen,
    /// Töne und deutsche Sätze für die Bedienoberfläche.
    /// </summary>
    internal static class Darstellung
    {
        /// <summary>
        /// Der Punkt mit Abstand, der die Teile einer Zeile trennt.
        /// </summary>
        public const string Trenner = " · ";

        /// <summary>
        /// Die Reparaturklassen, in Worten.
        /// </summary>
        public const string ChipAutomatisch = "wird automatisch repariert";
        public const string ChipBestaetigen = "bitte bestätigen";
        public const string ChipSelbst = "trägst du selbst nach";

        public const string MarkeAngaben = "braucht deine Angaben";

        public const string SammelAllesErledigt = "alle repariert";

        /// <summary>
        /// Used only by Fortschritt for "N0" formatting, which adds German thousands separators;
        /// the other texts join plain integers.
        /// </summary>
        public static readonly CultureInfo Kultur = CultureInfo.GetCultureInfo("de-DE");

        /// <summary>
        /// Only the three finished verdicts get a colour. Every other verdict, including the
        /// waiting and running ones, falls to Grau.
        /// </summary>
        public static Ton TonFuer(Urteil u)
        {
            switch (u)
            {
                case Urteil.Gueltig: return Ton.Gut;
                case Urteil.Hinweise: return Ton.Warn;
                case Urteil.Ungueltig: return Ton.Schlecht;
                default: return Ton.Grau;
            }
        }

        /// <summary>
        /// Unlike TonFuer, the in-progress verdicts Wartet and Laeuft get their own symbols.
        /// KeineERechnung, NichtPruefbar and NichtGeprueft all fall to the dash.
        /// </summary>
        public static Zeichen ZeichenFuer(Urteil u)
        {
            switch (u)
            {
                case Urteil.Gueltig: return Zeichen.Haken;
                case Urteil.Hinweise: return Zeichen.Ausrufe;
                case Urteil.Ungueltig: return Zeichen.Kreuz;
                case Urteil.Wartet: return Zeichen.Wartet;
                case Urteil.Laeuft: return Zeichen.Laeuft;
                default: return Zeichen.Strich;
            }
        }

        /// <summary>
        /// Any severity other than error or hint, present or added later, is shown with the Info
        /// tone.
        /// </summary>
        public static Ton TonFuer(Schwere s)
        {
            switch (s)
            {
                case Schwere.Fehler: return Ton.Schlecht;
                case Schwere.Hinweis: return Ton.Warn;
                default: return Ton.Info;
            }
        }

        public static Zeichen ZeichenFuer(Schwere s)
        {
            switch (s)
            {
                case Schwere.Fehler: return Zeichen.Kreuz;
                case Schwere.Hinweis: return Zeichen.Ausrufe;
                default: return Zeichen.Info;
            }
        }

        public static string Titel(Urteil u)
        {
            switch (u)
            {
                case Urteil.Gueltig: return "Diese Rechnung ist gültig";
                case Urteil.Hinweise: return "Gültig, aber mit Hinweisen";
                case Urteil.Ungueltig: return "Diese Rechnung ist nicht gültig";
                case Urteil.KeineERechnung: return "Keine E-Rechnung enthalten";
                case Urteil.NichtPruefbar: return "Diese Datei lässt sich nicht prüfen";
                // Waiting and running share one title, so the title alone cannot tell a queued
                // file from one being checked.
                case Urteil.Wartet:
                case Urteil.Laeuft: return "Wird geprüft";
                default: return "Noch nicht geprüft";
            }
        }

        /// <summary>
        /// Groups the two in-progress verdicts. Zusammenfassung relies on it to decide whether to
        /// print "wird geprüft".
        /// </summary>
        public static bool InArbeit(Urteil u)
        {
            return u == Urteil.Wartet || u == Urteil.Laeuft;
        }

        /// <summary>
        /// For example, 1234 and 5000 give "1.234 von 5.000 geprüft".
        /// </summary>
        public static string Fortschritt(int erledigt, int gesamt)
        {
            return erledigt.ToString("N0", Kultur) + " von " + gesamt.ToString("N0", Kultur) + " geprüft";
        }

        /// <summary>
        /// Counts the findings themselves, so the result can disagree with the verdict. Befunde
        /// must not be null.
        /// </summary>
        public static int Fehler(Ansichtsergebnis e)
        {
            return e.Befunde.Count(b => b.Schwere == Schwere.Fehler);
        }

        public static int Hinweise(Ansichtsergebnis e)
        {
            return e.Befunde.Count(b => b.Schwere == Schwere.Hinweis);
        }

        /// <summary>
        /// Only exactly 1 takes the singular, so 0 reads "0 Hinweise". For "Fehler" callers pass
        /// the same word twice, since singular and plural are identical.
        /// </summary>
        public static string Anzahl(int n, string einzahl, string mehrzahl)
        {
            return n + " " + (n == 1 ? einzahl : mehrzahl);
        }

        /// <summary>
        /// The number shown next to a verdict comes from the findings list. In-progress results
        /// give an empty string, while verdicts without a count give a dash.
        /// </summary>
        public static string Zahltext(Ansichtsergebnis e)
        {
            switch (e.Urteil)
            {
                case Urteil.Gueltig: return "gültig";
                case Urteil.Hinweise: return Anzahl(Hinweise(e), "Hinweis", "Hinweise");
                case Urteil.Ungueltig: return Anzahl(Fehler(e), "Fehler", "Fehler");
                case Urteil.Wartet:
                case Urteil.Laeuft: return "";
                default: return "–";
            }
        }

        /// <summary>
        /// A known profile wins over every verdict. For example, Profil "P" with Partner "Q" gives
        /// "P · Q". Without a profile, the partner appears only in the default branch of the
        /// switch.
        /// </summary>
        public static string Metazeile(Ansichtsergebnis e)
        {
            if (e.Profil != null)
            {
                return e.Partner == null ? e.Profil : e.Profil + Trenner + e.Partner;
            }

            switch (e.Urteil)
            {
                case Urteil.KeineERechnung: return "keine E-Rechnung enthalten";
                case Urteil.NichtPruefbar: return "lässt sich nicht lesen";
                case Urteil.NichtGeprueft: return "noch nicht geprüft";
                case Urteil.Wartet:
                case Urteil.Laeuft: return "wird geprüft";
                default: return e.Partner ?? "";
            }
        }

        /// <summary>
        /// Without a Grundlage (the standard the file was checked against), the file name and a
        /// status are shown. KeineERechnung is the one case that returns only the hint, without the
        /// name.
        /// </summary>
        public static string Zusammenfassung(Ansichtsergebnis e)
        {
            if (e.Grundlage == null)
            {
                if (e.Urteil == Urteil.KeineERechnung)
                {
                    return e.Hinweis ?? "";
                }

                // Traces: a running check gives "Name · wird geprüft". NichtPruefbar with a null
                // Hinweis leaves zusatz empty, so only the name is returned.
                string zusatz = InArbeit(e.Urteil) ? "wird geprüft" : e.Hinweis ?? "";
                return zusatz == "" ? e.Name : e.Name + Trenner + zusatz;
            }

            // For example, 2 errors, 1 hint and Grundlage "G" give "2 Fehler · 1 Hinweis · geprüft
            // nach G".
            int fehler = Fehler(e);
            int hinweise = Hinweise(e);
            var teile = new List<string>();
            if (fehler > 0)
            {
                teile.Add(Anzahl(fehler, "Fehler", "Fehler"));
            }

            if (hinweise > 0)
            {
                teile.Add(Anzahl(hinweise, "Hinweis", "Hinweise"));
            }

            // "keine Fehler" is added only when both counts are zero. That holds even when
            // findings of another severity exist.
            if (teile.Count == 0)
            {
                teile.Add("keine Fehler");
            }

            teile.Add("geprüft nach " + e.Grundlage);
            return string.Join(Trenner, teile);
        }

        /// <summary>
        /// The heading follows a fixed priority: errors, then hints, then any other finding, then a
        /// valid verdict. Everything else yields an empty string.
        /// </summary>
        public static string Ueberschrift(Ansichtsergebnis e)
        {
            if (Fehler(e) > 0)
            {
                return "Was nicht stimmt";
            }

            if (Hinweise(e) > 0)
            {
                return "Worauf du achten solltest";
            }

            if (e.Befunde.Count > 0)
            {
                return "Hinweis";
            }

            return e.Urteil == Urteil.Gueltig ? "Alles in Ordnung" : "";
        }

        /// <summary>
        /// Die Aufschrift des Knopfes im Prüfer, bezogen auf die
        /// geprüfte Datei.
        /// </summary>
        public static string Reparaturknopf(Ansichtsergebnis e)
        {
            // A null return means no button is shown. A repair state that says the file is not
            // repairable suppresses the button at once.
            Reparaturstand stand = e.Reparaturstand;
            if (stand != null && !stand.Reparierbar)
            {
                return null;
            }

            // Without a repair state, only errors marked Automatisch count. With one, every error
            // whose repair class is not Keine counts, including Bestaetigen and Selbst.
            int reparierbareFehler = e.Befunde.Count(b => b.Schwere == Schwere.Fehler
                && (stand == null
                    ? b.Reparatur == Reparatur.Automatisch
                    : b.Reparatur != Reparatur.Keine));
            if (reparierbareFehler > 0)
            {
                return Anzahl(reparierbareFehler, "Fehler", "Fehler") + " reparieren";
            }

            // With no repair state and no automatically repairable errors, no button is offered.
            if (stand == null)
            {
                return null;
            }

            // Counts every non-error finding that has a repair class. When a repair state exists
            // but nothing qualifies, the generic label "Reparieren" is used.
            int hinweise = e.Befunde.Count(b => b.Schwere != Schwere.Fehler
                && b.Reparatur != Reparatur.Keine);
            return hinweise > 0
                ? Anzahl(hinweise, "Hinweis", "Hinweise") + " beheben"
                : "Reparieren";
        }

        /// <summary>
        /// Die Reparaturklasse einer Gruppe von Rechnungen. Eine einzige
        /// Rechnung ohne Reparatur hängt die ganze Gruppe an diese eine.
        /// </summary>
        public static Reparatur Gruppenklasse(IEnumerable<Reparatur> klassen)
        {
            // The sequence is materialised once because it is searched up to three times. An empty
            // group counts as Keine.
            List<Reparatur> liste = klassen.ToList();
            if (liste.Count == 0 || liste.Contains(Reparatur.Keine))
            {
                return Reparatur.Keine;
            }

            // Das Selbst kommt vor dem Bestätigen.
            if (liste.Contains(Reparatur.Selbst))
            {
                return Reparatur.Selbst;
            }

            // The precedence is Keine, then Selbst, then Bestaetigen, then Automatisch. For
            // example, [Automatisch, Bestaetigen] gives Bestaetigen.
            return liste.Contains(Reparatur.Bestaetigen) ? Reparatur.Bestaetigen : Reparatur.Automatisch;
        }

        public static string Reparaturzaehler(int n)
        {
            // The number is joined unformatted, with no thousands separator.
            return "Reparaturen: " + n + " gespeichert (Entwicklermodus, ohne Grenze)";
        }

        /// <summary>
        /// Der Text der Sammelfrage.
        /// </summary>
        public static string Sammelfrage(int automatisch, int angaben)
        {
            // Examples: (3, 1) gives "3 Rechnungen werden automatisch repariert, 1 braucht deine
            // Angaben." (0, 0) gives "Keine Rechnung lässt sich automatisch reparieren."
            return (automatisch == 1
                ? "1 Rechnung wird automatisch repariert"
                : automatisch == 0
                    ? "Keine Rechnung lässt sich automatisch reparieren"
                    : automatisch + " Rechnungen werden automatisch repariert")
                + (angaben == 0
                    ? "."
                    : ", " + (angaben == 1
                        ? "1 braucht deine Angaben."
                        : angaben + " brauchen deine Angaben."));
        }

        /// <summary>
        /// Die Sammelfrage, wenn die kostenlosen Reparaturen nicht für alle
        /// reichen. Reicht der Zähler, gibt es den Satz der einfachen
        /// Sammelfrage.
        /// </summary>
        public static string Sammelfrage(int automatisch, int angaben, int geplant)
        {
            // When the planned repairs cover all automatic ones, the two-argument sentence is used
            // unchanged.
            if (geplant >= automatisch)
            {
                return Sammelfrage(automatisch, angaben);
            }

            // Example: geplant 2 and automatisch 5 give "2 von 5 Rechnungen werden automatisch
            // repariert, …". Zero or a negative geplant gives the "Keine der 5 Rechnungen"
            // sentence.
            string vonMehr = geplant <= 0
                ? "Keine der " + automatisch + " Rechnungen wird repariert, "
                    + "deine kostenlosen Reparaturen reichen nicht."
                : geplant + " von " + automatisch + " Rechnungen "
                    + (geplant == 1 ? "wird" : "werden") + " automatisch repariert, "
                    + "für mehr reichen deine kostenlosen Reparaturen nicht.";
            // vonMehr already ends with a full stop, so the Angaben part follows as a new sentence
            // after a space. The simple form joins it with a comma instead.
            return angaben == 0
                ? vonMehr
                : vonMehr + " "
                    + (angaben == 1 ? "1 braucht deine Angaben." : angaben + " brauchen deine Angaben.");
        }

        public static string Selbsthinweis(Ansichtsergebnis e)
        {
            // Counts findings of any severity whose repair class is Selbst. Null means the note is
            // left out.
            int selbst = e.Befunde.Count(b => b.Reparatur == Reparatur.Selbst);
            return selbst == 0 ? null : Anzahl(selbst, "Angabe", "Angaben") + " musst du selbst nachtragen";
        }

        /// <summary>
        /// Die Marke mit der Reparaturklasse.
        /// </summary>
        public static System.Tuple<string, Ton> Reparaturchip(Reparatur r)
        {
            // Keine and any other class give null, so callers must check before showing a chip.
            switch (r)
            {
                case Reparatur.Automatisch:
                    return System.Tuple.Create(ChipAutomatisch, Ton.Gut);
                case Reparatur.Bestaetigen:
                    return System.Tuple.Create(ChipBestaetigen, Ton.Info);
                case Reparatur.Selbst:
                    return System.Tuple.Create(ChipSelbst, Ton.Warn);
                default:
                    return null;
            }
        }

        public static IReadOnlyList<Zaehlchip> Zaehlchips(IEnumerable<Ansichtsergebnis> ergebnisse)
        {
            // Counts results per verdict in one pass, then hands the counts to the dictionary
            // overload.
            var nachUrteil = new Dictionary<Urteil, int>();
            foreach (Ansichtsergebnis e in ergebnisse)
            {
                int alt;
                nachUrteil[e.Urteil] = nachUrteil.TryGetValue(e.Urteil, out alt) ? alt + 1 : 1;
            }

            return Zaehlchips(nachUrteil);
        }

        /// <summary>
        /// Die Zählchips über der Stapelliste. Erfolge stehen vor Problemen,
        /// Leeres bleibt weg, und es gibt keinen Gesamtchip.
        /// </summary>
        public static IReadOnlyList<Zaehlchip> Zaehlchips(IReadOnlyDictionary<Urteil, int> zahlen)
        {
            // Verdicts that are missing count as 0. The list order is fixed, with successes before
            // problems. Wartet and Laeuft have no chip, so counts for them are dropped, and Where
            // removes every chip whose count is 0.
            int Zahl(Urteil u) => zahlen.TryGetValue(u, out int n) ? n : 0;
            return new List<Zaehlchip>
            {
                new Zaehlchip(Zahl(Urteil.Gueltig), Zahl(Urteil.Gueltig) + " gültig", Ton.Gut),
                new Zaehlchip(Zahl(Urteil.Hinweise), Zahl(Urteil.Hinweise) + " mit Hinweisen", Ton.Warn),
                new Zaehlchip(Zahl(Urteil.Ungueltig), Zahl(Urteil.Ungueltig) + " ungültig", Ton.Schlecht),
                new Zaehlchip(Zahl(Urteil.KeineERechnung), Zahl(Urteil.KeineERechnung) + " ohne E-Rechnung", Ton.Grau),
                new Zaehlchip(Zahl(Urteil.NichtPruefbar), Zahl(Urteil.NichtPruefbar) + " nicht prüfbar", Ton.Grau),
                new Zaehlchip(Zahl(Urteil.NichtGeprueft), Zahl(Urteil.NichtGeprueft) + " nicht geprüft", Ton.Grau),
            }.Where(c => c.Anzahl > 0).ToList();
        }
    }
}
