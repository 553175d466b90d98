/*
 * Builds the display data for one invoice card from parsed invoice data, a set of found rule codes
 * and the profile name. Bauen is the entry point: it works out from the codes and the profile
 * which items are required, collects the summary rows itself, and hands parties, delivery address,
 * tax rows, payment and notes to the helper methods. Throughout, a required but absent item
 * becomes a row or part with a null value, while an absent optional item gets no row at all. Text
 * taken from the data goes through Kartenformat.Sauber, and amounts and dates through the other
 * Kartenformat methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Kern.Hilfen;
using Talrolor.ERechnung.Texte;

namespace Talrolor.ERechnung.Programm;

/// <summary>Steuert, was von den geprüften Angaben auf der Karte erscheint.</summary>
///
/// <remarks>
/// Ein Land, das nicht geprüft wird, erscheint nicht leer, sondern gar nicht.
/// </remarks>
static class Kartenbau
{
    /// <summary>Der Hinweis, wenn die Angaben aus einem PDF stammen.</summary>
    public const string HinweisPdf =
        "Maßgeblich sind diese Daten aus der XML, nicht das sichtbare PDF. " +
        "Vergleiche beides: Weichen sie ab, gilt die XML.";

    /// <summary>Höchstens so viele Bemerkungen; der Rest als ein Satz dazu.</summary>
    public const int MaxBemerkungen = 5;

    /// <summary>Wie breit eine Bemerkung in der Karte wird, ehe sie gekürzt wird.</summary>
    public const int BemerkungBreite = 600;

    /// <summary>Steht statt der Lieferanschrift, wenn sie der Käuferanschrift gleicht.</summary>
    public const string WieKaeufer = "wie Käuferanschrift";

    /// <summary>Steht für eine Lieferanschrift ohne Namen.</summary>
    public const string OhneName = "(ohne Namen)";

    /// <summary>
    /// Maps document type codes to German names; unknown codes are shown as "Rechnungsart" plus the
    /// raw code, and 380 is never shown because Bauen skips it.
    /// </summary>
    static readonly Dictionary<string, string> Arten = new Dictionary<string, string> {
        { "380", "Rechnung" },
        { "381", "Gutschrift" },
        { "384", "Korrekturrechnung" },
        { "389", "Gutschrift (Selbstfakturierung)" },
        { "326", "Teilrechnung" },
        { "875", "Teilrechnung (Bau)" },
        { "876", "Teilschlussrechnung" },
        { "877", "Schlussrechnung" },
        { "386", "Vorauszahlungsrechnung" },
        { "383", "Belastungsanzeige" },
        { "261", "Selbstfakturierte Gutschrift" },
        { "393", "Factoring-Rechnung" },
        { "751", "Rechnungsinformation für Buchhaltung" }
    };

    /// <summary>
    /// Maps payment means codes to German names; any code not listed is shown as "Code" plus the
    /// raw value.
    /// </summary>
    static readonly Dictionary<string, string> Zahlarten = new Dictionary<string, string> {
        { "1", "nicht angegeben" },
        { "10", "Bar" },
        { "20", "Scheck" },
        { "30", "Überweisung" },
        { "31", "Belastung (Debit Transfer)" },
        { "42", "Zahlung auf Bankkonto" },
        { "48", "Kartenzahlung" },
        { "49", "Lastschrift" },
        { "54", "Kreditkarte" },
        { "55", "Debitkarte" },
        { "57", "wie vereinbart" },
        { "58", "SEPA-Überweisung" },
        { "59", "SEPA-Lastschrift" },
        { "68", "Online-Zahlungsdienst" },
        { "97", "Verrechnung" },
        { "ZZZ", "sonstige" }
    };

    /// <summary>
    /// Maps tax category codes to German names; S is listed but never looked up, because Steuern
    /// leaves that category out of the label.
    /// </summary>
    static readonly Dictionary<string, string> Steuerarten = new Dictionary<string, string> {
        { "S", "steuerpflichtig" },
        { "Z", "Nullsatz" },
        { "E", "steuerfrei" },
        { "AE", "Reverse Charge" },
        { "K", "innergemeinschaftliche Lieferung" },
        { "G", "Ausfuhr" },
        { "O", "nicht steuerbar" },
        { "L", "IGIC" },
        { "M", "IPSI" }
    };

    /// <summary>Welche Profile die Details mitbringen.</summary>
    static readonly HashSet<string> MitDetails = new HashSet<string> {
        "xrechnung", "xrechnung-alt", "en16931",
        "basic", "extended", "peppol"
    };

    /// <summary>Aus den Rechnungsdaten und den Funden die fertigen Angaben bauen.</summary>
    public static Rechnungsangaben Bauen(Rechnungsdaten d, IEnumerable<string> codes, string? profil, bool ausPdf)
    {
        // Ordinal comparison, so a code only counts when it matches exactly, including case.
        var fund = new HashSet<string>(codes, StringComparer.Ordinal);
        // True when at least one of the given codes was found.
        bool Hat(params string[] x) => x.Any(fund.Contains);

        // Minimum und Basic WL tragen verbindlich gar keine Positionen — die Liste
        // bliebe also leer. Sie darf nicht als „keine" auf die Karte.
        bool basiclos = profil == "minimum" || profil == "basicwl";
        // A null profile never counts as bringing details, so only the found codes can then make
        // goods or VAT required.
        bool details = profil != null && MitDetails.Contains(profil);
        // Goods rows are required when BR-16 was found or the profile brings details, but never
        // for minimum or basicwl.
        bool warenPflicht = !basiclos && (Hat("BR-16") || details);
        bool ustPflicht = !basiclos && (Hat("BR-CO-18") || details);

        string? w = d.Waehrung;
        var zeilen = new List<Kartenzeile>();

        // The plain invoice type 380 and a missing type both produce no "Art" row.
        if (d.Typ != null && d.Typ != "380")
        {
            bool bekannt = Arten.TryGetValue(d.Typ, out var a);
            // Unknown codes are prefixed, so a code not in Arten shows as "Rechnungsart" followed
            // by the code.
            zeilen.Add(new Kartenzeile("Art", Kartenformat.Sauber(bekannt ? a! : "Rechnungsart " + d.Typ)));
        }

        zeilen.Add(new Kartenzeile("Nummer", Wert(d.Nummer)));
        // A missing invoice date still produces the row, with a null value.
        zeilen.Add(new Kartenzeile("Datum", d.Rechnungsdatum == null ? null : Kartenformat.Datum(d.Rechnungsdatum)));

        if (d.Faelligkeit != null)
            zeilen.Add(new Kartenzeile("Fällig am", Kartenformat.Datum(d.Faelligkeit)));

        if (d.Lieferdatum != null)
            zeilen.Add(new Kartenzeile("Leistung", Kartenformat.Datum(d.Lieferdatum)));

        // Both bounds give "from – to", one bound gives "ab …" or "bis …", and no bound gives no
        // row.
        string? zeitraum = d.LeistungVon != null && d.LeistungBis != null
            ? Kartenformat.Datum(d.LeistungVon) + " – " + Kartenformat.Datum(d.LeistungBis)
            : d.LeistungVon != null ? "ab " + Kartenformat.Datum(d.LeistungVon)
            : d.LeistungBis != null ? "bis " + Kartenformat.Datum(d.LeistungBis) : null;
        if (zeitraum != null)
            zeilen.Add(new Kartenzeile("Zeitraum", zeitraum));

        // The buyer reference row appears when a value exists or BR-DE-15 was found; in the second
        // case it may carry a null value.
        if (d.Leitweg != null || Hat("BR-DE-15"))
            zeilen.Add(new Kartenzeile("Käuferreferenz", Wert(d.Leitweg)));

        if (d.Bestellreferenz != null)
            zeilen.Add(new Kartenzeile("Bestellnummer", Kartenformat.Sauber(d.Bestellreferenz)));

        // The currency gets a row only when it is missing, then with a null value; otherwise it
        // appears with each amount.
        if (w == null)
            zeilen.Add(new Kartenzeile("Währung", null));

        // Die Anzahl kommt aus dem Dokument, sie kann die gelesenen übersteigen.
        int anzahl = Math.Max(d.PositionenGesamt, d.Positionen.Count);
        // For example, 1234 positions become "1.234" in de-DE format; with none, a required goods
        // list gives a null value and an optional one gives "keine".
        if (basiclos)
            zeilen.Add(new Kartenzeile("Positionen", "keine im Profil"));
        else if (anzahl > 0)
            zeilen.Add(new Kartenzeile("Positionen", anzahl.ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("de-DE"))));
        else
            zeilen.Add(new Kartenzeile("Positionen", warenPflicht ? null : "keine"));

        var s = d.Summen;
        // Zero and absent discounts are skipped. A positive discount is shown negated via Abzug,
        // so "10.00" in EUR becomes "−10,00 €"; a negative one is shown as it is, with a note.
        if (s.Nachlaesse != null && !Kartenformat.IstNull(s.Nachlaesse))
            zeilen.Add(new Kartenzeile("Nachlässe", Kartenformat.IstNegativ(s.Nachlaesse)
                ? Kartenformat.Betrag(s.Nachlaesse, w) + " (negativer Wert)"
                : Kartenformat.Abzug(s.Nachlaesse, w)));

        // Surcharges keep their sign, and a negative value is marked instead of being turned
        // around.
        if (s.Zuschlaege != null && !Kartenformat.IstNull(s.Zuschlaege))
            zeilen.Add(new Kartenzeile("Zuschläge",
                Kartenformat.Betrag(s.Zuschlaege, w) + (Kartenformat.IstNegativ(s.Zuschlaege) ? " (negativer Wert)" : "")));

        zeilen.Add(new Kartenzeile("Netto", Kartenformat.Betrag(s.Netto, w)));
        // Tax rows are placed between net and gross so the card reads in calculation order.
        Steuern(zeilen, d.Steuern, s, ustPflicht, w);
        zeilen.Add(new Kartenzeile("Brutto", Kartenformat.Betrag(s.Brutto, w)));

        if (s.Angezahlt != null && !Kartenformat.IstNull(s.Angezahlt))
            zeilen.Add(new Kartenzeile("Bereits gezahlt", Kartenformat.Abzug(s.Angezahlt, w)));

        if (s.Rundung != null && !Kartenformat.IstNull(s.Rundung))
            zeilen.Add(new Kartenzeile("Rundung", Kartenformat.Betrag(s.Rundung, w)));

        // Seller contact is required when any of BR-DE-2, 5, 6 or 7 was found, and the seller
        // country is always required. The buyer country is required for every profile except
        // minimum. The delivery country is required by BR-IC-12, BR-57 or IC-OSS-LIEFERLAND-FEHLT.
        return new Rechnungsangaben
        {
            Absender = Partei(d.Verkaeufer,
                Hat("BR-DE-2", "BR-DE-5", "BR-DE-6", "BR-DE-7"),
                Hat("BR-DE-3"), Hat("BR-DE-4"), landPflicht: true),
            Empfaenger = Partei(d.Kaeufer, false,
                Hat("BR-DE-8"), Hat("BR-DE-9"), profil != "minimum"),
            Lieferung = Lieferung(d.Lieferadresse, d.Kaeufer,
                Hat("BR-IC-12", "BR-57", "IC-OSS-LIEFERLAND-FEHLT"), Hat("BR-DE-10"), Hat("BR-DE-11")),
            Zeilen = zeilen,
            ZuZahlen = s.Zahlbetrag == null ? null : Kartenformat.Betrag(s.Zahlbetrag, w),
            Zahlung = Zahlung(d.Zahlung, Hat("BR-DE-1"), w),
            Bemerkungen = Bemerkungen(d.Notizen),
            Hinweis = ausPdf ? HinweisPdf : null,
        };
    }

    /// <summary>
    /// Adds one row per tax line to z, and where there are no tax lines a single total row, or
    /// none.
    /// </summary>
    static void Steuern(List<Kartenzeile> z, IReadOnlyList<Steuerzeile> steuern, Summen s, bool pflicht, string? w)
    {
        // Without tax lines, a required VAT gives one null-valued row; otherwise the document
        // total is shown if present, and nothing if not.
        if (steuern.Count == 0)
        {
            if (pflicht)
                z.Add(new Kartenzeile("Umsatzsteuer", null));
            else if (s.Umsatzsteuer != null)
                z.Add(new Kartenzeile("Umsatzsteuer", Kartenformat.Betrag(s.Umsatzsteuer, w)));
            return;
        }

        foreach (var zz in steuern)
        {
            // For example, a rate of "19.00" gives the label "USt. 19 %", with the category name
            // appended unless it is S or absent.
            string bez = "USt. " + Kartenformat.Prozent(zz.Satz);
            if (zz.Kategorie != null && zz.Kategorie != "S")
            {
                bool bekannt = Steuerarten.TryGetValue(zz.Kategorie, out var a);
                bez += " " + Kartenformat.Sauber(bekannt ? a! : zz.Kategorie);
            }
            z.Add(new Kartenzeile(bez, Kartenformat.Betrag(zz.Betrag, w)));

            if (zz.Befreiung != null || zz.Befreiungscode != null)
            {
                // Concatenating a null code or text gives an empty string in C#, so one part alone
                // still yields a reason, and the trim removes the spare space.
                string grund = Php.Trim(zz.Befreiungscode + " " + zz.Befreiung);
                if (grund.Length > 0)
                    z.Add(new Kartenzeile("Befreiung", Kartenformat.Sauber(grund), absatz: true));
            }
        }
    }

    /// <summary>Die Zahlungsangaben für die Karte.</summary>
    static IReadOnlyList<Kartenzeile> Zahlung(Zahlung p, bool zahlungPflicht, string? waehrung)
    {
        var z = new List<Kartenzeile>();

        if (p.Zahlart != null || zahlungPflicht)
        {
            // A required but missing payment means gives a null-valued row; in that case the free
            // payment text is not shown.
            string? art = p.Zahlart == null ? null
                : Zahlarten.TryGetValue(p.Zahlart, out var bez) ? bez
                : "Code " + p.Zahlart;
            // The free text is appended after " · " only when it differs from the name, ignoring
            // case, so "Überweisung" is not repeated.
            if (art != null && p.Zahltext != null &&
                !string.Equals(p.Zahltext, art, StringComparison.OrdinalIgnoreCase))
                art += " · " + p.Zahltext;
            z.Add(new Kartenzeile("Zahlungsart", art == null ? null : Kartenformat.Sauber(art)));
        }

        // IBAN is shown when present or when BR-DE-1 was found; BIC and purpose only when present.
        if (p.Iban != null || zahlungPflicht)
            z.Add(new Kartenzeile("IBAN", Wert(p.Iban)));
        if (p.Bic != null)
            z.Add(new Kartenzeile("BIC", Kartenformat.Sauber(p.Bic)));
        if (p.Verwendung != null)
            z.Add(new Kartenzeile("Verwendungszweck", Kartenformat.Sauber(p.Verwendung)));

        if (p.Bedingungen != null)
        {
            string b = Bedingungen(p.Bedingungen, waehrung);
            if (b.Length > 0)
                z.Add(new Kartenzeile("Bedingungen", b, absatz: true));
        }

        return z;
    }

    static readonly Regex RxZeilenende =
        new Regex("\\r\\n|[\\n\\v\\f\\r\\x85" + Kartenformat.U("2028") + Kartenformat.U("2029") + "]",
            RegexOptions.CultureInvariant);
    /// <summary>
    /// One to four digits only, which also keeps int.Parse in Skonto within range.
    /// </summary>
    static readonly Regex RxTage = new Regex(@"^[0-9]{1,4}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// A leading note code such as "#ABC#": a hash, three uppercase ASCII letters, and a hash.
    /// </summary>
    static readonly Regex RxNotizKuerzel = new Regex("^#[A-Z]{3}#", RegexOptions.CultureInvariant);
    /// <summary>
    /// Sauber keeps tab, CR and LF, so this regex flattens them into a single space for notes.
    /// </summary>
    static readonly Regex RxUmbruch = new Regex("[\\t\\r\\n]+", RegexOptions.CultureInvariant);

    /// <summary>Die Bedingungen zeilenweise — das Kürzeln kommt zu <see cref="Skonto"/>.</summary>
    public static string Bedingungen(string bedingungen, string? waehrung)
    {
        // Blank lines are dropped; each remaining line becomes a discount sentence when Skonto can
        // read it, and is otherwise shown sanitized as it stands.
        var zeilen = new List<string>();
        foreach (string z in RxZeilenende.Split(bedingungen))
        {
            string t = Php.Trim(z);
            if (t.Length == 0) continue;
            zeilen.Add(Skonto(t, waehrung) ?? Kartenformat.Sauber(t));
        }
        return string.Join("\n", zeilen);
    }

    /// <summary>Skonto kommt unverständlich aus der Quelle.</summary>
    public static string? Skonto(string zeile, string? waehrung)
    {
        // Returns null for any line not starting with "#SKONTO#", so Bedingungen keeps it as plain
        // text.
        if (!zeile.StartsWith("#SKONTO#", StringComparison.Ordinal)) return null;

        var tg = new Dictionary<string, string>(StringComparer.Ordinal);
        // The 8 characters of the prefix are skipped and the rest is split into KEY=value pairs;
        // pieces without "=" are ignored and a repeated key keeps its last value.
        foreach (var paar in zeile.Substring(8).Split('#'))
        {
            int idx = paar.IndexOf('=');
            if (idx >= 0)
                tg[GrossAscii(Php.Trim(paar.Substring(0, idx)))] = Php.Trim(paar.Substring(idx + 1));
        }

        string tage = tg.TryGetValue("TAGE", out var ta) ? ta : "";
        string? prozent = tg.TryGetValue("PROZENT", out var pr) && Kartenformat.Zahl(pr, 2, 2) != null
            ? Kartenformat.Prozent(pr) : null;
        // Without a day count of one to four digits or a decimal percent, the line is left to the
        // caller as raw text.
        if (!RxTage.IsMatch(tage) || prozent == null)
            return null;

        int n = int.Parse(tage, System.Globalization.CultureInfo.InvariantCulture);
        // Example: "#SKONTO#TAGE=14#PROZENT=2.00#BASISBETRAG=100.00#" in EUR gives "2 % Skonto bei
        // Zahlung innerhalb von 14 Tagen (auf 100,00 €)".
        string behauptung = prozent + " Skonto bei Zahlung innerhalb von " +
            n.ToString() + (n == 1 ? " Tag" : " Tagen");
        // The base amount is added only when it is a valid decimal; otherwise it is silently left
        // out.
        if (tg.TryGetValue("BASISBETRAG", out var ba) && Kartenformat.Zahl(ba, 2, 6) != null)
            behauptung += " (auf " + Kartenformat.Betrag(ba, waehrung) + ")";
        return behauptung;
    }

    /// <summary>
    /// Uppercases only a to z, so key matching does not depend on culture-specific casing rules.
    /// </summary>
    static string GrossAscii(string s)
    {
        var a = s.ToCharArray();
        for (int i = 0; i < a.Length; i++)
            if (a[i] >= 'a' && a[i] <= 'z') a[i] = (char)(a[i] - 32);
        return new string(a);
    }

    /// <summary>Die finalen Angaben zur Lieferung.</summary>
    public static Parteiangaben? Lieferung(Lieferanschrift l, Partei kaeufer,
        bool landPflicht = false, bool ortPflicht = false, bool plzPflicht = false)
    {
        // Set when a required part of the delivery address is missing; the address is then built
        // with markers even if it is otherwise empty.
        bool flicken = (landPflicht && l.Land == null)
            || (ortPflicht && l.Ort == null)
            || (plzPflicht && l.Plz == null);

        // An empty address with nothing required gives null, so the card has no delivery block.
        if (l.IstLeer && !flicken)
            return null;

        // Compared after Norm, so differences in case or whitespace still count as equal, and a
        // null field equals an empty one.
        bool gleich =
            Gleich(l.Name, kaeufer.Name) && Gleich(l.Strasse, kaeufer.Strasse) &&
            Gleich(l.Strasse2, kaeufer.Strasse2) && Gleich(l.Plz, kaeufer.Plz) &&
            Gleich(l.Ort, kaeufer.Ort) && Gleich(l.Land, kaeufer.Land);
        // A delivery address matching the buyer in all six fields is shown only as "wie
        // Käuferanschrift", with no lines.
        if (!l.IstLeer && gleich && !flicken)
            return new Parteiangaben(WieKaeufer, Array.Empty<IReadOnlyList<string>>());

        // Unlike Partei, each street, the postcode and city group, and the country stay on
        // separate lines without commas.
        var zeilen = new List<IReadOnlyList<string>>();
        foreach (string? s in new[] { l.Strasse, l.Strasse2 })
            if (s != null) zeilen.Add(new[] { Kartenformat.Sauber(s) });

        var gruppe = new List<string>();
        Teil(gruppe, "PLZ", l.Plz, plzPflicht);
        Teil(gruppe, "Ort", l.Ort, ortPflicht);
        if (gruppe.Count > 0) zeilen.Add(gruppe);

        var land = new List<string>();
        Teil(land, "Land", l.Land, landPflicht);
        if (land.Count > 0) zeilen.Add(land);

        return new Parteiangaben(l.Name == null ? OhneName : Kartenformat.Sauber(l.Name), zeilen);
    }

    static bool Gleich(string? a, string? b) => Norm(a) == Norm(b);

    /// <summary>
    /// Collapses whitespace runs to one space, trims and lowercases invariantly; null becomes "".
    /// </summary>
    internal static string Norm(string? s)
        => Regex.Replace(s ?? "", @"\s+", " ").Trim().ToLowerInvariant();

    /// <summary>Ein Absender oder ein Empfänger.</summary>
    public static Parteiangaben Partei(Partei p, bool kontaktPflicht, bool ortPflicht, bool plzPflicht, bool landPflicht)
    {
        // Each street is its own group, followed by postcode with city, then country; missing
        // required parts appear as a label followed by a null.
        var gruppen = new List<List<string>>();
        foreach (string? s in new[] { p.Strasse, p.Strasse2 })
            if (s != null) gruppen.Add(new List<string> { Kartenformat.Sauber(s) });

        var gruppe = new List<string>();
        Teil(gruppe, "PLZ", p.Plz, plzPflicht);
        Teil(gruppe, "Ort", p.Ort, ortPflicht);
        if (gruppe.Count > 0) gruppen.Add(gruppe);

        var land = new List<string>();
        Teil(land, "Land", p.Land, landPflicht);
        if (land.Count > 0) gruppen.Add(land);

        var zeilen = new List<IReadOnlyList<string>>();
        var laufendeZeile = new List<string>();
        // Groups are joined on one line with a comma after the last entry. A group ending in a
        // null marker closes the line instead. Example: street, then postcode with a missing
        // required city, then country give "Str.,", "12345", "Ort", null on the first line and the
        // country on the second.
        foreach (var zv in gruppen)
        {
            if (laufendeZeile.Count > 0)
            {
                int letzter = laufendeZeile.Count - 1;
                if (laufendeZeile[letzter] != null)
                    laufendeZeile[letzter] += ",";
                else
                {
                    zeilen.Add(laufendeZeile);
                    laufendeZeile = new List<string>();
                }
            }
            laufendeZeile.AddRange(zv);
        }
        if (laufendeZeile.Count > 0) zeilen.Add(laufendeZeile);

        if (p.UstId != null) zeilen.Add(new[] { "USt-IdNr.", Kartenformat.Sauber(p.UstId) });
        if (p.Steuernummer != null) zeilen.Add(new[] { "Steuernummer", Kartenformat.Sauber(p.Steuernummer) });
        // With contact required, all three contact rows appear even when empty, each with a null
        // value.
        if (p.Kontakt != null || kontaktPflicht) zeilen.Add(new[] { "Kontakt:", Wert(p.Kontakt) });
        if (p.Telefon != null || kontaktPflicht) zeilen.Add(new[] { "Telefon:", Wert(p.Telefon) });
        if (p.Email != null || kontaktPflicht) zeilen.Add(new[] { "E-Mail:", Wert(p.Email) });

        return new Parteiangaben(Wert(p.Name), zeilen);
    }

    /// <summary>
    /// Adds the sanitized value; if it is missing but required, adds the label followed by a null
    /// that serves as the missing-value marker.
    /// </summary>
    static void Teil(List<string> gruppe, string bezeichnung, string? wert, bool pflicht)
    {
        if (wert != null)
            gruppe.Add(Kartenformat.Sauber(wert));
        else if (pflicht)
        {
            gruppe.Add(bezeichnung);
            gruppe.Add(null!);
        }
    }

    /// <summary>Höchstens so viele Bemerkungen, jede nur für die Karte gekürzt.</summary>
    public static IReadOnlyList<string> Bemerkungen(IEnumerable<string> notizen)
    {
        // Kürzel zuerst entfernen — BT-22 ist Freitext.
        var bereinigt = new List<string>();
        foreach (string n in notizen)
        {
            // The note code is removed before the empty check, so a note consisting only of a code
            // is dropped.
            string t = Php.Trim(RxNotizKuerzel.Replace(n, ""));
            if (t.Length > 0) bereinigt.Add(t);
        }
        // Only the first five notes are kept, each shortened to BemerkungBreite with "…",
        // sanitized and put on one line.
        var z = bereinigt.Take(MaxBemerkungen)
            .Select(n => RxUmbruch.Replace(
                Kartenformat.Sauber(Php.KuerzeAufBreite(n, BemerkungBreite, "…")), " "))
            .ToList();
        // For example, seven notes give five entries plus "… und 2 weitere Bemerkungen.".
        if (bereinigt.Count > MaxBemerkungen)
            z.Add("… und " + (bereinigt.Count - MaxBemerkungen) + " weitere Bemerkungen.");
        return z;
    }

    /// <summary>
    /// Unlike Sauber, keeps null as null, so a missing value stays distinct from an empty one.
    /// </summary>
    static string? Wert(string? v) => v == null ? null : Kartenformat.Sauber(v);
}
