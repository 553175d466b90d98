/*
 * Turns a finding about missing data into a repair proposal for UBL or CII invoices. Plane first
 * handles a CII date entry: if a valid eight-digit date is already there and only lacks its format
 * attribute, NurFormatFehlt proposes an automatic fix. Otherwise Plane builds the input fields
 * with Felderbau and wraps them in a Nachtrag, which the user fills in.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Talrolor.ERechnung.Kern;

namespace Talrolor.ERechnung.Reparatur.Nachtragen
{
    /// <summary>
    /// Ergänzt fehlende Pflichtangaben. Die Strategie prüft nichts — sie baut die Felder (<see cref="Felderbau"/>).
    /// </summary>
    [Strategiefamilie("Nachtragen")]
    public sealed class NachtragenStrategie : IStrategie
    {
        public Vorschlag Plane(Kontext kontext, Befund befund, Katalogeintrag eintrag)
        {
            // Returning null means no proposal is made for this finding.
            if (kontext.Editor == null || kontext.Positionen == null || (!kontext.IstUbl && !kontext.IstCii)) return null; // anderes Format: andere Pfade
            if (kontext.IstCii && eintrag.Parameterwert("typ") == "Datum")
            {
                var nur = NurFormatFehlt(kontext, befund, eintrag);
                if (nur != null) return nur;
            }

            var felder = Felderbau.Baue(kontext, befund, eintrag);
            if (felder == null || felder.Count == 0) return null;

            // The message lists each mandatory field label once; if no field is mandatory, it
            // names just the first field's label.
            var fehlen = felder.Where(f => f.Pflicht).Select(f => f.Bezeichnung).Distinct().ToList();
            if (fehlen.Count == 0) fehlen = felder.Select(f => f.Bezeichnung).Take(1).ToList();
            // If the first field offers a fixed selection, the user is asked to choose rather than
            // to enter a value.
            var text = felder[0].Auswahl.Count > 0
                ? $"Bitte wähle: {felder[0].Bezeichnung}."
                : $"Bitte trag nach: {string.Join(", ", fehlen)}.";

            var nachtrag = new Nachtrag(felder, kontext.Positionen, kontext.IstUbl, kontext.Karte.Wurzel.Knotenpfad);
            return new Vorschlag(befund, eintrag.Code, Reparaturklasse.Nachtragen, "Nachtragen", text, null, null, null,
                felder[0].Knotenpfad, eintrag.Feld, false, null, nachtrag, null);
        }

        /// <summary>
        /// Ein Datum, das schon da ist, dem nur die Formatangabe fehlt: sie wird ergänzt.
        /// </summary>
        private static Vorschlag NurFormatFehlt(Kontext kontext, Befund befund, Katalogeintrag eintrag)
        {
            var karte = kontext.Karte;
            string feld = eintrag.Feld?.Trim();
            if (karte == null || feld == null) return null;
            string pfad = BtPfade.Pfad(feld, false, eintrag.Code);
            // Only paths ending in the format-102 predicate apply; cutting that suffix off gives
            // the element's own path, so "x[@format='102']" becomes "x".
            if (pfad == null || !pfad.EndsWith("[@format='102']", StringComparison.Ordinal)) return null;
            string elternpfad = pfad.Substring(0, pfad.Length - "[@format='102']".Length);
            var anker = kontext.ElementVon(befund);
            var el = Eintragen.Finde(karte, elternpfad, anker, false, eintrag.Code);
            // The target must be a leaf whose format lookup returns null; any other result ends
            // this case.
            if (el == null || !el.Blatt || el.Attribut("format", "") != null) return null;
            string text = Strategien.Hilfe.Wert(karte, el).Trim();
            // The regex only checks for eight digits, so the parse also rejects impossible values
            // such as month 13.
            if (!Regex.IsMatch(text, @"^[0-9]{8}$") || !DateTime.TryParseExact(text, "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out _))
                return null;
            // Reorders yyyyMMdd into dd.MM.yyyy for the message shown to the user.
            string sichtbar = text.Substring(6, 2) + "." + text.Substring(4, 2) + "." + text.Substring(0, 4);
            return new Vorschlag(befund, eintrag.Code, Reparaturklasse.Automatisch, "Nachtragen",
                $"Das Datum {sichtbar} steht schon da, es fehlt nur die Formatangabe (format=\"102\"). Sie wird ergänzt.",
                new[] { Eingriff.AttributSetzen(el.Knotenpfad, "", "format", "102", "Formatangabe des Datums ergänzt") },
                null, "102", el.Knotenpfad, eintrag.Feld, false, null, null, null);
        }
    }
}
