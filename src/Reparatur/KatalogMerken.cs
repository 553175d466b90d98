/*
 * Decides from a node path whether a found value belongs to the seller or the buyer party.
 * AusFundstelle first removes every Q{...} namespace part from the path. It then checks the steps
 * for seller names before buyer names, so a path holding both gives Absender. Null or empty paths
 * give Keine.
 */
using System.Text.RegularExpressions;

namespace Talrolor.ERechnung.Reparatur
{
    public static class KatalogMerken
    {
        public static Merkebene AusFundstelle(string knotenpfad)
        {
            if (string.IsNullOrEmpty(knotenpfad)) return Merkebene.Keine;
            var ohne = Regex.Replace(knotenpfad, @"Q\{[^}]*\}", "", RegexOptions.CultureInvariant);
            if (RxAbsender.IsMatch(ohne)) return Merkebene.Absender;
            if (RxKunde.IsMatch(ohne)) return Merkebene.Kunde;
            return Merkebene.Keine;
        }

        /// <summary>
        /// A step matches only as a whole step, with an optional prefix, followed by '[', '/' or
        /// the end, so "ram:SellerTradeParty[1]" counts and "XSeller" does not.
        /// </summary>
        private static readonly Regex RxAbsender = new Regex(
            @"(^|/)([^/]*:)?(Seller[A-Za-z]*|AccountingSupplierParty)(\[|/|$)", RegexOptions.CultureInvariant);
        private static readonly Regex RxKunde = new Regex(
            @"(^|/)([^/]*:)?(BuyerTradeParty|AccountingCustomerParty)(\[|/|$)", RegexOptions.CultureInvariant);
    }
}
