/*
 * Holds an extract of an EN 16931 invoice as plain classes with public string fields, one class
 * per document part. Rechnungsdaten.Lies checks the syntax with Erkenner and passes the navigator
 * to RechnungsLeser, which fills a new instance. Plausibilitaet then reads its type, dates,
 * countries and rates. ZuStruktur on each class builds a dictionary with English keys.
 * Rechnungsdaten.ZuStruktur nests the children's dictionaries into one tree and keeps null fields
 * as entries.
 */
using System.Collections.Generic;
using System.Xml.XPath;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Kern.Hilfen;

namespace Talrolor.ERechnung.Texte;

/// <summary>
/// Strukturierte Felder des geprüften Dokuments — was es für den Text braucht, nur der Auszug.
/// </summary>
public sealed class Partei
{
    public string Name;

    public string Strasse;

    public string Strasse2;

    /// <summary>
    /// Postal code; together with Land, Plausibilitaet uses it to look up special tax territories.
    /// </summary>
    public string Plz;

    public string Ort;

    /// <summary>
    /// Country as written in the document; Plausibilitaet maps it with Steuersaetze.LandSchluessel,
    /// and an empty key counts as no country.
    /// </summary>
    public string Land;

    public string UstId;

    public string Steuernummer;

    public string Kontakt;

    public string Telefon;

    public string Email;

    public string ElektronischeAdresse;

    /// <summary>
    /// Emits every field under its English key, including null values, so consumers always get the
    /// same set of keys.
    /// </summary>
    internal Dictionary<string, object> ZuStruktur()
    {
        return new Dictionary<string, object>
        {
            { "name", Name },
            { "street", Strasse },
            { "street2", Strasse2 },
            { "zip", Plz },
            { "city", Ort },
            { "country", Land },
            { "vatId", UstId },
            { "taxNumber", Steuernummer },
            { "contactName", Kontakt },
            { "phone", Telefon },
            { "email", Email },
            { "electronicAddress", ElektronischeAdresse }
        };
    }
}

public sealed class Lieferanschrift
{
    public string Name;

    public string Strasse;

    public string Strasse2;

    public string Plz;

    public string Ort;

    /// <summary>
    /// Delivery country; when it maps to an empty key, Plausibilitaet uses the buyer's country and
    /// postal code instead.
    /// </summary>
    public string Land;

    /// <summary>
    /// True only when all six fields are null; an empty string counts as set.
    /// </summary>
    public bool IstLeer => Name == null && Strasse == null && Strasse2 == null && Plz == null && Ort == null && Land == null;

    internal Dictionary<string, object> ZuStruktur()
    {
        return new Dictionary<string, object>
        {
            { "name", Name },
            { "street", Strasse },
            { "street2", Strasse2 },
            { "zip", Plz },
            { "city", Ort },
            { "country", Land }
        };
    }
}

public sealed class Position
{
    public string Nummer;

    public string Name;

    public string Menge;

    public string Einheit;

    public string Preis;

    /// <summary>
    /// Rate as text; Plausibilitaet reads it only when the invoice has no tax lines and normalises
    /// it with Normalisiere.
    /// </summary>
    public string Steuersatz;

    public string Betrag;

    /// <summary>
    /// Starts empty, so ZuStruktur yields an empty adjustments list rather than null.
    /// </summary>
    public List<Positionsanpassung> Anpassungen = new List<Positionsanpassung>();

    /// <summary>
    /// Adjustments are emitted in list order as dictionaries under "adjustments".
    /// </summary>
    internal Dictionary<string, object> ZuStruktur()
    {
        List<object> liste = new List<object>();
        foreach (Positionsanpassung a in Anpassungen)
        {
            liste.Add(a.ZuStruktur());
        }

        return new Dictionary<string, object>
        {
            { "id", Nummer },
            { "name", Name },
            { "quantity", Menge },
            { "unit", Einheit },
            { "price", Preis },
            { "vatRate", Steuersatz },
            { "amount", Betrag },
            { "adjustments", liste }
        };
    }
}

