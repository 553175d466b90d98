/*
 * Checks the standard-rated (category S) VAT rates of an invoice for plausibility and turns
 * problems into findings. Pruefe normalises the rates and derives the dates or date window to
 * check. It compares the rates with a rate table for the seller, delivery and buyer countries. For
 * a German seller, rates that Germany does not have are first attributed to the delivery country,
 * and only what remains is reported as unknown. A last step flags delivery places in territories
 * the table singles out, and Ergaenze merges all findings into an existing check result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Kern.Hilfen;

namespace Talrolor.ERechnung.Texte;

/// <summary>
/// Hinweise zu Steuersatz und Lieferort.
///
/// Die Prüfung richtet sich nach Liefer- und Leistungsdaten, ersatzweise nach dem Rechnungsdatum
/// mit einem Zeitraum davor.
/// </summary>
public static class Plausibilitaet
{
    /// <summary>
    /// Fallback list of German rates, used only when the table returns no German rates for the
    /// windows; the values are in the form Normalisiere produces.
    /// </summary>
    public static readonly string[] DeutscheSaetze = new[] { "19", "7", "16", "5", "10.7", "9.5", "9", "8.4", "7.8", "5.5" };

    /// <summary>
    /// Code for a German seller charging a rate Germany does not have, with no delivery country and
    /// no foreign buyer country.
    /// </summary>
    public const string LieferlandFehlt = "IC-OSS-LIEFERLAND-FEHLT";

    /// <summary>
    /// Code for a rate Germany does not have while the delivery country is Germany.
    /// </summary>
    public const string LieferlandInland = "IC-OSS-LIEFERLAND-INLAND";

    /// <summary>
    /// Code for rates that none of the involved countries has on the checked dates.
    /// </summary>
    public const string SatzUnbekannt = "IC-STEUERSATZ-UNBEKANNT";

    /// <summary>
    /// Code for the informational finding about a delivery place reported by GebietAusserhalb.
    /// </summary>
    public const string GebietAusserhalb = "IC-STEUERGEBIET-AUSSERHALB";

    /// <summary>
    /// Allows an optional leading plus, one to three integer digits and an optional fraction after
    /// a dot; Normalisiere replaces commas before matching, so "19,5" passes while "-7", "1000" or
    /// "19 %" fail.
    /// </summary>
    private static readonly Regex RxSatz = new("^\\+?[0-9]{1,3}(\\.[0-9]+)?$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Document type codes treated as corrections; Pruefe compares them with the trimmed Typ.
    /// </summary>
    public static readonly string[] KorrekturTypen = new[] { "381", "384", "261", "262", "296", "308", "396", "420", "458", "532" };

    /// <summary>
    /// Field reference attached to both delivery-country findings.
    /// </summary>
    private const string OrtLieferland = "Lieferanschrift (BG-15), Land (BT-80)";

    /// <summary>
    /// Length of the look-back window when only the invoice date is known: for 2024-07-01 the
    /// window starts at 2023-12-31.
    /// </summary>
    public const int TageVorher = 183;

    /// <summary>
    /// Checks against the default table Steuersaetze.Standard.
    /// </summary>
    public static IReadOnlyList<Befund> Pruefe(Rechnungsdaten d)
    {
        return Pruefe(d, Steuersaetze.Standard);
    }

    public static IReadOnlyList<Befund> Pruefe(Rechnungsdaten d, Steuersaetze tabelle)
    {
        // Without any non-zero category S rate there is nothing to check, so even the territory
        // check further down is skipped.
        List<string> ist = SaetzeS(d);
        if (ist.Count == 0)
        {
            return new Befund[0];
        }

        // Verbindlich is true only when delivery or service dates exist; otherwise the windows
        // rest on the invoice date alone.
        var (zeitraeume, zeitraumText, verbindlich) = Zeitraum(d);
        string verkaeufer = Steuersaetze.LandSchluessel(d.Verkaeufer.Land);
        string liefer = Steuersaetze.LandSchluessel(d.Lieferadresse.Land);
        string kaeufer = Steuersaetze.LandSchluessel(d.Kaeufer.Land);
        string[] laender = new[] { verkaeufer, liefer, kaeufer };
        string typ = d.Typ ?? "";
        bool korrektur = KorrekturTypen.Contains(Php.Trim(typ));
        // A null list means no rate is reported as unknown; this happens for corrections dated
        // only by the invoice date and whenever UnbekannteSaetze cannot decide.
        List<string> unbekannt = ((korrektur && !verbindlich) ? null : UnbekannteSaetze(ist, zeitraeume, laender, tabelle));
        // Rates that no country in the table has for these windows are kept out of the
        // delivery-country check, so they stay in rest and are reported as unknown.
        List<string> nirgends = ((unbekannt == null) ? new List<string>() : unbekannt.Where((string s) => !tabelle.GibtEsIrgendwo(s, zeitraeume)).ToList());
        List<KeyValuePair<string, string>> fenster = zeitraeume;
        // For such corrections the German rates are looked up from the table start to the window
        // end instead; yyyy-MM-dd strings compare ordinally in calendar order.
        if (korrektur && !verbindlich && zeitraeume.Count == 1 && string.CompareOrdinal(tabelle.Start, zeitraeume[0].Value) <= 0)
        {
            fenster = new List<KeyValuePair<string, string>> { new(tabelle.Start, zeitraeume[0].Value) };
        }

        List<Befund> befunde = new List<Befund>();
        // Lieferland adds its own findings and returns the rates it reported, so they are not
        // reported a second time as unknown.
        List<string> erklaert = Lieferland(ist.Where((string s) => !nirgends.Contains(s)).ToList(), fenster, verkaeufer, liefer, kaeufer, tabelle, befunde);
        List<string> rest = ((unbekannt == null) ? new List<string>() : unbekannt.Where((string s) => !erklaert.Contains(s)).ToList());
        if (rest.Count > 0)
        {
            List<string> vorbehalte = new List<string>();
            foreach (string s2 in rest)
            {
                // Each reservation text from the table is kept once, even when several rates yield
                // the same line.
                foreach (string zeile in tabelle.Vorbehalte(s2, Verschieden(laender), zeitraeume))
                {
                    if (!vorbehalte.Contains(zeile))
                    {
                        vorbehalte.Add(zeile);
                    }
                }
            }

            befunde.Add(new Befund(SatzUnbekannt, Schwere.Warnung, "Steuersatz " + Liste(rest) + " (Kategorie S) gibt es in " + Namen(laender) + " nicht (" + zeitraumText + ")." + ((vorbehalte.Count == 0) ? "" : (" " + string.Join(" ", vorbehalte))), "Umsatzsteuersatz (BT-119, BT-152)"));
        }

        // When the delivery country gives an empty key, the buyer's country and postal code stand
        // in for the delivery place.
        string lsAnders = ((liefer != "") ? d.Lieferadresse.Land : d.Kaeufer.Land);
        string plzAnders = ((liefer != "") ? d.Lieferadresse.Plz : d.Kaeufer.Plz);
        // Null means the place is not in a territory the table singles out.
        string gebiet = tabelle.GebietAusserhalb(lsAnders, plzAnders);
        if (gebiet != null)
        {
            befunde.Add(new Befund(GebietAusserhalb, Schwere.Info, "Lieferort " + gebiet + " (" + Php.Trim(Steuersaetze.GrossAscii(Php.Trim(lsAnders ?? "")) + " " + Php.Trim(plzAnders ?? "")) + "), Steuersatz " + Liste(ist) + " (Kategorie S).", "Lieferanschrift (BG-15)"));
        }

        return befunde;
    }

    /// <summary>
    /// Works only for a German seller. It reports rates that Germany does not have when the
    /// delivery place is Germany or no other place is given. The returned list holds exactly the
    /// rates reported here, and an empty list means none were reported.
    /// </summary>
    private static List<string> Lieferland(List<string> saetze, List<KeyValuePair<string, string>> zeitraeume, string verkaeufer, string liefer, string kaeufer, Steuersaetze tabelle, List<Befund> befunde)
    {
        if (verkaeufer != "DE")
        {
            return new List<string>();
        }

        // If the table has no German rates for the windows, the fixed DeutscheSaetze list is used.
        IEnumerable<string> deutsch = (IEnumerable<string>)tabelle.SaetzeFuerZeitraeume("DE", zeitraeume) ?? DeutscheSaetze;
        List<string> abweichend = saetze.Where((string s) => !deutsch.Contains(s)).ToList();
        if (abweichend.Count == 0)
        {
            return new List<string>();
        }

        if (liefer == "DE")
        {
            befunde.Add(new Befund(LieferlandInland, Schwere.Warnung, "Steuersatz " + Liste(abweichend) + " (Kategorie S), Lieferland DE.", OrtLieferland));
            return abweichend;
        }

        // Neither a delivery country nor a foreign buyer country is given, so the finding names
        // the missing delivery address and the buyer country, or says it is not given.
        if (liefer == "" && (kaeufer == "" || kaeufer == "DE"))
        {
            befunde.Add(new Befund(LieferlandFehlt, Schwere.Warnung, "Steuersatz " + Liste(abweichend) + " (Kategorie S), keine Lieferanschrift, Käuferland " + ((kaeufer == "") ? "nicht angegeben" : kaeufer) + ".", OrtLieferland));
            return abweichend;
        }

        // A foreign delivery or buyer country leaves these rates to the unknown-rate check.
        return new List<string>();
    }

    /// <summary>
    /// Returns the rates that none of the distinct countries has in any window. Returns null when
    /// there is no country, no window, or a country unknown to the table, and then no rate is
    /// reported as unknown.
    /// </summary>
    private static List<string> UnbekannteSaetze(List<string> saetze, List<KeyValuePair<string, string>> zeitraeume, string[] laender, Steuersaetze tabelle)
    {
        List<string> zielLaender = Verschieden(laender);
        if (zielLaender.Count == 0 || zeitraeume.Count == 0)
        {
            return null;
        }

        List<string> erlaubt = new List<string>();
        foreach (string land in zielLaender)
        {
            List<string> s = tabelle.SaetzeFuerZeitraeume(land, zeitraeume);
            if (s == null)
            {
                return null;
            }

            erlaubt.AddRange(s);
        }

        return saetze.Where((string s) => !erlaubt.Contains(s)).ToList();
    }

    /// <summary>
    /// Joins distinct country keys with "und" before the last: DE, AT, DE gives "DE und AT"; three
    /// keys give "DE, AT und FR". It is reached only with at least one key, since UnbekannteSaetze
    /// returns null otherwise.
    /// </summary>
    private static string Namen(string[] laender)
    {
        List<string> verschieden = Verschieden(laender);
        if (verschieden.Count != 1)
        {
            return string.Join(", ", verschieden.Take(verschieden.Count - 1)) + " und " + verschieden[verschieden.Count - 1];
        }

        return verschieden[0];
    }

    /// <summary>
    /// Keeps first occurrences in order and drops empty keys.
    /// </summary>
    private static List<string> Verschieden(string[] laender)
    {
        List<string> ergebnis = new List<string>();
        foreach (string s in laender)
        {
            if (!(s == "") && !ergebnis.Contains(s))
            {
                ergebnis.Add(s);
            }
        }

        return ergebnis;
    }

    /// <summary>
    /// Formats rates as "19 %, 7 %".
    /// </summary>
    private static string Liste(List<string> saetze)
    {
        return string.Join(", ", saetze.Select((string s) => s + " %"));
    }

    /// <summary>
    /// Returns start/end pairs of date strings, the text for messages, and whether delivery or
    /// service dates were present. Those dates, plus the invoice date, become sorted single-day
    /// windows. Failing them, the invoice date alone gives one window, reaching TageVorher days
    /// back if it is a date.
    /// </summary>
    private static (List<KeyValuePair<string, string>> Zeitraeume, string Text, bool Verbindlich) Zeitraum(Rechnungsdaten d)
    {
        List<string> stichtage = new List<string>();
        string[] array = new[] { d.Lieferdatum, d.LeistungVon, d.LeistungBis };
        foreach (string fuer in array)
        {
            string t = Php.Trim(fuer ?? "");
            if (t != "" && !stichtage.Contains(t))
            {
                stichtage.Add(t);
            }
        }

        string rl = Php.Trim(d.Rechnungsdatum ?? "");
        if (stichtage.Count > 0)
        {
            List<string> alle = new List<string>(stichtage);
            if (rl != "" && !alle.Contains(rl))
            {
                alle.Add(rl);
            }

            // Ordinal sorting puts yyyy-MM-dd dates in chronological order.
            alle.Sort(string.CompareOrdinal);
            List<KeyValuePair<string, string>> w = alle.Select((string t) => new KeyValuePair<string, string>(t, t)).ToList();
            return (Zeitraeume: w, Text: "Stichtage " + string.Join(", ", alle), Verbindlich: true);
        }

        if (rl == "")
        {
            // With no date at all the windows are empty, so UnbekannteSaetze returns null.
            return (Zeitraeume: new List<KeyValuePair<string, string>>(), Text: "", Verbindlich: false);
        }

        if (!Steuersaetze.IstDatum(rl))
        {
            // A value that IstDatum rejects is still used as its own one-day window.
            return (Zeitraeume: new List<KeyValuePair<string, string>> { new(rl, rl) }, Text: "Stichtag " + rl, Verbindlich: false);
        }

        string s = DateTime
            .ParseExact(rl, "yyyy-MM-dd", CultureInfo.InvariantCulture)
            .AddDays(-TageVorher)
            .ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return (Zeitraeume: new List<KeyValuePair<string, string>> { new(s, rl) }, Text: "Zeitraum " + s + " bis " + rl, Verbindlich: false);
    }

    /// <summary>
    /// Adds the plausibility findings to results gueltig, gueltig_hinweise or ungueltig; any other
    /// result, a null d or a check without findings returns r unchanged.
    /// </summary>
    public static Pruefergebnis Ergaenze(Pruefergebnis r, Rechnungsdaten d)
    {
        if (d == null || (r.Ergebnis != "gueltig" && r.Ergebnis != "gueltig_hinweise" && r.Ergebnis != "ungueltig"))
        {
            return r;
        }

        var befunde = Pruefe(d);
        if (befunde.Count == 0)
        {
            return r;
        }

        List<Befund> liste = new List<Befund>(r.Befunde);
        liste.AddRange(befunde);
        // gueltig becomes gueltig_hinweise when any finding in the merged list, old or new, is
        // above Info; other results keep their value.
        string e = ((r.Ergebnis == "gueltig" && liste.Any((Befund b) => b.Schwere != Schwere.Info)) ? "gueltig_hinweise" : r.Ergebnis);
        // All other fields of r are carried into the new result.
        return new Pruefergebnis(e, r.Pruefbar, r.Syntax, r.Profil, r.Version, r.Kennung, r.Szenario, r.Angenommen, r.Quelle, r.Xml, r.AnhangName, r.AfRelationship, liste, r.XmlBytes, r.Pdf);
    }

    /// <summary>
    /// Collects distinct, normalised, non-zero rates from tax lines of category S, or, when there
    /// are no tax lines, from every position regardless of category.
    /// </summary>
    private static List<string> SaetzeS(Rechnungsdaten d)
    {
        List<string> roh = new List<string>();
        if (d.Steuern.Count > 0)
        {
            foreach (Steuerzeile z in d.Steuern)
            {
                if (Steuersaetze.GrossAscii(Php.Trim(z.Kategorie ?? "")) == "S")
                {
                    roh.Add(z.Satz);
                }
            }
        }
        else
        {
            foreach (Position p in d.Positionen)
            {
                roh.Add(p.Steuersatz);
            }
        }

        List<string> ergebnis = new List<string>();
        foreach (string satz in roh)
        {
            string normal = Normalisiere(satz);
            // Unparseable rates, zero and repeats are dropped.
            if (normal != null && normal != "0" && !ergebnis.Contains(normal))
            {
                ergebnis.Add(normal);
            }
        }

        return ergebnis;
    }

    /// <summary>
    /// Turns a rate into a fixed text form or returns null when it does not match: "19,00" gives
    /// "19", "07.50" gives "7.5", "0,5" gives "0.5" and "0.0" gives "0". "100" stays "100", because
    /// trailing zeros are only removed after a dot.
    /// </summary>
    public static string Normalisiere(string satz)
    {
        string t = Php.Trim(satz ?? "").Replace(',', '.');
        if (!RxSatz.IsMatch(t))
        {
            return null;
        }

        t = t.TrimStart(new char[1] { '+' });
        if (t.Contains("."))
        {
            // Zeros in the fraction go first, then a dot left bare.
            t = t.TrimEnd(new char[1] { '0' }).TrimEnd(new char[1] { '.' });
        }

        t = t.TrimStart(new char[1] { '0' });
        // Restores the leading zero stripped from zero and values below one.
        if (t == "" || t[0] == '.')
        {
            return "0" + t;
        }

        return t;
    }
}
