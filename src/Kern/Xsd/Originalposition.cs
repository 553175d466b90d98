using System.Xml;

namespace Talrolor.ERechnung.Kern.Xsd
{
	/// <summary>Der Umrechner von der Meldungsstelle im gekürzten Text auf die im ursprünglichen Text.</summary>
	internal sealed class Originalposition
	{
		private readonly int zeilenVersatz;
		private readonly int spaltenVersatz;
		private System.Xml.IXmlLineInfo zeileninfo;

		/// <summary>abgeschnitten: Die Zahl der vorn abgeschnittenen Zeichen.</summary>
		public Originalposition(string xml, int abgeschnitten)
		{
			// Index of the last newline inside the cut prefix, or -1 if none.
			int letzterZeilenumbruch = -1;
			for (var i = 0; i < abgeschnitten; i++)
			{
				if (xml[i] == '\n')
				{
					zeilenVersatz++;
					letzterZeilenumbruch = i;
				}
			}

			var danach = letzterZeilenumbruch + 1;
			// A byte order mark at the start of that line does not count as a column.
			if (danach < abgeschnitten && xml[danach] == '\uFEFF')
			{
				danach++;
			}

			// E.g. cutting 10 characters after a newline at index 3 gives a column offset of 6.
			spaltenVersatz = abgeschnitten - danach;
		}

		public void Lese(XmlReader leser) => zeileninfo = leser as System.Xml.IXmlLineInfo;

		/// <summary>abstand: Die Zahl der Zeichen vor der gemeldeten Leserstelle. Ohne Zeileninfo (0, 0).</summary>
		public (int Zeile, int Spalte) Tag(int abstand)
		{
			if (zeileninfo == null)
			{
				return (0, 0);
			}

			var zeile = zeileninfo.LineNumber;
			var vorBeginn = zeileninfo.LinePosition - abstand;
			// Only the first line of the shortened text shares a line with the cut prefix, so only
			// it gets the column offset.
			return (zeile + zeilenVersatz, zeile == 1 ? vorBeginn + spaltenVersatz : vorBeginn);
		}
	}
}
