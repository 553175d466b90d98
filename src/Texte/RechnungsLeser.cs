/*
 * Reads the main fields of an XML e-invoice in CII or UBL syntax into a Rechnungsdaten object
 * using namespace-aware XPath. Lies picks the syntax, and Cii or Ubl fill the object section by
 * section. Both use the helpers V, Knoten, Erster and Texte, which take absolute paths from the
 * stored root navigator or relative paths from a node found earlier. Compiled expressions are
 * cached per path string across all calls on one instance. Each string is trimmed, turned to null
 * when empty and shortened to MaxWert, and invoice lines and line adjustments are capped by limits
 * on Rechnungsdaten.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;
using Talrolor.ERechnung.Kern;

namespace Talrolor.ERechnung.Texte
{
    // Liest die wichtigsten Angaben aus einer E-Rechnung (CII oder UBL) per XPath.
    internal sealed class RechnungsLeser
    {
        /// <summary>
        /// Limit passed to PhpText.KuerzeAufZeichen for every non-empty value that V, TextClip or
        /// Clip returns; attribute values read through Attribut are not limited.
        /// </summary>
        private const int MaxWert = 1000;

        /// <summary>
        /// Default context for every query without a context node; it is a private clone, so moving
        /// it never moves the navigator the caller passed in.
        /// </summary>
        private readonly XPathNavigator _wurzel;
        /// <summary>
        /// Prefix table built on the document's own NameTable; every prefix used in the path
        /// literals below must be registered here.
        /// </summary>
        private readonly XmlNamespaceManager _ns;
        /// <summary>
        /// Cache of compiled XPath keyed by the exact path text with ordinal comparison, so "x" and
        /// the "string(x)" that V builds are separate entries.
        /// </summary>
        private readonly Dictionary<string, XPathExpression> _ausdruecke = new Dictionary<string, XPathExpression>(StringComparer.Ordinal);

        public RechnungsLeser(XPathNavigator dokument)
        {
            _wurzel = dokument.Clone();
            _wurzel.MoveToRoot();
            _ns = new XmlNamespaceManager(_wurzel.NameTable);
            // CII prefixes rsm, ram and udt come first, followed by the UBL prefixes cbc and cac
            // used by Ubl, UblPartei and UblSteuerIds.
            _ns.AddNamespace("rsm", "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100");
            _ns.AddNamespace("ram", "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100");
            _ns.AddNamespace("udt", "urn:un:unece:uncefact:data:standard:UnqualifiedDataType:100");
            _ns.AddNamespace("cbc", "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2");
            _ns.AddNamespace("cac", "urn:oasis:names:specification:ubl:schema:xsd:CommonAggregateComponents-2");
        }

        /// <summary>
        /// Only the exact text "cii" selects the CII reader; every other value, including null or
        /// an unknown name, goes to Ubl, and only "ubl-cn" turns on credit-note paths there.
        /// </summary>
        public Rechnungsdaten Lies(string syntax)
        {
            switch (syntax)
            {
                case "cii":
                    return Cii();
                default:
                    return Ubl(syntax == "ubl-cn");
            }
        }

        /// <summary>
        /// Strips only space, tab, line feed, carriage return, NUL and vertical tab from both ends;
        /// other whitespace, such as a non-breaking space, stays in the value.
        /// </summary>
        private static string TrimPhp(string s)
        {
            return s.Trim(' ', '\t', '\n', '\r', '\0', '\x0B');
        }

        /// <summary>
        /// Compiles a path on first use and stores it, then hands each caller a clone of the cached
        /// expression rather than the stored instance.
        /// </summary>
        private XPathExpression Ausdruck(string pfad)
        {
            XPathExpression e;
            if (!_ausdruecke.TryGetValue(pfad, out e))
            {
                e = XPathExpression.Compile(pfad, _ns);
                _ausdruecke[pfad] = e;
            }
            return e.Clone();
        }

        /// <summary>
        /// Wrapping the path in string() yields the text of the first matching node in document
        /// order, or "" when nothing matches. Example: "  4711\n" becomes "4711", while an
        /// all-whitespace value or a missing node becomes null.
        /// </summary>
        private string V(string pfad, XPathNavigator ctx = null)
        {
            string r = (ctx ?? _wurzel).Evaluate(Ausdruck("string(" + pfad + ")")) as string;
            r = r == null ? "" : TrimPhp(r);
            return r == "" ? null : Kuerze(r);
        }

        private static string Kuerze(string s)
        {
            return PhpText.KuerzeAufZeichen(s, MaxWert);
        }

        /// <summary>
        /// Returns every match in document order. Each node is cloned because the iterator's
        /// Current moves on with MoveNext, and the clones later serve as context nodes for relative
        /// paths.
        /// </summary>
        private List<XPathNavigator> Knoten(string pfad, XPathNavigator ctx = null)
        {
            XPathNavigator c = ctx ?? _wurzel;
            var r = new List<XPathNavigator>();
            var it = c.Select(Ausdruck(pfad));
            while (it.MoveNext()) r.Add(it.Current.Clone());
            return r;
        }

        /// <summary>
        /// Same as Knoten but stops after the first match and returns null when there is none, so
        /// callers must check for null before using the result as a context.
        /// </summary>
        private XPathNavigator Erster(string pfad, XPathNavigator ctx = null)
        {
            var it = (ctx ?? _wurzel).Select(Ausdruck(pfad));
            return it.MoveNext() ? it.Current.Clone() : null;
        }

        /// <summary>
        /// Maps "" to null and shortens anything else; unlike V it does not trim, so it relies on
        /// TextClip having trimmed already.
        /// </summary>
        private static string Clip(string s)
        {
            return s == "" ? null : Kuerze(s);
        }

        /// <summary>
        /// Node counterpart of V for nodes that are already selected: trims the node's text value,
        /// then applies the empty-to-null rule and the length limit.
        /// </summary>
        private static string TextClip(XPathNavigator n)
        {
            return Clip(TrimPhp(n.Value));
        }

        /// <summary>
        /// Collects the trimmed text of every match in document order without any count limit, and
        /// skips blank nodes instead of adding nulls.
        /// </summary>
        private List<string> Texte(string pfad, XPathNavigator ctx = null)
        {
            var r = new List<string>();
            foreach (var n in Knoten(pfad, ctx))
                { string t = TextClip(n); if (t != null) r.Add(t); }
            return r;
        }

        // Derselbe Betrag kann mehrfach vorkommen: bevorzugt wird der in der
        // Dokumentenwährung, sonst der erste.
        private string BetragInWaehrung(string pfad, XPathNavigator ctx, string waehrung)
        {
            // A null context yields no candidates and therefore null. Example: TaxTotalAmount
            // nodes with currencyID "EUR" and "USD" and waehrung "USD" return the second; with
            // waehrung null the loop never matches.
            var funde = ctx == null ? new List<XPathNavigator>() : Knoten(pfad, ctx);
            foreach (var n in funde)
                if (waehrung != null && Attribut(n, "currencyID") == waehrung)
                    return TextClip(n);
            // Used when no currency is known or no node carries the wanted currencyID.
            return funde.Count > 0 ? TextClip(funde[0]) : null;
        }

        /// <summary>
        /// Reads an attribute with no namespace from a clone, so n keeps its position; a missing
        /// attribute gives null, and present values are not trimmed or shortened.
        /// </summary>
        private static string Attribut(XPathNavigator n, string name)
        {
            var a = n.Clone();
            return a.MoveToAttribute(name, "") ? a.Value : null;
        }

        /// <summary>
        /// Matches exactly eight digits and nothing else, so values with separators or a time part
        /// do not match.
        /// </summary>
        private static readonly Regex RxCiiDatum = new Regex("^([0-9]{4})([0-9]{2})([0-9]{2})$", RegexOptions.CultureInvariant);
        /// <summary>
        /// Anchored only at the start: any text beginning with two ASCII letters matches, whatever
        /// follows.
        /// </summary>
        private static readonly Regex RxLaenderKuerzel = new Regex("^[A-Za-z]{2}", RegexOptions.CultureInvariant);

        /// <summary>
        /// Inserts hyphens into an eight-digit string without checking the date, so "12345678"
        /// becomes "1234-56-78". Any other text is returned unchanged, and null stays null.
        /// </summary>
        internal static string CiiDatum(string s)
        {
            if (s == null) return null;
            var m = RxCiiDatum.Match(s);
            return m.Success ? m.Groups[1].Value + "-" + m.Groups[2].Value + "-" + m.Groups[3].Value : s;
        }

        /// <summary>
        /// Fills Rechnungsdaten from a CII document. Header fields come from ExchangedDocument.
        /// Agreement, delivery and settlement are each read only when present, so missing parts
        /// leave those fields at whatever Rechnungsdaten sets by default.
        /// </summary>
        private Rechnungsdaten Cii()
        {
            var d = new Rechnungsdaten();
            d.Typ = V("/rsm:CrossIndustryInvoice/rsm:ExchangedDocument/ram:TypeCode");
            d.Nummer = V("/rsm:CrossIndustryInvoice/rsm:ExchangedDocument/ram:ID");
            d.Rechnungsdatum = CiiDatum(V("/rsm:CrossIndustryInvoice/rsm:ExchangedDocument/ram:IssueDateTime/udt:DateTimeString"));
            d.Notizen = Texte("/rsm:CrossIndustryInvoice/rsm:ExchangedDocument/ram:IncludedNote/ram:Content");

            var trans = Erster("/rsm:CrossIndustryInvoice/rsm:SupplyChainTradeTransaction");
            // Without a trade transaction, only type, number, date and notes are filled, and no
            // lines are read.
            if (trans == null) return d;
            var vertrag = Erster("ram:ApplicableHeaderTradeAgreement", trans);
            var lieferung = Erster("ram:ApplicableHeaderTradeDelivery", trans);
            var abrechnung = Erster("ram:ApplicableHeaderTradeSettlement", trans);

            if (vertrag != null)
            {
                d.Leitweg = V("ram:BuyerReference", vertrag);
                d.Bestellreferenz = V("ram:BuyerOrderReferencedDocument/ram:IssuerAssignedID", vertrag);
                // CiiPartei returns an empty Partei for a missing party, so Verkaeufer and Kaeufer
                // are set whenever the agreement exists.
                d.Verkaeufer = CiiPartei(Erster("ram:SellerTradeParty", vertrag));
                d.Kaeufer = CiiPartei(Erster("ram:BuyerTradeParty", vertrag));
            }
            if (lieferung != null)
            {
                d.Lieferdatum = CiiDatum(V("ram:ActualDeliverySupplyChainEvent/ram:OccurrenceDateTime/udt:DateTimeString", lieferung));
                var ort = Erster("ram:ShipToTradeParty", lieferung);
                // Lieferadresse is created only when a ShipToTradeParty exists; the UBL path
                // always creates one.
                if (ort != null)
                    d.Lieferadresse = new Lieferanschrift
                    {
                        Name = V("ram:Name", ort),
                        Strasse = V("ram:PostalTradeAddress/ram:LineOne", ort),
                        Strasse2 = V("ram:PostalTradeAddress/ram:LineTwo", ort),
                        Plz = V("ram:PostalTradeAddress/ram:PostcodeCode", ort),
                        Ort = V("ram:PostalTradeAddress/ram:CityName", ort),
                        Land = V("ram:PostalTradeAddress/ram:CountryID", ort),
                    };
            }
            if (abrechnung != null)
            {
                // Read before the totals because BetragInWaehrung below needs the document
                // currency to pick the tax total.
                d.Waehrung = V("ram:InvoiceCurrencyCode", abrechnung);
                d.LeistungVon = CiiDatum(V("ram:BillingSpecifiedPeriod/ram:StartDateTime/udt:DateTimeString", abrechnung));
                d.LeistungBis = CiiDatum(V("ram:BillingSpecifiedPeriod/ram:EndDateTime/udt:DateTimeString", abrechnung));
                // Only the first payment means is used; its fields are null when there is none,
                // while the payment terms and reference are still read from the settlement.
                var art = Erster("ram:SpecifiedTradeSettlementPaymentMeans", abrechnung);
                d.Faelligkeit = CiiDatum(V("ram:SpecifiedTradePaymentTerms/ram:DueDateDateTime/udt:DateTimeString", abrechnung));
                // Every non-blank terms description is kept and joined with line breaks; an empty
                // list gives null.
                var bed = Texte("ram:SpecifiedTradePaymentTerms/ram:Description", abrechnung);
                d.Zahlung = new Zahlung
                {
                    Zahlart = art != null ? V("ram:TypeCode", art) : null,
                    Zahltext = art != null ? V("ram:Information", art) : null,
                    Iban = art != null ? V("ram:PayeePartyCreditorFinancialAccount/ram:IBANID", art) : null,
                    Bic = art != null ? V("ram:PayeeSpecifiedCreditorFinancialInstitution/ram:BICID", art) : null,
                    Bedingungen = bed.Count > 0 ? string.Join("\n", bed) : null,
                    Verwendung = V("ram:PaymentReference", abrechnung),
                };
                // Adds one tax row per ApplicableTradeTax of the settlement, with no count limit.
                foreach (var t in Knoten("ram:ApplicableTradeTax", abrechnung))
                    d.Steuern.Add(new Steuerzeile
                    {
                        Kategorie = V("ram:CategoryCode", t), Satz = V("ram:RateApplicablePercent", t),
                        Basis = V("ram:BasisAmount", t), Betrag = V("ram:CalculatedAmount", t),
                        Befreiung = V("ram:ExemptionReason", t), Befreiungscode = V("ram:ExemptionReasonCode", t),
                    });
                // Document-level allowances and charges; the indicator counts as a charge only for
                // exactly "true" or "1".
                foreach (var n in Knoten("ram:SpecifiedTradeAllowanceCharge", abrechnung))
                    d.Nachlaesse.Add(new Nachlass
                    {
                        IstZuschlag = IstWahr(V("ram:ChargeIndicator/udt:Indicator", n)),
                        Betrag = V("ram:ActualAmount", n), Grund = V("ram:Reason", n),
                    });
                var s = Erster("ram:SpecifiedTradeSettlementHeaderMonetarySummation", abrechnung);
                // Summen is set only when the summation exists; for the tax total,
                // BetragInWaehrung chooses among repeated TaxTotalAmount nodes.
                if (s != null)
                    d.Summen = new Summen
                    {
                        Positionen = V("ram:LineTotalAmount", s), Nachlaesse = V("ram:AllowanceTotalAmount", s),
                        Zuschlaege = V("ram:ChargeTotalAmount", s), Netto = V("ram:TaxBasisTotalAmount", s),
                        Umsatzsteuer = BetragInWaehrung("ram:TaxTotalAmount", s, d.Waehrung),
                        Brutto = V("ram:GrandTotalAmount", s), Angezahlt = V("ram:TotalPrepaidAmount", s),
                        Rundung = V("ram:RoundingAmount", s), Zahlbetrag = V("ram:DuePayableAmount", s),
                    };
            }

            // Lines are found relative to the transaction. PositionenGesamt holds the full count,
            // while Positionen gets at most MaxPositionen entries, so with 5 lines and a cap of 3
            // the values are 5 and 3.
            var zeilen = Knoten("ram:IncludedSupplyChainTradeLineItem", trans);
            d.PositionenGesamt = zeilen.Count;
            for (int i = 0; i < zeilen.Count && i < Rechnungsdaten.MaxPositionen; i++)
            {
                var z = zeilen[i];
                // The quantity node is kept so that both its text and its unitCode attribute can
                // be read; a missing node leaves both null.
                var menge = Erster("ram:SpecifiedLineTradeDelivery/ram:BilledQuantity", z);
                d.Positionen.Add(new Position
                {
                    Nummer = V("ram:AssociatedDocumentLineDocument/ram:LineID", z),
                    Name = V("ram:SpecifiedTradeProduct/ram:Name", z),
                    Menge = menge != null ? TextClip(menge) : null,
                    Einheit = menge != null ? Attribut(menge, "unitCode") : null,
                    Preis = V("ram:SpecifiedLineTradeAgreement/ram:NetPriceProductTradePrice/ram:ChargeAmount", z),
                    Steuersatz = V("ram:SpecifiedLineTradeSettlement/ram:ApplicableTradeTax/ram:RateApplicablePercent", z),
                    Betrag = V("ram:SpecifiedLineTradeSettlement/ram:SpecifiedTradeSettlementLineMonetarySummation/ram:LineTotalAmount", z),
                    Anpassungen = Anpassungen(Knoten("ram:SpecifiedLineTradeSettlement/ram:SpecifiedTradeAllowanceCharge", z),
                        "ram:ChargeIndicator/udt:Indicator", "ram:CalculationPercent",
                        "ram:BasisAmount", "ram:ActualAmount", "ram:Reason", "ram:ReasonCode"),
                });
            }
            return d;
        }

        /// <summary>
        /// Exact match after V's trimming: "TRUE", "True", "0" and null all give false.
        /// </summary>
        private static bool IstWahr(string v)
        {
            return v == "true" || v == "1";
        }

        /// <summary>
        /// Shared by CII and UBL. The path arguments are relative and are evaluated on each
        /// adjustment node. Only the first MaxPositionsanpassungen nodes are kept, and extra nodes
        /// are dropped without being counted.
        /// </summary>
        private List<Positionsanpassung> Anpassungen(List<XPathNavigator> knoten,
            string kennzeichen, string prozent, string grundbetrag, string betrag, string grund, string grundcode)
        {
            var r = new List<Positionsanpassung>();
            for (int i = 0; i < knoten.Count && i < Rechnungsdaten.MaxPositionsanpassungen; i++)
            {
                var n = knoten[i];
                r.Add(new Positionsanpassung
                {
                    IstZuschlag = IstWahr(V(kennzeichen, n)),
                    Prozent = V(prozent, n), Grundbetrag = V(grundbetrag, n),
                    Betrag = V(betrag, n), Grund = V(grund, n), Grundcode = V(grundcode, n),
                });
            }
            return r;
        }

        /// <summary>
        /// A missing party returns an empty Partei instead of null. Tax IDs are split by the
        /// schemeID attribute, and the contact falls back to the department name when no person
        /// name is given.
        /// </summary>
        private Partei CiiPartei(XPathNavigator p)
        {
            if (p == null) return new Partei();
            return new Partei
            {
                Name = V("ram:Name", p),
                Strasse = V("ram:PostalTradeAddress/ram:LineOne", p),
                Strasse2 = V("ram:PostalTradeAddress/ram:LineTwo", p),
                Plz = V("ram:PostalTradeAddress/ram:PostcodeCode", p),
                Ort = V("ram:PostalTradeAddress/ram:CityName", p),
                Land = V("ram:PostalTradeAddress/ram:CountryID", p),
                UstId = V("ram:SpecifiedTaxRegistration/ram:ID[@schemeID='VA']", p),
                Steuernummer = V("ram:SpecifiedTaxRegistration/ram:ID[@schemeID='FC']", p),
                Kontakt = V("ram:DefinedTradeContact/ram:PersonName", p) ?? V("ram:DefinedTradeContact/ram:DepartmentName", p),
                Telefon = V("ram:DefinedTradeContact/ram:TelephoneUniversalCommunication/ram:CompleteNumber", p),
                Email = V("ram:DefinedTradeContact/ram:EmailURIUniversalCommunication/ram:URIID", p),
                ElektronischeAdresse = V("ram:URIUniversalCommunication/ram:URIID", p),
            };
        }

        private Rechnungsdaten Ubl(bool gutschrift)
        {
            var d = new Rechnungsdaten();
            d.Typ = V(gutschrift ? "/*/cbc:CreditNoteTypeCode" : "/*/cbc:InvoiceTypeCode");
            d.Nummer = V("/*/cbc:ID");
            d.Rechnungsdatum = V("/*/cbc:IssueDate");
            // The header DueDate wins; otherwise the first PaymentDueDate under any PaymentMeans
            // is used.
            d.Faelligkeit = V("/*/cbc:DueDate") ?? V("/*/cac:PaymentMeans/cbc:PaymentDueDate");
            d.Notizen = Texte("/*/cbc:Note");
            d.Waehrung = V("/*/cbc:DocumentCurrencyCode");
            d.Leitweg = V("/*/cbc:BuyerReference");
            d.Bestellreferenz = V("/*/cac:OrderReference/cbc:ID");

            d.Verkaeufer = UblPartei(Erster("/*/cac:AccountingSupplierParty/cac:Party"));
            d.Kaeufer = UblPartei(Erster("/*/cac:AccountingCustomerParty/cac:Party"));
            d.Lieferdatum = V("/*/cac:Delivery/cbc:ActualDeliveryDate");
            // Always created, even when no delivery exists, in which case all its fields are null.
            d.Lieferadresse = new Lieferanschrift
            {
                Name = V("/*/cac:Delivery/cac:DeliveryParty/cac:PartyName/cbc:Name"),
                Strasse = V("/*/cac:Delivery/cac:DeliveryLocation/cac:Address/cbc:StreetName"),
                Strasse2 = V("/*/cac:Delivery/cac:DeliveryLocation/cac:Address/cbc:AdditionalStreetName"),
                Plz = V("/*/cac:Delivery/cac:DeliveryLocation/cac:Address/cbc:PostalZone"),
                Ort = V("/*/cac:Delivery/cac:DeliveryLocation/cac:Address/cbc:CityName"),
                Land = V("/*/cac:Delivery/cac:DeliveryLocation/cac:Address/cac:Country/cbc:IdentificationCode"),
            };
            d.LeistungVon = V("/*/cac:InvoicePeriod/cbc:StartDate");
            d.LeistungBis = V("/*/cac:InvoicePeriod/cbc:EndDate");

            // Only the first PaymentMeans is read; Zahltext comes from the name attribute of its
            // code element.
            var art = Erster("/*/cac:PaymentMeans");
            d.Zahlung = new Zahlung
            {
                Zahlart = art != null ? V("cbc:PaymentMeansCode", art) : null,
                Zahltext = art != null ? V("cbc:PaymentMeansCode/@name", art) : null,
                Iban = art != null ? V("cac:PayeeFinancialAccount/cbc:ID", art) : null,
                Bic = art != null ? V("cac:PayeeFinancialAccount/cac:FinancialInstitutionBranch/cbc:ID", art) : null,
                Bedingungen = V("/*/cac:PaymentTerms/cbc:Note"),
                Verwendung = art != null ? V("cbc:PaymentID", art) : null,
            };
            // Collects subtotals from every TaxTotal directly under the root, with no count limit.
            foreach (var s in Knoten("/*/cac:TaxTotal/cac:TaxSubtotal"))
                d.Steuern.Add(new Steuerzeile
                {
                    Kategorie = V("cac:TaxCategory/cbc:ID", s), Satz = V("cac:TaxCategory/cbc:Percent", s),
                    Basis = V("cbc:TaxableAmount", s), Betrag = V("cbc:TaxAmount", s),
                    Befreiung = V("cac:TaxCategory/cbc:TaxExemptionReason", s), Befreiungscode = V("cac:TaxCategory/cbc:TaxExemptionReasonCode", s),
                });
            // Only allowances that are direct children of the root are read here; line-level ones
            // are read per line through Anpassungen.
            foreach (var n in Knoten("/*/cac:AllowanceCharge"))
                d.Nachlaesse.Add(new Nachlass { IstZuschlag = IstWahr(V("cbc:ChargeIndicator", n)), Betrag = V("cbc:Amount", n), Grund = V("cbc:AllowanceChargeReason", n) });

            var m = Erster("/*/cac:LegalMonetaryTotal");
            if (m != null)
            {
                // TaxTotal is a child of the root, not of LegalMonetaryTotal, so the root element
                // is passed as the context for choosing the tax amount by document currency.
                var wurzelInhalt = Erster("/*");
                d.Summen = new Summen
                {
                    Positionen = V("cbc:LineExtensionAmount", m), Nachlaesse = V("cbc:AllowanceTotalAmount", m),
                    Zuschlaege = V("cbc:ChargeTotalAmount", m), Netto = V("cbc:TaxExclusiveAmount", m),
                    Umsatzsteuer = BetragInWaehrung("cac:TaxTotal/cbc:TaxAmount", wurzelInhalt, d.Waehrung),
                    Brutto = V("cbc:TaxInclusiveAmount", m), Angezahlt = V("cbc:PrepaidAmount", m),
                    Rundung = V("cbc:PayableRoundingAmount", m), Zahlbetrag = V("cbc:PayableAmount", m),
                };
            }
            // Credit note lines are cac:CreditNoteLine.
            var zeilen = Knoten(gutschrift ? "/*/cac:CreditNoteLine" : "/*/cac:InvoiceLine");
            // Same capping as in Cii: the full count is stored, and the list stops at
            // MaxPositionen.
            d.PositionenGesamt = zeilen.Count;
            for (int i = 0; i < zeilen.Count && i < Rechnungsdaten.MaxPositionen; i++)
            {
                var z = zeilen[i];
                // Credit-note lines hold CreditedQuantity instead of InvoicedQuantity.
                var menge = Erster(gutschrift ? "cbc:CreditedQuantity" : "cbc:InvoicedQuantity", z);
                d.Positionen.Add(new Position
                {
                    Nummer = V("cbc:ID", z),
                    Name = V("cac:Item/cbc:Name", z),
                    Menge = menge != null ? TextClip(menge) : null,
                    Einheit = menge != null ? Attribut(menge, "unitCode") : null,
                    Preis = V("cac:Price/cbc:PriceAmount", z),
                    Steuersatz = V("cac:Item/cac:ClassifiedTaxCategory/cbc:Percent", z),
                    Betrag = V("cbc:LineExtensionAmount", z),
                    Anpassungen = Anpassungen(Knoten("cac:AllowanceCharge", z),
                        "cbc:ChargeIndicator", "cbc:MultiplierFactorNumeric",
                        "cbc:BaseAmount", "cbc:Amount", "cbc:AllowanceChargeReason", "cbc:AllowanceChargeReasonCode"),
                });
            }
            return d;
        }

        /// <summary>
        /// The legal registration name is preferred, with the trading name as fallback. A missing
        /// party gives an empty Partei.
        /// </summary>
        private Partei UblPartei(XPathNavigator p)
        {
            if (p == null) return new Partei();
            string ust, steuer;
            UblSteuerIds(p, out ust, out steuer);
            return new Partei
            {
                Name = V("cac:PartyLegalEntity/cbc:RegistrationName", p) ?? V("cac:PartyName/cbc:Name", p),
                Strasse = V("cac:PostalAddress/cbc:StreetName", p),
                Strasse2 = V("cac:PostalAddress/cbc:AdditionalStreetName", p),
                Plz = V("cac:PostalAddress/cbc:PostalZone", p),
                Ort = V("cac:PostalAddress/cbc:CityName", p),
                Land = V("cac:PostalAddress/cac:Country/cbc:IdentificationCode", p),
                UstId = ust, Steuernummer = steuer,
                Kontakt = V("cac:Contact/cbc:Name", p), Telefon = V("cac:Contact/cbc:Telephone", p),
                Email = V("cac:Contact/cbc:ElectronicMail", p), ElektronischeAdresse = V("cbc:EndpointID", p),
            };
        }

        /// <summary>
        /// Walks PartyTaxScheme entries in order and fills each output with the first ID that fits
        /// it; entries without a CompanyID are skipped.
        /// </summary>
        private void UblSteuerIds(XPathNavigator p, out string ustId, out string steuerNr)
        {
            string ust = null, steuer = null;
            foreach (var t in Knoten("cac:PartyTaxScheme", p))
            {
                string id = V("cbc:CompanyID", t);
                if (id == null) continue;
                // translate upper-cases only the letters v, a and t, and normalize-space removes
                // surrounding blanks, so " vAt " becomes "VAT". A missing or blank scheme ID gives
                // null.
                string schema = V("normalize-space(translate(cac:TaxScheme/cbc:ID,'vat','VAT'))", t);
                // An extra VAT ID after the first is dropped and never becomes the tax number.
                // Without a scheme, an ID that starts with two letters counts as a VAT ID, and any
                // other ID goes to steuer.
                if (schema == "VAT") { if (ust == null) ust = id; }
                else if (schema == null && RxLaenderKuerzel.IsMatch(id)) { if (ust == null) ust = id; }
                else if (steuer == null) steuer = id;
            }
            ustId = ust;
            steuerNr = steuer;
        }
    }
}
