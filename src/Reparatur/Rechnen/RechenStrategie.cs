/*
 * Builds repair proposals for an invoice whose totals or tax breakdown do not match its line
 * items. Plane checks that a map, line items and either UBL or CII syntax are present, builds one
 * Rechnungszahlen and uses it to pick a computation. Sign fixes, fixed tax values and single
 * amounts go to helper classes, and everything else goes to Gesamt. Gesamt takes the best
 * recomputation, keeps only the amounts that depend on the field, and collects removals, a summary
 * block, amount corrections and new breakdown rows. If any of these interventions cannot be built,
 * Gesamt returns null instead of a partial proposal.
 */
namespace Talrolor.ERechnung.Reparatur.Rechnen;

using System.Linq;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Kern.Xsd;
using Talrolor.ERechnung.Reparatur.Strategien;

//======
// Strategie: "Summe bzw. Steuer aus den Positionen neu berechnen"
//======

/// <summary>
/// Rechnet die Summen und die Steueraufschlüsselung neu aus den Positionen und schlägt die
/// Korrekturen samt Alternativen vor.
/// </summary>
[Strategiefamilie("SummeNeuBerechnen")]
[Strategiefamilie("SteuerNeuBerechnen")]
public sealed class RechenStrategie : IStrategie
    {
		/// <summary>
		/// Display names keyed by the exact field code, using Ordinal comparison. Name uses them to
		/// write readable step texts.
		/// </summary>
		private static System.Collections.Generic.Dictionary<string, string> Namen { get; } = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.Ordinal) { ["BT-92"] = "Betrag des Nachlasses", ["BT-99"] = "Betrag des Zuschlags", ["BT-106"] = "Summe der Nettobeträge der Positionen", ["BT-107"] = "Summe der Nachlässe", ["BT-108"] = "Summe der Zuschläge", ["BT-109"] = "Gesamtbetrag ohne Umsatzsteuer", ["BT-110"] = "Summe der Umsatzsteuer", ["BT-112"] = "Gesamtbetrag mit Umsatzsteuer", ["BT-113"] = "Vorausbezahlter Betrag", ["BT-114"] = "Rundungsbetrag", ["BT-115"] = "Zahlbetrag", ["BT-116"] = "Steuerbasis der Kategorie", ["BT-117"] = "Steuerbetrag der Kategorie", ["BT-131"] = "Nettobetrag der Position", ["BT-146"] = "Nettopreis" };

		/// <summary>
		/// Title of the alternative that applies the recomputed amounts.
		/// </summary>
		public const string Anpassen = "Summe an die Positionen anpassen";

		/// <summary>
		/// Title of the fallback alternative, which carries no interventions.
		/// </summary>
		public const string PositionenPruefen = "Positionen prüfen: Ist eine Position falsch, lässt sich das nicht reparieren. Lass die Rechnung dann neu erstellen.";

		/// <summary>
		/// Title of the alternative built by UmzugAlternative.
		/// </summary>
		public const string PositionAnpassen = "Position an die Steueraufschlüsselung anpassen";

		/// <summary>
		/// Fields for which Gesamt acts; any other field makes it return null. BT-131 is listed so
		/// that a BT-131 entry which Einzelbetraege cannot handle still reaches the recomputation.
		/// </summary>
		private static readonly System.Collections.Generic.HashSet<string> Summenfelder = new System.Collections.Generic.HashSet<string>(new[] { "BT-106", "BT-107", "BT-108", "BT-109", "BT-110", "BT-112", "BT-115", "BT-116", "BT-117", "BT-131", "BG-22", "BG-23" }, System.StringComparer.Ordinal);

		public static string Name(string feld)
    {
	    // For example, "BT-109" becomes "Gesamtbetrag ohne Umsatzsteuer (BT-109)", and an unknown
	    // code is returned unchanged.
	    return Namen.TryGetValue(feld, out var n) ? n + " (" + feld + ")" : feld;
    }

		//-----
		// Plane
		//-----
		/// <summary>
		/// Wählt nach dem Feld und den Parametern des Katalogeintrags die passende Berechnung:
		/// Vorzeichen, Steuerwerte, Einzelbeträge oder die Gesamtsummen.
		/// </summary>
		public Vorschlag Plane(Kontext kontext, Befund befund, Katalogeintrag eintrag)
    {
	    var karte = kontext.Karte;
	    // Without a map, without line items, or with neither syntax, there is nothing to compute.
	    if (karte == null || kontext.Positionen == null || (!kontext.IstUbl && !kontext.IstCii))
	    {
		    return null;
	    }

	    var z = new Rechnungszahlen(karte);
	    var quelle = eintrag.Parameterwert("quelle");
	    var gruppenSteuer = quelle == "Kategorie-gleicher-Satz" || quelle == "einzige-Kategorie-der-Positionen";
	    // If the numbers are ambiguous, planning goes on only when the source parameter names one
	    // of the two group-tax sources and no code is invalid.
	    if (!z.Eindeutig && (!gruppenSteuer || !z.OhneUngueltigeCodes))
	    {
		    return null;
	    }

	    // A field such as "BT-116/BT-117" is reduced to its first part, trimmed; a null field
	    // becomes "".
	    var feld = (eintrag.Feld ?? "").Split('/')[0].Trim();
	    // A request to fix a sign is handled first, whatever the field is.
	    if (eintrag.Parameterwert("art") == "Vorzeichen")
	    {
		    return Einzelbetraege.Vorzeichen(kontext, befund, eintrag, z);
	    }

	    // An entry with a fixed value or source goes to Steuerwerte, except for the tax fields
	    // BT-116, BT-117, BT-110 and BG-23, which are recomputed instead.
	    if (!(feld is "BT-116" or "BT-117" or "BT-110" || feld.StartsWith("BG-23", System.StringComparison.Ordinal)) && (eintrag.Parameterwert("wert") is not null || eintrag.Parameterwert("quelle") is not null))
	    {
		    return Steuerwerte.Plane(kontext, befund, eintrag, z);
	    }

	    if (feld is "BT-131" or "BT-92" or "BT-99" or "BT-136" or "BT-141" or "BT-146")
	    {
		    var einzeln = Einzelbetraege.Plane(kontext, befund, eintrag, z, feld);
		    // A null result from Einzelbetraege ends planning for every single-amount field except
		    // BT-131, which falls through to Gesamt.
		    if (einzeln is not null || feld != "BT-131")
		    {
			    return einzeln;
		    }
	    }

	    return Gesamt(kontext, befund, eintrag, z, feld);
    }

	/// <summary>
	/// Gleicht die Währungskennungen an die Rechnungswährung (BT-5) an: Leerraum um BT-5,
	/// eine doppelte Umsatzsteuersumme und die Währung der Umsatzsteuersumme.
	/// </summary>
	private static Vorschlag Waehrungskennung(Kontext k, Befund befund, Katalogeintrag eintrag, Rechnungszahlen z)
    {
	    var karte = k.Karte;
	    var bt5 = Hilfe.Waehrung(karte);
	    // Without an invoice currency there is nothing to align to.
	    if (string.IsNullOrEmpty(bt5))
	    {
		    return null;
	    }

	    var eingriffe = new System.Collections.Generic.List<Eingriff>();
	    var schritte = new System.Collections.Generic.List<string>();
	    string wert = null, wertPfad = null, neu = null;

	    // BT-5 ohne Leerraum.
	    var waehrungsElement = z.Ubl
		    ? Hilfe.Kind(karte.Wurzel, "DocumentCurrencyCode")
		    : Hilfe.Kind(Hilfe.Kopfabrechnung(karte), "InvoiceCurrencyCode");
	    // The element text is compared with the BT-5 value, and the element is reset to that value
	    // if they differ. Its current text and path become the "before" value and the location of
	    // the proposal.
	    if (waehrungsElement is not null && Hilfe.Wert(karte, waehrungsElement) != bt5)
	    {
		    eingriffe.Add(Eingriff.WertSetzen(waehrungsElement.Knotenpfad, bt5, "Leerraum um die Rechnungswährung entfernt: " + bt5));
		    schritte.Add("Leerraum um die Rechnungswährung (BT-5) entfernt");
		    wert = Hilfe.Wert(karte, waehrungsElement);
		    wertPfad = waehrungsElement.Knotenpfad;
		    neu = bt5;
	    }

	    var bt6 = Hilfe.Steuerwaehrung(karte);
	    // For UBL, the TaxAmount of each TaxTotal under the root; for CII, the TaxTotalAmount
	    // children of the summary element.
	    var summen = z.Ubl
		    ? karte.Wurzel.Kinder.Where(x => x.Lokal == "TaxTotal").Select(t => Hilfe.Kind(t, "TaxAmount")).Where(x => x != null).ToList()
		    : (z.Summenelement?.Kinder.Where(x => x.Lokal == "TaxTotalAmount").ToList() ?? new System.Collections.Generic.List<KartenElement>());
	    // For UBL, every child of the summary element that has a currencyID must carry BT-5; for
	    // CII this check always passes.
	    var steuer = z.Ubl ? z.Summenelement is not null && z.Summenelement.Kinder.All(x => (x.Attribut("currencyID", "") == null) || Hilfe.Wert(karte, x.Attribut("currencyID", "")).Trim() == bt5) : true;
	    var st = z.Summen["BT-110"].Element;
	    // True when there is no tax currency, or when it equals the invoice currency.
	    var pure = (bt6 is null || bt6 == bt5);

	    // Eine zweite Umsatzsteuersumme mit gleichem Betrag und gleicher Währung entfernen.
	    if (pure && (st is not null) && summen.Count == 2 && summen.All(x => Waehrung(karte, x) == bt5) && Hilfe.Getrimmt(karte, summen[0]) == Hilfe.Getrimmt(karte, summen[1]))
	    {
		    var summe = summen.First(x => x != st);
		    // UBL removes the whole TaxTotal, and only if it has no TaxSubtotal; CII removes the
		    // amount element itself.
		    var huelle = z.Ubl ? summe.Eltern : summe;
		    if (huelle is not null && (!z.Ubl || !huelle.Kinder.Any(x => x.Lokal is "TaxSubtotal")))
		    {
			    eingriffe.Add(Eingriff.ElementEntfernen(huelle.Knotenpfad, "Doppelte Umsatzsteuersumme entfernt"));
			    schritte.Add("Doppelte Umsatzsteuersumme (BT-110) entfernt");
			    // ??= keeps the before value and path from an earlier BT-5 fix.
			    wert ??= Hilfe.Getrimmt(karte, summe);
			    wertPfad ??= huelle.Knotenpfad;
		    }
	    }

	    // This branch and the duplicate removal exclude each other: the removal needs both totals
	    // in BT-5, while this branch needs none in BT-5. With a single currency it needs exactly
	    // one total. With a separate tax currency it needs two totals, where BT-110 lacks that
	    // currency and the other total has it.
	    if (((st is not null) && steuer && !summen.Any(x => Waehrung(karte, x) == bt5)) && (pure ? summen.Count == 1 : (((summen.Count == 2 && Waehrung(karte, st) != bt6)) && summen.Any(x => st != x && Waehrung(karte, x) == bt6))))
	    {
		    var alt = Waehrung(karte, st);
		    if (alt != bt5)
		    {
			    eingriffe.Add(Eingriff.AttributSetzen(st.Knotenpfad, "", "currencyID", bt5, "Währung der Umsatzsteuersumme gesetzt: " + bt5));
			    schritte.Add("Währung der Umsatzsteuersumme (BT-110) auf die Rechnungswährung " + bt5 + " gesetzt");
			    wert ??= alt;
			    wertPfad ??= st.Knotenpfad;
			    neu = bt5;
		    }
	    }

	    // The message joins all steps and explains why the currency matters. With no intervention
	    // there is no proposal.
	    return eingriffe.Count == 0 ? null : Vorschlag.Aus(befund, eintrag, string.Join("; ", schritte) + ". Ohne passende Währung findet die Prüfung die Umsatzsteuersumme nicht.", eingriffe, wert, neu, wertPfad);
    }

	/// <summary>Die Währung (currencyID) eines Betrags, getrimmt; null ohne Attribut.</summary>
	private static string Waehrung(XmlKarte karte, KartenElement x)
    {
	    var attribut = x.Attribut("currencyID", "");
	    return attribut == null ? null : Hilfe.Wert(karte, attribut).Trim();
    }

	/// <summary>Kategorie und Satz einer Zeile der Steueraufschlüsselung als Text.</summary>
	private static string Zeile(string kategorie, decimal? satz)
    {
	    // For example, ("S", 19m) gives "S 19 %" and 7.5 is written as "7,5". A null category
	    // appears as "?".
	    return (kategorie ?? "?").Trim() + (satz is { } s ? " " + s.ToString(System.Globalization.CultureInfo.GetCultureInfo("de-DE")) + " %" : "");
    }

	/// <summary>
	/// Die Alternative, die Positionen an ihre Zeile der Steueraufschlüsselung anzupassen:
	/// Kategorie und Satz der Zeile werden in die Position übernommen.
	/// </summary>
	private static Alternative UmzugAlternative(Rechenergebnis erg)
    {
	    // Umzug holds pairs of a line item and the breakdown row whose category and rate it should
	    // take over.
	    if (erg.Umzug.Count == 0)
		    return null;
	    var eingriffe = new System.Collections.Generic.List<Eingriff>();
	    var schritte = new System.Collections.Generic.List<string>();
	    foreach (var paar in erg.Umzug)
	    {
		    var p = paar.Item1;
		    var g = paar.Item2;
		    var bez = p.Nummer != null ? "Position " + p.Nummer : "Position";
		    // Categories are compared trimmed; a null category on the item never equals the row's
		    // category.
		    if ((p.Kategorie?.Trim()) != g.Kategorie.Trim())
		    {
			    eingriffe.Add(Eingriff.WertSetzen(p.KategorieElement.Knotenpfad, g.Kategorie.Trim(), "Steuerkategorie der Position angepasst"));
			    schritte.Add(bez + ": Kategorie " + (p.Kategorie ?? "").Trim() + " → " + g.Kategorie.Trim());
		    }
		    // A rate is written only when the row has one, in invariant culture so that it uses a
		    // decimal point.
		    if (p.Satz != g.Satz && g.Satz is { } satz)
		    {
			    eingriffe.Add(Eingriff.WertSetzen(p.SatzElement.Knotenpfad, satz.ToString(System.Globalization.CultureInfo.InvariantCulture), "Steuersatz der Position angepasst"));
			    // Zeile(null, 19m) gives "? 19 %", and TrimStart leaves "19 %"; a null rate leaves
			    // an empty string.
			    schritte.Add(bez + ": Satz " + Zeile(null, p.Satz).TrimStart('?', ' ') + " → " + Zeile(null, satz).TrimStart('?', ' '));
		    }
	    }
	    return eingriffe.Count == 0 ? null : new Alternative(PositionAnpassen, eingriffe, string.Join("; ", schritte));
    }

	/// <summary>
	/// Die Kopien mehrfach vorkommender Positionen (gleicher Fingerabdruck), ohne das jeweils
	/// erste Vorkommen.
	/// </summary>
	private static System.Collections.Generic.List<Position> DoppeltePositionen(Rechnungszahlen z)
	{
		// Only numbered items with a non-empty fingerprint are grouped. For fingerprints A, A, B,
		// A, the second and third A are returned.
		return z.Positionen.Where(p => p.Nummer != null && p.Fingerabdruck.Length > 0).GroupBy(p => p.Fingerabdruck).Where(g => g.Count() > 1).SelectMany(g => g.Skip(1)).ToList();
	}

		/// <summary>
		/// Berechnet die Summen (BT-106 bis BT-115) und die Steueraufschlüsselung aus den
		/// Positionen neu und schlägt die Korrekturen vor, bei Abweichungen mit Alternativen.
		/// </summary>
		private static Vorschlag Gesamt(Kontext k, Befund befund, Katalogeintrag eintrag, Rechnungszahlen z, string feld)
    {
	    if (!Summenfelder.Contains(feld))
	    {
		    return null;
	    }

	    var erg = Neuberechnung.Beste(z);
	    var ciiOhneSummenblock = !z.Ubl && z.Summenelement == null;
	    // When the best result has Zahl 0, only BT-110 and BT-112 still try the currency
	    // alignment. This does not apply to CII without a summary block, which goes on so that a
	    // block can be proposed.
	    if (erg is { Zahl: 0 } && !ciiOhneSummenblock)
	    {
		    if (feld == "BT-110" || feld == "BT-112")
		    {
			    return Waehrungskennung(k, befund, eintrag, z);
		    }
		    return null;
	    }

	    if (erg is null || (erg.Zahl == 0 && !ciiOhneSummenblock))
	    {
		    return null;
	    }

	    var pos = k.Positionen;
	    var alternative = UmzugAlternative(erg);
	    // When only line items need to move, the proposal has no direct interventions, only
	    // alternatives to confirm. Its location is the rate element of the first item, or else its
	    // category element.
	    if (erg.NurUmzug)
	    {
		    if (alternative is null)
		    {
			    return null;
		    }

		    var position = erg.Umzug[0].Item1;
		    var stelle = position.SatzElement ?? position.KategorieElement;
		    return new Vorschlag(befund, eintrag.Code, Reparaturklasse.Bestaetigen, eintrag.Strategie, "Satz oder Kategorie einer Position passt nicht zur Steueraufschlüsselung; deren Beträge enthalten die Position aber schon. " + alternative.Neu + ".", null, null, null, stelle?.Knotenpfad, feld: eintrag.Feld, alternativen: new[] { alternative, new Alternative(PositionenPruefen, null, null) });
	    }

	    // Nur die Beträge mitziehen, die vom Feld abhängen.
	    var abhaengig = Neuberechnung.Abhaengig(feld.StartsWith("BG-22", System.StringComparison.Ordinal) ? "BT-106" : feld);
	    var korrekturen = erg.Werte.Where(w => abhaengig.Contains(w.Feld)).ToList();
	    // New breakdown rows are kept only when the dependencies include BG-23 or BT-116.
	    var gruppen = abhaengig.Contains("BG-23") || abhaengig.Contains("BT-116") ? erg.Gruppen : new System.Collections.Generic.List<NeueGruppe>();
	    // If the filter leaves nothing, all values and rows are used instead of returning an empty
	    // proposal.
	    if (korrekturen.Count + gruppen.Count == 0) { korrekturen = erg.Werte; gruppen = erg.Gruppen; }
	    var eingriffe = new System.Collections.Generic.List<Eingriff>();
	    var schritte = new System.Collections.Generic.List<string>();

	    foreach (var gruppe in erg.Weg)
	    {
		    eingriffe.Add(Eingriff.ElementEntfernen(gruppe.Element.Knotenpfad, "Doppelte Zeile der Steueraufschlüsselung entfernt"));
		    // Missing basis or tax amounts appear as "?" in the step text.
		    schritte.Add("doppelte Zeile der Steueraufschlüsselung " + Zeile(gruppe.Kategorie, gruppe.Satz) + " entfernt (Basis " + (gruppe.Basis.Wert is { } basis ? Rundung.Anzeige(basis) : "?") + ", Steuer " + (gruppe.Steuer.Wert is { } steuer ? Rundung.Anzeige(steuer) : "?") + ")");
	    }

	    var summenblock = Eingriffe.Summenblock(erg, z, pos, k.Karte);
	    if (summenblock.HasValue)
	    {
		    eingriffe.Add(summenblock.Value.Item1);
		    schritte.Add(summenblock.Value.Item2);
	    }
	    else if (!z.Ubl && z.Summenelement == null)
	    {
		    // CII without a summary block cannot take any amounts unless a block is created, so
		    // the proposal is dropped.
		    return null;
	    }

	    foreach (var korrektur in korrekturen)
	    {
		    // One correction that cannot be placed cancels the whole proposal.
		    var eingriff = Eingriffe.Betrag(korrektur, z, pos);
		    if (eingriff is null)
		    {
			    return null;
		    }
		    eingriffe.Add(eingriff);
	    }

	    // In der UBL kommen neue Zeilen nur in einen vorhandenen Steuersammler; sonst muss der
	    // Summenblock sie tragen.
	    if (!z.Ubl || z.Steuerelement is not null)
	    {
		    foreach (var g in gruppen)
		    {
			    var eingriff = Eingriffe.Gruppe(g, z, pos);
			    if (eingriff is null)
			    {
				    return null;
			    }
			    eingriffe.Add(eingriff);
		    }
	    }
	    else if (summenblock is null)
	    {
		    return null;
	    }

	    schritte.AddRange(korrekturen.Select(w => Name(w.Feld) + ": " + (w.Ziel.Wert is { } alt ? Rundung.Anzeige(alt) : "fehlt") + " → " + Rundung.Anzeige(w.Neu)));
	    // Steps for new rows are listed only when the rows were actually added above.
	    if (!z.Ubl || z.Steuerelement is not null)
	    {
		    schritte.AddRange(gruppen.Select(g => "neue Zeile der Steueraufschlüsselung " + Zeile(g.Kategorie, g.Satz) + ": Basis " + Rundung.Anzeige(g.Basis) + ", Steuer " + Rundung.Anzeige(g.Steuer)));
	    }
	    var meldung = string.Join("; ", schritte);
	    // Vorher und nachher stammen aus der ersten Korrektur.
	    var erstesZiel = korrekturen.FirstOrDefault();
	    var vorher = erstesZiel?.Ziel.Text;
	    var nachher = erstesZiel == null ? null : Rundung.Text(erstesZiel.Neu);
	    // The location is the target element, or else its parent, or else the first removed
	    // breakdown row.
	    var wertPfad = erstesZiel?.Ziel.Element?.Knotenpfad ?? erstesZiel?.Ziel.Eltern?.Knotenpfad ?? erg.Weg.FirstOrDefault()?.Element.Knotenpfad;
	    // Werden vorhandene Beträge geändert, ist das nur eine von mehreren Möglichkeiten.
	    if (korrekturen.Any(w => !w.Einfuegen))
	    {
		    var kopien = DoppeltePositionen(z);
		    // True only when duplicates exist and BT-106 equals the rounded net sum without the
		    // copies. For example, with items 100, 50 and a copied 50, a BT-106 of 150 matches, so
		    // removing the copy is offered first.
		    var ohnePositionen = kopien.Count > 0 ? z.Summen["BT-106"].Wert is { } alsSumme && alsSumme == Rundung.Runde2(z.Positionen.Except(kopien).Sum(p => p.Netto.Wert!.Value)) : false;
		    var positionen = kopien.Count == 0 ? null : new Alternative("Doppelte Position entfernen", kopien.Select(p => Eingriff.ElementEntfernen(p.Element.Knotenpfad, "Doppelte Position " + p.Nummer + " entfernt")).ToList(), "Position " + string.Join(", ", kopien.Select(p => p.Nummer).Distinct()) + " steht doppelt in der Rechnung; die Kopie wird entfernt");
		    var alternativen = new System.Collections.Generic.List<Alternative>();
		    if (alternative is not null)
		    {
			    alternativen.Add(alternative);
		    }
		    // Stimmt die Nettosumme ohne die Kopien, steht das Entfernen der Kopien vor der
		    // Summenangleichung, sonst danach.
		    if (positionen is not null && ohnePositionen)
		    {
			    alternativen.Add(positionen);
		    }
		    // This alternative carries every intervention collected above.
		    alternativen.Add(new Alternative(Anpassen, eingriffe, meldung));
		    if (positionen is not null && !ohnePositionen)
		    {
			    alternativen.Add(positionen);
		    }
		    alternativen.Add(new Alternative(PositionenPruefen, null, null));
		    var zusatz = kopien.Count == 0 ? "" : " Achtung: Position " + string.Join(", ", kopien.Select(p => p.Nummer).Distinct()) + " steht mit gleichem Inhalt zweimal in der Rechnung.";
		    // The proposal itself gets no interventions; the user applies one of the alternatives.
		    return new Vorschlag(befund, eintrag.Code, Reparaturklasse.Bestaetigen, eintrag.Strategie, "Die Beträge passen nicht zu den Positionen. Neu berechnet: " + meldung + "." + zusatz, null, vorher, nachher, wertPfad, feld: eintrag.Feld, alternativen: alternativen);
	    }
	    // Only duplicate rows were removed, with no corrections and no summary block, so the
	    // message opens with a different lead-in.
	    var nurBereinigt = erg.Weg.Count > 0 && korrekturen.Count == 0 && summenblock is null;
	    var vorspann = nurBereinigt ? "Steueraufschlüsselung bereinigt: " : "Fehlende Beträge berechnet: ";
	    // When corrections only insert missing amounts, they are proposed directly, with their
	    // interventions.
	    return new Vorschlag(befund, eintrag.Code, Reparaturklasse.Bestaetigen, eintrag.Strategie, vorspann + meldung + ".", eingriffe, vorher, nachher, wertPfad, feld: eintrag.Feld);
    }
	}
