namespace Talrolor.ERechnung.Kern.Xsd
{
    /// <summary>Nachgestellte Xerces-Fehlermeldung (Xerces-Code und Text).</summary>
    internal sealed class XercesMeldung
    {
        public XercesMeldung(string code,string text) {Code=code; Text=text;}

        /// <summary>Xerces-Code, z. B. <c>cvc-pattern-valid</c>.</summary>
        public string Code {get;}

        /// <summary>Text der Meldung, wie Xerces ihn ausgäbe.</summary>
        public string Text {get;}

        /// <summary>
        /// Same "code: text" layout as a Xerces error line.
        /// </summary>
        public override string ToString() {return Code+": "+Text;}
    }
}
