namespace Talrolor.ERechnung.Kern {
	using System.Collections.Generic;

	/// <summary>
	/// Ergebnis einer Pruefung mit der Szenario-Suite.
	///
	/// Annahme, welches Szenario griff, Befunde und ob ein
	/// Verarbeitungsfehler oder ein Abbruch den Lauf zeichnet.
	/// </summary>
	internal sealed class Pruefbericht {
		public Pruefbericht(bool angenommen, bool szenarioGefunden, string szenarioName, IReadOnlyList<Befund> befunde, bool verarbeitungsfehler, bool abgebrochen = false) {
			this.Angenommen = angenommen;
			this.SzenarioGefunden = szenarioGefunden;
			this.SzenarioName = szenarioName;
			this.Befunde = befunde;
			this.Verarbeitungsfehler = verarbeitungsfehler;
			this.Abgebrochen = abgebrochen;
		}

		public bool Angenommen { get; }

		public bool SzenarioGefunden { get; }

		public string SzenarioName { get; }

		public IReadOnlyList<Befund> Befunde { get; }

		public bool Verarbeitungsfehler { get; }

		public bool Abgebrochen { get; }

		/// <summary>
		/// An aborted run has an empty finding list rather than null. It sets neither
		/// SzenarioGefunden nor Verarbeitungsfehler.
		/// </summary>
		public static Pruefbericht Abbruch() => new Pruefbericht(false, false, null, new Befund[0], false, true);
	}
}
