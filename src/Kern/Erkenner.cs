/*
 * Classifies an invoice by its root element and its profile identifiers. Erkenne picks the syntax
 * from the root's namespace and local name, then selects the identifier elements at a path that
 * depends on the syntax. ProfilVon maps each identifier to a profile and version. Among several
 * identifiers, Erkenne prefers one with a specific profile, then an EN 16931 one, and otherwise
 * keeps the first. The resulting Erkennung also carries whether the document is to be checked at
 * all.
 */
namespace Talrolor.ERechnung.Kern {
	using System;
	using System.Collections.Generic;
	using System.Text.RegularExpressions;
	using System.Xml;
	using System.Xml.XPath;

	/// <summary>
	/// Erkennt Syntax, Profil und Version einer Rechnung an ihrem
	/// Wurzelelement und ihrer Profilkennung.
	/// </summary>
	public static class Erkenner {
		public const string NsCii = "urn:un:unece:uncefact:data:standard:CrossIndustryInvoice:100";
		public const string NsRam = "urn:un:unece:uncefact:data:standard:ReusableAggregateBusinessInformationEntity:100";
		public const string NsUblInv = "urn:oasis:names:specification:ubl:schema:xsd:Invoice-2";
		public const string NsUblCn = "urn:oasis:names:specification:ubl:schema:xsd:CreditNote-2";
		public const string NsCbc = "urn:oasis:names:specification:ubl:schema:xsd:CommonBasicComponents-2";
		public const string NsZugferd1 = "urn:ferd:CrossIndustryDocument:invoice:1p0";

		private const RegexOptions Opt = RegexOptions.CultureInvariant;

		/// <summary>
		/// The match is not anchored, so the pattern may sit inside a longer identifier: for
		/// "...#compliant#urn:xeinkauf.de:kosit:xrechnung_3.0", group 1 is "3.0". The optional
		/// "extension:" segment lets extension identifiers count as well.
		/// </summary>
		private static readonly Regex RxXRechnung = new Regex("xeinkauf\\.de:kosit:(?:extension:)?xrechnung_([0-9]+\\.[0-9]+)", Opt);
		/// <summary>
		/// Under the older "kosit:standard" form, only versions beginning with 1 or 2 are
		/// recognised.
		/// </summary>
		private static readonly Regex RxAlt = new Regex("kosit:standard:xrechnung_([12]\\.[0-9]+)", Opt);
		private static readonly Regex RxPeppol = new Regex("peppol\\.eu:2017:poacc:billing:([0-9]+\\.[0-9]+)", Opt);

