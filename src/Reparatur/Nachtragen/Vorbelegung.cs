using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Talrolor.ERechnung.Kern;

namespace Talrolor.ERechnung.Reparatur.Nachtragen
{
    /// <summary>
    /// Vorbelegt nachgefragte Felder aus der Rechnung. Nur wo der Wert
    /// sicher ableitbar ist; sonst bleibt das Feld leer.
    /// </summary>
    public static class Vorbelegung
    {
        /// <summary>
        /// Der Wert zu einem BT, wie ihn die Rechnung schon zeigt — oder <c>null</c>.
        /// </summary>
        public static string Wert(XmlKarte karte, string bt, KartenElement anker, bool ubl, string code = null)
        {
            string pfad = BtPfade.Pfad(bt, ubl, code);
            if (pfad == null) return null;
            // For a UBL document whose root is CreditNote, the path is converted through
            // BtPfade.FuerGutschrift before reading.
            if (ubl && karte.Wurzel.Lokal == "CreditNote") pfad = BtPfade.FuerGutschrift(pfad);
            string gefunden = Eintragen.Lies(karte, pfad, anker, ubl, code);
            if (!string.IsNullOrWhiteSpace(gefunden)) return gefunden;
            return null;
        }

        /// <summary>Der vorbelegte Wert zu einer Art — oder <c>null</c>, wenn sich nichts ableiten lässt.</summary>
        public static string Berechne(string art, XmlKarte karte, string bt, KartenElement anker, bool ubl, string aktuell)
        {
            // A null rule name is treated as "" and falls through to the default.
            switch (art ?? "")
            {
                case "Waehrung-der-Betraege":
                    // Die erste dreistellige currencyID in der Datei.
                    return karte.Elemente
                        .Select(e => e.Attribut("currencyID", ""))
                        .Where(a => a != null)
                        .Select(a => XmlZeichen.Entschluessele(karte.Inhalt(a), true).Trim())
                        .Where(w => w.Length == 3)
                        .FirstOrDefault();
                case "Laenderpraefix-BT-31":
                    // Das Länderpräfix (erste zwei Buchstaben).
                    return Praefix(Wert(karte, "BT-31", anker, ubl));
                case "Laenderpraefix-BT-48":
                    return Praefix(Wert(karte, "BT-48", anker, ubl));
                case "Laendercode-voranstellen":
                    // Applies only when a current value exists and lacks a two-letter prefix. The
                    // country comes from BT-55 for BT-48, BT-69 for BT-63 and BT-40 otherwise, so
                    // "123 456" with "DE" gives "DE123456".
                    if (aktuell == null || Praefix(aktuell) != null) return null;
                    string andererBt = bt == "BT-48" ? "BT-55" : (bt == "BT-63" ? "BT-69" : "BT-40");
                    var laendercode = Wert(karte, andererBt, anker, ubl);
                    return laendercode == null ? null : laendercode + aktuell.Replace(" ", "");
                case "BT-154":
                    return Wert(karte, "BT-154", anker, ubl);
                case "BT-55":
                    return Wert(karte, "BT-55", anker, ubl);
                case "BT-52":
                    return Wert(karte, "BT-52", anker, ubl);
                case "BT-53":
                    return Wert(karte, "BT-53", anker, ubl);
                case "BT-43-als-EM":
                    return Wert(karte, "BT-43", anker, ubl);
                case "Rechnungsdatum":
                    var d = Wert(karte, "BT-2", anker, ubl);
                    if (d == null) return null;
                    // Eight digits in yyyyMMdd form are rewritten as yyyy-MM-dd. Other forms pass
                    // unchanged and are then normalised, or become null, through Eingabepruefung.
                    var iso = d.Length == 8 && d.All(char.IsDigit) ? d.Substring(0, 4) + "-" + d.Substring(4, 2) + "-" + d.Substring(6, 2) : d;
                    return Eingabepruefung.Datum(iso).Wert;
                case "Daten-tauschen":
                    // BT-134 and BT-135 map to each other, BT-74 maps to BT-73, and anything else
                    // maps to BT-74.
                    string andererKnoten = bt == "BT-135" ? "BT-134" : (bt == "BT-134" ? "BT-135" : (bt == "BT-74" ? "BT-73" : "BT-74"));
                    var gegenwert = Wert(karte, andererKnoten, anker, ubl);
                    if (gegenwert == null) return null;
                    return Eingabepruefung.Datum(gegenwert).Wert;
                case "Zahlungsart-58-bei-IBAN":
                    // „SEPA-Überweisung“, wenn eine IBAN (BT-84) angegeben ist.
                    return Wert(karte, "BT-84", anker, ubl) == null ? null : "58";
                case "Dateiname":
                    if (anker == null) return null;
                    // Takes the first non-empty filename attribute below the anchor.
                    return anker.Nachfahren()
                        .Select(e => e.Attribut("filename", ""))
                        .Where(a => a != null)
                        .Select(a => XmlZeichen.Entschluessele(karte.Inhalt(a), true).Trim())
                        .Where(w => w.Length > 0)
                        .FirstOrDefault();
                case "Menge-aus-Betrag-und-Preis":
                    return Menge(karte, anker, ubl);
                case "IBAN-bereinigen":
                    // Die IBAN ohne Leerzeichen, in Großbuchstaben.
                    if (aktuell == null) return null;
                    // " de89 3704 " gives "DE893704".
                    return new string(aktuell.Where(c => !char.IsWhiteSpace(c)).ToArray()).ToUpperInvariant();
                case "Email-bereinigen":
                    // Die Adresse, wie die Prüfung sie bereinigt.
                    return aktuell == null ? null : Eingabepruefung.Email(aktuell).Wert;
                case "https-voranstellen":
                    return HttpsVoranstellen(aktuell);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Matches dot-separated labels whose last label, group 2, has 2–24 letters and is followed
        /// by the end of the text or by :, /, ? or #.
        /// </summary>
        private static readonly Regex RxWebadresse = new Regex(@"^[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)*\.([A-Za-z]{2,24})([:/?#]|$)", RegexOptions.CultureInvariant);

        /// <summary>Einer mit Punkt, aber ohne Schema geschriebenen Adresse <c>https://</c> voranstellen — nicht, wenn sie auf eine Dateiendung ausgeht.</summary>
        internal static string HttpsVoranstellen(string aktuell)
        {
            if (aktuell == null) return null;
            string t = aktuell.Trim();
            // Text that already starts with http, in any case, gives null, so the current value
            // stays as it is.
            if (t.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return null;
            var m = RxWebadresse.Match(t);
            if (!m.Success || Dateiendungen.Contains(m.Groups[2].Value.ToLowerInvariant())) return null;
            return "https://" + t;
        }

        /// <summary>Dateiendungen, die nicht als Adressbereich gelten.</summary>
        private static readonly string[] Dateiendungen =
            { "pdf", "png", "jpg", "jpeg", "gif", "tif", "tiff", "bmp", "xml", "csv", "txt", "xls", "xlsx", "doc", "docx", "odt", "ods", "zip", "htm", "html" };

        /// <summary>Das Länderpräfix: die ersten zwei Buchstaben von z. B. „DE123456789“ → „DE“.</summary>
        private static string Praefix(string ustId)
        {
            if (ustId == null) return null;
            var t = ustId.Trim();
            // Both of the first two characters must be letters, so "de12" gives "DE" and "1234"
            // gives null.
            if (t.Length < 2 || !char.IsLetter(t[0]) || !char.IsLetter(t[1])) return null;
            return t.Substring(0, 2).ToUpperInvariant();
        }

        /// <summary>Die Menge der Position als Zahl — nur wo sie sich sicher aus dem Nettobetrag der Position und dem Nettopreis ableiten lässt.</summary>
        private static string Menge(XmlKarte karte, KartenElement anker, bool ubl)
        {
            string nettoBetrag = ubl
                ? Lies(karte, anker, "cac:InvoiceLine!/cbc:LineExtensionAmount", ubl)
                : Lies(karte, anker, "rsm:SupplyChainTradeTransaction/ram:IncludedSupplyChainTradeLineItem!/ram:SpecifiedLineTradeSettlement/ram:SpecifiedTradeSettlementLineMonetarySummation/ram:LineTotalAmount", ubl);
            string basisPreis = ubl
                ? Lies(karte, anker, "cac:InvoiceLine!/cac:Price/cbc:PriceAmount", ubl)
                : Lies(karte, anker, "rsm:SupplyChainTradeTransaction/ram:IncludedSupplyChainTradeLineItem!/ram:SpecifiedLineTradeAgreement/ram:NetPriceProductTradePrice/ram:ChargeAmount", ubl);
            string basisAnzahl = ubl
                ? Lies(karte, anker, "cac:InvoiceLine!/cac:Price/cbc:BaseQuantity", ubl)
                : Lies(karte, anker, "rsm:SupplyChainTradeTransaction/ram:IncludedSupplyChainTradeLineItem!/ram:SpecifiedLineTradeAgreement/ram:NetPriceProductTradePrice/ram:BasisQuantity", ubl);

            // A missing or unreadable amount or price, or a zero price, gives no default.
            if (!Dez(nettoBetrag, out decimal netto) || !Dez(basisPreis, out decimal basis) || basis == 0m) return null;
            // A missing or zero base quantity counts as 1.
            decimal anzahl = (Dez(basisAnzahl, out decimal a) && a != 0m) ? a : 1m;
            decimal menge = netto / basis * anzahl;
            // Only quantities with at most four decimals are offered. 30 / 12 × 2 = 5 gives "5",
            // while 100 / 7.5 = 13.333… is rejected.
            if (decimal.Round(menge, 4) != menge) return null;
            return menge.ToString("0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Applies the same credit note path conversion as Wert, without an entry code.
        /// </summary>
        private static string Lies(XmlKarte karte, KartenElement anker, string pfad, bool ubl) => Eintragen.Lies(karte, ubl && karte.Wurzel.Lokal == "CreditNote" ? BtPfade.FuerGutschrift(pfad) : pfad, anker, ubl, null);

        private static bool Dez(string s, out decimal d)
        {
            d = 0;
            // Parses with the invariant culture, so the dot is the decimal separator.
            return s != null && decimal.TryParse(s.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out d);
        }
    }
}
