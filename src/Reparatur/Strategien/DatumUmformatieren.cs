/*
 * Plans a date repair for a reported finding. It returns a proposal with edit steps, or null when
 * the target is unclear, the value is unreadable or nothing would change. The target format comes
 * from the catalog entry or, failing that, from whether the map is UBL. A udt:DateTime path is
 * handed to Ersetze, which swaps the element for a udt:DateTimeString. Every other case rewrites
 * the leaf value, and for DateTimeString also the format attribute. The proposal only describes
 * the edits, which are applied later.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Talrolor.ERechnung.Kern;

namespace Talrolor.ERechnung.Reparatur.Strategien
{
    /// Datum ins CII-Format 102 (JJJJMMTT) oder, bei UBL, ins ISO-Format bringen.
    ///
    /// Drei Lagen:
    ///   1. udt:DateTime → udt:DateTimeString im Format 102;
    ///   2. das gemeldete Element ist kein Blatt → das einzige Datumsfeld darunter nehmen;
    ///   3. den Wert umschreiben; bei DateTimeString zusätzlich das format-Attribut auf 102 setzen.
    /// Werte, die sich nicht als Datum lesen lassen, werden nicht angefasst.
    [Strategiefamilie("DatumUmformatieren")]
    public sealed class DatumUmformatieren : IStrategie
    {
        public Vorschlag Plane(Kontext kx, Befund befund, Katalogeintrag eintrag)
        {
            var k = kx.Karte;
            if (k == null) return null;
            var wo = kx.ElementVon(befund);
            if (wo == null) return null;
            // An explicit "format" parameter wins; otherwise UBL gets "ISO" and everything else
            // "102". Any value other than "ISO" ends up in the 102 branch.
            var format = eintrag.Parameterwert("format") ?? (Hilfe.IstUbl(k) ? "ISO" : "102");
            var pfad = eintrag.Parameterwert("pfad");

            // Lage 1
            if (pfad != null && pfad.EndsWith("udt:DateTime", System.StringComparison.Ordinal))
            {
                // The reported element is used directly when it is itself a DateTime; otherwise
                // the path is resolved from it. Zero or several hits give no proposal, so an
                // ambiguous target is never touched.
                var treffer = wo.Lokal == "DateTime"
                    ? new List<KartenElement> { wo }
                    : Pfade.Elemente(k, wo, pfad);
                if (treffer.Count != 1) return null;
                return Ersetze(befund, eintrag, k, treffer[0]);
            }

            // Lage 2: kein Blatt – das einzige Datumsfeld darunter suchen
            if (!wo.Blatt)
            {
                // For example, an element with a single IssueDate leaf qualifies. One holding both
                // StartDate and EndDate yields two candidates and therefore no proposal.
                var kandidaten = wo.Nachfahren().Where(x => x.Blatt &&
                    (x.Lokal == "DateTimeString" || x.Lokal == "DateString" || x.Lokal.EndsWith("Date", System.StringComparison.Ordinal))).ToList();
                if (kandidaten.Count != 1)
                    return null;

                wo = kandidaten[0];
            }
            var alt = Hilfe.Wert(k, wo);
            var d = Werte.Datum(alt);
            // An unreadable value ends planning here, so its text stays as it is.
            if (d == null) return null;

            if (format == "ISO")
            {
                var iso = Werte.Iso(d.Value);
                if (iso == alt) return null;
                return Vorschlag.Aus(befund, eintrag, $"Datum als {iso} geschrieben.",
                    new[] { Eingriff.WertSetzen(wo.Knotenpfad, iso, "Datum setzen") }, alt, iso, wo.Knotenpfad);
            }

            var neu102 = Werte.Format102(d.Value);
            var aktionen = new List<Eingriff>();
            // The value and the attribute are checked separately. A correct 102 value with a
            // missing or different format attribute still gets a proposal holding only the
            // attribute step.
            if (neu102 != alt) aktionen.Add(Eingriff.WertSetzen(wo.Knotenpfad, neu102, "Datum setzen"));
            // format-Attribut am DateTimeString setzen — sonst wirkt das
            // Datum als Textfeld ohne Format und BR-CO-03 schlägt erneut an.
            if (wo.Lokal == "DateTimeString")
            {
                var attr = wo.Attribut("format", "");
                if (attr == null || Hilfe.Wert(k, attr) != "102")
                    aktionen.Add(Eingriff.AttributSetzen(wo.Knotenpfad, "", "format", "102", "format 102 setzen"));
            }
            if (aktionen.Count == 0) return null;
            return Vorschlag.Aus(befund, eintrag, $"Datum im Format JJJJMMTT (102) geschrieben.", aktionen,
                alt, neu102, wo.Knotenpfad);
        }

        /// <summary>
        /// The date is re-read from the old element. A parent is required because the replacement
        /// is inserted beside the old element.
        /// </summary>
        private static Vorschlag Ersetze(Befund befund, Katalogeintrag eintrag, XmlKarte k, KartenElement alt)
        {
            var d = Werte.Datum(Hilfe.Wert(k, alt));
            if (d == null || alt.Eltern == null) return null;
            var neu102 = Werte.Format102(d.Value);
            var neu = new NeuesElement(new XmlQualifiedName("DateTimeString", "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100"),
                neu102)
                .MitAttribut(new XmlQualifiedName("format", ""), "102");
            // The step is declared as a removal at the old path. The delegate inserts the new
            // element at the old one's index among its parent's children, so it takes the same
            // position. It then looks the old element up again by its saved path and removes it,
            // throwing if it is gone. It reports success when the removal returns non-null.
            var eingriff = Eingriff.AufXml(Eingriffsart.Entfernen, alt.Knotenpfad, "udt:DateTime durch udt:DateTimeString ersetzen", (ed, ziel) =>
            {
                var zielPfad = ziel.Knotenpfad;
                var eltern = ziel.Eltern;
                ed.ElementEinfuegen(eltern, eltern.Kinder.ToList().IndexOf(ziel), neu);
                var zuLoeschen = ed.Element(zielPfad) ?? throw new System.InvalidOperationException("udt:DateTime nicht mehr gefunden.");
                return ed.ElementEntfernen(zuLoeschen) != null;
            });
            return Vorschlag.Aus(befund, eintrag, "Datum als udt:DateTimeString im Format 102 geschrieben.",
                new[] { eingriff }, Hilfe.Wert(k, alt), neu102, alt.Knotenpfad);
        }
    }
}
