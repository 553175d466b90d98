/*
 * Builds, for one rules folder, a map from a rule code to the set of values that the folder's
 * stylesheets under "resources" accept for it. AusRegeln keeps one instance per full path. The
 * first call to Liste reads the files once through the Lazy. Lies runs LiesDatei on each
 * stylesheet to collect its top-level variables and the code and test of each SVRL assert or
 * report. Sammle then pulls values out of those tests and the variables they use, and Codedb adds
 * the enumerations of referenced code-list files. Values found for the same code in several places
 * are merged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace Talrolor.ERechnung.Reparatur
{
    /// <summary>
    /// Die Codelisten, die eine Regel mitbringt: aus dem XSL der Regel gelesen statt auswendig geführt.
    /// </summary>
    public sealed class Codelisten
    {
        private const string Xsl = "http://www.w3.org/1999/XSL/Transform";
        private const string Svrl = "http://purl.oclc.org/dsdl/svrl";

        /// <summary>
        /// Matches a variable reference such as $name and captures the name without the dollar
        /// sign.
        /// </summary>
        private static readonly Regex RxVariable = new Regex(@"\$([A-Za-z_][A-Za-z0-9_.\-]*)", RegexOptions.CultureInvariant);
        /// <summary>
        /// Matches a single-quoted literal in group 1 or a double-quoted one in group 2.
        /// </summary>
        private static readonly Regex RxLiteral = new Regex(@"'([^']*)'|""([^""]*)""", RegexOptions.CultureInvariant);
        /// <summary>
        /// True only when the whole expression is a parenthesised sequence of single-quoted
        /// strings, such as ('EUR', 'USD').
        /// </summary>
        private static readonly Regex RxSequenz = new Regex(@"^\s*\(\s*'[^']*'(\s*,\s*'[^']*')*\s*\)\s*$", RegexOptions.CultureInvariant);
        private static readonly Regex RxCodedb = new Regex(@"document\('([^']+)'\)//cl\[@id=(\d+)\]", RegexOptions.CultureInvariant);
        /// <summary>
        /// Captures a bracketed code at the start of an assert text, so "[BR-CO-10] Sum ..." yields
        /// BR-CO-10.
        /// </summary>
        private static readonly Regex RxCode = new Regex(@"^\s*\[([A-Za-z][A-Za-z0-9.-]*)\]", RegexOptions.CultureInvariant);

        /// <summary>Je Ordner einmal; am Pfad nach Groß und Klein nicht geschieden.</summary>
        private static readonly ConcurrentDictionary<string, Codelisten> Je = new ConcurrentDictionary<string, Codelisten>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Ohne Ordner: keine Listen.</summary>
        public static readonly Codelisten Leer = new Codelisten(null);

        private readonly string ordner;
        private readonly Lazy<Dictionary<string, HashSet<string>>> listen;

        private Codelisten(string ordner)
        {
            this.ordner = ordner;
            // ExecutionAndPublication lets concurrent first callers of Liste share a single run of
            // Lies.
            listen = new Lazy<Dictionary<string, HashSet<string>>>(Lies, System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);
        }

        /// <summary>Die Listen der Regeln in diesem Ordner; je Ordner einmal gelesen.</summary>
        public static Codelisten AusRegeln(string regelOrdner)
            => Je.GetOrAdd(Path.GetFullPath(regelOrdner), o => new Codelisten(o));

        /// <summary>
        /// Die Liste, die dieser Regelsatz für den Code setzt, oder <c>null</c>, wenn wir keine kennen.
        /// </summary>
        public IReadOnlyCollection<string> Liste(string code)
            => listen.Value.TryGetValue(code, out var werte) && werte.Count > 0 ? werte : null;

        private Dictionary<string, HashSet<string>> Lies()
        {
            var ergebnis = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
            // Leer has no folder, so its map stays empty and Liste returns null for every code.
            if (ordner == null) return ergebnis;
            var regelOrdner = Path.Combine(ordner, "resources");
            if (!Directory.Exists(regelOrdner)) return ergebnis;

            // Die Code-Datenbank je Datei einmal, auch wenn mehrere Regeln sie anfragen.
            var codedb = new Dictionary<string, Dictionary<string, HashSet<string>>>(StringComparer.OrdinalIgnoreCase);

            // The wildcard also matches other extensions, hence the filter below. The ordinal sort
            // fixes the reading order.
            foreach (var datei in Directory.GetFiles(regelOrdner, "*.xsl*", SearchOption.AllDirectories)
                                           .OrderBy(x => x, StringComparer.Ordinal))
            {
                if (!(datei.EndsWith(".xsl", StringComparison.OrdinalIgnoreCase)
                      || datei.EndsWith(".xslt", StringComparison.OrdinalIgnoreCase)))
                    continue;
                // Files ending in -report.xsl are not read for values.
                if (datei.EndsWith("-report.xsl", StringComparison.OrdinalIgnoreCase)) continue;

                // Die Variablen auf oberster Ebene dieser Regel.
                var variablen = new Dictionary<string, string>(StringComparer.Ordinal);
                // Variables are collected per file, so a $name in a test resolves only against
                // declarations in the same stylesheet.
                var tests = new List<(string Code, string Zweig)>();
                LiesDatei(datei, variablen, tests);

                foreach (var zweig in tests)
                {
                    var (code, test) = zweig;
                    var menge = new HashSet<string>(StringComparer.Ordinal);
                    // With ausVariable false, the test itself is never read as a plain sequence.
                    // Only its space-padded literals and the variables it references contribute.
                    Sammle(test, variablen, menge, 0, ausVariable: false);
                    foreach (Match m in RxCodedb.Matches(test))
                    {
                        // The code-list file is resolved relative to the stylesheet's own folder.
                        // The codedb cache is shared by all files in this run.
                        foreach (var wert in Codedb(Path.Combine(Path.GetDirectoryName(datei), m.Groups[1].Value), m.Groups[2].Value, codedb))
                            menge.Add(wert);
                    }
                    // Codes that yield no values get no entry, so Liste returns null for them.
                    if (menge.Count == 0) continue;
                    if (!ergebnis.TryGetValue(code, out var bisher))
                        ergebnis[code] = bisher = new HashSet<string>(StringComparer.Ordinal);
                    // The same code in several asserts or files gets the union of all their
                    // values.
                    bisher.UnionWith(menge);
                }
            }
            return ergebnis;
        }

        private static void LiesDatei(string datei, Dictionary<string, string> variablen, List<(string, string)> tests)
        {
            // The DTD is ignored and there is no resolver, so no external entity or DTD is fetched
            // while reading.
            var einstellungen = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null,
                IgnoreComments = true,
            };
            using (var reader = XmlReader.Create(datei, einstellungen))
            {
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element) continue;
                    // Depth 1 means direct children of the stylesheet root. A later declaration
                    // with the same name overwrites an earlier one.
                    if (reader.NamespaceURI == Xsl && (reader.LocalName == "variable" || reader.LocalName == "param")
                        && reader.Depth == 1)
                    {
                        var name = reader.GetAttribute("name");
                        var select = reader.GetAttribute("select");
                        if (name != null && select != null) variablen[name] = select;
                        continue;
                    }
                    if (reader.NamespaceURI != Svrl
                        || (reader.LocalName != "failed-assert" && reader.LocalName != "successful-report"))
                        continue;

                    // ReadSubtree loads only this assert or report element, and the outer reader
                    // then continues after it.
                    var element = XElement.Load(reader.ReadSubtree());
                    // The id and the test may be plain attributes or may be built by xsl:attribute
                    // children.
                    string id = (string)element.Attribute("id") ?? XslAttribut(element, "id");
                    string test = (string)element.Attribute("test") ?? XslAttribut(element, "test");
                    var text = element.Element(XName.Get("text", Svrl));
                    var kode = text == null ? Match.Empty : RxCode.Match(text.Value);
                    // A bracketed code in the text wins over the id. For example, id "r1" with
                    // text "[BR-CL-04] ..." is stored under BR-CL-04.
                    string code = kode.Success ? kode.Groups[1].Value : id;
                    if (code == null || test == null) continue;
                    tests.Add((code, test));
                }
            }
        }

        private static string XslAttribut(XElement e, string name)
            => e.Elements(XName.Get("attribute", Xsl)).FirstOrDefault(a => (string)a.Attribute("name") == name)?.Value;

        private static void Sammle(string ausdruck, Dictionary<string, string> variablen, HashSet<string> menge, int tiefe, bool ausVariable)
        {
            // Caps variable chains at six levels, so cyclic references such as $a to $b to $a
            // still end.
            if (tiefe > 6) return;
            // A variable whose select is a pure sequence contributes its trimmed, non-blank items.
            // For example, ('EUR', ' USD ') adds EUR and USD.
            if (ausVariable && RxSequenz.IsMatch(ausdruck))
            {
                foreach (Match m in RxLiteral.Matches(ausdruck))
                {
                    string wert = m.Groups[1].Value;
                    if (wert.Trim().Length > 0) menge.Add(wert.Trim());
                }
                return;
            }
            foreach (Match m in RxLiteral.Matches(ausdruck))
            {
                string wert = m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value;
                // Outside sequences, only literals padded with a space at both ends count as
                // lists. ' AA BB ' adds AA and BB, while 'AA' is skipped.
                if (wert.Length < 3 || wert[0] != ' ' || wert[wert.Length - 1] != ' ') continue;
                foreach (var teil in wert.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                    menge.Add(teil);
            }
            // Referenced variables are searched in turn, with ausVariable true, so their content
            // may be a sequence or may again hold padded literals and further variables.
            foreach (Match m in RxVariable.Matches(ausdruck))
            {
                if (variablen.TryGetValue(m.Groups[1].Value, out var inhalt))
                    Sammle(inhalt, variablen, menge, tiefe + 1, ausVariable: true);
            }
        }

        private static IEnumerable<string> Codedb(string pfad, string id, Dictionary<string, Dictionary<string, HashSet<string>>> cache)
        {
            // Each file is parsed at most once per run. A missing file is cached as an empty map.
            if (!cache.TryGetValue(pfad, out var datei))
            {
                datei = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
                if (File.Exists(pfad))
                {
                    // Lists are keyed by their id attribute, with "" when it is absent. A later
                    // list with the same id replaces an earlier one, and empty enumeration values
                    // are dropped.
                    foreach (var cl in XDocument.Load(pfad).Root.Elements("cl"))
                        datei[(string)cl.Attribute("id") ?? ""] = new HashSet<string>(
                            cl.Elements("enumeration").Select(x => (string)x.Attribute("value") ?? "").Where(x => x.Length > 0),
                            StringComparer.Ordinal);
                }
                cache[pfad] = datei;
            }
            // An unknown id yields no values rather than null.
            return datei.TryGetValue(id, out var inhalt) ? inhalt : Array.Empty<string>();
        }
    }
}
