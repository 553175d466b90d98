/*
 * Builds one repair proposal for a finding in a tax field of an e-invoice, in either UBL or CII
 * syntax. Plane reads the catalog entry's "wert" and "quelle" parameters and finds the tax
 * category element that belongs to the finding. It then takes a value from the parsed invoice
 * figures, such as breakdown groups, positions or allowances, and hands back a Vorschlag holding a
 * single Eingriff. It returns null whenever the target element or the value cannot be found
 * without ambiguity. Text reads existing values, Kind chooses between inserting and overwriting,
 * and V packs the result.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Kern.Xsd;

namespace Talrolor.ERechnung.Reparatur.Rechnen
{
    public static class Steuerwerte
    {
        /// <summary>
        /// The namespace constants for UBL basic components, UBL aggregate components and the CII
        /// reusable aggregates are used when new elements are qualified and when existing children
        /// are matched by namespace.
        /// </summary>
        private const string Cbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
        private const string Cac = "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2";
        private const string Ram = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";

        // ---- Bausteine -------------------------------------------------

        private static string Satztext(decimal d)
        {
            // Invariant culture keeps the decimal point whatever the machine culture is, so 19.5m
            // always becomes "19.5" and never "19,5".
            return d.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Das Steuerkategorien-Element, zu dem der gemeldete Knoten gehoert:
        /// das eigene, ist der Knoten bereits eines, sonst das naechste auf
        /// dem Weg nach oben, sonst das einzige darunter. Gibt es keines,
        /// liefert die Funktion nichts.
        /// </summary>
        private static KartenElement Kategorieelement(KartenElement e, bool ubl)
        {
            // Both names per syntax are accepted because a category can appear at document level
            // or at line or item level.
            string[] namen = ubl
                ? new[] { "TaxCategory", "ClassifiedTaxCategory" }
                : new[] { "ApplicableTradeTax", "CategoryTradeTax" };
            // The walk starts at the element itself, so a finding that sits directly on a category
            // returns that category.
            for (KartenElement c = e; c != null; c = c.Eltern)
            {
                if (namen.Contains(c.Lokal))
                {
                    return c;
                }
            }
            // Der Befund sitzt unterhalb der Kategorie: ein einziger
            // Treffer unterhalb genuegt.
            List<KartenElement> unten = e == null
                ? null
                : e.Nachfahren().Where(x => namen.Contains(x.Lokal)).ToList();
            // Only a single descendant is accepted: if an element contains two matching
            // categories, the result is null because the choice would be ambiguous.
            return unten != null && unten.Count == 1 ? unten[0] : null;
        }

        /// <summary>
        /// The lookup takes the first direct child by local name only, in any namespace. It yields
        /// null for a missing parent, a missing child or an empty element, and otherwise gives the
        /// entity-decoded, trimmed text. Because of the null handling, callers may pass a category
        /// that was not found.
        /// </summary>
        private static string Text(XmlKarte k, KartenElement e, string lokal)
        {
            KartenElement ziel = e == null
                ? null
                : e.Kinder.FirstOrDefault(x => x.Lokal == lokal);
            return ziel == null || ziel.Leer
                ? null
                : XmlZeichen.Entschluessele(k.Inhalt(ziel), false).Trim();
        }

        /// <summary>
        /// Ein Kind des Eltern-Elements mit dem Wert eintragen, ist es schon
        /// vorhanden, dessen Text ersetzen.
        /// </summary>
        private static Eingriff Kind(KartenElement eltern, string ns, string lokal, string wert, Einfuegeposition pos, string beschreibung)
        {
            // An existing child counts only if both its local name and its namespace match, so a
            // same-named child in another namespace leads to an insert and not an overwrite.
            KartenElement schon = eltern.Kinder.FirstOrDefault(x => x.Lokal == lokal && x.Ns == ns);
            return schon == null
                ? Eingriff.ElementEinfuegen(eltern.Knotenpfad, new NeuesElement(Eingriffe.Q(ns, lokal), wert), pos, beschreibung)
                : Eingriff.WertSetzen(schon.Knotenpfad, wert, beschreibung);
        }

        /// <summary>
        /// Every proposal is marked Bestaetigen and takes its code, strategy and field from the
        /// catalog entry, with exactly one intervention.
        /// </summary>
        private static Vorschlag V(Befund b, Katalogeintrag e, string beschreibung, Eingriff eingriff, string alt, string neu, string pfad)
        {
            return new Vorschlag(b, e.Code, Reparaturklasse.Bestaetigen, e.Strategie, beschreibung, new[] { eingriff }, alt, neu, pfad, e.Feld, false, null, null, null);
        }

        /// <summary>
        /// Das Steuerschema der Kategorie setzen oder berichtigen: die
        /// Kennung VAT muss in ihr stehen, sonst wird der Block als
        /// Nicht-Umsatzsteuer gelesen.
        /// </summary>
        private static Vorschlag Steuerschema(XmlKarte karte, KartenElement kat, bool ubl, Einfuegeposition pos, Befund befund, Katalogeintrag eintrag, string code)
        {
            // In UBL the scheme sits in a nested cac:TaxScheme/cbc:ID. In CII it is ram:TypeCode
            // directly inside the category.
            if (ubl)
            {
                KartenElement schema = kat.Kinder.FirstOrDefault(x => x.Lokal == "TaxScheme" && x.Ns == Cac);
                // When there is no TaxScheme at all, the whole block is inserted together with its
                // ID child, and the old value is reported as null.
                if (schema == null)
                {
                    return V(befund, eintrag, "Steuerschema VAT eingetragen: Ohne diese Kennung zählt die Steuerkategorie " + code + " nicht als Umsatzsteuer.",
                        Eingriff.ElementEinfuegen(kat.Knotenpfad, new NeuesElement(Eingriffe.Q(Cac, "TaxScheme"), null).MitKind(new NeuesElement(Eingriffe.Q(Cbc, "ID"), "VAT")), pos, "Steuerschema eingetragen: VAT"),
                        null, "VAT", kat.Knotenpfad);
                }
                string alt = Text(karte, schema, "ID");
                // The text must equal "VAT" exactly after trimming, or null is returned because
                // nothing needs changing. Any other value, including a missing ID, is set to VAT.
                return alt == "VAT" ? null : V(befund, eintrag, "Steuerschema VAT eingetragen: Ohne diese Kennung zählt die Steuerkategorie " + code + " nicht als Umsatzsteuer.",
                    Kind(schema, Cbc, "ID", "VAT", pos, "Steuerschema geändert: " + (alt ?? "fehlt") + " → VAT"), alt, "VAT", schema.Knotenpfad);
            }
            // The CII path works the same way on TypeCode inside the category itself.
            string bisher = Text(karte, kat, "TypeCode");
            return bisher == "VAT" ? null : V(befund, eintrag, "Steuerschema VAT eingetragen: Ohne diese Kennung zählt die Steuerkategorie " + code + " nicht als Umsatzsteuer.",
                Kind(kat, Ram, "TypeCode", "VAT", pos, "Steuerschema geändert: " + (bisher ?? "fehlt") + " → VAT"), bisher, "VAT", kat.Knotenpfad);
        }

        // ---- das Rechnen -----------------------------------------------

        public static Vorschlag Plane(Kontext k, Befund befund, Katalogeintrag eintrag, Rechnungszahlen z)
        {
            XmlKarte karte = k.Karte;
            Einfuegeposition pos = k.Positionen;
            bool ubl = z.Ubl;
            // The element that carries the finding is the starting point for every later search
            // upward or downward.
            KartenElement e = k.ElementVon(befund);
            string wert = eintrag.Parameterwert("wert");
            string quelle = eintrag.Parameterwert("quelle");
            // The names of the rate and the category code, and their namespace, depend on the
            // syntax, so every branch below can build the same intervention for either format.
            string satzName = ubl ? "Percent" : "RateApplicablePercent";
            string ns = ubl ? Cbc : Ram;
            string kennung = ubl ? "ID" : "CategoryCode";

            // A value starting with VATEX is treated as an exemption reason code. It is written
            // into the category whatever "quelle" says, and it replaces any code already there.
            if (wert != null && wert.StartsWith("VATEX", System.StringComparison.Ordinal))
            {
                KartenElement kat = Kategorieelement(e, ubl);
                if (kat == null)
                {
                    return null;
                }
                return V(befund, eintrag, "Befreiungsgrund-Code " + wert + " eingetragen, er folgt aus der Steuerkategorie.",
                    Kind(kat, ns, ubl ? "TaxExemptionReasonCode" : "ExemptionReasonCode", wert, pos, "Befreiungsgrund-Code eingetragen: " + wert),
                    Text(karte, kat, ubl ? "TaxExemptionReasonCode" : "ExemptionReasonCode"), wert, kat.Knotenpfad);
            }
            // Only the exact string "0" triggers this branch. A value such as "0.00" falls through
            // to the choice by source.
            if (wert == "0")
            {
                KartenElement kat = Kategorieelement(e, ubl);
                if (kat == null)
                {
                    return null;
                }
                string alt = Text(karte, kat, satzName);
                return V(befund, eintrag, "Steuersatz auf 0 gesetzt: In dieser Steuerkategorie wird keine Umsatzsteuer berechnet.",
                    Kind(kat, ns, satzName, "0", pos, "Steuersatz geändert: " + (alt ?? "fehlt") + " → 0"), alt, "0", kat.Knotenpfad);
            }

            decimal satz;
            // Each source derives the value from other invoice data. An unknown or missing source
            // ends in the default case and returns null.
            switch (quelle)
            {
                case "Satz-der-Aufschluesselung":
                {
                    KartenElement kat = Kategorieelement(e, ubl);
                    // Text tolerates a null category, so this one check catches both a missing
                    // category and a missing code.
                    string code = Text(karte, kat, kennung);
                    if (kat == null || code == null)
                    {
                        return null;
                    }
                    // The distinct rates of the breakdown groups with the same code are collected,
                    // and groups without a rate are skipped. Groups S/19 and S/7 give two rates
                    // and so no proposal, and a single rate of 0 is rejected as well.
                    List<decimal> saetzeU = z.Gruppen
                        .Where(g => g.Kategorie == code && g.Satz.HasValue)
                        .Select(g => g.Satz.Value).Distinct().ToList();
                    if (saetzeU.Count != 1 || saetzeU[0] == 0)
                    {
                        return null;
                    }
                    string t = Satztext(saetzeU[0]);
                    return V(befund, eintrag, "Steuersatz " + t + " % aus der Steueraufschlüsselung übernommen.",
                        Kind(kat, ns, satzName, t, pos, "Steuersatz eingetragen: " + t), Text(karte, kat, satzName), t, kat.Knotenpfad);
                }
                case "Satz-der-Positionen":
                {
                    KartenElement kat = Kategorieelement(e, ubl);
                    string code = Text(karte, kat, kennung);
                    if (kat == null || code == null)
                    {
                        return null;
                    }
                    // Null rates are kept in the set. Positions at S/19 plus an allowance at S
                    // with no rate give {19, null}, so the count is 2 and no proposal is made.
                    List<decimal?> sp = z.Positionen.Where(p => p.Kategorie == code).Select(p => p.Satz)
                        .Concat(z.Abschlaege.Where(a => a.Kategorie == code).Select(a => a.Satz)).Distinct().ToList();
                    if (sp.Count != 1 || sp[0] == null)
                    {
                        return null;
                    }
                    decimal s = sp[0].Value;
                    string t = Satztext(s);
                    return V(befund, eintrag, "Steuersatz " + t + " % aus den Positionen übernommen.",
                        Kind(kat, ns, satzName, t, pos, "Steuersatz eingetragen: " + t), Text(karte, kat, satzName), t, kat.Knotenpfad);
                }
                case "Kategorie-gleicher-Satz":
                {
                    KartenElement kat = Kategorieelement(e, ubl);
                    // The category's own rate must be readable as a number, since the category
                    // code is inferred from that rate.
                    if (kat == null || !(Rechnungszahlen.Zahl(Text(karte, kat, satzName)) is decimal ws))
                    {
                        return null;
                    }
                    satz = ws;
                    // Die einzige Kategorie mit diesem Satz: fuer die
                    // Aufschluesselung aus Positionen und Abschlaegen
                    // zusammen, sonst aus den Steuergruppen.
                    List<string> kategorien = (ubl
                        ? kat.Eltern?.Lokal == "TaxSubtotal"
                            ? z.Positionen.Where(p => p.Satz == satz).Select(p => p.Kategorie).Concat(z.Abschlaege.Where(a => a.Satz == satz).Select(a => a.Kategorie))
                            : z.Gruppen.Where(g => g.Satz == satz).Select(g => g.Kategorie)
                        : kat.Eltern?.Lokal == "ApplicableHeaderTradeSettlement"
                            ? z.Positionen.Where(p => p.Satz == satz).Select(p => p.Kategorie).Concat(z.Abschlaege.Where(a => a.Satz == satz).Select(a => a.Kategorie))
                            : z.Gruppen.Where(g => g.Satz == satz).Select(g => g.Kategorie)).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToList();
                    // Exactly one code must carry the rate. If AA and S both use 7, no proposal is
                    // made.
                    if (kategorien.Count != 1)
                    {
                        return null;
                    }
                    // The code is compared with the existing one: if they already match, only the
                    // scheme is left to repair.
                    if (Text(karte, kat, kennung) == kategorien[0])
                    {
                        // Die Kategorie ist belegt, nur ihr Schema fehlt
                        // oder ist falsch: das wird berichtigt.
                        return Steuerschema(karte, kat, ubl, pos, befund, eintrag, kategorien[0]);
                    }
                    // Otherwise the code is written, replacing an existing wrong code or inserting
                    // a missing one.
                    return V(befund, eintrag, "Steuerkategorie " + kategorien[0] + " übernommen, sie ist die einzige mit dem Satz " + Satztext(satz) + " %.",
                        Kind(kat, ubl ? Cbc : Ram, kennung, kategorien[0], pos, "Steuerkategorie eingetragen: " + kategorien[0]),
                        Text(karte, kat, kennung), kategorien[0], kat.Knotenpfad);
                }
                case "einzige-Kategorie-der-Positionen":
                {
                    // The nearest enclosing allowance or charge is searched for, starting with the
                    // element itself. Without one, this source does not apply.
                    KartenElement rahmen = null;
                    for (KartenElement walk = e; walk != null; walk = walk.Eltern)
                    {
                        if (walk.Lokal == (ubl ? "AllowanceCharge" : "SpecifiedTradeAllowanceCharge"))
                        {
                            rahmen = walk;
                            break;
                        }
                    }
                    if (rahmen == null)
                    {
                        return null;
                    }
                    // Only positions are counted here, not allowances, as category and rate pairs.
                    // All positions at S/19 give one pair, while S/19 and S/7 give two and so no
                    // proposal.
                    List<(string Kategorie, decimal? Satz)> kategorien = z.Positionen.Select(p => (p.Kategorie, p.Satz)).Distinct().ToList();
                    if (kategorien.Count != 1 || kategorien[0].Kategorie == null)
                    {
                        return null;
                    }
                    (string kat2, decimal? s) = kategorien[0];
                    // A null rate leaves out the percent element entirely instead of writing an
                    // empty value.
                    string satzText = s == null ? "" : Satztext(s.Value);
                    NeuesElement neu;
                    if (ubl)
                    {
                        // The UBL child order is ID, then Percent, then TaxScheme/ID set to VAT.
                        neu = new NeuesElement(Eingriffe.Q(Cac, "TaxCategory"), null)
                            .MitKind(new NeuesElement(Eingriffe.Q(Cbc, "ID"), kat2));
                        if (s != null)
                        {
                            neu.MitKind(new NeuesElement(Eingriffe.Q(Cbc, "Percent"), satzText));
                        }
                        neu.MitKind(new NeuesElement(Eingriffe.Q(Cac, "TaxScheme"), null).MitKind(new NeuesElement(Eingriffe.Q(Cbc, "ID"), "VAT")));
                    }
                    else
                    {
                        // The CII child order is TypeCode VAT, then CategoryCode, then
                        // RateApplicablePercent.
                        neu = new NeuesElement(Eingriffe.Q(Ram, "CategoryTradeTax"), null)
                            .MitKind(new NeuesElement(Eingriffe.Q(Ram, "TypeCode"), "VAT"))
                            .MitKind(new NeuesElement(Eingriffe.Q(Ram, "CategoryCode"), kat2));
                        if (s != null)
                        {
                            neu.MitKind(new NeuesElement(Eingriffe.Q(Ram, "RateApplicablePercent"), satzText));
                        }
                    }
                    string kennungName = ubl ? "TaxCategory" : "CategoryTradeTax";
                    // If the allowance or charge already holds a category, no proposal is made, so
                    // this source only fills in a missing category and never overwrites one.
                    if (rahmen.Kinder.FirstOrDefault(x => x.Lokal == kennungName) != null)
                    {
                        return null;
                    }
                    // The text reads, for example, "S 19 %", or just "S" when there is no rate. It
                    // is also reported as the new value.
                    string beschreibung = kat2 + (s == null ? "" : " " + satzText + " %");
                    return V(befund, eintrag, "Steuerkategorie " + beschreibung + " übernommen, sie ist die einzige der Positionen.",
                        Eingriff.ElementEinfuegen(rahmen.Knotenpfad, neu, pos, "Steuerkategorie eingetragen: " + beschreibung), null, beschreibung, rahmen.Knotenpfad);
                }
                default:
                    return null;
            }
        }
    }
}
