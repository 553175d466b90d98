namespace Talrolor.ERechnung.Kern.Xsd
{
	/// <summary>Die line/column einer Meldung, gesetzt wie der KoSIT-Prüfer sie fortschreibt.</summary>
	internal sealed class KositPosition
	{
		public int Zeile { get; private set; } = 1;
		public int Spalte { get; private set; } = 1;

		public void Schreibe(string s)
		{
			foreach (var c in s)
			{
				// Markup is counted one column per character, with newlines starting a new line.
				Zeichen(c, 1);
			}
		}

		public void SchreibeText(string s)
		{
			foreach (var c in s)
			{
				switch (c)
				{
					case '&':
						// Escaped characters advance by their entity length, e.g. '&' as &amp;
						// takes five columns.
						Zeichen(c, 5);
						break;
					case '<':
					case '>':
						Zeichen(c, 4);
						break;
					case '\r':
						Zeichen(c, 5);
						break;
					default:
						// Control characters take six columns and the line separator eight,
						// matching the reference output.
						Zeichen(c, Referenzbreite(c));
						break;
				}
			}
		}

		/// <summary>Der Attributwert mit der Normalisierung des Lesers: Tab, Zeilenende und Wagenrücklauf werden zum Leerzeichen.</summary>
		public void SchreibeAttributwert(string s)
		{
			foreach (var c in s)
			{
				switch (c)
				{
					case '&':
						Zeichen(c, 5);
						break;
					case '<':
					case '>':
						Zeichen(c, 4);
						break;
					case '"':
						Zeichen(c, 5);
						break;
					case '\t':
					case '\n':
					case '\r':
						// The replacing space still advances by five, the width of a character
						// reference.
						Zeichen(' ', 5);
						break;
					default:
						Zeichen(c, Referenzbreite(c));
						break;
				}
			}
		}

		private static int Referenzbreite(char c) =>
			c >= '\u007f' && c <= '\u009f' ? 6
				: c == '\u2028' ? 8
				: 1;

		public void EinZeichenMehr() => Spalte++;

		private void Zeichen(char c, int breite)
		{
			// Only '\n' starts a new line; a lone '\r' advances the column.
			if (c == '\n')
			{
				Zeile++;
				Spalte = 1;
			}
			else
			{
				Spalte += breite;
			}
		}
	}
}
