namespace Talrolor.ERechnung.Kern {
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;
	using System.Xml;
	using System.Xml.Linq;
	using System.Xml.XPath;
	using Talrolor.ERechnung.Kern.XPath;

	/// <summary>
	/// Das Szenario-Regelwerk eines Laufs.
	///
	/// Welches Szenario einer Rechnung zugeordnet wird, entscheidet sein
	/// match. Was ein Szenario prüft, steht in seiner Szenariodatei: die
	/// XSD, die Schematron-Dateien, eigene Stufen (customLevel) und der
	/// Bericht. Nicht unterstützte Bestandteile werden beim Laden benannt.
	/// </summary>
	internal sealed class Szenarien {
		/// <summary>
		/// Both files must exist, or loading fails. Their order is the order Passende reports.
		/// </summary>
		public static readonly string[] Dateien = new[] { "scenarios.xml", "scenarios-talrolor.xml" };
		public const string Ns = "http://www.xoev.de/de/validator/framework/1/scenarios";

		/// <summary>
		/// After trimming, acceptMatch must equal this text exactly. Any other form stops the load.
		/// </summary>
		private const string AcceptMatch = "/rep:report/rep:assessment[1]/rep:accept[1]";
		/// <summary>
		/// Die unterstützten Berichte. Eine Szenariodatei, die einen anderen
		/// nennt, bricht das Laden ab.
		/// </summary>
		private static readonly string[] Berichte = { "default-report.xsl", "xrechnung-report.xsl" };

		private static readonly XNamespace S = Ns;
		private static readonly char[] Trenner = { ' ', '\t', '\r', '\n' };
		private readonly Umgebung umgebung = new Umgebung(Standardfunktionen.Register);

		private Szenarien(IReadOnlyList<Szenario> alle) {
			this.Alle = alle;
		}

		public IReadOnlyList<Szenario> Alle { get; }

		public static Szenarien Lade(string regelOrdner) => Lade(regelOrdner, Dateien.Select(d => Path.Combine(regelOrdner, d)).ToArray());

		/// <summary>
		/// Das Regelwerk der genannten Szenariodateien.
		/// Nicht vorhandene Dateien sind ein Ladefehler.
		/// </summary>
		public static Szenarien Lade(string regelOrdner, params string[] dateien) {
			var alle = new List<Szenario>();
			foreach (var datei in dateien) {
				// Resources resolve against the rule folder, not against the folder of the
				// scenario file.
				alle.AddRange(LiesDatei(Path.GetFullPath(regelOrdner), Path.GetFullPath(datei)));
			}

			return new Szenarien(alle);
		}

		/// <summary>
		/// Das eine Szenario, dessen match auf das Dokument zutrifft;
		/// null, wenn keins oder mehrere treffen.
		/// </summary>
		public Szenario Waehle(XPathNavigator dokument) {
			var passende = this.Passende(dokument);
			// With Waehle, no match and several matches both give null. Passende tells the two
			// apart.
			return passende.Count == 1 ? passende[0] : null;
		}

		/// <summary>
		/// Die Szenarien, deren match auf das Dokument zutrifft,
		/// in der Reihung der Szenariodateien.
		/// </summary>
		public List<Szenario> Passende(XPathNavigator dokument) {
			// Das Prädikat wird vom Dokumentknoten aus ausgewertet.
			var wurzel = dokument.Clone();
			// Only the clone moves, so the caller's navigator stays where it was.
			wurzel.MoveToRoot();
			var kontext = Kontext.Neu(Knoten.Aus(wurzel), this.umgebung);
			// Every scenario is evaluated, so an ambiguous match is found rather than hidden by
			// the first hit.
			return this.Alle.Where(s => Auswerter.Wahrheitswert(s.Match, kontext)).ToList();
		}

		private static IEnumerable<Szenario> LiesDatei(string regelOrdner, string datei) {
			if (!File.Exists(datei)) {
				throw new Ladefehler("Szenariodatei fehlt: " + datei);
			}

			// Ohne DTD und ohne externe Entitäten; die Zeilenangaben dienen den Fehlermeldungen.
			XDocument dokument;
			using (var lese = XmlReader.Create(datei, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })) {
				dokument = XDocument.Load(lese, LoadOptions.SetLineInfo);
			}
			var wurzel = dokument.Root;
			if (wurzel.Name != S + "scenarios") {
				throw new Ladefehler(Path.GetFileName(datei) + ": kein s:scenarios");
			}

			var szenarien = new List<Szenario>();
			foreach (var e in wurzel.Elements(S + "scenario")) {
				szenarien.Add(LiesSzenario(regelOrdner, datei, e));
			}

			// noScenarioReport is only checked here; nothing from it is kept.
			var ohneReport = wurzel.Element(S + "noScenarioReport");
			if (ohneReport != null) {
				PruefeBericht(datei, "noScenarioReport", ohneReport);
			}

			return szenarien;
		}

