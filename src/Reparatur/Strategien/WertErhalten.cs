/*
 * Builds an edit that removes a leaf element while keeping its text: `Eingriff` picks a transfer
 * for the given kind, or returns null when the removal would lose a value, and wraps the transfer
 * and the removal into one XML action. The transfer closures from `Anhaengen` and `Adresszeile`
 * are built while planning but run only later against the editor, so they look up their target
 * elements again from `ziel.Eltern` at that point. They throw if the place they expect is gone,
 * and the caller's edit then fails.
 */
using System;
using System.Linq;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Kern.Xsd;

namespace Talrolor.ERechnung.Reparatur.Strategien
{
    /// <summary>Entfernt ein Element, ohne seinen Wert zu verlieren: je nach Art wird der Inhalt vorher an die
    /// vorgesehene Stelle uebernommen, oder das Element wird nur entfernt, wenn sein Wert schon anderswo steht.</summary>
    internal static class WertErhalten
    {
        private const string UblCbcUrn = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
        private const string UblCacUrn = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        private const string RamUrn = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";

        /// <summary>
        /// Returns null when no safe removal exists. Otherwise it returns a removal that first runs
        /// `aktion`, if one was chosen.
        /// </summary>
        public static Eingriff Eingriff(Kontext kx, KartenElement e, string art)
        {
            var k = kx.Karte;
            var wert = Hilfe.Normalisiert(Hilfe.Wert(k, e));
            var pfad = e.Knotenpfad;
            Func<XmlEditor, KartenElement, bool> aktion = null;
            // An empty value or a non-leaf element skips the switch entirely, so the element is
            // removed with no transfer, even for an unknown kind.
            if (wert.Length == 0 || !e.Blatt) { }
            else switch (art)
            {
                // Adresszeile: in eine vorgesehene Adresszeile uebernehmen, an eine belegte mit ", " anhaengen.
                case "Adresszeile": aktion = Adresszeile(kx, e, wert, ", "); break;
                case "Strasse-oder-Adresszeile":
                    {
                        // An die Strassenzeile anhaengen (UBL StreetName, CII LineOne), sonst wie eine Adresszeile.
                        var strassenzeile = Hilfe.Kind(e.Eltern, Hilfe.IstUbl(k) ? "StreetName" : "LineOne");
                        // If a street line exists, the value is appended with a space, for example
                        // "Hauptstr. 1" and "Hinterhaus" become "Hauptstr. 1 Hinterhaus".
                        // Otherwise it goes into an address line with ", ".
                        aktion = strassenzeile != null ? Anhaengen(strassenzeile.Lokal, wert, " ") : Adresszeile(kx, e, wert, ", ");
                        break;
                    }
                case "BT-9":
                    {
                        // The due date is looked up only as a direct child of the document root.
                        var faelligSchon = Hilfe.Kind(k.Wurzel, "DueDate");
                        if (faelligSchon != null)
                        {
                            // If an equal due date is already there, `aktion` stays null and the
                            // element is only removed.
                            if (Hilfe.Getrimmt(k, faelligSchon) != wert) return null;   // abweichender Wert: nicht überschreiben
                        }
                        else if (kx.Positionen == null) return null;
                        else
                        {
                            var pos = kx.Positionen;
                            // This closure ignores `ziel` and places `DueDate` under the root at
                            // the position that `pos` allows.
                            aktion = (ed, ziel) => ed.ElementEinfuegen(ed.Karte.Wurzel,
                                new NeuesElement(new System.Xml.XmlQualifiedName("DueDate", UblCbcUrn), wert), pos) != null;
                        }
                        break;
                    }
                case "BT-7-Kopf":
                case "BT-8-Kopf":
                    {
                        // Nur entfernen, wenn eine Steuerangabe im Kopf schon denselben Wert traegt.
                        var besitzer = Hilfe.Kopfabrechnung(k);
                        var kopfWerte = Hilfe.Kinder(besitzer, "ApplicableTradeTax")
                            .Select(t => Hilfe.Kind(t, e.Lokal)).Where(x => x != null).ToList();
                        // The value is compared after trimming with the normalised value of the
                        // removed element. If no header tax entry matches, nothing is removed.
                        if (!kopfWerte.Any(x => Hilfe.Getrimmt(k, x) == wert)) return null;
                        break;
                    }
                case "PersonName":
                    {
                        var vorhanden = Hilfe.Kind(e.Eltern, "PersonName");
                        if (vorhanden == null) return null;
                        // If the text is already contained, ignoring case, `aktion` stays null and
                        // the element is simply dropped.
                        var alte = Hilfe.Normalisiert(Hilfe.Wert(k, vorhanden));
                        // Anhaengen, sofern der Wert dort noch nicht steht
                        if (alte.IndexOf(wert, StringComparison.OrdinalIgnoreCase) < 0)
                            aktion = Anhaengen("PersonName", wert, ", ");
                        break;
                    }
                case "udt:Indicator":
                    if (Hilfe.Kind(e.Eltern, "Indicator") == null)
                    {
                        // Only recognised words become an indicator, for example "ja" becomes
                        // "true". An unrecognised word yields no edit at all.
                        var boolsch = Werte.Wahrheitswert(wert);
                        if (boolsch == null) return null;
                        var neu = new NeuesElement(
                            new System.Xml.XmlQualifiedName("Indicator", "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100"), boolsch);
                        // Inserting at the removed element's own index places the new `Indicator`
                        // directly before it.
                        aktion = (ed, ziel) => ed.ElementEinfuegen(ziel.Eltern, ziel.Eltern.Kinder.ToList().IndexOf(ziel), neu) != null;
                    }
                    break;
                // Any other kind with a non-empty leaf value yields no edit.
                default: return null;
            }
            return Talrolor.ERechnung.Reparatur.Eingriff.AufXml(Eingriffsart.Entfernen, pfad, $"{e.Lokal} entfernen, Inhalt übernehmen", (ed, ziel) =>
            {
                // The path is read before the transfer, and the element is fetched again through
                // it afterwards for the removal.
                var knoten = ziel.Knotenpfad;
                var uebernommen = aktion != null && aktion(ed, ziel);
                var jetzt = ed.Element(knoten) ?? throw new InvalidOperationException("Element nach der Übernahme nicht gefunden.");
                // The result is true if either the removal or the transfer reports success.
                return ed.ElementEntfernen(jetzt) != null | uebernommen;
            });
        }

