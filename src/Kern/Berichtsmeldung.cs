namespace Talrolor.ERechnung.Kern {
	using Talrolor.ERechnung.Kern.Schematron;
	using Talrolor.ERechnung.Kern.Xsd;

	/// <summary>
	/// Eine fertige Meldung des Berichts.
	///
	/// Die gemeinsame Form fuer Schema- und Schematron-Befunde.
	///
	/// Stufe ist eine von "error", "warning", "information".
	///
	/// OriginalZeile / OriginalSpalte nennen die Stelle in der Originaldatei,
	/// sofern eine bekannt ist; sonst bleiben sie leer.
	/// </summary>
	internal sealed class Berichtsmeldung {
		public Berichtsmeldung(
			string code,
			string stufe,
			string text,
			int? zeile = null,
			int? spalte = null,
			string xpath = null,
			int? originalZeile = null,
			int? originalSpalte = null,
			string knotenpfad = null) {
			this.Code = code;
			this.Stufe = stufe;
			this.Text = text;
			this.Zeile = zeile;
			this.Spalte = spalte;
			this.XPath = xpath;
			this.OriginalZeile = originalZeile;
			this.OriginalSpalte = originalSpalte;
			this.Knotenpfad = knotenpfad;
		}

		public string Code { get; }

		public string Stufe { get; }

		public string Text { get; }

		public int? Zeile { get; }

		public int? Spalte { get; }

		public string XPath { get; }

		public int? OriginalZeile { get; }

		public int? OriginalSpalte { get; }

		public string Knotenpfad { get; }

		public static Berichtsmeldung AusSchema(SchemaMeldung m) {
			var code = m.Code;
			var stufe = m.IstWarnung ? "warning" : "error";
			var text = m.Text;
			var zeile = (int?)m.Zeile;
			var spalte = (int?)m.Spalte;
			// Zero or below means no known position in the original file. A column is kept only
			// when its line is known, so the report never shows a column without a line.
			var originalZeile = m.OriginalZeile > 0 ? (int?)m.OriginalZeile : null;
			var originalSpalte = (m.OriginalZeile > 0 && m.OriginalSpalte > 0) ? (int?)m.OriginalSpalte : null;
			// An empty node path is passed on as null.
			var knotenpfad = m.Knotenpfad.Length > 0 ? m.Knotenpfad : null;
			return new Berichtsmeldung(code, stufe, text, zeile, spalte, null, originalZeile, originalSpalte, knotenpfad);
		}

		public static Berichtsmeldung AusSchematron(Meldung m) {
			// A finding without a code is reported as "UNSPECIFIC".
			var code = m.Code.Length > 0 ? m.Code : "UNSPECIFIC";
			var stufe = StufeVon(m.Flag, m.Rolle);
			var text = m.Text;
			string xpath = m.Fundstelle;
			var knotenpfad = m.Knotenpfad;
			return new Berichtsmeldung(code, stufe, text, null, null, xpath, null, null, knotenpfad);
		}

		/// <summary>
		/// Welche Stufe einer Schematron-Meldung zugeordnet wird.
		///
		/// flag und role werden zusammen gelesen: "fatal" oder "error" ergibt
		/// "error", "warning" oder "warn" ergibt "warning", "information" oder
		/// "info" ergibt "information"; alles andere ist "error".
		/// </summary>
		public static string StufeVon(string flag, string rolle) {
			// The checks run in order of severity, so the higher one wins when flag and role
			// differ. For example, flag "warning" with role "error" gives "error".
			if (EinesVon(flag, rolle, "fatal", "error")) {
				return "error";
			}
			if (EinesVon(flag, rolle, "warning", "warn")) {
				return "warning";
			}
			if (EinesVon(flag, rolle, "information", "info")) {
				return "information";
			}

			return rolle == "information" || rolle == "info"
				? "warning"
				: "error";
		}

		private static bool EinesVon(string flag, string rolle, string a, string b) {
			return flag == a || flag == b || rolle == a || rolle == b;
		}
	}
}
