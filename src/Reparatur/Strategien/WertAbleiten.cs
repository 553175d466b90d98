using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Kern.Xsd;

namespace Talrolor.ERechnung.Reparatur.Strategien
{
    // ================================================================================================================
    //  WertAbleiten — einen fehlenden Wert aus dem Dokument selbst ableiten
    //
    //  Positionsnummer: die Stelle der Positionszeile unter ihren gleichnamigen Geschwisterelementen; ist diese Nummer
    //  schon vergeben, die naechste freie Zahl.
    //
    //  Kartennummer kuerzen: die Nummer der Zahlungskarte auf ihre letzten vier Ziffern.
    // ================================================================================================================
    [Strategiefamilie("WertAbleiten")]
    public sealed class WertAbleiten : IStrategie
    {
        private const string UblCbcUrn = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
        private const string RamUrn = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";

        // Die Elemente, die eine Positionszeile bilden (UBL Rechnung, UBL Gutschrift, CII).
        private static readonly string[] Zeilen = { "InvoiceLine", "CreditNoteLine", "IncludedSupplyChainTradeLineItem" };

        public Vorschlag Plane(Kontext kx, Befund befund, Katalogeintrag eintrag)
        {
            if (kx.Karte == null) return null;
            var ziel = kx.ElementVon(befund);
            if (ziel == null) return null;
            switch (eintrag.Parameterwert("quelle"))
            {
                case "Positionsnummer":
                    return Positionsnummer(kx, befund, eintrag, ziel);
                case "Kartennummer-letzte-4":
                    return Kartennummer(kx.Karte, befund, eintrag, ziel);
                default:
                    return null;
            }
        }

        // ---------------------------------------------- Positionsnummer ----------------------------------------------
        private static Vorschlag Positionsnummer(Kontext kx, Befund befund, Katalogeintrag eintrag, KartenElement e)
        {
            var k = kx.Karte;
            // Bis zur Positionszeile steigen — der Befund zeigt oft auf ein Element innerhalb der Zeile.
            var zeile = e;
            while (zeile != null && !Zeilen.Contains(zeile.Lokal)) zeile = zeile.Eltern;
            // A line without a parent has no siblings to count, so no proposal is made.
            if (zeile == null || zeile.Eltern == null) return null;

            var ubl = Hilfe.IstUbl(k);
            var alle = zeile.Eltern.Kinder.Where(x => x.Lokal == zeile.Lokal).ToList();
            // Only non-empty trimmed IDs count as taken; comparison is ordinal, so "01" does not
            // block "1".
            var vergeben = new HashSet<string>(alle.Select(z => IdVon(k, z, ubl)).Where(x => x != null && x.Length > 0), StringComparer.Ordinal);
            // The proposed number is the line's 1-based position among same-named siblings, e.g.
            // third InvoiceLine gives "3".
            var nummer = (alle.IndexOf(zeile) + 1).ToString(CultureInfo.InvariantCulture);
            // On a clash the next number is one above the highest numeric ID in use; non-numeric
            // IDs count as 0, so IDs "1","A","5" with position 1 taken give "6".
            if (vergeben.Contains(nummer))                              // doppelt besetzt: eine freie Zahl nehmen
                nummer = (vergeben.Select(v => { int n; return int.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out n) ? n : 0; })
                                   .DefaultIfEmpty(0).Max() + 1).ToString(CultureInfo.InvariantCulture);

            if (ubl)
            {
                // Die Kennung steht als `cbc:ID` direkt im Positionselement.
                var daNr = Hilfe.Kind(zeile, "ID");
                if (daNr != null)
                {
                    // An ID that already carries a value is left alone even if it duplicates
                    // another line's number.
                    if (Hilfe.Getrimmt(k, daNr).Length > 0) return null;    // ein vorhandener Wert bleibt unangetastet
                    return Vorschlag.Aus(befund, eintrag, "Positionsnummer " + nummer + " eingetragen.",
                        new[] { Eingriff.WertSetzen(daNr.Knotenpfad, nummer, "Positionsnummer setzen") },
                        null, nummer, daNr.Knotenpfad);
                }
            }
            else
            {
                var ids = Hilfe.Pfad(zeile, "AssociatedDocumentLineDocument", "LineID");
                if (ids != null)
                {
                    if (Hilfe.Getrimmt(k, ids).Length > 0) return null;
                    return Vorschlag.Aus(befund, eintrag, "Positionsnummer " + nummer + " eingetragen.",
                        new[] { Eingriff.WertSetzen(ids.Knotenpfad, nummer, "Positionsnummer setzen") },
                        null, nummer, ids.Knotenpfad);
                }
            }

