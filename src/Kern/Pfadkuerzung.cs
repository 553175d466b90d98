namespace Talrolor.ERechnung.Kern {
	using System.Collections.Generic;
	using System.Linq;
	using System.Text.RegularExpressions;

	/// <summary>
	/// Kuerzt XPaths zu Fundstellen in die Fassung, die der Bericht anzeigt.
	///
	///	- Namensraumbindungen Q{...} fallen fort.
	///	- Praedikate fallen fort, ausser reinen Positionen wie [2].
	///	- Praefixe der Schritte fallen fort.
	///	- Der Rechnungsposten ist InvoiceLine (UBL), CreditNoteLine (UBL-
	///		Gutschrift) oder IncludedSupplyChainTradeLineItem (CII); er wird
	///		als Position <n> gezeigt.
	///	- Eine Position [1] am Ende eines Schritts entfaellt.
	///	- Pfade mit mehr als vier Stufen werden gekuerzt: die Position und
	///		die letzten zwei Stufen, sonst die letzten drei; „…" leitet hinueber.
	/// </summary>
	internal static class Pfadkuerzung {
		private static readonly Regex RxNamensraum = new Regex("Q\\{[^}]*\\}", RegexOptions.CultureInvariant);
		private static readonly Regex RxPraedikat = new Regex("\\[(?![0-9]+\\])[^\\]]*\\]", RegexOptions.CultureInvariant);
		private static readonly Regex RxPraefix = new Regex("^(?:\\*|[A-Za-z_][A-Za-z0-9_.-]*):", RegexOptions.CultureInvariant);
		private static readonly Regex RxPosition = new Regex("^(?:InvoiceLine|CreditNoteLine|IncludedSupplyChainTradeLineItem)(?:\\[([0-9]+)\\])?$", RegexOptions.CultureInvariant);
		private static readonly Regex RxErste = new Regex("\\[1\\]$", RegexOptions.CultureInvariant);

		public static string Kuerze(string xpath) {
			// An empty path gives an empty result.
			if (xpath.Length == 0) {
				return string.Empty;
			}

			// Q{...} is removed before splitting on '/', because namespace URIs contain slashes
			// and would otherwise break steps apart.
			var stufen = RxPraedikat.Replace(RxNamensraum.Replace(xpath, string.Empty), string.Empty);
			var teile = new List<string>();
			int? position = null;
			foreach (var schritt in stufen.Split('/')) {
				if (schritt.Length == 0) {
					continue;
				}

				var ohnePraefix = RxPraefix.Replace(schritt, string.Empty, 1);
				var treffer = RxPosition.Match(ohnePraefix);
				if (treffer.Success) {
					ohnePraefix = "Position " + (treffer.Groups[1].Success ? treffer.Groups[1].Value : "1");
					// Only the first line item is remembered, so nested items do not move the kept
					// position.
					position ??= teile.Count;
				} else {
					ohnePraefix = RxErste.Replace(ohnePraefix, string.Empty, 1);
				}

				teile.Add(ohnePraefix);
			}

			if (teile.Count > 4) {
				// For example, Invoice/InvoiceLine[3]/Item/ClassifiedTaxCategory/ID gives
				// "Position 3 › … › ClassifiedTaxCategory › ID". If the position is among the last
				// three steps, it stays in the tail.
				if (position.HasValue && position.Value < teile.Count - 3) {
					teile = new[] { teile[position.Value], "…" }.Concat(teile.Skip(teile.Count - 2)).ToList();
				} else {
					teile = new[] { "…" }.Concat(teile.Skip(teile.Count - 3)).ToList();
				}
			}

			return string.Join(" › ", teile);
		}
	}
}