public sealed class Positionsanpassung
{
    /// <summary>
    /// True marks a charge, false an allowance; emitted as the boolean "charge".
    /// </summary>
    public bool IstZuschlag;

    public string Prozent;

    public string Grundbetrag;

    public string Betrag;

    public string Grund;

    public string Grundcode;

    internal Dictionary<string, object> ZuStruktur()
    {
        return new Dictionary<string, object>
        {
            { "charge", IstZuschlag },
            { "percent", Prozent },
            { "base", Grundbetrag },
            { "amount", Betrag },
            { "reason", Grund },
            { "reasonCode", Grundcode }
        };
    }
}

public sealed class Steuerzeile
{
    /// <summary>
    /// Only lines whose trimmed, upper-cased category is S feed the rate check in Plausibilitaet.
    /// </summary>
    public string Kategorie;

    /// <summary>
    /// Rate as text; Plausibilitaet normalises it and ignores zero and unparseable values.
    /// </summary>
    public string Satz;

    public string Basis;

    public string Betrag;

    public string Befreiung;

    public string Befreiungscode;

    internal Dictionary<string, object> ZuStruktur()
    {
        return new Dictionary<string, object>
        {
            { "category", Kategorie },
            { "rate", Satz },
            { "base", Basis },
            { "amount", Betrag },
            { "exemption", Befreiung },
            { "exemptionCode", Befreiungscode }
        };
    }
}

public sealed class Nachlass
{
    /// <summary>
    /// True marks a document-level charge, false an allowance.
    /// </summary>
    public bool IstZuschlag;

    public string Betrag;

    public string Grund;

    internal Dictionary<string, object> ZuStruktur()
    {
        return new Dictionary<string, object>
        {
            { "charge", IstZuschlag },
            { "amount", Betrag },
            { "reason", Grund }
        };
    }
}

public sealed class Summen
{
    /// <summary>
    /// Totals stay as text, and ZuStruktur passes them through without conversion.
    /// </summary>
    public string Positionen;

    public string Nachlaesse;

    public string Zuschlaege;

    public string Netto;

    public string Umsatzsteuer;

    public string Brutto;

    public string Angezahlt;

    public string Rundung;

    public string Zahlbetrag;

    internal Dictionary<string, object> ZuStruktur()
    {
        return new Dictionary<string, object>
        {
            { "lines", Positionen },
            { "allowances", Nachlaesse },
            { "charges", Zuschlaege },
            { "net", Netto },
            { "vat", Umsatzsteuer },
            { "gross", Brutto },
            { "prepaid", Angezahlt },
            { "rounding", Rundung },
            { "due", Zahlbetrag }
        };
    }
}

public sealed class Zahlung
{
    /// <summary>
    /// Payment means code, emitted as "meansCode" next to its text form.
    /// </summary>
    public string Zahlart;

    public string Zahltext;

    public string Iban;

    public string Bic;

    public string Bedingungen;

    public string Verwendung;

    internal Dictionary<string, object> ZuStruktur()
    {
        return new Dictionary<string, object>
        {
            { "meansCode", Zahlart },
            { "meansText", Zahltext },
            { "iban", Iban },
            { "bic", Bic },
            { "terms", Bedingungen },
            { "reference", Verwendung }
        };
    }
}

public sealed class Rechnungsdaten
{
    /// <summary>
    /// Limits for positions and for adjustments per position; nothing in this class trims the lists
    /// to them.
    /// </summary>
    public const int MaxPositionen = 500;

    public const int MaxPositionsanpassungen = 5;

    /// <summary>
    /// Document type code; Plausibilitaet compares it, trimmed, with KorrekturTypen.
    /// </summary>
    public string Typ;

    public string Nummer;

    /// <summary>
    /// Invoice date; when it is yyyy-MM-dd, Plausibilitaet derives a look-back window from it.
    /// </summary>
    public string Rechnungsdatum;