            // Inserting a new element needs the schema positions; without them only an existing
            // empty element can be filled.
            if (kx.Positionen == null) return null;
            // Das fehlende Element einfuegen: in UBL `cbc:ID` in die Zeile, in CII `ram:LineID` in ein vorhandenes
            // `AssociatedDocumentLineDocument`, sonst dieses samt `LineID` in die Zeile.
            KartenElement ziel = zeile;
            NeuesElement neu;
            if (ubl)
                neu = new NeuesElement(new XmlQualifiedName("ID", UblCbcUrn), nummer);
            else
            {
                // An existing AssociatedDocumentLineDocument receives just a LineID; otherwise the
                // whole wrapper is inserted with LineID inside.
                var zl = Hilfe.Kind(zeile, "AssociatedDocumentLineDocument");
                if (zl != null)
                {
                    ziel = zl;
                    neu = new NeuesElement(new XmlQualifiedName("LineID", RamUrn), nummer);
                }
                else
                    neu = new NeuesElement(new XmlQualifiedName("AssociatedDocumentLineDocument", RamUrn), null)
                        .MitKind(new NeuesElement(new XmlQualifiedName("LineID", RamUrn), nummer));
            }
            // The insertion is offered only where the schema allows the new element under the
            // chosen parent.
            if (!kx.Positionen.Index(ziel, neu.Name).HasValue) return null;   // keine zulaessige Stelle im Schema
            return Vorschlag.Aus(befund, eintrag, "Positionsnummer " + nummer + " eingetragen.",
                new[] { Eingriff.ElementEinfuegen(ziel.Knotenpfad, neu, kx.Positionen, "Positionsnummer einfügen") },
                null, nummer, ziel.Knotenpfad);
        }

        // Die Nummer eines Positionszeilenelements, oder null, wenn es keine traegt.
        private static string IdVon(XmlKarte k, KartenElement zeile, bool ubl)
        {
            var d = ubl
                ? Hilfe.Kind(zeile, "ID")
                : Hilfe.Pfad(zeile, "AssociatedDocumentLineDocument", "LineID");
            return d == null ? null : Hilfe.Getrimmt(k, d);
        }

