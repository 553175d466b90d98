/*
 * Repairs the specification identifier (BT-24) and the business process (BT-23) of UBL and CII
 * invoices. Plane corrects the identifier in place, either through a catalogue mapping or by
 * matching the known identifiers without regard to case or whitespace. Alternatively it hands off
 * to Prozess, which overwrites an existing process field or inserts a new one where the schema
 * positions allow. Each change is proposed as a single Eingriff. The result is null when there is
 * nothing to change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Talrolor.ERechnung.Kern;

namespace Talrolor.ERechnung.Reparatur.Strategien
{
    [Strategiefamilie("KennungKorrigieren")]
    public sealed class KennungKorrigieren : IStrategie
    {
        /// <summary>
        /// Known identifiers, compared ignoring case and whitespace. The XRechnung extension string
        /// appears twice, and Distinct in Schreibweise makes that count as one match.
        /// </summary>
        public static readonly IReadOnlyList<string> Bekannte = new[]
        {
            "urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0",
            "urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0#conformant#urn:xeinkauf.de:kosit:extension:xrechnung_3.0",
            "urn:cen.eu:en16931:2017",
            "urn:cen.eu:en16931:2017#compliant#urn:fdc:peppol.eu:2017:poacc:billing:3.0",
            "urn:cen.eu:en16931:2017#compliant#urn:factur-x.eu:1p0:basic",
            "urn:cen.eu:en16931:2017#conformant#urn:factur-x.eu:1p0:extended",
            "urn:cen.eu:en16931:2017#conformant#urn:zugferd.de:2p0:extended",
            "urn:cen.eu:en16931:2017#compliant#urn:zugferd.de:2p0:basic",
            "urn:cen.eu:en16931:2017#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0#conformant#urn:xeinkauf.de:kosit:extension:xrechnung_3.0",
        };

        public Vorschlag Plane(Kontext kx, Befund befund, Katalogeintrag eintrag)
        {
            var k = kx.Karte;
            if (k == null) return null;
            string fest = eintrag.Parameterwert("wert");
            // A fixed "wert" parameter or a BT-23 entry selects the business-process path. Without
            // "wert", that path returns null.
            if (fest != null || eintrag.Feld == "BT-23") return Prozess(kx, befund, eintrag, fest);

            var feld = Kennungsfeld(k);
            if (feld == null) return null;
            string wert = Hilfe.Wert(k, feld);
            string abbildung = eintrag.Parameterwert("abbildung");
            // With the "Kennungstabelle" mapping, the new value comes from KatalogKennungen.Auf30.
            // Otherwise only the spelling is repaired, and the profile already recognised in the
            // context settles ties.
            string korrigiert = abbildung == "Kennungstabelle"
                ? KatalogKennungen.Auf30(wert)
                : Schreibweise(wert, kx.Kennung);
            // When no value results or the value is unchanged, an explicit refusal is given only
            // if the entry's "sonst" parameter is "nicht". Otherwise there is no proposal.
            if (korrigiert == null || korrigiert == wert)
                return eintrag.Parameterwert("sonst") == "nicht"
                    ? Vorschlag.Nicht(befund, eintrag, "Die Kennung (BT-24) gehört zu keinem bekannten Profil.")
                    : null;
            return Vorschlag.Aus(befund, eintrag,
                abbildung == "Kennungstabelle" ? "Kennung (BT-24) auf XRechnung 3.0 gehoben." : "Schreibweise der Kennung (BT-24) korrigiert.",
                new[] { Eingriff.WertSetzen(feld.Knotenpfad, korrigiert, "Kennung setzen") }, wert, korrigiert, feld.Knotenpfad);
        }

        public static KartenElement Kennungsfeld(XmlKarte k)
        {
            return Hilfe.IstUbl(k)
                ? Hilfe.Kind(k.Wurzel, "CustomizationID")
                : Hilfe.Pfad(k.Wurzel, "ExchangedDocumentContext", "GuidelineSpecifiedDocumentContextParameter", "ID");
        }

        /// <summary>Schreibweise ohne Rücksicht auf Groß- und Kleinschreibung und Leerraum; bei Mehrdeutigkeit das bereits erkannte Profil.</summary>
        public static string Schreibweise(string wert, string erkannt)
        {
            // All whitespace is removed, including inside the value, before the case-insensitive
            // comparison. For example, "URN:CEN.EU:EN16931:2017 " yields
            // "urn:cen.eu:en16931:2017".
            string flach = Regex.Replace(wert, @"\s+", "");
            var treffer = Bekannte.Where(b => string.Equals(b, flach, StringComparison.OrdinalIgnoreCase)).Distinct().ToList();
            if (treffer.Count == 1) return treffer[0];
            // Several matches resolve only when the recognised profile is among them; otherwise
            // null is returned and nothing is guessed.
            if (erkannt != null && treffer.Contains(erkannt)) return erkannt;
            return null;
        }

        private static Vorschlag Prozess(Kontext kx, Befund befund, Katalogeintrag eintrag, string fest)
        {
            var k = kx.Karte;
            if (fest == null) return null;
            if (!Hilfe.IstUbl(k)) return ProzessCii(kx, befund, eintrag, fest);
            var feld = Hilfe.Kind(k.Wurzel, "ProfileID");
            // An existing UBL ProfileID is overwritten only when it differs from the fixed value.
            if (feld != null)
            {
                string wert = Hilfe.Wert(k, feld);
                return wert == fest ? null : Vorschlag.Aus(befund, eintrag, "Geschäftsprozess (BT-23) gesetzt.",
                    new[] { Eingriff.WertSetzen(feld.Knotenpfad, fest, "BT-23 setzen") }, wert, fest, feld.Knotenpfad);
            }
            if (kx.Positionen == null) return null;
            var neu = new NeuesElement(Hilfe.Name(Hilfe.Cbc, "ProfileID"), fest);
            // Insertion needs schema positions that give cbc:ProfileID a place under the root.
            // Without one, no proposal is made.
            if (kx.Positionen.Index(k.Wurzel, neu.Name) == null) return null;
            return Vorschlag.Aus(befund, eintrag, "Geschäftsprozess (BT-23) eingetragen.",
                new[] { Eingriff.ElementEinfuegen(k.Wurzel.Knotenpfad, neu, kx.Positionen, "BT-23 einfügen") }, null, fest, k.Wurzel.Knotenpfad);
        }

        private static Vorschlag ProzessCii(Kontext kx, Befund befund, Katalogeintrag eintrag, string fest)
        {
            var k = kx.Karte;
            var dokument = Hilfe.Kind(k.Wurzel, "ExchangedDocumentContext");
            if (dokument == null) return null;
            var feld = Hilfe.Pfad(k.Wurzel, "ExchangedDocumentContext", "BusinessProcessSpecifiedDocumentContextParameter", "ID");
            if (feld != null)
            {
                string wert = Hilfe.Wert(k, feld);
                return wert == fest ? null : Vorschlag.Aus(befund, eintrag, "Geschäftsprozess (BT-23) gesetzt.",
                    new[] { Eingriff.WertSetzen(feld.Knotenpfad, fest, "BT-23 setzen") }, wert, fest, feld.Knotenpfad);
            }
            // If the parameter element exists but has no ID, no proposal is made; no ID is added
            // inside it.
            if (Hilfe.Kind(dokument, "BusinessProcessSpecifiedDocumentContextParameter") != null || kx.Positionen == null) return null;
            // The new parameter element has no text of its own and carries the ID in the ram
            // namespace as its only child.
            var neu = new NeuesElement(Hilfe.Name(Hilfe.Ram, "BusinessProcessSpecifiedDocumentContextParameter"), null)
                .MitKind(new NeuesElement(Hilfe.Name(Hilfe.Ram, "ID"), fest));
            if (kx.Positionen.Index(dokument, neu.Name) == null) return null;
            return Vorschlag.Aus(befund, eintrag, "Geschäftsprozess (BT-23) eingetragen.",
                new[] { Eingriff.ElementEinfuegen(dokument.Knotenpfad, neu, kx.Positionen, "BT-23 einfügen") }, null, fest, dokument.Knotenpfad);
        }
    }
}