        // An den vorhandenen Inhalt des Geschwisterelements anhaengen.
        private static Func<XmlEditor, KartenElement, bool> Anhaengen(string lokal, string wert, string trenner)
        {
            return (ed, ziel) =>
            {
                var geschwister = Hilfe.Kind(ziel.Eltern, lokal) ?? throw new InvalidOperationException($"{lokal} fehlt.");
                var alte = Hilfe.Normalisiert(Hilfe.Wert(ed.Karte, geschwister));
                // An empty sibling gets the value alone, with no leading separator.
                var neuWert = alte.Length == 0 ? wert : alte + trenner + wert;
                return ed.WertSetzen(geschwister, neuWert) != null;
            };
        }

        // UBL: an ein vorhandenes cac:AddressLine/cbc:Line anhaengen, sonst ein cac:AddressLine mit cbc:Line einfuegen.
        // CII: in LineOne (fuer StreetName), sonst LineTwo bzw. LineThree uebernehmen — anhaengen, wenn belegt, sonst einfuegen.
        private static Func<XmlEditor, KartenElement, bool> Adresszeile(Kontext kx, KartenElement e, string wert, string trenner)
        {
            var k = kx.Karte;
            var adresse = e.Eltern;
            if (Hilfe.IstUbl(k))
            {
                // In UBL an existing `AddressLine/Line` always takes the value by appending.
                if (Hilfe.Pfad(adresse, "AddressLine", "Line") != null)
                    return (ed, ziel) =>
                    {
                        var zeile = Hilfe.Pfad(ziel.Eltern, "AddressLine", "Line");
                        var alte = Hilfe.Normalisiert(Hilfe.Wert(ed.Karte, zeile));
                        return ed.WertSetzen(zeile, alte.Length == 0 ? wert : alte + trenner + wert) != null;
                    };
                // An `AddressLine` without a `Line` is left alone, and no edit results.
                if (kx.Positionen == null || Hilfe.Kind(adresse, "AddressLine") != null) return null;
                var pos = kx.Positionen;
                var ablageLine = new NeuesElement(new System.Xml.XmlQualifiedName("AddressLine", UblCacUrn), null)
                    .MitKind(new NeuesElement(new System.Xml.XmlQualifiedName("Line", UblCbcUrn), wert));
                return (ed, ziel) => (ed.ElementEinfuegen(ziel.Eltern, ablageLine, pos)
                    ?? throw new InvalidOperationException("Kein Platz für AddressLine.")) != null;
            }
            // In CII, a street name goes to `LineOne`. Anything else goes to `LineTwo` while that
            // is absent, otherwise to `LineThree`. So with `LineTwo` present, the value is
            // appended to `LineThree`, or a new `LineThree` is inserted.
            var name = e.Lokal == "StreetName" ? "LineOne" : Hilfe.Kind(adresse, "LineTwo") == null ? "LineTwo" : "LineThree";
            // Appending needs no schema positions, so this path works even when `kx.Positionen` is
            // null.
            if (Hilfe.Kind(adresse, name) != null) return Anhaengen(name, wert, trenner);
            if (kx.Positionen == null) return null;
            var position = kx.Positionen;
            var neu = new NeuesElement(new System.Xml.XmlQualifiedName(name, RamUrn), wert);
            return (ed, ziel) =>
            {
                return (ed.ElementEinfuegen(ziel.Eltern, neu, position) ?? throw new InvalidOperationException($"Kein Platz für {name}.")) != null;
            };
        }
    }
}