        // ------------------------------------------------ Kartennummer -----------------------------------------------
        private static Vorschlag Kartennummer(XmlKarte k, Befund befund, Katalogeintrag eintrag, KartenElement e)
        {
            // The card number is either the target itself (PrimaryAccountNumberID, or ID under
            // ApplicableTradeSettlementFinancialCard) or the first such descendant.
            var zahl = e.Lokal == "PrimaryAccountNumberID"
                ? e
                : (e.Lokal == "ID" && e.Eltern?.Lokal == "ApplicableTradeSettlementFinancialCard" ? e : null)
                  ?? e.Nachfahren().FirstOrDefault(x => x.Lokal == "PrimaryAccountNumberID"
                                                     || (x.Lokal == "ID" && x.Eltern?.Lokal == "ApplicableTradeSettlementFinancialCard"));
            if (zahl == null) return null;
            var wert = Hilfe.Wert(k, zahl);
            // All non-digits are dropped before cutting, so "1234 5678 9012 3456" becomes "3456".
            var ziffern = new string(wert.Where(char.IsDigit).ToArray());
            // Fewer than four digits cannot be shortened, so nothing is proposed.
            if (ziffern.Length < 4) return null;
            var kurz = ziffern.Substring(ziffern.Length - 4);
            // A value that is already exactly four digits needs no change.
            if (kurz == wert) return null;
            return Vorschlag.Aus(befund, eintrag, "Kartennummer auf die letzten vier Ziffern gekürzt.",
                new[] { Eingriff.WertSetzen(zahl.Knotenpfad, kurz, "Kartennummer kürzen") },
                "…" + kurz, kurz, zahl.Knotenpfad);
        }
    }

    // =====================================================================================================DATUM & ZAHLEN
    //
    //  Gemeinsame Handgriffe: Datum und Dezimalzahl eindeutig lesen, Wahrheitswerte, die GS1-Pruefziffer (Modulo 10,
    //  Gewichte 3-1-3 von rechts), Leitweg-ID, USt-IdNr und Steuernummer.

    /// <summary>Eindeutige Werteigenschaften. Mehrdeutige Eingaben ergeben null bzw. false.</summary>
    public static class Werte
    {
        private static readonly string[] Datumsformen =
        {
            "yyyy-MM-dd", "yyyyMMdd", "dd.MM.yyyy", "d.M.yyyy", "yyyy/MM/dd", "yyyy.MM.dd", "yyyy-M-d",
            "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm", "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-dd HH:mm", "dd.MM.yyyy HH:mm:ss", "dd.MM.yyyy HH:mm", "yyyyMMddHHmmss", "yyyyMMddHHmm",
        };
        private static readonly Regex RxZone = new Regex("(Z|[+-]\\d{2}:\\d{2})$", RegexOptions.CultureInvariant);
        private static readonly Regex RxZahl = new Regex("^[+-]?(\\d+([.,]\\d+)?|[.,]\\d+)$", RegexOptions.CultureInvariant);
        private static readonly Regex RxTausenderPunkt = new Regex("^[+-]?\\d{1,3}(\\.\\d{3})+(,\\d+)?$", RegexOptions.CultureInvariant);
        private static readonly Regex RxTausenderKomma = new Regex("^[+-]?\\d{1,3}(,\\d{3})+(\\.\\d+)?$", RegexOptions.CultureInvariant);
        private static readonly Regex RxEmail = new Regex("^[^@\\s<>()\\[\\],;:\"]+@[A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?(\\.[A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?)*\\.[A-Za-z]{2,}$",
            RegexOptions.CultureInvariant);
        // Leitweg-ID: <Grobadressat>[-<Feinadressat>]-<zwei Pruefziffern>.
        private static readonly Regex RxLeitweg = new Regex("^([0-9]{2,12})(-([0-9A-Za-z]{1,30}))?-([0-9]{2})$", RegexOptions.CultureInvariant);
        // Deutsche USt-IdNr: DE und neun Ziffern.
        private static readonly Regex RxUstDe = new Regex("^DE[0-9]{9}$", RegexOptions.CultureInvariant);
        // USt-IdNr allgemein: Laenderkennung und 2 bis 13 Stellen, ohne Laenge je Land.
        private static readonly Regex RxUst = new Regex("^(AT|BE|BG|CY|CZ|DE|DK|EE|EL|ES|FI|FR|HR|HU|IE|IT|LT|LU|LV|MT|NL|PL|" +
            "P" + "T|RO|SE|SI|SK|XI|GB|CH|NO)[0-9A-Z]{2,13}$", RegexOptions.CultureInvariant);
        // Steuernummer: Ziffernbloecke mit oder ohne Schraegstriche, oder 10 bis 13 Ziffern am Stueck.
        private static readonly Regex RxSteuernummer = new Regex("^[0-9]{2,3}/?[0-9]{3,4}/?[0-9]{4,5}$|^[0-9]{10,13}$", RegexOptions.CultureInvariant);

        /// <summary>Ein Kalenderdatum — ein Zonenzusatz wird abgeschnitten, eine Uhrzeit verworfen
        /// (<c>DateTime.Date</c>).</summary>
        public static DateTime? Datum(string text)
        {
            var t = text.Trim();
            // A trailing "Z" or "+hh:mm" offset is stripped before parsing, so "2024-03-01+01:00"
            // reads as that calendar day without shifting by the offset.
            t = RxZone.Replace(t, "");
            DateTime d;
            // Only the listed exact forms are accepted; anything else yields null rather than a
            // culture-dependent guess.
            return DateTime.TryParseExact(t, Datumsformen, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out d) ? d.Date : (DateTime?)null;
        }

        public static string Iso(DateTime d) { return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
        public static string Format102(DateTime d) { return d.ToString("yyyyMMdd", CultureInfo.InvariantCulture); }

        /// <summary>Eine Dezimalzahl in Punkt-Schreibweise; mehrdeutig geschriebene (ein Komma mit genau drei
        /// Nachstellen) ergeben null.</summary>
        public static string Dezimal(string text)
        {
            var t = Regex.Replace(text, "[\\s\u00A0\u202F]", "");
            if (t.Length == 0) return null;
            string wert = null;
            // Dot as thousands separator needs a decimal comma to be unambiguous: "1.234,5"
            // becomes "1234.5", while "1.234" falls through to the plain-number test.
            if (RxTausenderPunkt.IsMatch(t) && t.Contains(",")) wert = t.Replace(".", "").Replace(',', '.');
            else if (RxTausenderKomma.IsMatch(t) && t.Contains(".")) wert = t.Replace(",", "");
            else if (RxZahl.IsMatch(t))
            {
                var komma = t.IndexOf(',');
                // A single comma followed by exactly three digits could be either separator, so
                // "1,234" gives null while "1,23" gives "1.23".
                if (komma >= 0) { if (t.Length - komma - 1 == 3) return null; /* Tausendertrenner oder Dezimalkomma */ wert = t.Replace(',', '.'); }
                else wert = t;
            }
            if (wert == null) return null;
            // A leading "+" is dropped and a bare leading point gets a zero, so "+.5" becomes
            // "0.5" and "-.5" becomes "-0.5".
            if (wert.StartsWith("+", StringComparison.Ordinal)) wert = wert.Substring(1);
            if (wert.StartsWith(".", StringComparison.Ordinal)) wert = "0" + wert;
            else if (wert.StartsWith("-.", StringComparison.Ordinal)) wert = "-0" + wert.Substring(1);
            return wert;
        }

        /// <summary>Die Dezimalzahl, kaufmaennisch auf N Stellen gerundet.</summary>
        public static string Gerundet(string text, int stellen)
        {
            var d = Dezimal(text);
            decimal n;
            if (d == null || !decimal.TryParse(d, NumberStyles.Number, CultureInfo.InvariantCulture, out n)) return null;
            // Halves round away from zero and the result always has exactly the requested number
            // of places, e.g. 2.345 at 2 places gives "2.35".
            return Math.Round(n, stellen, MidpointRounding.AwayFromZero).ToString("F" + stellen.ToString(), CultureInfo.InvariantCulture);
        }

        public static string Wahrheitswert(string text)
        {
            switch (text.Trim().ToLowerInvariant())
            {
                // Matching is case-insensitive after trimming; unknown words give null rather than
                // a default.
                case "true": case "wahr": case "ja": case "yes": case "1": case "j": case "y": return "true";
                case "false": case "nein": case "no": case "falsch": case "0": case "n": return "false";
                default: return null;
            }
        }

        public static bool IstEmail(string s) { return RxEmail.IsMatch(s.Trim()); }

        /// <summary>Die GS1-Pruefziffer (letzte Ziffer): von rechts, Gewichte 3, 1, 3, … Fuer 8/12/13/14-stellige Numerikwerte.</summary>
        public static bool Gs1Gueltig(string s)
        {
            s = s.Trim();
            // Only GS1 lengths 8, 12, 13 and 14 are checked; other lengths are rejected before any
            // digit work.
            if (!(s.Length == 8 || s.Length == 12 || s.Length == 13 || s.Length == 14)) return false;
            if (!s.All(c => c >= '0' && c <= '9')) return false;
            var summe = 0;
            // Weights start at 3 on the digit just left of the check digit and alternate 3,1,3
            // towards the left.
            int index = s.Length - 2, gewicht = 3;                    // links der Pruefziffer beginnend
            while (index >= 0)
            {
                summe += (s[index] - '0') * gewicht;
                index--;
                gewicht = gewicht == 3 ? 1 : 3;
            }
            // The check digit brings the sum up to the next multiple of ten; a sum of 40 gives 0,
            // a sum of 37 gives 3.
            var pruef = (10 - summe % 10) % 10;
            return pruef == s[s.Length - 1] - '0';
        }

        public static bool IstGln(string s) { return s.Trim().Length == 13 && Gs1Gueltig(s.Trim()); }

        /// <summary>Leitweg-ID: Aufbau <c>[0-9]{2,12}(-[0-9A-Za-z]{1,30})?-[0-9]{2}</c>, die letzten zwei Ziffern als
        /// Pruefziffern nach Mod 97-10: Buchstaben werden zu Zahlen (A=10…Z=35), die Pruefziffern angehaengt, der Rest
        /// modulo 97 muss 1 sein.</summary>
        public static bool IstLeitwegId(string s)
        {
            var m = RxLeitweg.Match(s.Trim());
            if (!m.Success) return false;
            // The coarse and fine parts are joined without the hyphen; the fine part may be empty.
            var stamm = (m.Groups[1].Value + m.Groups[3].Value).ToUpperInvariant();
            var ziffern = new StringBuilder();
            foreach (var ch in stamm)
                ziffern.Append(ch >= 'A' && ch <= 'Z' ? (ch - 'A' + 10).ToString(CultureInfo.InvariantCulture) : ch.ToString());
            ziffern.Append(m.Groups[4].Value);
            var rest = 0;
            // Reducing modulo 97 one digit at a time avoids building a number too large for int.
            foreach (var ch in ziffern.ToString()) rest = (rest * 10 + (ch - '0')) % 97;
            return rest == 1;
        }

        /// <summary>Deutsche USt-IdNr: <c>DE</c> + neun Ziffern. Leerraum wird vorher entfernt.</summary>
        public static bool IstDeutscheUstId(string s) { return RxUstDe.IsMatch(Regex.Replace(s, "\\s", "")); }

        /// <summary>USt-IdNr: Laenderkennung plus 2–13 Stellen; die Pruefziffer je Land wird nicht geprueft.</summary>
        public static bool IstUstId(string s) { return RxUst.IsMatch(Regex.Replace(s, "\\s", "")); }

        /// <summary>Steuernummer: Ziffernbloecke mit oder ohne Schraegstriche, oder 10 bis 13 Ziffern am Stueck.
        /// Leerraum wird vorher entfernt.</summary>
        public static bool IstSteuernummer(string s) { return RxSteuernummer.IsMatch(Regex.Replace(s, "\\s", "")); }
    }
}
