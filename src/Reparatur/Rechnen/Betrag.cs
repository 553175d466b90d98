using System.Xml;
using System.Xml.XPath;
using Talrolor.ERechnung.Kern;

namespace Talrolor.ERechnung.Reparatur.Rechnen
{
    /// <summary>
    /// Ein Betrag der Rechnung: das Feld, sein Element in der Datei, der gelesene Text und sein Zahlwert.
    /// </summary>
    public sealed class Betrag
    {
        /// <summary>
        /// The name of the field, used in messages and in ToString.
        /// </summary>
        public string Feld { get; }
        public KartenElement Element { get; }
        public decimal? Wert { get; }
        public string Text { get; }
        // Das Elternelement, in das ein neuer Wert eingetragen wird, wenn der Betrag fehlt.
        public KartenElement Eltern { get; }
        public XmlQualifiedName Name { get; }

        public Betrag(string feld, KartenElement element, XmlKarte karte,
            KartenElement eltern, XmlQualifiedName name)
        {
            Feld = feld; Element = element; Eltern = eltern; Name = name;
            // Without an element, Text and Wert stay null, and ToString shows "(fehlt)". With an
            // element, Text is at least "", and Wert is null when Text cannot be read as a number.
            if (element != null)
            {
                Text = Rechnungszahlen.Wert(karte, element) ?? "";
                Wert = Rechnungszahlen.Zahl(Text);
            }
        }

        /// <summary>
        /// Eine vorhandene Betragsangabe, die sich nicht als Zahl lesen lässt.
        /// </summary>
        public bool Ungueltig => Element != null && Wert == null;

        /// <summary>
        /// This shows the text as it was read, not the parsed number.
        /// </summary>
        public override string ToString() => Feld + "=" + (Text ?? "(fehlt)");
    }
}
