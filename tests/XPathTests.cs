/*
 * Tests the XPath engine used for Schematron. Werte parses an expression with the prefixes p and
 * xs, evaluates it against one small fixed document (plus an optional second one bound to $d), and
 * joins the string values of the result with "|". The theories cover paths and axes in document
 * order, comparisons, decimal versus double arithmetic, string and regex functions, and the codes
 * of dynamic errors.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Kern.XPath;
using Xunit;

namespace Talrolor.ERechnung.Tests
{
    /// <summary>Die XPath-Maschine, wie Schematron sie nutzt: parsen und gegen ein kleines Dokument auswerten.</summary>
    public class XPathTests
    {
        /// <summary>
        /// Two a elements (n=1 with text x, and n=2 with text y inside b), one p:q attribute on b,
        /// and two c elements holding 1.5 and 2.5. That makes three attributes in all.
        /// </summary>
        private static readonly XPathDocument Dok = XmlLaden.Lade(
            "<r xmlns:p='urn:p'><a n='1'>x</a><b p:q='2'><a n='2'>y</a></b><c>1.5</c><c>2.5</c></r>");

        private static readonly Dictionary<string, string> Ns = new Dictionary<string, string>
            { { "p", "urn:p" }, { "xs", "http://www.w3.org/2001/XMLSchema" } };

        /// <summary>
        /// An empty result sequence gives an empty string. Items are turned into strings with
        /// Umwandlung.Zeichenkette before joining.
        /// </summary>
        private static string Werte(string ausdruck, Knoten d = null)
        {
            var kontext = Kontext.Neu(Knoten.Aus(Dok.CreateNavigator()), new Umgebung(Standardfunktionen.Register, 0));
            // The second document is bound as the variable $d, so expressions can reach nodes
            // outside the main document.
            if (d != null) kontext = kontext.MitVariable(new System.Xml.XmlQualifiedName("d"), Sequenz.Aus(d));
            var s = Auswerter.WerteVollstaendig(Parser.Parse(ausdruck, Ns), kontext);
            return string.Join("|", s.Select(Umwandlung.Zeichenkette));
        }

        [Theory]
        [InlineData("//a/@n", "1|2")]
        [InlineData("(//a/text() | //a/@n)/string()", "1|x|2|y")]
        [InlineData("count(//b/namespace::* | //namespace::*)", "12")]
        [InlineData("count(//@*)", "3")]
        [InlineData("(//c | //a)/local-name()", "a|a|c|c")]
        [InlineData("/r/b/a/preceding::a", "x")]
        [InlineData("(//a)[last()]/ancestor::*/name()", "r|b")]
        [InlineData("//c[2]/preceding-sibling::*[1]/name()", "c")]
        [InlineData("//text()[. = 'y']/following::c", "1.5|2.5")]
        [InlineData("//@p:q/../a/string()", "y")]
        [InlineData("(//a | //c)[position() < last()]/string()", "x|y|1.5")]
        [InlineData("(//a)[2] << //c[1]", "true")]
        [InlineData("(//a)[. = 'y'] is /r/b/a", "true")]
        [InlineData("(//c, //a) except //c[1]", "x|y|2.5")]
        public void PfadeUndAchsenInDokumentreihenfolge(string ausdruck, string erwartet)
            => Assert.Equal(erwartet, Werte(ausdruck));

        [Fact]
        public void KnotenZweierDokumenteInFesterReihenfolge()
        {
            // Das zweite Dokument entsteht vor dem Rechnungsknoten in Werte und steht daher vorn.
            var leser = System.Xml.XmlReader.Create(new System.IO.StringReader("<x>z</x>"), null, "file:///regeln/liste.xml");
            var zweites = Knoten.Aus(new XPathDocument(leser).CreateNavigator());
            // A union mixing both documents still comes out in one fixed order, whichever side of
            // the | names the second document.
            Assert.Equal("z|x|y", Werte("$d/x | //a", zweites));
            Assert.Equal("z|x|y", Werte("//a | $d//text()", zweites));
            // The second document reports the base URI given to its XmlReader, while the main
            // document, loaded from a string, gives an empty string.
            Assert.Equal("file:///regeln/liste.xml|", Werte("document-uri($d), string(document-uri(/))", zweites));
        }

        [Theory]
        [InlineData("//c = 2.5", "true")]
        [InlineData("//c > 2", "true")]
        [InlineData("//a/@n = (3, 2)", "true")]
        [InlineData("//c[1] eq '1.5'", "true")]
        [InlineData("number('x') = number('x')", "false")]
        [InlineData("error-ist-nicht-da() and false()", "false")]
        [InlineData("xs:date('2024-02-29') lt xs:date('2024-03-01')", "true")]
        public void Vergleiche(string ausdruck, string erwartet) => Assert.Equal(erwartet, Werte(ausdruck));

        /// <summary>
        /// Decimal literals add exactly (0.1 + 0.2 = 0.3), while doubles show binary rounding. The
        /// result of mod takes the sign of the dividend, so -7 mod 3 is -1. Doubles of 1e6 and
        /// above, or very small ones, print in E notation, and ceiling(-0.5e0) keeps negative zero.
        /// </summary>
        [Theory]
        [InlineData("0.1 + 0.2", "0.3")]
        [InlineData("0.1e0 + 0.2e0", "0.30000000000000004")]
        [InlineData("-7 mod 3", "-1")]
        [InlineData("7 idiv 2", "3")]
        [InlineData("sum(//c)", "4")]
        [InlineData("1e6 * 10", "1.0E7")]
        [InlineData("1.5e-7 * 1", "1.5E-7")]
        [InlineData("1 div 0e0", "INF")]
        [InlineData("ceiling(-0.5e0)", "-0")]
        [InlineData("xs:double(0.1)", "0.1")]
        [InlineData("xs:double(123456789012345678901234567890.5)", "1.2345678901234568E29")]
        [InlineData("xs:integer(-2.9e0)", "-2")]
        public void ArithmetikMitDezimalUndDouble(string ausdruck, string erwartet) => Assert.Equal(erwartet, Werte(ausdruck));

        /// <summary>
        /// The regexes follow the XPath dialect. It allows class subtraction. Without the m flag, $
        /// does not match before a final newline. The x flag drops whitespace from the pattern, and
        /// . matches an astral character as one character.
        /// </summary>
        [Theory]
        [InlineData("upper-case('straße')", "STRASSE")]
        [InlineData("string-join(//a, '-')", "x-y")]
        [InlineData("normalize-space('  a  b ')", "a b")]
        [InlineData("replace('a1b22', '\\d+', '#')", "a#b#")]
        [InlineData("replace('abab', '(a)(b)', '$2$1')", "baba")]
        [InlineData("tokenize('a, b,c', ',\\s*')", "a|b|c")]
        [InlineData("matches('e', '^[a-z-[aeiou]]$')", "false")]
        [InlineData("matches('Äb_', '^\\p{Lu}\\p{IsBasicLatin}\\c$')", "true")]
        [InlineData("matches('ab\n', 'b$')", "false")]
        [InlineData("matches('x\ny', '^y', 'm')", "true")]
        [InlineData("matches('a\nb', 'a.b')", "false")]
        [InlineData("matches('a\nb', 'a.B', 'si')", "true")]
        [InlineData("matches('aa', '(a) \\1', 'x')", "true")]
        [InlineData("matches('\U0001F600', '^.$')", "true")]
        [InlineData("reverse(//a)/string()", "y|x")]
        [InlineData("index-of((5, 6, 5), 5)", "1|3")]
        [InlineData("count(distinct-values((1, 2.0, 1e0)))", "2")]
        [InlineData("subsequence(//c, 2)/string()", "2.5")]
        public void Funktionen(string ausdruck, string erwartet) => Assert.Equal(erwartet, Werte(ausdruck));

        /// <summary>
        /// Each case must raise DynamischerFehler with the standard code. 2023-02-29 fails because
        /// 2023 is no leap year. A back-reference inside a character class is an invalid regex.
        /// Replace rejects a pattern that matches the empty string.
        /// </summary>
        [Theory]
        [InlineData("xs:integer('abc')", "FORG0001")]
        [InlineData("xs:date('2023-02-29')", "FORG0001")]
        [InlineData("1 idiv 0", "FOAR0001")]
        [InlineData("matches('a', '(')", "FORX0002")]
        [InlineData("matches('a', '[\\1]')", "FORX0002")]
        [InlineData("matches('a', 'a', 'z')", "FORX0001")]
        [InlineData("replace('a', 'x*', 'y')", "FORX0003")]
        [InlineData("(//c)[xs:integer(.) = 1]", "FORG0001")]
        public void DynamischeFehler(string ausdruck, string code)
            => Assert.Equal(code, Assert.Throws<DynamischerFehler>(() => Werte(ausdruck)).Code);
    }
}
