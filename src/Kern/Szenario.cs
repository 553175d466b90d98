namespace Talrolor.ERechnung.Kern {
	using System.Collections.Generic;
	using Talrolor.ERechnung.Kern.XPath;

	/// <summary>
	/// Ein Szenario: was ein Dokument prüft, wenn sein Prädikat passt.
	///
	/// Die Ressourcen stehen als aufgelöste, vorhandene Pfade
	/// bereit — das Laden bricht ab, fehlen sie.
	/// </summary>
	internal sealed class Szenario {
		/// <summary>
		/// Match was parsed against Namensraeume. Datei is an absolute path, because Lade passes
		/// each file through GetFullPath.
		/// </summary>
		public Szenario(string name, IReadOnlyDictionary<string, string> namensraeume, string matchText, Ast match, string xsdPfad, IReadOnlyList<string> schematronPfade, IReadOnlyDictionary<string, string> customLevel, string datei) {
			this.Name = name;
			this.Namensraeume = namensraeume;
			this.MatchText = matchText;
			this.Match = match;
			this.XsdPfad = xsdPfad;
			this.SchematronPfade = schematronPfade;
			this.CustomLevel = customLevel;
			this.Datei = datei;
		}

		public string Name { get; }

		/// <summary>
		/// Die Namensräume, in denen match gelesen wurde.
		/// </summary>
		public IReadOnlyDictionary<string, string> Namensraeume { get; }

		public string MatchText { get; }

		public Ast Match { get; }

		public string XsdPfad { get; }

		public IReadOnlyList<string> SchematronPfade { get; }

		/// <summary>Eigene Stufen je Meldungscode.</summary>
		public IReadOnlyDictionary<string, string> CustomLevel { get; }

		/// <summary>
		/// Die Szenariodatei, aus der das Szenario stammt.
		/// </summary>
		public string Datei { get; }

		/// <summary>
		/// Returns the raw name, without the quotes added in load messages.
		/// </summary>
		public override string ToString() {
			return this.Name;
		}
	}
}
