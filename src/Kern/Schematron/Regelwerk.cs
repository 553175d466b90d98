/*
 * Loads a Schematron rule set that has been compiled into an XSLT stylesheet, turns it into a
 * reusable execution plan, and caches the plan per absolute file path and rule folder. Lade builds
 * the cache key and hands loading to a Lazy slot in a shared concurrent dictionary, dropping that
 * slot again if loading throws. LadeNeu validates the root and the standard attributes, then picks
 * the SchXslt reader or the skeleton reader from markers in the stylesheet. The constructor builds
 * the function register, runs the cardinality analysis, creates the environment and finally the
 * pattern index. GlobalerKontext then yields a per-document context whose globals are evaluated
 * lazily.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Talrolor.ERechnung.Kern.XPath;

namespace Talrolor.ERechnung.Kern.Schematron
{
    /// <summary>
    /// Ein geladenes Schematron-Regelwerk als Ausführungsplan: globale Variablen,
    /// Muster mit ihren Regeln, eigene Funktionen. Die Datei wird genau einmal
    /// gelesen und vorbereitet — jede Prüfung danach arbeitet nur noch gegen diesen Plan.
    /// </summary>
    internal sealed class Regelwerk
    {
        /// <summary>
        /// Keys compare case-insensitively, so paths that differ only in letter case share one
        /// cached plan.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Lazy<Regelwerk>> Geladen = new ConcurrentDictionary<string, Lazy<Regelwerk>>(StringComparer.OrdinalIgnoreCase);

        public string Datei { get; }
        public Generator Generator { get; }
        public string GeneratorText { get; }
        public IReadOnlyDictionary<string, string> Namensraeume { get; }
        public IReadOnlyList<Variable> Globale { get; }
        public IReadOnlyList<Muster> Muster { get; }
        public IReadOnlyList<Funktion> EigeneFunktionen { get; }
        public IReadOnlyList<string> Nachbauten { get; }
        public IFunktionen Funktionen { get; }
        public Umgebung Umgebung { get; }
        internal Musterindex Index { get; }

        internal Regelwerk(XsltLesen l, Generator generator, string generatorText, XElement wurzel, IReadOnlyList<Variable> globale, IReadOnlyList<Muster> muster, IReadOnlyList<Funktionsdefinition> funktionen, IReadOnlyList<string> nachbauten, string regelOrdner)
        {
            Datei = l.Datei;
            Generator = generator;
            GeneratorText = generatorText;
            Namensraeume = l.Namensraeume(wurzel);
            Globale = globale;
            Muster = muster;
            Nachbauten = nachbauten;
            EigeneFunktionen = funktionen.Select(f => f.Funktion).ToList();

            // Funktionsregister: Standard + die eigenen des Stylesheets.
            Funktionsregister register = new Funktionsregister(Standardfunktionen.Register);
            // The register starts from the standard functions, and each stylesheet function is
            // added on top in declaration order; how a name clash resolves is up to Registriere.
            foreach (Funktionsdefinition f in funktionen) register.Registriere(f.Funktion);
            Funktionen = register;

            // Kardinalitätsanalyse über Regeln und Funktionen, danach die Umgebung.
            Kardinalitaetsanalyse analyse = new Kardinalitaetsanalyse(Datei, globale);
            // The analysis first sees every rule of every pattern, then every function. Only after
            // that are the calls checked against the full register and cycles among globals and
            // functions searched for.
            foreach (Muster m in muster) foreach (Regel r in m.Regeln) analyse.Regel(r);
            foreach (Funktionsdefinition f in funktionen) analyse.Funktion(f);
            analyse.PruefeFunktionen(register);
            analyse.PruefeZyklen(globale, funktionen);
            Regeldokumente dokumente = new Regeldokumente(regelOrdner);
            Umgebung = new Umgebung(register, null, dokumente.Lade, analyse.Einzeln, Regeldokumente.BasisVon(Datei));
            // Berechne runs only once Umgebung exists, because it receives it as an argument.
            analyse.Berechne(Umgebung);

            // The index is built last because it receives this, and so sees every property already
            // set.
            Index = new Musterindex(this);
        }

        /// <summary>
        /// Lädt ein Regelwerk. Einmal je absolutem Dateipfad und Regelordner geladen;
        /// ohne Regelordner gilt der Ordner der Datei.
        /// </summary>
        public static Regelwerk Lade(string pfad, string regelOrdner = null)
        {
            string voll = Path.GetFullPath(pfad);
            // Without a rule folder, the file's own directory is used: for a file a/r.xsl, the key
            // becomes the full path of r.xsl, a bar, then the full path of a. The same file with
            // another folder therefore gets its own plan.
            string ordner = Path.GetFullPath(regelOrdner ?? Path.GetDirectoryName(voll));
            string schluessel = voll + "|" + ordner;
            // Geladen wird im Slot je Schlüssel, nicht direkt in den Puffer: ein parallel
            // wartender zweiter Aufrufer erhält dasselbe Regelwerk statt es doppelt einzulesen.
            Lazy<Regelwerk> slot = Geladen.GetOrAdd(schluessel, _ => new Lazy<Regelwerk>(() => LadeNeu(voll, ordner)));
            try
            {
                return slot.Value;
            }
            catch
            {
                // Ein Ladegang, der nicht zum Ergebnis kommt, verschwindet aus dem Puffer:
                // einen defekten Slot darf kein späterer Aufrufer bekommen.
                ((ICollection<KeyValuePair<string, Lazy<Regelwerk>>>)Geladen).Remove(new KeyValuePair<string, Lazy<Regelwerk>>(schluessel, slot));
                // The Remove call matches key and slot together, so a newer slot stored under the
                // same key is left in place. The bare throw then passes on the original exception
                // unchanged.
                throw;
            }
        }

        public void LadeDokumente()
        {
            // Loading referenced documents is a separate step that the caller triggers explicitly
            // after construction.
            Dokumentverweise.Lade(this);
        }

        private static Regelwerk LadeNeu(string pfad, string regelOrdner)
        {
            if (!File.Exists(pfad))
            {
                throw new Ladefehler("Regeldatei fehlt: " + pfad);
            }
            XDocument dokument = XsltLesen.LadeDokument(pfad);
            XElement wurzel = dokument.Root;
            // Only xsl:stylesheet and xsl:transform roots are accepted; any other root is a load
            // error.
            if (wurzel.Name != XsltLesen.Xsl + "stylesheet" && wurzel.Name != XsltLesen.Xsl + "transform")
            {
                throw new Ladefehler(Path.GetFileName(pfad) + ": kein XSLT-Stylesheet");
            }
            PruefeStandardattribute(wurzel, pfad);
            // The label is the first trimmed skos:prefLabel anywhere below the root that starts
            // with "SchXslt/", or null if none does.
            string generatorText = wurzel.Descendants(XName.Get("prefLabel", "http://www.w3.org/2004/02/skos/core#")).Select(e => e.Value.Trim()).FirstOrDefault(v => v.StartsWith("SchXslt/", StringComparison.Ordinal));
            // SchXslt is chosen only when such a label exists and the root also declares the
            // SchXslt namespace.
            if (generatorText != null && wurzel.Attributes().Any(a => a.IsNamespaceDeclaration && a.Value == XsltLesen.SchXsltNs))
            {
                return SchXsltLeser.Lies(dokument, pfad, regelOrdner, generatorText);
            }
            // The skeleton is recognised by two top-level templates: one with mode
            // schematron-select-full-path, and one matching "/" that has an svrl:schematron-output
            // child.
            if (wurzel.Elements(XsltLesen.Xsl + "template").Any(t => (string)t.Attribute("mode") == "schematron-select-full-path") && wurzel.Elements(XsltLesen.Xsl + "template").Any(t => (string)t.Attribute("match") == "/" && t.Elements(XsltLesen.Svrl + "schematron-output").Any()))
            {
                return SkeletonLeser.Lies(dokument, pfad, regelOrdner, "ISO-Schematron-Skeleton");
            }
            throw new Ladefehler(Path.GetFileName(pfad) + ": Generator nicht erkannt (weder SchXslt noch ISO-Schematron-Skeleton)");
        }

        /// <summary>
        /// Prüft die Standardattribute des Stylesheets: version muss 2.0 oder 3.0 sein;
        /// xpath-default-namespace, default-collation, expand-text und use-when werden
        /// als Ladefehler zurückgewiesen.
        /// </summary>
        private static void PruefeStandardattribute(XElement wurzel, string pfad)
        {
            // Root and descendants are all checked. On XSLT elements, only unprefixed attributes
            // count; on other elements, only xsl-prefixed ones count. So version="1.0" on the root
            // fails, while xsl:version="2.0" on a literal element passes.
            foreach (XElement element in wurzel.DescendantsAndSelf())
            {
                bool xslt = element.Name.Namespace == XsltLesen.Xsl;
                foreach (XAttribute a in element.Attributes())
                {
                    if (a.IsNamespaceDeclaration || a.Name.Namespace != (xslt ? XNamespace.None : XsltLesen.Xsl))
                    {
                        continue;
                    }
                    string name = a.Name.LocalName;
                    string kopf = Path.GetFileName(pfad) + ", Zeile " + XsltLesen.Zeile(a) + ": ";
                    // The value is trimmed first, so " 3.0 " is still accepted.
                    if (name == "version" && a.Value.Trim() != "2.0" && a.Value.Trim() != "3.0")
                    {
                        throw new Ladefehler(kopf + "version=\"" + a.Value + "\" wird nicht unterstützt (nur 2.0 und 3.0)");
                    }
                    if (name == "xpath-default-namespace" || name == "default-collation" || name == "expand-text" || name == "use-when")
                    {
                        throw new Ladefehler(kopf + name + " wird nicht unterstützt");
                    }
                }
            }
        }

        /// <summary>Der globale Auswertungskontext eines Dokuments mit verzögert berechneten globalen Variablen.</summary>
        public Kontext GlobalerKontext(Knoten dokument)
        {
            // The dictionary is sized to the number of globals and passed to the context before it
            // is filled. Each variable receives that context, and Verzoegert produces its deferred
            // value instead of computing it here.
            Dictionary<XmlQualifiedName, Sequenz> globale = new Dictionary<XmlQualifiedName, Sequenz>(Globale.Count);
            Kontext k = Kontext.Neu(dokument, Umgebung).MitGlobalen(globale);
            foreach (Variable v in Globale)
            {
                globale[v.Name] = v.Verzoegert(k);
            }
            return k;
        }

        public override string ToString()
        {
            // For example: "r.xsl (ISO-Schematron-Skeleton, 3 Muster)".
            return Path.GetFileName(Datei) + " (" + GeneratorText + ", " + Muster.Count + " Muster)";
        }
    }
}