    public string Faelligkeit;

    /// <summary>
    /// Delivery date and service period are the binding dates for the rate check, and each distinct
    /// one becomes a single-day window.
    /// </summary>
    public string Lieferdatum;

    public string LeistungVon;

    public string LeistungBis;

    public string Waehrung;

    public string Leitweg;

    public string Bestellreferenz;

    /// <summary>
    /// Total number of positions, kept apart from Positionen and emitted as a long under
    /// "linesTotalCount".
    /// </summary>
    public int PositionenGesamt;

    /// <summary>
    /// Parts start as empty instances, so reads such as Verkaeufer.Land or Lieferadresse.Land need
    /// no null check on the part.
    /// </summary>
    public Partei Verkaeufer = new();

    public Partei Kaeufer = new();

    public Lieferanschrift Lieferadresse = new();

    public List<Position> Positionen = new();

    public List<Nachlass> Nachlaesse = new();

    public List<Steuerzeile> Steuern = new();

    public Summen Summen = new();

    public Zahlung Zahlung = new();

    public List<string> Notizen = new();

    /// <summary>
    /// Liest Syntax und Felder aus einer EN-16931-Instanz; null bei anderen Dokumenten.
    /// </summary>
    public static Rechnungsdaten Lies(XPathNavigator dokument)
    {
        // Erkenner decides the syntax; only cii, ubl and ubl-cn are passed on to the two-argument
        // Lies.
        string s = Erkenner.Erkenne(dokument).Syntax;
        if (s != "cii" && s != "ubl" && s != "ubl-cn")
        {
            return null;
        }

        return Lies(dokument, s);
    }

    /// <summary>
    /// Uses the syntax given by the caller without detection and creates a new RechnungsLeser for
    /// each call.
    /// </summary>
    public static Rechnungsdaten Lies(XPathNavigator dokument, string syntax)
    {
        return new RechnungsLeser(dokument).Lies(syntax);
    }

    /// <summary>
    /// Exposes the CII date conversion of RechnungsLeser.
    /// </summary>
    public static string CiiDatum(string s)
    {
        return RechnungsLeser.CiiDatum(s);
    }

    /// <summary>
    /// Builds the nested structure: children through their own ZuStruktur, lists as new
    /// List&lt;object&gt;, and notes copied into a new list.
    /// </summary>
    public Dictionary<string, object> ZuStruktur()
    {
        List<object> positionen = new List<object>();
        foreach (Position p in Positionen)
        {
            positionen.Add(p.ZuStruktur());
        }

        List<object> nachlaesse = new List<object>();
        foreach (Nachlass n in Nachlaesse)
        {
            nachlaesse.Add(n.ZuStruktur());
        }

        List<object> steuern = new List<object>();
        foreach (Steuerzeile s in Steuern)
        {
            steuern.Add(s.ZuStruktur());
        }

        List<object> notizen = new List<object>();
        foreach (string notiz in Notizen)
        {
            notizen.Add(notiz);
        }

        return new Dictionary<string, object>
        {
            { "type", Typ },
            { "number", Nummer },
            { "issueDate", Rechnungsdatum },
            { "dueDate", Faelligkeit },
            { "deliveryDate", Lieferdatum },
            { "periodStart", LeistungVon },
            { "periodEnd", LeistungBis },
            { "currency", Waehrung },
            { "buyerReference", Leitweg },
            { "orderReference", Bestellreferenz },
            { "seller", Verkaeufer.ZuStruktur() },
            { "buyer", Kaeufer.ZuStruktur() },
            { "shipTo", Lieferadresse.ZuStruktur() },
            { "lines", positionen },
            { "linesTotalCount", (long)PositionenGesamt },
            { "allowances", nachlaesse },
            { "taxes", steuern },
            { "totals", Summen.ZuStruktur() },
            { "payment", Zahlung.ZuStruktur() },
            { "notes", notizen }
        };
    }
}
