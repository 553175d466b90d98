using System.Collections.Generic;
using Talrolor.ERechnung.Kern.XPath;

namespace Talrolor.ERechnung.Kern.Schematron
{
    /// <summary>
    /// Anweisungen des XSLT-Teils einer Schematron-Regel: Variablenbindung, Sequenz und
    /// Verzweigung. Jede Anweisung trägt ihre Zeile im Quelltext.
    /// </summary>
    internal abstract class Anweisung
    {
        /// <summary>
        /// This is the line number passed in by whoever builds the statement; it is never changed
        /// afterwards.
        /// </summary>
        public int Zeile { get; }

        protected Anweisung(int zeile) { Zeile = zeile; }
    }

    /// <summary>Eine Variablenbindung (xsl:variable).</summary>
    internal sealed class VariablenAnweisung : Anweisung
    {
        public Variable Variable { get; }
        public VariablenAnweisung(Variable variable, int zeile) : base(zeile) { Variable = variable; }
    }

    /// <summary>Ein Ausdruck, dessen Ergebnis ausgegeben wird (xsl:sequence).</summary>
    internal sealed class SequenzAnweisung : Anweisung
    {
        /// <summary>Der Ausdruck als Text.</summary>
        public string Text { get; }
        /// <summary>
        /// The parsed form of Text; both describe the same expression.
        /// </summary>
        public Ast Ausdruck { get; }
        public SequenzAnweisung(string text, Ast ausdruck, int zeile) : base(zeile) { Text = text; Ausdruck = ausdruck; }
    }

    /// <summary>Der erste zutreffende von mehreren Fällen (xsl:choose), sonst der Sonst-Zweig.</summary>
    internal sealed class WahlAnweisung : Anweisung
    {
        public IReadOnlyList<Zweig> Zweige { get; }
        public IReadOnlyList<Anweisung> Sonst { get; }

        /// <summary>
        /// The lists are stored as passed, not copied, so the caller must not change them
        /// afterwards.
        /// </summary>
        public WahlAnweisung(IReadOnlyList<Zweig> zweige, IReadOnlyList<Anweisung> sonst, int zeile) : base(zeile)
        {
            Zweige = zweige;
            Sonst = sonst;
        }
    }

    /// <summary>Ein Fall (xsl:when): Test und Rumpf.</summary>
    internal sealed class Zweig
    {
        /// <summary>Der Testausdruck als Text.</summary>
        public string TestText { get; }
        /// <summary>
        /// The parsed form of TestText. The branch applies when this test holds and no earlier
        /// branch did.
        /// </summary>
        public Ast Test { get; }
        public IReadOnlyList<Anweisung> Rumpf { get; }

        public Zweig(string testText, Ast test, IReadOnlyList<Anweisung> rumpf)
        {
            TestText = testText;
            Test = test;
            Rumpf = rumpf;
        }
    }
}