		public static Erkennung Erkenne(XPathNavigator wurzel) {
			// The navigator is cloned so that moving to the root does not shift the caller's
			// navigator.
			var element = wurzel.Clone();
			element.MoveToRoot();
			if (!element.MoveToChild(XPathNodeType.Element)) {
				return new Erkennung("unbekannt", null, "unbekannt", null, Entscheidung.NichtPruefbar);
			}

			var ns = element.NamespaceURI;
			var name = element.LocalName;
			// Any root element in the ZUGFeRD 1.0 namespace is reported as that syntax, whatever
			// its local name, and no profile identifiers are read.
			if (ns == NsZugferd1) {
				return new Erkennung("zugferd1", null, "zugferd1", "1.0", Entscheidung.KeineERechnung);
			}

			string syntax;
			string pfad;
			if (ns == NsCii && name == "CrossIndustryInvoice") {
				syntax = "cii";
				pfad = "/rsm:CrossIndustryInvoice/rsm:ExchangedDocumentContext/ram:GuidelineSpecifiedDocumentContextParameter/ram:ID";
			} else if (ns == NsUblInv && name == "Invoice") {
				syntax = "ubl";
				pfad = "/*/cbc:CustomizationID";
			} else if (ns == NsUblCn && name == "CreditNote") {
				syntax = "ubl-cn";
				pfad = "/*/cbc:CustomizationID";
			} else {
				return new Erkennung("unbekannt", null, "unbekannt", null, Entscheidung.NichtPruefbar);
			}

			// The prefixes bound here must be the ones used in pfad; cbc serves both UBL paths.
			var namensraeume = new XmlNamespaceManager(element.NameTable);
			namensraeume.AddNamespace("rsm", NsCii);
			namensraeume.AddNamespace("ram", NsRam);
			namensraeume.AddNamespace("cbc", NsCbc);

			var kennungen = new List<string>();
			var treffer = element.Select(pfad, namensraeume);
			while (treffer.MoveNext()) {
				kennungen.Add(treffer.Current.Value.Trim(PhpText.Leerraum));
			}

			// With no identifier, the empty string yields profile "unbekannt", and further down it
			// becomes a null Kennung.
			var kennung = kennungen.Count > 0 ? kennungen[0] : "";
			var (profil, version) = ProfilVon(kennung);

			// Bei mehreren Kennungen zählt zuerst eine mit eigenem Profil,
			// danach eine EN-16931-Kennung.
			var ausschluesse = new[] {
				new[] { "unbekannt", "minimum", "basicwl", "en16931" },
				new[] { "unbekannt", "minimum", "basicwl" },
			};
			// The first pass skips the general profiles, and the second also accepts en16931. If
			// neither pass finds one, the values of the first identifier from above stand. For
			// example, identifiers ending ":minimum" and ":extended" give "extended".
			var gefunden = false;
			foreach (var ausschluss in ausschluesse) {
				foreach (var k in kennungen) {
					var (p, v) = ProfilVon(k);
					if (Array.IndexOf(ausschluss, p) < 0) {
						kennung = k;
						profil = p;
						version = v;
						gefunden = true;
						break;
					}
				}

				if (gefunden) {
					break;
				}
			}

			// Only a single identifier naming minimum or basicwl is ruled not an e-invoice. Two
			// identifiers ending ":minimum" and ":basicwl" keep profile "minimum" but lead to
			// Pruefen.
			var entscheidung = kennungen.Count == 1 && (profil == "minimum" || profil == "basicwl")
				? Entscheidung.KeineERechnung
				: Entscheidung.Pruefen;
			return new Erkennung(syntax, kennung == "" ? null : kennung, profil, version, entscheidung);
		}

		public static (string Profil, string Version) ProfilVon(string kennung) {
			// The patterns and comparisons below use lower-case literals and are applied to this
			// trimmed, KleinAscii-converted form.
			var klein = PhpText.KleinAscii(kennung.Trim(PhpText.Leerraum));
			if (klein == "") {
				return ("unbekannt", null);
			}

			// The checks run in a fixed order (XRechnung, older XRechnung, Peppol, exact EN 16931,
			// then the profile suffixes), and the first hit decides.
			var treffer = RxXRechnung.Match(klein);
			if (treffer.Success) {
				return ("xrechnung", treffer.Groups[1].Value);
			}

			treffer = RxAlt.Match(klein);
			if (treffer.Success) {
				return ("xrechnung-alt", treffer.Groups[1].Value);
			}

			treffer = RxPeppol.Match(klein);
			if (treffer.Success) {
				return ("peppol", treffer.Groups[1].Value);
			}

			if (klein == "urn:cen.eu:en16931:2017") {
				return ("en16931", null);
			}

			foreach (var profil in new[] { "basicwl", "minimum", "basic", "extended" }) {
				// The suffix is matched ordinally together with its colon, so ":basic" does not
				// hit an identifier ending ":basicwl".
				if (klein.EndsWith(":" + profil, StringComparison.Ordinal)) {
					return (profil, null);
				}
			}

			return ("unbekannt", null);
		}
	}

	/// <summary>Das Ergebnis der Erkennung.</summary>
	public sealed class Erkennung {
		public Erkennung(string syntax, string? kennung, string profil, string? version, Entscheidung entscheidung) {
			this.Syntax = syntax;
			this.Kennung = kennung;   // null: keine Vorgabe in der Rechnung
			this.Profil = profil;
			this.Version = version;
			this.Entscheidung = entscheidung;
		}

		// "cii", "ubl", "ubl-cn", "zugferd1" oder "unbekannt".
		public string Syntax { get; }

		// Die Profilkennung der Rechnung; null, wo keine steht.
		public string? Kennung { get; }

		// "xrechnung", "xrechnung-alt", "peppol", "basicwl", "minimum", "basic", "extended", "en16931", "zugferd1" oder "unbekannt".
		public string Profil { get; }

		// Versionsnummer aus der Kennung; null bei Profilkennungen ohne Versionsnummer.
		public string? Version { get; }

		public Entscheidung Entscheidung { get; }
	}
}
