using System;
using System.Collections.Concurrent;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using Talrolor.ERechnung.Kern.XPath;

namespace Talrolor.ERechnung.Kern.Schematron
{
    /// <summary>
    /// Lädt die Dokumente, die ein Regelwerk mit document() nennt: nur Dateien im Regelordner,
    /// ohne DTD, jedes einmal gelesen und danach geteilt.
    /// </summary>
    internal sealed class Regeldokumente
    {
        private readonly string ordner;
        private readonly ConcurrentDictionary<string, Lazy<Knoten>> geladen = new ConcurrentDictionary<string, Lazy<Knoten>>(StringComparer.OrdinalIgnoreCase);

        public Regeldokumente(string regelOrdner)
        {
            // The trailing separator keeps a sibling folder such as "regeln2" out of "regeln".
            ordner = Path.GetFullPath(regelOrdner).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }

        /// <summary>Der Dokumentknoten zur absoluten URI; <c>null</c>, wenn sie keine Datei im Regelordner ist.</summary>
        public Knoten Lade(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out var u) || !u.IsFile) return null;
            // GetFullPath resolves ".." before the prefix check.
            string pfad = Path.GetFullPath(u.LocalPath);
            if (!pfad.StartsWith(ordner, StringComparison.OrdinalIgnoreCase) || !File.Exists(pfad)) return null;
            return geladen.GetOrAdd(pfad, p => new Lazy<Knoten>(() => Lies(p, u.AbsoluteUri))).Value;
        }

        private static Knoten Lies(string pfad, string uri)
        {
            var einstellungen = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            try
            {
                using (var datei = File.OpenRead(pfad))
                using (var leser = XmlReader.Create(datei, einstellungen, uri))
                    return Knoten.Aus(new XPathDocument(leser, XmlSpace.Preserve).CreateNavigator());
            }
            catch (XmlException e)
            {
                throw new DynamischerFehler("FODC0002", "document(): „" + Path.GetFileName(pfad) + "“ ist kein wohlgeformtes XML: " + e.Message);
            }
        }

        /// <summary>Die Datei-URI des Stylesheets, gegen die document() relative Verweise auflöst.</summary>
        public static string BasisVon(string datei) => new Uri(Path.GetFullPath(datei)).AbsoluteUri;
    }
}
