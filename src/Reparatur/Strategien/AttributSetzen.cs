/*
 * Plans a repair that sets one missing or wrong attribute on the element a finding points at.
 * Plane reads the attribute name and a value-source key from the catalogue entry. When the name is
 * "Meldung", it takes the name, and possibly a fixed value, from the finding's message instead. It
 * may move from a container element to a single matching leaf. It then derives the value with the
 * static helper chosen by the source key. A proposal with one attribute-setting intervention is
 * returned only when a value was found and it differs from the current one; any helper returning
 * null ends the plan.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Talrolor.ERechnung.Kern;

namespace Talrolor.ERechnung.Reparatur.Strategien
{
    /// <summary>Setzt ein fehlendes Attribut.</summary>
    [Strategiefamilie("AttributSetzen")]
    public sealed class AttributSetzen : IStrategie
    {
        /// <summary>
        /// Every early return yields null, meaning no proposal, rather than a refusal.
        /// </summary>
        public Vorschlag Plane(Kontext kx, Befund befund, Katalogeintrag eintrag)
        {
            XmlKarte k = kx.Karte;
            if (k == null) return null;
            KartenElement e = kx.ElementVon(befund);
            if (e == null) return null;
            string attribut = eintrag.Parameterwert("attribut");
            string quelle = eintrag.Parameterwert("quelle") ?? "Wert";
            string aus = null;

            // With "Meldung", the attribute name is read from the finding. With source "Schema",
            // the value comes straight from the message's fixed-value text. Otherwise the source
            // key is derived from the attribute name; an unlisted name gives "", which the later
            // switch maps to null, ending the plan.
            if (attribut == "Meldung")
            {
                attribut = AttributEntfernen.AusMeldung(befund);
                if (quelle == "Schema")
                {
                    Match m = Hilfe.Meldung(befund.Meldung, "den festen Wert '([^']*)'");
                    if (!m.Success) return null;
                    aus = m.Groups[1].Value;
                }
                else
                {
                    quelle = attribut != null ? attribut switch
                    {
                        "currencyID" => "BT-5-oder-BT-6",
                        "unitCode" => "BT-130",
                        "mimeCode" => "Inhalt-oder-Dateiendung",
                        "format" => "Format-102",
                        "schemeID" => "Wert",
                        "filename" => "BT-122-und-mimeCode",
                        _ => "",
                    } : "";
                }
            }
            // A prefixed name such as one containing ':' is rejected, because the intervention
            // always sets the attribute with an empty namespace.
            if (attribut == null || attribut.IndexOf(':') >= 0) return null;

            // For a container element, the field key picks candidate descendant leaves that still
            // lack the attribute. The target moves to such a leaf only when exactly one exists;
            // with none or several, the container itself stays the target.
            if (!e.Blatt)
            {
                List<KartenElement> feld = Feldelemente(k, e, eintrag.Feld).Where(x => x.Attribut(attribut, "") == null).ToList();
                if (feld.Count == 1) e = feld[0];
            }
            // An attribute that is already present ends the plan, except for filename and
            // mimeCode, the Zaehler and Schema sources, or a value already read from the message;
            // those cases may overwrite an existing value.
            if (attribut != "filename" && attribut != "mimeCode"
                && e.Attribut(attribut, "") != null && quelle != "Zaehler" && aus == null && quelle != "Schema") return null;

            if (aus == null)
            {
                aus = quelle switch
                {
                    "Wert" => Schema(k, e, eintrag.Parameterwert("schemata")),
                    "BT-5" => Hilfe.Waehrung(k),
                    "BT-5-oder-BT-6" => Waehrung(k, e),
                    "BT-130" => Einheit(k, e),
                    "Inhalt-oder-Dateiendung" => MimeCode(k, e),
                    "BT-122-und-mimeCode" => Dateiname(k, e),
                    "Zaehler" => Eindeutig(k, e),
                    "Format-102" => System.Text.RegularExpressions.Regex.IsMatch(Hilfe.Getrimmt(k, e), "^[0-9]{8}$") ? "102" : null,
                    _ => null,
                };
            }
            if (aus == null) return null;

            KartenAttribut zuHaben = e.Attribut(attribut, "");
            string ist = zuHaben != null ? Hilfe.Wert(k, zuHaben) : null;
            // Equal values give no proposal, so planning again after the change was applied does
            // nothing.
            if (ist == aus) return null;

            return Vorschlag.Aus(befund, eintrag, "Attribut " + attribut + " auf „" + aus + "“ gesetzt.",
                new[] { Eingriff.AttributSetzen(e.Knotenpfad, "", attribut, aus, attribut + " setzen") },
                ist, aus, e.Knotenpfad);
        }

        /// <summary>
        /// Maps the field keys BT-34-1, BT-49-1 and BT-157-1 to a predicate on local names of the
        /// element and its ancestors, with one variant for UBL and one for the other syntax. An
        /// unknown key yields an empty list, so Plane keeps its element.
        /// </summary>
        static List<KartenElement> Feldelemente(XmlKarte k, KartenElement e, string feld)
        {
            bool ubl = Hilfe.IstUbl(k);
            Func<KartenElement, bool> passt = feld switch
            {
                "BT-34-1" => x => ubl
                    ? x.Lokal == "EndpointID" && x.Eltern?.Eltern?.Lokal == "AccountingSupplierParty"
                    : x.Lokal == "URIID" && x.Eltern?.Lokal == "URIUniversalCommunication"
                                         && x.Eltern.Eltern?.Lokal == "SellerTradeParty",
                "BT-49-1" => x => ubl
                    ? x.Lokal == "EndpointID" && x.Eltern?.Eltern?.Lokal == "AccountingCustomerParty"
                    : x.Lokal == "URIID" && x.Eltern?.Lokal == "URIUniversalCommunication"
                                         && x.Eltern.Eltern?.Lokal == "BuyerTradeParty",
                "BT-157-1" => x => ubl
                    ? x.Lokal == "ID" && x.Eltern?.Lokal == "StandardItemIdentification"
                    : x.Lokal == "GlobalID" && x.Eltern?.Lokal == "SpecifiedTradeProduct",
                _ => null,
            };
            return passt == null ? new List<KartenElement>() : e.Nachfahren().Where(x => x.Blatt && passt(x)).ToList();
        }

        /// <summary>Die Schemakennung — nur bei genau einer passenden.</summary>
        internal static string Schema(XmlKarte k, KartenElement e, string schemata)
        {
            // Each listed scheme whose check accepts the value adds one candidate, and only a
            // single candidate is returned. For example, with schemata "0088,0160", a value
            // passing both the GLN and the Gs1Gueltig check gives two candidates and therefore
            // null. The list entry "9930-DE" produces the code "9930".
            List<string> gefilterte = (schemata ?? "EM,0088").Split(',').Select(s => s.Trim()).ToList();
            string wert = Hilfe.Getrimmt(k, e);
            if (wert.Length == 0) return null;

            var ergebnis = new List<string>();
            if (gefilterte.Contains("EM") && Werte.IstEmail(wert)) ergebnis.Add("EM");
            if (gefilterte.Contains("0088") && Werte.IstGln(wert)) ergebnis.Add("0088");
            if (gefilterte.Contains("0160") && Werte.Gs1Gueltig(wert)) ergebnis.Add("0160");
            // 0204 is only offered on the buyer's endpoint or URI element.
            if (gefilterte.Contains("0204") && Werte.IstLeitwegId(wert) && IstKaeuferadresse(e)) ergebnis.Add("0204");
            if (gefilterte.Contains("9930-DE") && Werte.IstDeutscheUstId(wert)) ergebnis.Add("9930");
            if (gefilterte.Contains("VA") && Werte.IstUstId(wert)) ergebnis.Add("VA");
            // FC is excluded for values that also pass as a VAT ID or a GLN, so a number cannot be
            // claimed by both.
            if (gefilterte.Contains("FC") && !Werte.IstUstId(wert) && Werte.IstSteuernummer(wert) && !Werte.IstGln(wert)) ergebnis.Add("FC");
            return ergebnis.Count == 1 ? ergebnis[0] : null;
        }

        static bool IstKaeuferadresse(KartenElement e) =>
            (e.Lokal == "EndpointID" && e.Eltern?.Eltern?.Lokal == "AccountingCustomerParty")
            || (e.Lokal == "URIID" && e.Eltern?.Eltern?.Lokal == "BuyerTradeParty");

        /// <summary>Die Währung eines Steuerbetrags: BT-5 oder, neben einem Betrag in BT-5, BT-6.</summary>
        static string Waehrung(XmlKarte k, KartenElement e)
        {
            // Without a distinct tax currency, BT-5 is the answer. Otherwise only the
            // document-level tax total amounts are considered; there, the missing currency is the
            // one not yet used by the other totals. Example: BT-5 EUR, BT-6 SEK, another total
            // carries EUR, so the result is SEK. Both currencies or neither present gives null.
            string w = Hilfe.Waehrung(k);
            string w2 = Hilfe.Steuerwaehrung(k);
            if (w2 == null || w2 == w) return w;
            // The TaxTotal's parent must be the root, which excludes tax amounts nested in lines
            // or subtotals.
            bool steuerwährungsbetrag = (e.Lokal == "TaxAmount" && e.Eltern?.Lokal == "TaxTotal" && e.Eltern.Eltern?.Eltern == null)
                || e.Lokal == "TaxTotalAmount";
            if (!steuerwährungsbetrag) return w;
            List<string> geschwister = (e.Lokal == "TaxAmount"
                    ? k.Wurzel.Kinder.Where(x => x.Lokal == "TaxTotal").Select(t => Hilfe.Kind(t, "TaxAmount"))
                    : e.Eltern.Kinder.Where(x => x.Lokal == "TaxTotalAmount"))
                .Where(x => x != null && x != e)
                .Select(x => { var c = x.Attribut("currencyID", ""); return c != null ? Hilfe.Wert(k, c) : null; })
                .ToList();
            if (geschwister.Contains(w) && !geschwister.Contains(w2)) return w2;
            if (geschwister.Contains(w2) && !geschwister.Contains(w)) return w;
            return null;
        }

        /// <summary>Die sonst in der Position verwendete Mengeneinheit, wenn es genau eine ist.</summary>
        static string Einheit(XmlKarte k, KartenElement e)
        {
            // Walks up to the enclosing line element, then collects the distinct non-empty
            // unitCode values of all other *Quantity elements in that line. For example, two
            // quantities with "C62" give "C62", while "C62" and "KGM" give null.
            KartenElement position = e.Eltern;
            while (position != null && position.Lokal != "InvoiceLine" && position.Lokal != "CreditNoteLine"
                   && position.Lokal != "IncludedSupplyChainTradeLineItem") position = position.Eltern;
            if (position == null) return null;
            List<string> einheiten = position.Nachfahren()
                .Where(x => x.Lokal.EndsWith("Quantity", System.StringComparison.Ordinal) && x != e)
                .Select(x => { var u = x.Attribut("unitCode", ""); return u != null ? Hilfe.Wert(k, u).Trim() : null; })
                .Where(u => !string.IsNullOrEmpty(u)).Distinct().ToList();
            return einheiten.Count == 1 ? einheiten[0] : null;
        }

        /// <summary>BR-CL-24/25 — die Inhaltskennung, dann die Endung aus `filename`.</summary>
        static string MimeCode(XmlKarte k, KartenElement e)
        {
            try
            {
                // Whitespace is stripped and at most the first 64 characters are decoded. The
                // length is cut to a multiple of four so the prefix decodes on its own: 10
                // characters become 8, which decode to 6 bytes.
                string text = Regex.Replace(Hilfe.Wert(k, e), @"\s", "");
                byte[] anfang = System.Convert.FromBase64String(text.Substring(0, System.Math.Min(text.Length, 64) / 4 * 4));
                // The signatures are tested in the order PDF, PNG, JPEG. Content that is too short
                // or unknown falls through to the file extension.
                if (anfang.Length >= 4 && anfang[0] == '%' && anfang[1] == 'P' && anfang[2] == 'D' && anfang[3] == 'F') return "application/pdf";
                if (anfang.Length >= 8 && anfang[0] == 0x89 && anfang[1] == 'P' && anfang[2] == 'N' && anfang[3] == 'G') return "image/png";
                if (anfang.Length >= 3 && anfang[0] == 0xFF && anfang[1] == 0xD8 && anfang[2] == 0xFF) return "image/jpeg";
            }
            catch (System.FormatException) { /* kein Base64 — die Endung entscheidet */ }
            // If the content gives no answer, the first code that the Mime mapping returns for the
            // filename's extension is used; a name without an extension gives null.
            var fn = e.Attribut("filename", "");
            string name = fn != null ? Hilfe.Wert(k, fn) : null;
            string endung = name == null ? "" : System.IO.Path.GetExtension(name).TrimStart('.');

            var treffer = endung.Length == 0 ? Array.Empty<string>() : Abbildungen.Codes(Abbildungen.Mime, endung);
            return treffer.Count > 0 ? treffer[0] : null;
        }

        /// <summary>Ein Dateiname aus der Kennung des Dokuments und der Endung zum mimeCode.</summary>
        static string Dateiname(XmlKarte k, KartenElement e)
        {
            // Needs an existing mimeCode. The extension is the first mapping key without '/' whose
            // first value equals that mimeCode.
            var mime = e.Attribut("mimeCode", "");
            string mw = mime != null ? Hilfe.Wert(k, mime).Trim() : null;
            if (mw == null) return null;

            // die erste Endung der Liste
            string endung = Abbildungen.Alle(Abbildungen.Mime).Where(kv => kv.Key.IndexOf('/') < 0 && kv.Value[0] == mw)
                                                   .Select(kv => kv.Key).FirstOrDefault();
            // The grandparent's ID child is tried before the parent's IssuerAssignedID.
            var baustein = Hilfe.Kind(e.Eltern?.Eltern, "ID") ?? Hilfe.Kind(e.Eltern, "IssuerAssignedID");
            if (endung == null || baustein == null) return null;
            // Runs of characters other than word characters, '.' and '-' become '_', and outer
            // underscores are trimmed. For example, "RE 17/A" with extension pdf gives
            // "RE_17_A.pdf"; an ID consisting only of such characters gives null.
            string id = System.Text.RegularExpressions.Regex.Replace(Hilfe.Getrimmt(k, baustein), @"[^\w.-]+", "_").Trim('_');
            return id.Length > 0 ? id + "." + endung : null;
        }

        /// <summary>BR-DEX-11 — Dateiname und Endung zusammen eindeutig.</summary>
        static string Eindeutig(XmlKarte k, KartenElement e)
        {
            // Renames only a later duplicate. Other elements with the same local name supply the
            // names already taken.
            var fn = e.Attribut("filename", "");
            string name = fn != null ? Hilfe.Wert(k, fn) : null;
            if (name == null) return null;
            var geschwister = k.Elemente.Where(x => x.Lokal == e.Lokal && x.Attribut("filename", "") != null && x != e)
                               .Select(x => Hilfe.Wert(k, x.Attribut("filename", ""))).ToList();
            // Das erste Auftreten eines Namens behält ihn; erst ein späteres bekommt einen neuen.
            bool vorher = k.Elemente.TakeWhile(x => x != e).Any(x => x.Lokal == e.Lokal && x.Attribut("filename", "") is { } f && Hilfe.Wert(k, f) == name);
            if (!vorher) return null;
            string stamm = System.IO.Path.GetFileNameWithoutExtension(name), endung = System.IO.Path.GetExtension(name);
            // Tries stem-2, stem-3 and so on, keeping the extension: a second "a.pdf" becomes
            // "a-2.pdf", or "a-3.pdf" if that name is taken. After 998 tries it gives up with
            // null.
            for (int n = 2; n < 1000; n++)
            {
                string kandidat = stamm + "-" + n + endung;
                if (!geschwister.Contains(kandidat)) return kandidat;
            }
            return null;
        }
    }
}
