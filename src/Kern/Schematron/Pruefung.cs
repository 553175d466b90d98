/*
 * Holds one parsed `sch:assert` or `sch:report` as fixed data: the source test text and its parsed
 * tree, plus id, flag, role, message parts, location kind and source line. `IstReport` tells the
 * two apart. All values are set once in the constructor.
 */
using System.Collections.Generic;
using Talrolor.ERechnung.Kern.XPath;

namespace Talrolor.ERechnung.Kern.Schematron
{
    /// <summary>Eine <c>sch:assert</c>- oder <c>sch:report</c>-Prüfung mit geparstem <c>test</c>-Ausdruck.</summary>
    internal sealed class Pruefung
    {
        public bool IstReport { get; }
        public string TestText { get; }
        public Ast Test { get; }
        public string Id { get; }
        public string Flag { get; }
        public string Rolle { get; }
        public IReadOnlyList<TextTeil> Text { get; }
        public Fundstellenart Fundstelle { get; }
        public int Zeile { get; }

        public Pruefung(bool istReport, string testText, Ast test, string id, string flag, string rolle, IReadOnlyList<TextTeil> text, Fundstellenart fundstelle, int zeile)
        {
            IstReport = istReport; TestText = testText; Test = test; Id = id; Flag = flag; Rolle = rolle;
            Text = text; Fundstelle = fundstelle; Zeile = zeile;
        }

        /// <summary>
        /// A missing id is shown as "?", giving output such as "assert ?: count(x) = 1".
        /// </summary>
        public override string ToString() => (IstReport ? "report " : "assert ") + (Id ?? "?") + ": " + TestText;
    }
}
