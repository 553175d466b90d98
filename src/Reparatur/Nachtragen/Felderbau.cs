/*
 * Turns one validation finding and its catalogue entry into the input fields a user fills in, and
 * then turns the answers into XML edits. Baue reads the entry's Feld text and its parameters, then
 * takes one of four routes: an element named in the message, an element named in the entry, a
 * choice between values that contradict each other, or BT fields with their add-ons. Each field
 * gets its path from BtPfade and its default from Vorbelegung. Nachtrag keeps the built fields and
 * checks the answers group by group. Only when no answer fails does it produce Eingriff
 * operations, and Merkbar yields the valid answers that may be remembered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Schema;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Kern.Xsd;

namespace Talrolor.ERechnung.Reparatur.Nachtragen
{
    /// <summary>
    /// Baut aus einem Befund und seinem Katalogeintrag die Felder, die der Nutzer nachtragen soll.
    /// </summary>
    public static class Felderbau
    {
        /// <summary>
        /// Shown as help text in place of the normal hint when the Rechnungsdatum rule produced the
        /// value the field displays.
        /// </summary>
        public const string ErklaerungRechnungsdatum = "Vorgeschlagen ist das Rechnungsdatum, denn meist entspricht das Leistungsdatum dem Rechnungsdatum. Wurde an einem anderen Tag geliefert oder geleistet, trag dieses Datum ein oder stattdessen den Leistungszeitraum.";

        /// <summary>
        /// Maps the names allowed in the liste parameter to the rule keys Codelisten understands.
        /// The comparison is ordinal, so the case must match exactly.
        /// </summary>
        private static readonly Dictionary<string, string> ListenRegel = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["ISO-4217"] = "BR-CL-04",
            ["ISO-3166-1"] = "BR-CL-14",
            ["UNTDID-1001"] = "BR-CL-01",
            ["UNTDID-4461"] = "BR-CL-16",
            ["UNTDID-7143"] = "BR-CL-13",
            ["UNECE-Rec20"] = "BR-CL-23",
            ["CEF-EAS"] = "BR-CL-25",
            ["CEF-VATEX"] = "BR-CL-22"
        };

        /// <summary>
        /// Splits an entry of the form "namespace":LocalName into the namespace (group 1) and the
        /// local name (group 2). It is anchored, so the whole entry must match.
        /// </summary>
        private static readonly Regex RxErwartet = new Regex("^\"([^\"]*)\":([A-Za-z_][A-Za-z0-9_.-]*)$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Captures the text between the first '{ and }' pair in a message.
        /// </summary>
        private static readonly Regex RxListe = new Regex("'\\{([^}]*)\\}'", RegexOptions.CultureInvariant);

        /// <summary>
        /// The party an element or a BT number belongs to. Baue uses it to pick the candidate BT
        /// that matches the party of the anchor element.
        /// </summary>
        private enum Rolle
        {
            Verkaeufer = 0,
            Kaeufer = 1,
            Steuervertreter = 2,
            Andere = 3
        }

        /// <summary>
        /// Returns null when the list name is null or not in ListenRegel, so the field gets no code
        /// list. Otherwise it returns whatever Codelisten holds for the mapped rule.
        /// </summary>
        public static IReadOnlyCollection<string> Codes(Codelisten listen, string liste)
        {
            if (liste == null || !ListenRegel.TryGetValue(liste, out string regel))
            {
                return null;
            }
            return listen.Liste(regel);
        }

        /// <summary>
        /// A missing type means "Text". Enum.TryParse also accepts numeric strings, and an unknown
        /// name throws FormatException, which propagates out of Baue.
        /// </summary>
        public static Feldtyp Typ(string text)
        {
            if (!Enum.TryParse(text ?? "Text", out Feldtyp typ))
            {
                throw new FormatException("Unbekannter Feldtyp " + text);
            }
            return typ;
        }

        /// <summary>
        /// Die Partei, zu der ein Element gehört, gesucht über seine Vorfahren.
        /// </summary>
        private static Rolle RolleVon(KartenElement e)
        {
            // Walks from the element up to the root, so the nearest party ancestor decides. Both
            // the UBL and the CII element names are recognised.
            for (KartenElement x = e; x != null; x = x.Eltern)
            {
                switch (x.Lokal)
                {
                    case "TaxRepresentativeParty":
                    case "SellerTaxRepresentativeTradeParty":
                        return Rolle.Steuervertreter;
                    case "AccountingCustomerParty":
                    case "BuyerTradeParty":
                        return Rolle.Kaeufer;
                    case "AccountingSupplierParty":
                    case "SellerTradeParty":
                        return Rolle.Verkaeufer;
                }
            }
            return Rolle.Andere;
        }

        /// <summary>
        /// Die Partei, zu der ein Belegfeld (BT-n) gehört.
        /// </summary>
        private static Rolle RolleVon(string bt)
        {
            // Only "BT-" followed by an integer is classified: "BT-31" parses to 31, which gives
            // Verkaeufer. Anything else, such as "BT-31-0", gives Andere.
            if (!bt.StartsWith("BT-", StringComparison.Ordinal) || !int.TryParse(bt.Substring(3), out int nummer))
            {
                return Rolle.Andere;
            }
            // The ranges are 27–43 for the seller, 44–58 for the buyer and 62–69 for the tax
            // representative. The gap 59–61 and all other numbers fall through to Andere.
            if (nummer >= 27 && nummer <= 43)
            {
                return Rolle.Verkaeufer;
            }
            if (nummer >= 44 && nummer <= 58)
            {
                return Rolle.Kaeufer;
            }
            if (nummer >= 62 && nummer <= 69)
            {
                return Rolle.Steuervertreter;
            }
            return Rolle.Andere;
        }

        /// <summary>
        /// Returns null when there is no map, when the entry has no Feld, or when no usable field
        /// results. Callers therefore never see an empty list from the main route.
        /// </summary>
        public static List<Nachtragefeld> Baue(Kontext k, Befund befund, Katalogeintrag eintrag)
        {
            XmlKarte karte = k.Karte;
            if (karte == null || eintrag.Feld == null)
            {
                return null;
            }

            bool ubl = k.IstUbl;
            // The anchor can be null when the finding cannot be located. Knotenpfad is then null,
            // and both element routes return null.
            KartenElement anker = k.ElementVon(befund);
            string knotenpfad = anker?.Knotenpfad;
            string feld = eintrag.Feld.Trim();
            Feldtyp typ = Typ(eintrag.Parameterwert("typ"));
            string liste = eintrag.Parameterwert("liste");
            // The finding's own node path takes precedence over the anchor's path when the
            // remember level is derived from the location.
            Merkebene ebene = Merken(eintrag.Parameterwert("merken"), befund.Knotenpfad ?? knotenpfad);
            var felder = new List<Nachtragefeld>();
            // An absent vorschlag becomes "", which falls into Berechne's default case and yields
            // null.
            string vorschlag = eintrag.Parameterwert("vorschlag") ?? "";

            // Builds one field. It returns null when BtPfade knows no path for the BT in this
            // syntax, and Hinzu then drops the field without any message.
            Nachtragefeld Neu(string bt, Feldtyp t, bool pflicht, string gruppe, string lst, Merkebene m, string vorgabe)
            {
                string pfad = BtPfade.Pfad(bt, ubl, eintrag.Code);
                if (pfad == null)
                {
                    return null;
                }

                string ausRechnung = Vorbelegung.Wert(karte, bt, anker, ubl, eintrag.Code);
                // The computed default wins; when Berechne returns null, the value from the invoice
                // stays.
                string wert = Vorbelegung.Berechne(vorgabe, karte, bt, anker, ubl, ausRechnung) ?? ausRechnung;
                // A date default that Eingabepruefung rejects is cleared, so the user never sees
                // an invalid date preset.
                if (t == Feldtyp.Datum && wert != null && !Eingabepruefung.Datum(wert).Gueltig)
                {
                    wert = null;
                }

                string hilfe = BtNamen.Hilfe(bt) ?? "";
                // The hint is replaced only when the Rechnungsdatum rule produced the value
                // actually shown; a value from the invoice or one dropped as an invalid date
                // keeps the normal help text.
                if (vorgabe == "Rechnungsdatum" && wert != null
                    && wert == Vorbelegung.Berechne(vorgabe, karte, bt, anker, ubl, ausRechnung))
                {
                    hilfe = ErklaerungRechnungsdatum;
                }

                // The flag before the final null is true only when merken_nur_wenn is
                // "ohne-Datum-und-Betrag". The code list comes from lst through Codes.
                return new Nachtragefeld(eintrag.Code, bt, BtNamen.Name(bt), hilfe, t, pflicht, wert, m, lst,
                    Codes(k.Codelisten, lst), gruppe, pfad, knotenpfad, null,
                    eintrag.Parameterwert("merken_nur_wenn") == "ohne-Datum-und-Betrag", null);
            }

            // Ignores null and any second field with a Bt already present, so the first settings
            // for a BT win. A BT named both in alternativ and in auch appears only once.
            void Hinzu(Nachtragefeld f)
            {
                if (f != null && !felder.Any(x => x.Bt == f.Bt))
                {
                    felder.Add(f);
                }
            }

            // The element routes return directly. They ignore every other parameter and never
            // reach the contradiction handling.
            if (feld.StartsWith("Element", StringComparison.Ordinal))
            {
                return ElementAusMeldung(k, befund, anker, eintrag, ebene);
            }
            if (feld.StartsWith("ram:", StringComparison.Ordinal))
            {
                return ElementLautFundstelle(k, anker, eintrag, typ, liste, ebene, feld);
            }

            string ziel;
            // "BT-31 / BT-48 laut Fundstelle" gives the candidates BT-31 and BT-48. With the
            // anchor inside BuyerTradeParty, BT-48 is chosen. Tokens that do not start with "BT-"
            // are dropped.
            if (feld.Contains("/"))
            {
                List<string> kandidaten = feld.Replace("laut Fundstelle", "").Split('/')
                    .Select(x => x.Trim())
                    .Where(x => x.StartsWith("BT-", StringComparison.Ordinal))
                    .ToList();
                Rolle rolle = RolleVon(anker);
                string passend = kandidaten.FirstOrDefault(x => RolleVon(x) == rolle);
                // This is the fallback when no candidate fits the party: the buyer gets BT-48 and
                // the seller BT-31. Any other party yields null for the whole result.
                if (passend == null && feld.Contains("SpecifiedTaxRegistration"))
                {
                    passend = rolle == Rolle.Kaeufer ? "BT-48" : rolle == Rolle.Verkaeufer ? "BT-31" : null;
                }
                if (passend == null)
                {
                    return null;
                }
                ziel = passend;
            }
            else
            {
                ziel = feld;
            }

            // Checked after the target is chosen and before group handling, so a contradiction on
            // a BG- target goes to Widerspruch as well.
            if (eintrag.Parameterwert("art") == "widerspruch")
            {
                return Widerspruch(k, eintrag, ziel, knotenpfad, ebene);
            }

            // Each part of a group becomes its own field in its own group named after the part, so
            // Pruefe demands every mandatory part separately. Within BG-16, BT-84 is the only
            // optional part.
            if (ziel.StartsWith("BG-", StringComparison.Ordinal))
            {
                string teile = eintrag.Parameterwert("teile");
                if (teile == null)
                {
                    return null;
                }

                foreach (string nr in teile.Split(','))
                {
                    string teil = nr.Trim();
                    bool istPflicht = ziel != "BG-16" || teil != "BT-84";
                    // Type and list overrides: BT-81 is a code from UNTDID-4461, BT-40, BT-55 and
                    // BT-69 are codes from ISO-3166-1, BT-84 is an Iban, and every other part
                    // keeps the entry's type.
                    Feldtyp teilTyp = teil == "BT-81" || teil == "BT-40" || teil == "BT-55" || teil == "BT-69"
                        ? Feldtyp.Code
                        : teil == "BT-84" ? Feldtyp.Iban : typ;
                    string teilListe = teil == "BT-81"
                        ? "UNTDID-4461"
                        : teil == "BT-40" || teil == "BT-55" || teil == "BT-69" ? "ISO-3166-1" : null;
                    // BT-81 gets the rule that presets "58" when the invoice already has a BT-84
                    // value.
                    Hinzu(Neu(teil, teilTyp, istPflicht, teil, teilListe, ebene,
                        teil == "BT-81" ? "Zahlungsart-58-bei-IBAN" : null));
                }
                // Null rather than an empty list when no part had a path.
                return felder.Count != 0 ? felder : null;
            }

            // The main field is mandatory unless auch_info is "true". It forms the group named
            // ziel that the alternatives below join.
            Hinzu(Neu(ziel, typ, eintrag.Parameterwert("auch_info") != "true", ziel, liste, ebene, vorschlag));
            // Without the main field, no add-ons are built.
            if (felder.Count == 0)
            {
                return null;
            }

            // The partner date is BT-73 for BT-74, BT-134 for BT-135, BT-74 for BT-73, and BT-135
            // for anything else. It is mandatory, is never remembered, and is preset by the same
            // swap rule.
            if (vorschlag == "Daten-tauschen")
            {
                string gegenstueck = ziel == "BT-74" ? "BT-73"
                    : ziel == "BT-135" ? "BT-134"
                    : ziel == "BT-73" ? "BT-74"
                    : "BT-135";
                Hinzu(Neu(gegenstueck, Feldtyp.Datum, true, gegenstueck, null, Merkebene.Keine, "Daten-tauschen"));
            }

            // Alternatives are optional and share the group ziel, so answering any one of them
            // satisfies a mandatory main field. BG-14 expands to BT-73 and BT-74.
            foreach (string alternative in Liste(eintrag.Parameterwert("alternativ")))
            {
                if (alternative == "BG-14")
                {
                    Hinzu(Neu("BT-73", Feldtyp.Datum, false, ziel, null, Merkebene.Keine, null));
                    Hinzu(Neu("BT-74", Feldtyp.Datum, false, ziel, null, Merkebene.Keine, null));
                }
                else if (alternative.StartsWith("BT-", StringComparison.Ordinal))
                {
                    // BT-63 is offered only when the invoice contains a tax representative party
                    // somewhere.
                    if (alternative != "BT-63" || HatSteuervertreter(karte))
                    {
                        // BT-9 is a date; BT-98, BT-105, BT-140, BT-145 and BT-121 are codes;
                        // other alternatives take the main type. No list is passed, so code
                        // alternatives carry no code list.
                        Feldtyp altTyp = alternative == "BT-9"
                            ? Feldtyp.Datum
                            : alternative == "BT-98" || alternative == "BT-105" || alternative == "BT-140"
                              || alternative == "BT-145" || alternative == "BT-121"
                                ? Feldtyp.Code
                                : typ;
                        // BT-9 is never remembered and BT-63 is remembered at the Absender level;
                        // the others follow the main level.
                        Merkebene altEbene = alternative == "BT-9"
                            ? Merkebene.Keine
                            : alternative == "BT-63" ? Merkebene.Absender : ebene;
                        Hinzu(Neu(alternative, altTyp, false, ziel, null, altEbene, null));
                    }
                }
            }

            // Each auch BT is a mandatory group of its own with the default "Laenderpraefix-" +
            // BT. Berechne has rules only for BT-31 and BT-48. Because Hinzu drops duplicates, the
            // auch_alternativ fields join only the group of the first auch entry.
            foreach (string auch in Liste(eintrag.Parameterwert("auch")))
            {
                Hinzu(Neu(auch, Feldtyp.Text, true, auch, null, Merkebene.Keine, "Laenderpraefix-" + auch));
                foreach (string auchAlternativ in Liste(eintrag.Parameterwert("auch_alternativ")))
                {
                    Hinzu(Neu(auchAlternativ, Feldtyp.Text, false, auch, null, Merkebene.Keine, null));
                }
            }

            foreach (string schema in Liste(eintrag.Parameterwert("schema")))
            {
                Nachtragefeld schemaFeld = Neu(schema, Feldtyp.Code, true, schema, "CEF-EAS", ebene, null);
                if (schemaFeld != null)
                {
                    // When neither the invoice nor a rule supplies a scheme code, "EM" is preset.
                    Hinzu(schemaFeld.Vorbelegung == null ? schemaFeld.MitVorbelegung("EM") : schemaFeld);
                }
            }

            List<string> einheiten = Liste(eintrag.Parameterwert("einheit")).ToList();
            // BT-129 always brings BT-130, even when the entry names no einheit.
            if (ziel == "BT-129" && !einheiten.Contains("BT-130"))
            {
                einheiten.Add("BT-130");
            }
            foreach (string einheit in einheiten)
            {
                // A unit field is added only when the invoice has no value for it; it is then a
                // mandatory UNECE-Rec20 code.
                if (Vorbelegung.Wert(karte, einheit, anker, ubl, null) == null)
                {
                    Hinzu(Neu(einheit, Feldtyp.Code, true, einheit, "UNECE-Rec20", Merkebene.Keine, null));
                }
            }
            return felder;
        }

        private static IEnumerable<string> Liste(string wert)
        {
            // Null gives an empty sequence. "BT-73, ,BT-74" gives BT-73 and BT-74; blank entries
            // are dropped.
            return (wert ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0);
        }

        /// <summary>
        /// Null and any unknown name give Keine. "Fundstelle" derives the level from the node path
        /// through KatalogMerken.
        /// </summary>
        public static Merkebene Merken(string merken, string knotenpfad)
        {
            switch (merken)
            {
                case "Absender":
                    return Merkebene.Absender;
                case "Kunde":
                    return Merkebene.Kunde;
                case "Fundstelle":
                    return KatalogMerken.AusFundstelle(knotenpfad);
                default:
                    return Merkebene.Keine;
            }
        }

        /// <summary>
        /// Offers the values the invoice already holds as a choice and preselects the first. It
        /// returns null when there are none. The path is looked up without the entry code.
        /// </summary>
        private static List<Nachtragefeld> Widerspruch(Kontext k, Katalogeintrag eintrag, string bt, string knotenpfad, Merkebene ebene)
        {
            XmlKarte karte = k.Karte;
            bool ubl = k.IstUbl;
            string pfad = BtPfade.Pfad(bt, ubl, null);
            if (pfad == null)
            {
                return null;
            }

            List<Auswahl> moeglich;
            string hilfe;
            if (bt == "BT-81")
            {
                moeglich = Zahlungsart.Moeglichkeiten(karte, ubl);
                hilfe = "Die Angaben zur Zahlung widersprechen sich. Wähle die Zahlungsart, die gilt; die Angaben der anderen Zahlungsarten werden entfernt.";
            }
            else
            {
                // Uses the local name after the last colon, so "a/cbc:X" becomes "X". A path
                // without a colon is used whole.
                string lokal = pfad.Substring(pfad.LastIndexOf(':') + 1);
                moeglich = Zahlungsart.Werte(karte, lokal);
                hilfe = "Die Rechnung enthält verschiedene Werte, erlaubt ist nur einer. Wähle den richtigen; er gilt dann für alle Zahlungsanweisungen.";
            }

            if (moeglich.Count < 1)
            {
                return null;
            }

            var feld = new Nachtragefeld(eintrag.Code, bt, BtNamen.Name(bt), hilfe, Feldtyp.Code, true,
                moeglich[0].Wert, ebene, eintrag.Parameterwert("liste"), moeglich.Select(x => x.Wert).ToList(),
                bt, pfad, knotenpfad, moeglich, false, null);
            return new List<Nachtragefeld> { feld };
        }

        /// <summary>
        /// The element named in Feld, with "laut Fundstelle" removed, is appended below the
        /// anchor's prefixed path, and its name also serves as the field's Bt. The result is null
        /// without an anchor or when a namespace has no prefix.
        /// </summary>
        private static List<Nachtragefeld> ElementLautFundstelle(Kontext k, KartenElement anker, Katalogeintrag eintrag,
            Feldtyp typ, string liste, Merkebene ebene, string feld)
        {
            if (anker == null)
            {
                return null;
            }

            string element = feld.Replace("laut Fundstelle", "").Trim();
            string ankerpfad = Ankerpfad(anker);
            if (ankerpfad == null)
            {
                return null;
            }

            // Names ending in DateTime get a udt:DateTimeString child with format 102; a root
            // anchor yields the element alone.
            string pfad = (ankerpfad.Length == 0 ? "" : ankerpfad + "/") + element
                          + (element.EndsWith("DateTime", StringComparison.Ordinal) ? "/udt:DateTimeString[@format='102']" : "");
            var nachtrag = new Nachtragefeld(eintrag.Code, element, Elementbezeichnung(element),
                "Diese Angabe fehlt an der Stelle, die die Prüfung nennt.", typ, true, null, ebene, liste,
                Codes(k.Codelisten, liste), element, pfad, anker.Knotenpfad, null, false, null);
            return new List<Nachtragefeld> { nachtrag };
        }

        /// <summary>
        /// Ein Pflichtelement, das die Meldung der Prüfung als erwartet nennt.
        /// </summary>
        private static List<Nachtragefeld> ElementAusMeldung(Kontext k, Befund befund, KartenElement anker,
            Katalogeintrag eintrag, Merkebene ebene)
        {
            // Both the anchor and the schema position data are required; without either, nothing
            // is offered.
            if (anker == null || k.Positionen == null)
            {
                return null;
            }

            Match treffer = RxListe.Match(befund.Meldung);
            if (!treffer.Success)
            {
                return null;
            }

            // Takes the last non-empty entry of the braced list that does not start with "WC[".
            // For example, '{WC[x], "ns":Foo}' gives the namespace "ns" and the local name "Foo".
            string erwartet = treffer.Groups[1].Value.Split(',')
                .Select(x => x.Trim())
                .LastOrDefault(x => x.Length > 0 && !x.StartsWith("WC[", StringComparison.Ordinal)) ?? "";
            Match teile = RxErwartet.Match(erwartet);
            string lokal = teile.Success ? teile.Groups[2].Value : erwartet;
            // Without an explicit namespace, the code tries each known namespace and keeps the
            // first for which Positionen knows an insert index below the anchor.
            string ns = teile.Success
                ? teile.Groups[1].Value
                : Eintragen.Namensraeume.Values.FirstOrDefault(n =>
                    k.Positionen.Index(anker, new XmlQualifiedName(lokal, n)).HasValue);
            // The local name must look like an XML name, because it is inserted unescaped into the
            // path.
            if (ns == null || !Regex.IsMatch(lokal, "^[A-Za-z_][A-Za-z0-9_.-]*$"))
            {
                return null;
            }

            string praefix = Eintragen.Namensraeume.Where(kv => kv.Value == ns).Select(kv => kv.Key).FirstOrDefault();
            string ankerpfad = Ankerpfad(anker);
            if (praefix == null || ankerpfad == null)
            {
                return null;
            }

            // Qualified names from the root down to the anchor, plus the new element, let
            // Positionen find the element's schema type.
            var namen = new List<XmlQualifiedName>();
            for (KartenElement x = anker; x != null; x = x.Eltern)
            {
                namen.Insert(0, new XmlQualifiedName(x.Lokal, x.Ns));
            }
            namen.Add(new XmlQualifiedName(lokal, ns));

            XmlSchemaComplexType schemaTyp = k.Positionen.Typ(namen);
            bool istDatumZeit = lokal.EndsWith("DateTime", StringComparison.Ordinal);
            // An element-only complex type cannot take a single typed value, so it is skipped.
            // DateTime is the exception, since it gets its string child below.
            if (schemaTyp != null && schemaTyp.ContentType == XmlSchemaContentType.ElementOnly && !istDatumZeit)
            {
                return null;
            }

            // The type follows the suffix: "…DateTime" or "…Date" is a date, "…Quantity" or
            // "…Amount" is a number, "…Code" is a code, and anything else is text.
            Feldtyp wertTyp = lokal.EndsWith("Date", StringComparison.Ordinal) || istDatumZeit
                ? Feldtyp.Datum
                : new[] { "Amount", "Quantity", "Percent", "Numeric", "Rate" }.Any(e => lokal.EndsWith(e, StringComparison.Ordinal))
                    ? Feldtyp.Zahl
                    : lokal.EndsWith("Code", StringComparison.Ordinal) ? Feldtyp.Code : Feldtyp.Text;

            string element = praefix + ":" + lokal;
            if (istDatumZeit)
            {
                element += "/udt:DateTimeString[@format='102']";
            }
            else if (k.IstUbl && lokal.EndsWith("Amount", StringComparison.Ordinal))
            {
                // UBL amounts get the literal currencyID predicate with {BT-5} in the path.
                element += "[@currencyID='{BT-5}']";
            }

            string pfad = (ankerpfad.Length == 0 ? "" : ankerpfad + "/") + element;
            // The field type is Element; the value type derived from the suffix goes in the last
            // argument.
            var nachtrag = new Nachtragefeld(eintrag.Code, praefix + ":" + lokal, Elementbezeichnung(lokal),
                "Dieses Pflichtelement fehlt an der Stelle, die die Prüfung nennt.", Feldtyp.Element, true, null, ebene,
                null, null, lokal, pfad, anker.Knotenpfad, null, false, wertTyp);
            return new List<Nachtragefeld> { nachtrag };
        }

        internal static bool HatSteuervertreter(XmlKarte karte)
        {
            // Searches every descendant of the root, not just the anchor's ancestors.
            return karte.Wurzel.Nachfahren().Any(e =>
                e.Lokal == "TaxRepresentativeParty" || e.Lokal == "SellerTaxRepresentativeTradeParty");
        }

        /// <summary>
        /// Der Pfad mit Präfixen von unterhalb der Wurzel bis zum Element; null bei unbekanntem Namensraum.
        /// </summary>
        public static string Ankerpfad(KartenElement e)
        {
            // Builds the path bottom-up and stops before the root, so an anchor that is the root
            // gives "". Any element whose namespace has no prefix makes the result null.
            var teile = new List<string>();
            KartenElement x = e;
            while (x != null && x.Eltern != null)
            {
                KartenElement aktuell = x;
                string praefix = Eintragen.Namensraeume.Where(kv => kv.Value == aktuell.Ns).Select(kv => kv.Key).FirstOrDefault();
                if (praefix == null)
                {
                    return null;
                }
                teile.Insert(0, praefix + ":" + x.Lokal);
                x = x.Eltern;
            }
            return string.Join("/", teile);
        }

        private static string Elementbezeichnung(string name)
        {
            // "ram:Foo" becomes "Angabe Foo"; a name without a colon is used whole.
            string lokal = name.Substring(name.IndexOf(':') + 1);
            return "Angabe " + lokal;
        }
    }

    /// <summary>
    /// Holds the fields built for one finding and turns the answers, keyed by field Bt, into
    /// validation errors, edits or values to remember.
    /// </summary>
    public sealed class Nachtrag : INachtrag
    {
        private readonly Einfuegeposition positionen;
        private readonly bool ubl;
        private readonly string wurzelpfad;

        public IReadOnlyList<Nachtragefeld> Felder { get; }

        public Nachtrag(IReadOnlyList<Nachtragefeld> felder, Einfuegeposition positionen, bool ubl, string wurzelpfad)
        {
            Felder = felder ?? throw new ArgumentNullException(nameof(felder));
            this.positionen = positionen ?? throw new ArgumentNullException(nameof(positionen));
            this.ubl = ubl;
            this.wurzelpfad = wurzelpfad;
        }

        private static string Antwort(IReadOnlyDictionary<string, string> antworten, Nachtragefeld f)
        {
            // An answer that is missing or only whitespace counts as unanswered.
            if (!antworten.TryGetValue(f.Bt, out string wert) || string.IsNullOrWhiteSpace(wert))
            {
                return null;
            }
            return wert;
        }

        public IReadOnlyDictionary<string, string> Pruefe(IReadOnlyDictionary<string, string> antworten)
        {
            var fehler = new Dictionary<string, string>(StringComparer.Ordinal);
            // Checks group by group. If no field in a group is answered and any of them is
            // mandatory, the error goes under the first mandatory field's Bt, with the plural text
            // when the group has more than one field. Every answered field is also checked on its
            // own.
            foreach (IGrouping<string, Nachtragefeld> gruppe in Felder.GroupBy(f => f.Gruppe))
            {
                List<Nachtragefeld> beantwortet = gruppe.Where(f => Antwort(antworten, f) != null).ToList();
                if (beantwortet.Count == 0 && gruppe.Any(f => f.Pflicht))
                {
                    Nachtragefeld erstes = gruppe.First(x => x.Pflicht);
                    fehler[erstes.Bt] = gruppe.Count() > 1 ? "Bitte trag einen dieser Werte ein." : "Bitte trag einen Wert ein.";
                }

                foreach (Nachtragefeld feld in beantwortet)
                {
                    Eingabeergebnis ergebnis = feld.Pruefe(Antwort(antworten, feld));
                    if (!ergebnis.Gueltig)
                    {
                        fehler[feld.Bt] = ergebnis.Fehler;
                    }
                }
            }
            return fehler;
        }

        public IReadOnlyList<Eingriff> Eingriffe(IReadOnlyDictionary<string, string> antworten)
        {
            // A single error anywhere suppresses all edits.
            if (Pruefe(antworten).Count > 0)
            {
                return Array.Empty<Eingriff>();
            }

            var eingriffe = new List<Eingriff>();
            foreach (Nachtragefeld feld in Felder)
            {
                string antwort = Antwort(antworten, feld);
                if (antwort == null)
                {
                    continue;
                }

                // Writes the value as normalised by the field's check, not the raw answer.
                string wert = feld.Pruefe(antwort).Wert;
                // Edits are placed at the field's node path, or at the root path when the field
                // has none.
                string ort = feld.Knotenpfad ?? wurzelpfad;
                string text = feld.Bezeichnung + " eingetragen: " + wert;
                bool u = ubl;
                Einfuegeposition pos = positionen;

                // The BT-81 choice sets the payment method at the root through Zahlungsart.Wende.
                // Other choice fields set every occurrence of their local name. Plain fields are
                // written at their own path.
                if (feld.Auswahl.Count > 0 && feld.Bt == "BT-81")
                {
                    eingriffe.Add(Eingriff.AufXml(Eingriffsart.Einfuegen, wurzelpfad,
                        "Zahlungsart festgelegt: " + wert + " " + Zahlungsart.Name(wert),
                        (ed, e) => Zahlungsart.Wende(ed, wert, u)));
                }
                else if (feld.Auswahl.Count > 0)
                {
                    string lokal = feld.Pfad.Substring(feld.Pfad.LastIndexOf(':') + 1);
                    eingriffe.Add(Eingriff.AufXml(Eingriffsart.Wert, wurzelpfad, text,
                        (ed, e) => Zahlungsart.AlleSetzen(ed, lokal, wert)));
                }
                else
                {
                    string pfad = feld.Pfad;
                    string code = feld.Code;
                    eingriffe.Add(Eingriff.AufXml(Eingriffsart.Einfuegen, ort, text,
                        (ed, e) => Eintragen.Schreibe(ed, pfad, wert, e, pos, u, code)));
                }
            }
            return eingriffe;
        }

        /// <summary>
        /// Yields lazily and does not run Pruefe on the whole set, so valid answers can be
        /// remembered even when other answers fail.
        /// </summary>
        public IEnumerable<(Nachtragefeld, string)> Merkbar(IReadOnlyDictionary<string, string> antworten)
        {
            foreach (Nachtragefeld feld in Felder)
            {
                string antwort = Antwort(antworten, feld);
                if (antwort == null)
                {
                    continue;
                }

                Eingabeergebnis ergebnis = feld.Pruefe(antwort);
                if (ergebnis.Gueltig && feld.DarfMerken(ergebnis.Wert))
                {
                    yield return (feld, ergebnis.Wert);
                }
            }
        }
    }

    /// <summary>
    /// One option of a contradiction field; ToString gives "value: description".
    /// </summary>
    public sealed class Auswahl
    {
        public string Wert { get; }

        public string Beschreibung { get; }

        public Auswahl(string wert, string beschreibung)
        {
            Wert = wert;
            Beschreibung = beschreibung;
        }

        public override string ToString()
        {
            return Wert + ": " + Beschreibung;
        }
    }
}
