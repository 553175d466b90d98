/*
 * Describes which parameters a repair catalog entry may carry and which values each may take, and
 * checks entries against that description. JeStrategie holds one map of parameter names to allowed
 * values per strategy, and Gemeinsam holds the parameters any strategy may use. Pruefe looks each
 * parameter up in the strategy map first, then in Gemeinsam, and yields one message per problem.
 * Markers inside a value array widen the check: #Frei allows anything, #Feld any identifier
 * accepted by RxFeld, #Liste any name in Codelisten.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.RegularExpressions;

namespace Talrolor.ERechnung.Reparatur
{
    /// <summary>Formen der Parameterwerte, die der Abgleich auflöst.</summary>
    public static class Katalogparameter
    {
        /// <summary>
        /// Pruefe checks values against RxFeld only when an allowed-value array contains this
        /// marker.
        /// </summary>
        public const string Feldliste = "#Feld";
        /// <summary>
        /// If an array contains this marker, Pruefe skips the value check for that parameter
        /// entirely, even when the array also lists other values.
        /// </summary>
        public const string Frei = "#Frei";
        /// <summary>
        /// These names are accepted wherever an array holds "#Liste". The comparison is exact and
        /// case-sensitive, so "iso-4217" is rejected.
        /// </summary>
        public static readonly string[] Codelisten =
        {
            "ISO-3166-1", "ISO-4217", "ISO-6523-ICD", "UNTDID-1001",
            "UNTDID-1153", "UNTDID-2005", "UNTDID-4451", "UNTDID-4461",
            "UNTDID-5189", "UNTDID-5305", "UNTDID-7143", "UNTDID-7161",
            "UNTDED-6313", "UNECE-Rec20", "CEF-EAS", "CEF-VATEX",
            "IANA-MIME", "XR-CVD", "XR-CVA", "XSD-boolean", "XSD-Aufzaehlung",
            "FX-codedb", "Referenztyp-916-50-130",
        };

        /// <summary>
        /// Only the keys are used, as the allowed values of the common parameter nicht_in; the
        /// display texts are not read by Pruefe.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> Szenariogruppen =
            new Dictionary<string, string>
            {
                ["XRechnung-Extension"] = "XRechnung Extension",
            };

        // Parameter, die jede Auflösung haben kann, unabhängig von der Strategie.
        private static readonly Dictionary<string, string[]> Gemeinsam =
            new Dictionary<string, string[]>
            {
                ["hinweis"] = A(Frei),
                ["pfad"] = A(Frei),
                ["vorstufe"] = A("true"),
                ["bei_betrag"] = A("bestaetigen"),
                ["nicht_in"] = Szenariogruppen.Keys.ToArray(),
                ["nur_wenn"] = A(
                    "Waehrung-gleich-BT-5", "ohne-CompanyID", "BT-72-vorhanden",
                    "gleiche-Werte", "nicht-AdditionalReferencedDocument", "Schreibweise",
                    "PriceAmount-gleich-BaseAmount-plus-Amount",
                    "BT-131-und-Nettopreis-unveraendert", "sicherer-Prolog",
                    "sichere-Kodierung", "Typcode-fehlt", "VAT-Kennung",
                    "kein-Geschaeftsfeld"),
                ["sonst"] = A("bestaetigen", "nachtragen", "nicht"),
                ["sonst_feld"] = A(Feldliste),
                ["sonst_typ"] = A("Text", "Datum", "Iban", "Email", "Code", "Zahl"),
                ["sonst_liste"] = A("#Liste"),
                ["auch_info"] = A("true"),
            };

        /// <summary>
        /// This is the allowed list for quelle in CodeNormalisieren and DatumUmformatieren;
        /// AttributSetzen has its own quelle list.
        /// </summary>
        private static readonly string[] Quellen = A("Test", "Codedb", "Schema");

        /// <summary>
        /// Welche Parameter welche Werte annehmen kann, je Strategie.
        /// Parameter, die nicht in der Karte der Strategie stehen, werden in
        /// den gemeinsamen Parametern nachgeschlagen. <c>#Feld</c> steht für
        /// eine Feldkennung (BT-/BG-), <c>#Liste</c> für eine der Codelisten,
        /// <c>#Frei</c> für jeden Wert.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, IReadOnlyDictionary<string, string[]>> JeStrategie =
            new Dictionary<string, IReadOnlyDictionary<string, string[]>>
            {
                ["KennungKorrigieren"] = new Dictionary<string, string[]>
                {
                    ["ziel"] = A("ErkanntesProfil", "XRechnung-3.0", "Peppol-BIS-3"),
                    ["abbildung"] = A("Schreibweise", "Kennungstabelle"),
                    ["wert"] = A(Frei),
                },

                ["CodeNormalisieren"] = new Dictionary<string, string[]>
                {
                    ["liste"] = A("#Liste"),
                    ["quelle"] = Quellen,
                    ["ziel"] = A(Frei),
                    ["wert"] = A(Frei),
                    ["abbildung"] = A(
                        "Laendernamen", "Einheitennamen", "Dateiendung-und-Inhalt",
                        "Wahrheitswerte", "Schreibweise", "Kennungstabelle"),
                },

                ["DatumUmformatieren"] = new Dictionary<string, string[]>
                {
                    ["format"] = A("102", "ISO"),
                    ["quelle"] = Quellen,
                },

                ["DezimalNormalisieren"] = new Dictionary<string, string[]>
                {
                    ["stellen"] = A("2"),
                    ["art"] = A("Betrag"),
                },

                ["ElementEntfernen"] = new Dictionary<string, string[]>
                {
                    ["art"] = A(
                        "leer", "unerlaubt", "doppelt", "widerspruch", "text", "doctype"),
                    ["bei_abweichung"] = A("zusammenfuehren", "auswahl", "nicht"),
                    ["wert_erhalten"] = A(
                        "Adresszeile", "Strasse-oder-Adresszeile", "BT-9", "BT-7-Kopf",
                        "BT-8-Kopf", "PersonName", "udt:Indicator"),
                    ["fest_feld"] = A("BT-23"),
                    ["fest_wert"] = A(Frei),
                    ["ziel"] = A("Fundstelle"),
                    ["bei_attribut"] = A("AttributEntfernen"),
                },

                ["AttributEntfernen"] = new Dictionary<string, string[]>
                {
                    ["attribut"] = A(Frei),
                    ["art"] = A("doppelt"),
                    ["bei_abweichung"] = A("nicht"),
                },

                ["AttributSetzen"] = new Dictionary<string, string[]>
                {
                    ["attribut"] = A(Frei),
                    ["quelle"] = A(
                        "Wert", "BT-5", "BT-5-oder-BT-6", "BT-130",
                        "Inhalt-oder-Dateiendung", "BT-122-und-mimeCode", "Zaehler", "Schema",
                        "Attribut-laut-Meldung", "Format-102"),
                    ["schemata"] = A("EM", "0088", "0160", "0204", "9930-DE", "EAS-USt-IdNr", "VA", "FC"),
                },

                ["Umsortieren"] = new Dictionary<string, string[]>
                {
                    ["falls_nicht_erlaubt"] = A("entfernen-wenn-leer-oder-gleich"),
                    ["falls_pflicht_fehlt"] = A("nachtragen-oder-nicht"),
                },

                ["SchemaFolgen"] = new Dictionary<string, string[]>
                {
                    ["art"] = A("Typ"),
                    ["ziel"] = A("Wert", "Attribut", "Listenwert", "Vereinigungstyp"),
                    ["trenner_mehrdeutig"] = A("nicht"),
                },

                ["WertAbleiten"] = new Dictionary<string, string[]>
                {
                    ["quelle"] = A("Positionsnummer", "Kartennummer-letzte-4"),
                },

                ["SkontoNormalisieren"] = new Dictionary<string, string[]>(),

                ["KodierungKorrigieren"] = new Dictionary<string, string[]>
                {
                    ["art"] = A("Deklaration-oder-Umkodieren"),
                },

                ["SummeNeuBerechnen"] = Rechnen(),
                ["SteuerNeuBerechnen"] = Rechnen(),

                ["Nachtragen"] = new Dictionary<string, string[]>
                {
                    ["typ"] = A("Text", "Datum", "Iban", "Email", "Code", "Zahl", "Element"),
                    ["merken"] = A("Absender", "Kunde", "Keine", "Fundstelle"),
                    ["merken_nur_wenn"] = A("ohne-Datum-und-Betrag"),
                    ["liste"] = A("#Liste"),
                    ["alternativ"] = A(Feldliste, "Zeitraum-entfernen"),
                    ["teile"] = A(Feldliste),
                    ["gruppe"] = A(Feldliste),
                    ["auch"] = A(Feldliste),
                    ["auch_alternativ"] = A(Feldliste),
                    ["schema"] = A(Feldliste),
                    ["einheit"] = A(Feldliste),
                    ["art"] = A("widerspruch"),
                    ["vorschlag"] = A(
                        "Waehrung-der-Betraege", "Laenderpraefix-BT-31",
                        "Laenderpraefix-BT-48", "Laendercode-voranstellen", "BT-154",
                        "BT-55", "BT-52", "BT-53", "Zahlungsart-58-bei-IBAN",
                        "Daten-tauschen", "Dateiname", "Menge-aus-Betrag-und-Preis",
                        "Umrechnung-BT-110", "IBAN-bereinigen", "Email-bereinigen",
                        "https-voranstellen", "erster-Wert", "BT-43-als-EM", "Rechnungsdatum"),
                },

                // Nichts vorzuschlagen.
                ["Keine"] = new Dictionary<string, string[]>(),
            };

        /// <summary>
        /// Builds a new map on each call, so both recalculation strategies get the same allowed
        /// values in separate dictionaries.
        /// </summary>
        private static Dictionary<string, string[]> Rechnen()
        {
            var d = new Dictionary<string, string[]>();
            d["formel"] = A(Frei);
            d["ziel"] = A(Frei);
            d["wert"] = A(Frei);
            d["kategorie"] = A("S", "Z", "E", "AE", "K", "G", "O", "L", "M");
            d["art"] = A("Vorzeichen", "widerspruch");
            d["quelle"] = A(
                "einzige-Kategorie-der-Positionen", "Satz-der-Aufschluesselung",
                "Kategorie-gleicher-Satz", "Satz-der-Positionen",
                "Summen-oder-Grundcode", "Elternposition",
                "Steuerangaben-der-Rechnung", "Basismenge-Auswahl");
            return d;
        }

        /// <summary>
        /// An unknown strategy yields a single message and ends the check, because there is no map
        /// to look parameters up in. An empty result means the entry passed. Being an iterator, it
        /// does nothing until enumerated.
        /// </summary>
        public static IEnumerable<string> Pruefe(Katalogeintrag e)
        {
            IReadOnlyDictionary<string, string[]> eigene;
            // The lookup is case-sensitive, since the dictionary uses the default string comparer.
            if (!JeStrategie.TryGetValue(e.Strategie, out eigene))
            {
                yield return "Strategie ohne Parameterliste";
                yield break;
            }

            foreach (var p in e.Parameter)
            {
                string[] f;
                // The strategy's own map is consulted first, so for a key present in both maps the
                // strategy's values apply.
                var markiert = eigene.TryGetValue(p.Key, out f)
                    ? f
                    : Gemeinsam.TryGetValue(p.Key, out f) ? f : null;
                // A key found in neither map is reported once and its value is not checked.
                if (markiert == null)
                {
                    yield return "unbekannter Parameter " + p.Key;
                    continue;
                }

                // This happens before splitting, so with #Frei any text passes, commas included.
                if (markiert.Contains(Frei)) continue;
                // A value may list several alternatives separated by commas, each trimmed and
                // checked on its own. For KennungKorrigieren, ziel="XRechnung-3.0, Peppol" yields
                // "ziel=Peppol nicht erlaubt". An empty value gives one empty element and so one
                // message.
                foreach (var wert in p.Value.Split(','))
                {
                    var w = wert.Trim();
                    // A value passes if it is listed literally, or if it is a field identifier
                    // where #Feld is present, or a code list name where #Liste is present.
                    if (!markiert.Contains(w)
                        && !(markiert.Contains(Feldliste) && RxFeld.IsMatch(w))
                        && !(markiert.Contains("#Liste") && Codelisten.Contains(w)))
                        yield return p.Key + "=" + w + " nicht erlaubt";
                }
            }

            // Wer „nachtragen" sagt, muss auch sagen, was.
            if (e.Parameterwert("sonst") == "nachtragen"
                && (e.Parameterwert("sonst_feld") == null || e.Parameterwert("sonst_typ") == null))
                yield return "sonst=nachtragen ohne sonst_feld und sonst_typ";
            // Any sonst value, not only nachtragen, needs nur_wenn beside it. An entry with
            // sonst=nachtragen and none of sonst_feld, sonst_typ or nur_wenn therefore yields two
            // messages.
            if (e.Parameterwert("sonst") != null && e.Parameterwert("nur_wenn") == null)
                yield return "sonst ohne nur_wenn";
        }

        /// <summary>
        /// Case-sensitive; "BT-48", "BG-4" and "BT-X-12" match, while "bt-48" and "BT-7-Kopf" do
        /// not, so the latter passes only where it is listed literally.
        /// </summary>
        private static readonly Regex RxFeld = new Regex(
            @"^(BT|BG)-[A-Z]*-?[0-9]+(-[0-9]+)?$", RegexOptions.CultureInvariant);

        /// <summary>
        /// Returns the params array itself, so each call site gets its own new array built from the
        /// listed arguments.
        /// </summary>
        private static string[] A(params string[] werte) { return werte; }
    }
}
