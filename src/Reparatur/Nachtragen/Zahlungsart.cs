/*
 * Finds which payment means codes an invoice suggests and sets one of them, in UBL or CII as
 * chosen by the ubl flag. Moeglichkeiten and Werte build choices from the current XmlKarte; Wende
 * and AlleSetzen change the document through XmlEditor and report whether anything changed. The
 * three groups tie codes to the child elements that carry their details. Moeglichkeiten can thus
 * offer a group's code where only its elements are present, and Wende can remove the details of
 * the groups not chosen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talrolor.ERechnung.Kern;

namespace Talrolor.ERechnung.Reparatur.Nachtragen
{
    /// <summary>
    /// Widersprüchliche Zahlungsangaben: welche Zahlungsarten die Rechnung nahelegt, und das Festlegen
    /// einer davon. Die Gruppen folgen BR-DE-23 bis BR-DE-25: Überweisung (BG-17), Karte (BG-18), Lastschrift (BG-19).
    /// </summary>
    internal static class Zahlungsart
    {
        private sealed class Gruppe
        {
            public string[] Codes;
            public string[] Ubl;
            public string[] Cii;
        }

        /// <summary>
        /// The first code of each group is the one Moeglichkeiten adds when the group's elements
        /// appear without any of its codes.
        /// </summary>
        private static readonly Gruppe[] Gruppen =
        {
            new Gruppe { Codes = new[] { "58", "30" }, Ubl = new[] { "PayeeFinancialAccount" },
                Cii = new[] { "PayeePartyCreditorFinancialAccount", "PayeeSpecifiedCreditorFinancialInstitution" } },
            new Gruppe { Codes = new[] { "48", "54", "55" }, Ubl = new[] { "CardAccount" },
                Cii = new[] { "ApplicableTradeSettlementFinancialCard" } },
            new Gruppe { Codes = new[] { "59" }, Ubl = new[] { "PaymentMandate" },
                Cii = new[] { "PayerPartyDebtorFinancialAccount" } },
        };

        /// <summary>Namen nach UNTDID 4461.</summary>
        private static readonly Dictionary<string, string> Namen = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["1"] = "Nicht festgelegt",
            ["10"] = "Barzahlung",
            ["20"] = "Scheck",
            ["30"] = "Überweisung",
            ["31"] = "Belastung",
            ["42"] = "Zahlung auf ein Bankkonto",
            ["48"] = "Bankkarte",
            ["49"] = "Lastschrift",
            ["54"] = "Kreditkarte",
            ["55"] = "Debitkarte",
            ["57"] = "Dauerauftrag",
            ["58"] = "SEPA-Überweisung",
            ["59"] = "SEPA-Lastschrift",
            ["68"] = "Online-Zahlungsdienst",
            ["97"] = "Verrechnung",
            ["ZZZ"] = "Gesondert vereinbart",
        };

        private static string Mittel(bool ubl) => ubl ? "PaymentMeans" : "SpecifiedTradeSettlementPaymentMeans";
        private static string Codename(bool ubl) => ubl ? "PaymentMeansCode" : "TypeCode";

        /// <summary>
        /// Every payment means element anywhere in the document, found by local name in the cac
        /// namespace for UBL or the ram namespace for CII.
        /// </summary>
        private static IEnumerable<KartenElement> Zahlungsmittel(XmlKarte karte, bool ubl) =>
            karte.Alle(Mittel(ubl), Eintragen.Namensraeume[ubl ? "cac" : "ram"]);

        /// <summary>
        /// Only leaf children are taken as code elements; a code element with children is ignored.
        /// </summary>
        private static IEnumerable<KartenElement> Codeelemente(XmlKarte karte, bool ubl) =>
            Zahlungsmittel(karte, ubl).SelectMany(m => m.Kinder.Where(k => k.Lokal == Codename(ubl) && k.Blatt));

        /// <summary>Die Codes in der Rechnung, dazu die Zahlungsart jeder vorhandenen Gruppe, zu der kein Code passt.</summary>
        public static List<Auswahl> Moeglichkeiten(XmlKarte karte, bool ubl)
        {
            // Codes in document order, trimmed, without blanks or duplicates.
            var codes = Codeelemente(karte, ubl).Select(e => Strategien.Hilfe.Wert(karte, e).Trim())
                .Where(c => c.Length > 0).Distinct().ToList();
            // Local names of the children of all payment means elements together, not per element.
            var vorhanden = new HashSet<string>(Zahlungsmittel(karte, ubl).SelectMany(m => m.Kinder).Select(k => k.Lokal));
            // Example: a UBL invoice with code 58 and a CardAccount child yields 58 and 48; if 54
            // is present instead, nothing is added for the card group.
            foreach (var g in Gruppen)
                if ((ubl ? g.Ubl : g.Cii).Any(vorhanden.Contains) && !g.Codes.Any(codes.Contains))
                    codes.Add(g.Codes[0]);
            return codes.Select(c => new Auswahl(c, Name(c))).ToList();
        }

        /// <summary>Die verschiedenen Werte der Elemente dieses Namens.</summary>
        public static List<Auswahl> Werte(XmlKarte karte, string lokal) =>
            karte.Alle(lokal).Where(e => e.Blatt).Select(e => Strategien.Hilfe.Wert(karte, e).Trim())
                .Where(w => w.Length > 0).Distinct().Select(w => new Auswahl(w, w)).ToList();

        /// <summary>
        /// A code missing from the table gets an empty name.
        /// </summary>
        public static string Name(string code) => code != null && Namen.TryGetValue(code, out var n) ? n : "";

        /// <summary>
        /// Setzt den Code in allen Zahlungsanweisungen und entfernt dort die Angaben der anderen Gruppen.
        /// Ein Code außerhalb der Gruppen lässt die Angaben stehen.
        /// </summary>
        public static bool Wende(XmlEditor editor, string code, bool ubl)
        {
            bool geaendert = false;
            KartenElement e;
            // The query is repeated on editor.Karte after every change, and the loop runs until
            // every code element holds the code; values are compared after trimming.
            while ((e = Codeelemente(editor.Karte, ubl).FirstOrDefault(x => Strategien.Hilfe.Wert(editor.Karte, x).Trim() != code)) != null)
                geaendert |= editor.WertSetzen(e, code) != null;
            // A code in no group, such as 49 or 10, changes only the code elements and leaves all
            // account, card and mandate details in place.
            var eigene = Gruppen.FirstOrDefault(g => g.Codes.Contains(code));
            if (eigene == null) return geaendert;
            // Example: 58 in CII removes ApplicableTradeSettlementFinancialCard and
            // PayerPartyDebtorFinancialAccount from every payment means.
            var fremd = new HashSet<string>(Gruppen.Where(g => g != eigene).SelectMany(g => ubl ? g.Ubl : g.Cii));
            // Re-queried after each removal as well; only direct children of payment means
            // elements are removed.
            while ((e = Zahlungsmittel(editor.Karte, ubl).SelectMany(m => m.Kinder).FirstOrDefault(k => fremd.Contains(k.Lokal))) != null)
                geaendert |= editor.ElementEntfernen(e) != null;
            return geaendert;
        }

        /// <summary>Setzt jedes Element dieses Namens auf den Wert.</summary>
        public static bool AlleSetzen(XmlEditor editor, string lokal, string wert)
        {
            bool geaendert = false;
            KartenElement e;
            // Only leaf elements are set. They are compared with the untrimmed value and looked up
            // on the map afresh after every change.
            while ((e = editor.Karte.Alle(lokal).FirstOrDefault(x => x.Blatt && Strategien.Hilfe.Wert(editor.Karte, x) != wert)) != null)
                geaendert |= editor.WertSetzen(e, wert) != null;
            return geaendert;
        }
    }
}
