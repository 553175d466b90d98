/*
 * Plans repairs that rewrite a value into a valid code, either in an element's text or in one of
 * its attributes. Plane first branches to two special cases chosen by entry parameters: the
 * profile identifier and a missing type code. Otherwise it resolves the target through an optional
 * path and "@" attribute and builds the allowed list from a fixed value, the schema message or the
 * code lists. It then maps the current value onto that list with Abbilden. For the document
 * currency, it can instead propose, for confirmation, the single currency the amounts carry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Talrolor.ERechnung.Kern;

namespace Talrolor.ERechnung.Reparatur.Strategien
{
    /// <summary>
    /// Macht aus der Schreibweise eines Codes einen Code. Erkennen sie etwas nicht wieder, lassen
    /// sie es, wie es ist: eine Prüfung, die einen Fehler meldet, ist besser als eine, die wegsieht.
    /// </summary>
    [Strategiefamilie("CodeNormalisieren")]
    public sealed partial class CodeNormalisieren : IStrategie
    {
        public Vorschlag Plane(Kontext kx, Befund befund, Katalogeintrag eintrag)
        {
            XmlKarte k = kx.Karte;
            if (k == null) return null;
            // Checked before ElementVon, because this case works on the identifier field, not on
            // the finding's element.
            if (eintrag.Parameterwert("ziel") == "ErkanntesProfil") return KennungDesProfils(kx, befund, eintrag);
            KartenElement e = kx.ElementVon(befund);
            if (e == null) return null;
            string ziel = eintrag.Parameterwert("ziel");
            string fest = eintrag.Parameterwert("wert");
            if (eintrag.Parameterwert("nur_wenn") == "Typcode-fehlt") return Typcode(kx, befund, eintrag, e, fest, ziel);
            string pfad = eintrag.Parameterwert("pfad");
            // A path is followed from the finding's element. If it finds nothing but the element
            // itself has the path's last local name, the element is used. Zero or several targets
            // end the plan.
            if (pfad != null && ziel?.StartsWith("@", System.StringComparison.Ordinal) != true)
            {
                var verweis = Pfade.Trenne(pfad);
                List<KartenElement> ziele = Pfade.Elemente(k, e, verweis.Item1);
                if (ziele.Count == 0 && e.Lokal == Hilfe.Lokal(pfad.Split('/').Last())) ziele.Add(e);
                if (ziele.Count != 1) return null;                       // mehrere Träger — die menschliche Aufgabe
                e = ziele[0];
            }
            KartenAttribut attribut = null;
            if (ziel != null && ziel.StartsWith("@", System.StringComparison.Ordinal))
            {
                // An "@name" target requires that attribute to exist already; this strategy
                // rewrites values and never adds attributes.
                attribut = AttributEntfernen.Finde(e, ziel.Substring(1));
                if (attribut == null) return null;
            }
            else if (eintrag.Code.StartsWith("cvc-", System.StringComparison.Ordinal))
            {
                // Der Wert steht im Blatt; trägt es ihn nicht, gehört er zu einem Attribut.
                string mw = Hilfe.Meldung(befund.Meldung, @"^Wert '(.*?)' ").Groups[1].Value;
                // For cvc- codes, the offending value is read from the message. If the leaf text
                // differs, the first non-declaration attribute holding that value becomes the
                // target; if neither matches, there is nothing to rewrite.
                if (!e.Blatt || Hilfe.Wert(k, e) != mw)
                    attribut = e.Attribute.FirstOrDefault(a => !a.IstDeklaration && Hilfe.Wert(k, a) == mw);
                if (attribut == null && (!e.Blatt || Hilfe.Wert(k, e) != mw)) return null;
            }
            else if (!e.Blatt) return null;                              // ohne Ziel nur ein Blatt
            string ist = attribut != null ? Hilfe.Wert(k, attribut) : Hilfe.Wert(k, e);

            // A fixed value acts as a one-element list, so Abbilden can only yield that value.
            IReadOnlyCollection<string> liste = fest != null ? new[] { fest }
                : Liste(kx, befund, eintrag);
            if (liste == null) return null;
            // The last argument is true only when nur_wenn is "Schreibweise".
            string neu = Abbilden(ist, liste,
                eintrag.Parameterwert("abbildung"), eintrag.Parameterwert("liste"),
                eintrag.Parameterwert("nur_wenn") == "Schreibweise");

            // Ist die Rechnungswährung kein Code, steht die Währung in den Beträgen.
            if ((neu == null || neu == ist) && attribut == null && (eintrag.Parameterwert("liste") ?? "").Contains("ISO-4217"))
            {
                // Reached only when nothing was mapped, no attribute is targeted, and the list
                // name contains ISO-4217. The result is a confirmation-class proposal, not an
                // ordinary one.
                string belegt = WaehrungDerBetraege(k, e, liste);
                if (belegt != null && belegt != ist)
                    return new Vorschlag(befund, eintrag.Code, Reparaturklasse.Bestaetigen, eintrag.Strategie,
                        "„" + Hilfe.Kurz(ist) + "“ ist kein Währungscode. Alle Beträge der Rechnung tragen „" + belegt
                        + "“; die Rechnungswährung wird „" + belegt + "“.",
                        new[] { Eingriff.WertSetzen(e.Knotenpfad, belegt, "Rechnungswährung aus den Beträgen gesetzt") },
                        ist, belegt, e.Knotenpfad, eintrag.Feld);
            }

            // Unless sonst is "nicht", an unmapped value gives null; with "nicht" it gives an
            // explicit not-repairable proposal.
            if (neu == null || neu == ist)
                return eintrag.Parameterwert("sonst") == "nicht"
                    ? Vorschlag.Nicht(befund, eintrag, "Der Wert lässt sich keinem gültigen Code eindeutig zuordnen.")
                    : null;
            Eingriff aufgabe = attribut != null
                ? Eingriff.AttributSetzen(e.Knotenpfad, attribut.Ns, attribut.Lokal, neu, attribut.Lokal + " auf Code setzen")
                : Eingriff.WertSetzen(e.Knotenpfad, neu, e.Lokal + " auf Code setzen");
            return Vorschlag.Aus(befund, eintrag, "„" + Hilfe.Kurz(ist) + "“ als Code „" + neu + "“ geschrieben.",
                new[] { aufgabe }, ist, neu, e.Knotenpfad);
        }

        /// <summary>Die Liste, aus der gewählt wird.</summary>
        static IReadOnlyCollection<string> Liste(Kontext kx, Befund befund, Katalogeintrag eintrag)
        {
            // Sources in order: schema message, boolean pair, code list of the entry's code, then
            // the BR-CL-23 list as a fallback for UNECE-Rec20.
            if (eintrag.Parameterwert("quelle") == "Schema")
            {
                // `value constraint`-Fassung: Aufzählung oder Festwert, aus der Meldung gelesen.
                Match aufzählung = Hilfe.Meldung(befund.Meldung, @"Enumeration '\[(.*)\]'");
                // The bracket contents are split at commas, trimmed, and stripped of empty
                // entries: "A, B," becomes {"A","B"}.
                if (aufzählung.Success)
                    return aufzählung.Groups[1].Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                Match fest = Hilfe.Meldung(befund.Meldung, @"value constraint\}-Wert '(.*)'");
                return fest.Success ? new[] { fest.Groups[1].Value } : null;
            }
            if (eintrag.Parameterwert("abbildung") == "Wahrheitswerte" || eintrag.Parameterwert("liste") == "XSD-boolean")
                return new[] { "true", "false" };
            var c = kx.Codelisten.Liste(eintrag.Code);
            if (c != null) return c;
            // Für Einheiten ersatzweise die Liste zu BR-CL-23.
            return eintrag.Parameterwert("liste") == "UNECE-Rec20" ? kx.Codelisten.Liste("BR-CL-23") : null;
        }

        // Die Währung, die alle Beträge außerhalb der Steuerwährung (BT-6) tragen — nur wenn es genau
        // eine ist und sie in der Liste steht.
        static string WaehrungDerBetraege(XmlKarte k, KartenElement e, IReadOnlyCollection<string> liste)
        {
            // Only the currency code elements qualify. currencyID values equal to BT-6 are
            // ignored, so amounts in EUR with tax amounts in SEK under BT-6 SEK give EUR, provided
            // EUR is in the list.
            if (e.Lokal != "DocumentCurrencyCode" && e.Lokal != "InvoiceCurrencyCode") return null;
            string bt6 = Hilfe.Steuerwaehrung(k);
            var verwendet = k.Elemente.Where(x => x != e)
                             .Select(x => x.Attribut("currencyID", "") is { } a ? Hilfe.Wert(k, a).Trim() : null)
                             .Where(a => a != null).Where(c => c != bt6).Distinct(StringComparer.Ordinal).ToList();
            return verwendet.Count == 1 && liste.Contains(verwendet[0]) ? verwendet[0] : null;
        }

        /// <summary>
        /// Korrigiert die Schreibweise der Spezifikationskennung (BT-24) nach dem erkannten Profil.
        /// </summary>
        static Vorschlag KennungDesProfils(Kontext kx, Befund befund, Katalogeintrag eintrag)
        {
            XmlKarte k = kx.Karte;
            KartenElement kennung = KennungKorrigieren.Kennungsfeld(k);
            if (kennung == null) return null;
            string ist = Hilfe.Wert(k, kennung);
            IReadOnlyCollection<string> liste = kx.Codelisten.Liste(eintrag.Code);
            // When no code list exists for the entry, the corrected spelling is accepted without a
            // list check.
            string neu = KennungKorrigieren.Schreibweise(ist, kx.Kennung);
            if (neu == null || neu == ist || liste != null && !liste.Contains(neu)) return null;
            return Vorschlag.Aus(befund, eintrag, "Schreibweise der Kennung (BT-24) korrigiert.",
                new[] { Eingriff.WertSetzen(kennung.Knotenpfad, neu, "Kennung setzen") }, ist, neu, kennung.Knotenpfad);
        }

        static Vorschlag Typcode(Kontext kx, Befund befund, Katalogeintrag eintrag,
                                 KartenElement e, string fest, string ziel)
        {
            // Needs the fixed code, the target name and the insertion-order table.
            if (fest == null || ziel == null || kx.Positionen == null) return null;
            string lokal = Hilfe.Lokal(ziel);
            KartenElement referenz = e.Lokal == "AdditionalDocumentReference" ? e : e.Eltern;
            if (referenz == null) return null;
            // An existing type code of another value is not overwritten; the finding is marked as
            // not repairable.
            if (Hilfe.Kind(referenz, lokal) != null)
                return Vorschlag.Nicht(befund, eintrag, "Die Referenz hat schon einen anderen Typcode; welcher stimmt, weiß nur der Aussteller.");
            var neu = new NeuesElement(new XmlQualifiedName(lokal,
                "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2"), fest);
            // A null index means no valid place for the new element, so nothing is proposed.
            if (kx.Positionen.Index(referenz, neu.Name) is null) return null;
            return Vorschlag.Aus(befund, eintrag, "Typcode „" + fest + "“ der Objektkennung eingetragen.",
                new[] { Eingriff.ElementEinfuegen(referenz.Knotenpfad, neu, kx.Positionen, lokal + " einfügen") },
                null, fest, referenz.Knotenpfad);
        }
    }
}
