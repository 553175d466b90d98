/*
 * Plans repair proposals that recompute single amounts of an invoice: the line net amount
 * (BT-131), a missing line net price (BT-146), and the amount of a percentage-based allowance or
 * charge. It also builds a sign flip that turns a line with negative quantity and prices positive.
 * Plane and Vorzeichen both locate the affected line or allowance by walking up from the finding's
 * element with Um. Plane passes its computed value through Wahl, which decides whether the change
 * is applied directly or offered as one of two alternatives. Vorzeichen picks its element paths
 * separately for UBL and CII.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Kern.Xsd;

namespace Talrolor.ERechnung.Reparatur.Rechnen
{
    /// <summary>
    /// Einzelbeträge neu berechnen: Positionsnetto, Nettopreis, Nachlass/Zuschlag am Beleg und in den
    /// Positionen; dazu das Umdrehen negativer Mengen und Preise einer Position.
    /// </summary>
    public static class Einzelbetraege
    {
        /// <summary>
        /// Returns the list entry whose element starts at the anchor or at one of its ancestors,
        /// trying the anchor first and then moving upward. A finding on a child node, such as a
        /// price inside a line, therefore resolves to the innermost enclosing entry. Returns null
        /// if no ancestor matches or the anchor is null.
        /// </summary>
        static T Um<T>(IEnumerable<T> liste, KartenElement anker, Func<T, KartenElement> element)
            where T : class
        {
            for (KartenElement e = anker; e != null; e = e.Eltern)
            {
                foreach (var x in liste) if (element(x).Start == e.Start) return x;
            }
            return null;
        }

        static Vorschlag Wahl(Befund b, Katalogeintrag e, string was, Eingriff eingriff,
            string alt, string neu, string pfad, bool vorhanden)
        {
            // When the target value is missing there is nothing to contradict, so the computed
            // value is proposed directly with its single intervention.
            if (!vorhanden)
                return new Vorschlag(b, e.Code, Reparaturklasse.Bestaetigen, e.Strategie,
                    was + " berechnet: " + neu + ".", new[] { eingriff }, alt, neu, pfad, e.Feld, false);
            // An existing but different value may be correct while the line data are wrong. The
            // proposal therefore carries no direct intervention and offers two alternatives
            // instead: recomputing the value or checking the lines.
            var alternativen = new[]
            {
                new Alternative(was + " neu berechnen", new[] { eingriff }, neu),
                new Alternative("Positionen prüfen: Ist eine Position falsch, lässt sich das nicht " +
                    "reparieren. Lass die Rechnung dann neu erstellen.", null, null)
            };
            return new Vorschlag(b, e.Code, Reparaturklasse.Bestaetigen, e.Strategie,
                was + " passt nicht zu den Angaben der Position: " + alt + " statt " + neu + ".",
                null, alt, neu, pfad, e.Feld, false, alternativen);
        }

        // Setzt den Betrag auf den neuen Wert; fehlt er, wird er eingefügt.
        static Eingriff Setze(Betrag b, decimal neu, Rechnungszahlen z, Einfuegeposition pos) =>
            Eingriffe.Betrag(new Korrektur(b, neu), z, pos);

        /// <summary>
        /// Dispatches on the reported field: BT-131 recomputes the line net amount, BT-146 derives
        /// a missing net price, and any other field is treated as an allowance or charge amount.
        /// Returns null when nothing needs to be changed or nothing can be computed.
        /// </summary>
        public static Vorschlag Plane(Kontext k, Befund befund, Katalogeintrag eintrag,
            Rechnungszahlen z, string feld)
        {
            var anker = k.ElementVon(befund);
            var pos = k.Positionen;
            if (feld == "BT-131")
            {
                var p = Um(z.Positionen, anker, x => x.Element);
                // Ohne Menge, Einzelpreis oder einen Ort für den Nettobetrag gibt es nichts zu tun.
                if (p == null || p.Menge == null || p.Preis == null || p.Preis.Wert == null ||
                    p.Netto.Eltern == null) return null;
                // Der Positionsnettobetrag ist (Menge × Einzelpreis / Basismenge) + Zuschlaege
                // − Nachlaesse, je gerundet.
                decimal basis = p.Basismenge is { } b && b != 0 ? b : 1m;
                // Allowance and charge sums are rounded separately, and entries without a value
                // count as zero. A missing or zero base quantity falls back to 1.
                decimal plus = Rundung.Runde2(p.Abschlaege.Where(a => a.IstZuschlag)
                    .Sum(a => a.Betrag.Wert ?? 0));
                decimal minus = Rundung.Runde2(p.Abschlaege.Where(a => !a.IstZuschlag)
                    .Sum(a => a.Betrag.Wert ?? 0));
                // Example: quantity 3, price 10.00 and base quantity 2 give 3 × 5.00 = 15.00; with
                // a charge of 1.50 and an allowance of 0.50 the result is 16.00.
                decimal aus = Rundung.Runde2(p.Menge.Value * (p.Preis.Wert.Value / basis) + plus - minus);
                if (p.Netto.Wert == aus) return null;
                // Bei PEPPOL-R120 wird eine Abweichung bis 0,02 hingenommen.
                if (eintrag.Code == "PEPPOL-EN16931-R120" && p.Netto.Wert is { } alt
                    && Math.Abs(alt - aus) <= 0.02m) return null;
                // If the net amount element is missing, the parent's path is used and the value is
                // inserted there.
                return Wahl(befund, eintrag, "Nettobetrag der Position",
                    Setze(p.Netto, aus, z, pos), p.Netto.Text, Rundung.Text(aus),
                    (p.Netto.Element ?? p.Netto.Eltern).Knotenpfad, p.Netto.Element != null);
            }
            if (feld == "BT-146")
            {
                // Der Nettopreis wird aus Menge und Nettobetrag nur abgeleitet, wenn er fehlt,
                // die Position keine Nachlässe oder Zuschläge trägt und die Division auf
                // 4 Dezimalen ohne Rest aufgeht.
                var p = Um(z.Positionen, anker, x => x.Element);
                // Processing continues only if a price object exists but its element is missing, a
                // net amount and a nonzero quantity are present, and the line has no allowances or
                // charges.
                if (p == null || p.Preis is not { Element: null } || p.Netto.Wert is not { } netto
                    || p.Menge is not { } menge || menge == 0 || p.Abschlaege.Count > 0) return null;
                decimal basis = p.Basismenge is { } b && b != 0 ? b : 1m;
                decimal preis = netto / menge * basis;
                // Example: a net amount of 10.00 over quantity 4 gives 2.5, which is accepted as
                // "2.50". Over quantity 3 it gives 3.3333…, which is not exact at four decimals,
                // so no proposal is made.
                if (decimal.Round(preis, 4) != preis) return null;
                // The format keeps at least two and at most four decimals and always uses a point
                // as separator.
                string aus = preis.ToString("0.00##", CultureInfo.InvariantCulture);
                var neu = new NeuesElement(p.Preis.Name, aus);
                // UBL amounts carry the currency as an attribute, so it is added when the document
                // currency is known.
                if (z.Ubl && z.Waehrung != null)
                    neu.MitAttribut(new XmlQualifiedName("currencyID"), z.Waehrung);
                var eingriff = Eingriff.ElementEinfuegen(p.Preis.Eltern.Knotenpfad, neu, pos,
                    "Nettopreis eingetragen: " + aus);
                // The price was absent, so Wahl always proposes the insertion directly.
                return Wahl(befund, eintrag, "Nettopreis", eingriff, null, aus,
                    p.Preis.Eltern.Knotenpfad, false);
            }

            // Document-level and line-level allowances and charges are searched together, so the
            // entry nearest to the finding wins.
            var ab = Um(z.Abschlaege.Concat(z.Positionen.SelectMany(x => x.Abschlaege)).ToList()
                , anker, x => x.Element);
            // Only entries with both a base amount and a percentage can be recomputed.
            if (ab == null || ab.Grundbetrag == null || ab.Prozent == null) return null;
            // Example: a base of 200.00 at 2.5 % gives 5.00.
            decimal soll = Rundung.Runde2(ab.Grundbetrag.Value * ab.Prozent.Value / 100);
            // Rule codes starting with PEPPOL tolerate a difference of up to 0.02; all other codes
            // require an exact match. A missing amount skips this check and leads to a proposal
            // that inserts it.
            if (ab.Betrag.Wert is { } ist
                && Math.Abs(ist - soll) <= (eintrag.Code.StartsWith("PEPPOL", StringComparison.Ordinal) ? 0.02m : 0)) return null;
            string was = ab.IstZuschlag ? "Betrag des Zuschlags" : "Betrag des Nachlasses";
            return Wahl(befund, eintrag, was, Setze(ab.Betrag, soll, z, pos),
                ab.Betrag.Text, Rundung.Text(soll), (ab.Betrag.Element ?? ab.Element).Knotenpfad,
                ab.Betrag.Element != null);
        }

        /// <summary>
        /// Flips the sign of a number text without reformatting it. The text is trimmed first. A
        /// zero stays as it is, so no "-0" appears; a leading minus is removed, a leading plus
        /// becomes a minus, and otherwise a minus is prepended.
        /// </summary>
        static string Negiert(string t)
        {
            t = t.Trim();
            return Rechnungszahlen.Zahl(t) == 0m ? t
                : t.StartsWith("-", StringComparison.Ordinal) ? t.Substring(1)
                : t.StartsWith("+", StringComparison.Ordinal) ? "-" + t.Substring(1)
                : "-" + t;
        }

        /// <summary>Dreht eine Position ins Positive: negative Menge und negative Preise werden
        /// gemeinsam kehrtgemacht. Der Nettobetrag der Position bleibt damit unberührt.</summary>
        public static Vorschlag Vorzeichen(Kontext k, Befund befund, Katalogeintrag eintrag, Rechnungszahlen z)
        {
            var karte = k.Karte;
            var anker = k.ElementVon(befund);
            var p = Um(z.Positionen, anker, x => x.Element);
            if (p == null) return null;
            bool ubl = z.Ubl;
            // Quantity, net price, gross price and the gross price's allowance amount are located
            // by syntax-specific child paths below the line element.
            var m = ubl ? Unter(p.Element, "InvoicedQuantity") ?? Unter(p.Element, "CreditedQuantity")
                : Unter(p.Element, "SpecifiedLineTradeDelivery", "BilledQuantity");
            var np = ubl ? Unter(p.Element, "Price", "PriceAmount")
                : Unter(p.Element, "SpecifiedLineTradeAgreement", "NetPriceProductTradePrice", "ChargeAmount");
            var bp = ubl ? Unter(p.Element, "Price", "AllowanceCharge", "BaseAmount")
                : Unter(p.Element, "SpecifiedLineTradeAgreement", "GrossPriceProductTradePrice", "ChargeAmount");
            var brutto = ubl ? Unter(p.Element, "Price", "AllowanceCharge", "Amount")
                : Unter(p.Element, "SpecifiedLineTradeAgreement", "GrossPriceProductTradePrice",
                    "AppliedTradeAllowanceCharge", "ActualAmount");
            // Without a value for both quantity and net price there is nothing to flip.
            if (m == null || np == null || Wert(m) == null || Wert(np) == null) return null;
            // When a gross price is present, the flipped net price must still equal the flipped
            // gross price minus the allowance amount. Example: net −8, gross −10 and allowance 2
            // give 8 = 10 − 2. Otherwise the flip would break the price relation, and nothing is
            // proposed.
            if (bp != null)
            {
                decimal? nd = Rechnungszahlen.Zahl(Negiert(Wert(np))),
                    bd = Rechnungszahlen.Zahl(Negiert(Wert(bp) ?? "")),
                    ad = Rechnungszahlen.Zahl(Wert(brutto) ?? "0");
                if (nd is null || bd is null || ad is null || nd != bd - ad) return null;
            }
            // Quantity and net price are negated together, so their product and the line net
            // amount keep their value.
            var zug = new List<Eingriff>
            {
                Eingriff.WertSetzen(m.Knotenpfad, Negiert(Wert(m)), "Menge negiert: " + Wert(m) + " → " + Negiert(Wert(m))),
                Eingriff.WertSetzen(np.Knotenpfad, Negiert(Wert(np)), "Nettopreis negiert: " + Wert(np) + " → " + Negiert(Wert(np)))
            };
            // The gross price is flipped only when it has a value.
            if (bp != null && Wert(bp) != null)
                zug.Add(Eingriff.WertSetzen(bp.Knotenpfad, Negiert(Wert(bp)), "Bruttopreis negiert: " + Wert(bp) + " → " + Negiert(Wert(bp))));
            return new Vorschlag(befund, eintrag.Code, Reparaturklasse.Bestaetigen, eintrag.Strategie,
                "Preise dürfen nicht negativ sein. Menge und Preise werden gemeinsam umgedreht; der " +
                "Nettobetrag der Position bleibt gleich.",
                zug, Wert(np), Negiert(Wert(np)), np.Knotenpfad, eintrag.Feld, false);

            // Reads an element's text, unescaped and trimmed; returns null for a missing or empty
            // element.
            string Wert(KartenElement e)
            {
                return e == null || e.Leer ? null :
                    XmlZeichen.Entschluessele(karte.Inhalt(e), false).Trim();
            }
        }

        /// <summary>
        /// Descends one level per given local name, taking the first matching child each time; a
        /// missing step makes the result null.
        /// </summary>
        internal static KartenElement Unter(KartenElement e, params string[] namen)
        {
            foreach (var n in namen)
                e = e?.Kinder.FirstOrDefault(x => x.Lokal == n);
            return e;
        }
    }
}