		private static Szenario LiesSzenario(string regelOrdner, string datei, XElement e) {
			var nameText = e.Element(S + "name")?.Value
				?? throw Fehler(datei, e, "Szenario ohne Namen");
			// The quoted, trimmed name is only used in messages. The scenario keeps the raw text.
			var name = "„" + nameText.Trim() + "“";

			// xs und fn sind immer gebunden; namespace-Elemente der
			// Szenariodatei ergänzen oder überschreiben sie.
			var namensraeume = new Dictionary<string, string>(StringComparer.Ordinal) {
				["xs"] = "http://www.w3.org/2001/XMLSchema",
				["fn"] = "http://www.w3.org/2005/xpath-functions",
			};
			foreach (var n in e.Elements(S + "namespace")) {
				var praefix = (string)n.Attribute("prefix")
					?? throw Fehler(datei, n, name + ": namespace ohne prefix");
				// If a prefix is declared twice, the last declaration wins.
				namensraeume[praefix] = n.Value;
			}

			var matchText = e.Element(S + "match")?.Value
				?? throw Fehler(datei, e, name + ": ohne match");
			Ast match;
			try {
				match = Parser.Parse(matchText, namensraeume);
			} catch (Ladefehler x) {
				// Parser errors are raised again with the file and line of the scenario.
				throw Fehler(datei, e, name + ": match nicht lesbar: " + x.Message);
			}

			// Counted across all validateWithXmlSchema elements, so two blocks with one resource
			// each are also rejected.
			var xsd = e.Elements(S + "validateWithXmlSchema").Elements(S + "resource").ToList();
			if (xsd.Count != 1) {
				throw Fehler(datei, e, name + ": genau eine XSD erwartet, gefunden " + xsd.Count);
			}

			var xsdPfad = Ressource(regelOrdner, datei, xsd[0]);
			// No Schematron at all is allowed. The file order is kept.
			var schematron = e.Elements(S + "validateWithSchematron").Elements(S + "resource").Select(r => Ressource(regelOrdner, datei, r)).ToList();

			var report = e.Element(S + "createReport")
				?? throw Fehler(datei, e, name + ": ohne createReport");
			PruefeBericht(datei, name, report);

			// customLevel weist Meldungscodes eine eigene Stufe zu.
			var customLevel = new Dictionary<string, string>(StringComparer.Ordinal);
			foreach (var custom in report.Elements(S + "customLevel")) {
				// A missing level becomes empty and is rejected by the check below.
				var ebene = (string)custom.Attribute("level") ?? "";
				if (ebene != "error" && ebene != "warning" && ebene != "information") {
					throw Fehler(datei, custom, name + ": customLevel mit Stufe „" + ebene + "“");
				}
				foreach (var m in custom.Value.Split(Trenner, StringSplitOptions.RemoveEmptyEntries)) {
					// If a code is listed in several customLevel elements, the last one wins.
					customLevel[m] = ebene;
				}
			}

			var acceptMatch = (e.Element(S + "acceptMatch")?.Value ?? "").Trim();
			if (acceptMatch != AcceptMatch) {
				throw Fehler(datei, e, name + ": acceptMatch „" + acceptMatch + "“ wird nicht unterstützt");
			}

			return new Szenario(nameText, namensraeume, matchText, match, xsdPfad, schematron, customLevel, datei);
		}

		/// <summary>
		/// Der Bericht muss genau einer sein, und zwar einer der unterstützten.
		/// </summary>
		private static void PruefeBericht(string datei, string wo, XElement e) {
			var berichte = e.Elements(S + "resource").Select(r => (r.Element(S + "location")?.Value ?? "").Trim()).ToList();
			// Only the file name is compared; its folder is ignored. With no resource, Count stops
			// the check before berichte[0] is read.
			if (berichte.Count != 1 || !Berichte.Contains(Path.GetFileName(berichte[0]), StringComparer.Ordinal)) {
				throw Fehler(datei, e, wo + ": Bericht „" + string.Join(", ", berichte) + "“ wird nicht unterstützt");
			}
		}

		private static string Ressource(string regelOrdner, string datei, XElement r) {
			var location = (r.Element(S + "location")?.Value ?? "").Trim();
			var pfad = Path.GetFullPath(Path.Combine(regelOrdner, location.Replace('/', Path.DirectorySeparatorChar)));
			// An empty location would resolve to the rule folder itself. It is reported as missing
			// either way.
			if (location.Length == 0 || !File.Exists(pfad)) {
				throw Fehler(datei, r, "Ressource fehlt: " + location);
			}

			return pfad;
		}

		/// <summary>
		/// The line comes from SetLineInfo at load time. Elements without line information show 0.
		/// </summary>
		private static Ladefehler Fehler(string datei, XObject wo, string text) => new Ladefehler(Path.GetFileName(datei) + ", Zeile " + ((IXmlLineInfo)wo).LineNumber.ToString(CultureInfo.InvariantCulture) + ": " + text);
	}
}
