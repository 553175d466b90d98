namespace Talrolor.ERechnung.Kern {
	using System.Collections.Generic;
	using System.Text;

	using Talrolor.ERechnung.Kern.XPath;

	/// <summary>
	/// Die aus einer Einreichung entnommene Rechnungs-XML und die Befunde der Entnahme.
	/// </summary>
	public sealed class Entnahmeergebnis {
		/// <summary>
		/// Xml is null exactly when XmlBytes is null. Befunde are kept in either case.
		/// </summary>
		public Entnahmeergebnis(string quelle, byte[]? xmlBytes, string? name, string? afRelationship, IReadOnlyList<Befund> befunde, PdfFakten? pdf = null) {
			this.Quelle = quelle;
			this.XmlBytes = xmlBytes;
			// Invalid byte sequences become U+FFFD instead of throwing, and a leading BOM stays in
			// the string as U+FEFF. So Xml need not match XmlBytes byte for byte.
			this.Xml = xmlBytes == null ? null : new UTF8Encoding(false, false).GetString(xmlBytes);
			this.Name = name;
			this.AfRelationship = afRelationship;
			this.Befunde = befunde;
			this.Pdf = pdf;
		}

		public string Quelle { get; }

		/// <summary>
		/// Die entnommene XML als Zeichenkette, als UTF-8 gelesen.
		/// </summary>
		public string? Xml { get; }

		/// <summary>
		/// Die entnommene XML, wie sie in der Einreichung steht.
		/// </summary>
		public byte[]? XmlBytes { get; }

		public string? Name { get; }

		/// <summary>
		/// Das AFRelationship der eingebetteten Datei, sofern es eines gibt.
		/// </summary>
		public string? AfRelationship { get; }

		/// <summary>
		/// Die Befunde der Entnahme.
		/// </summary>
		public IReadOnlyList<Befund> Befunde { get; }

		public PdfFakten? Pdf { get; }
	}
}
