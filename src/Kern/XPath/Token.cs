namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>Ein Token des Ausdrucks mit seiner Stelle; bei Namen Präfix und lokaler Teil.</summary>
    internal sealed class Token
    {
        public Token(TokenArt art, string text, int position, string praefix, string lokal)
        {
            Art = art; Text = text; Position = position; Praefix = praefix; Lokal = lokal;
        }

        public TokenArt Art { get; }
        public string Text { get; }
        public int Position { get; }
        public string Praefix { get; }
        public string Lokal { get; }

        /// <summary>Ein Name ohne Präfix mit diesem lokalen Teil (Schlüsselwort oder Operator).</summary>
        public bool IstWort(string wort) => Art == TokenArt.Name && Praefix == null && Lokal == wort;
    }
}
