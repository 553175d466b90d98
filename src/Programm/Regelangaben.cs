/*
 * Reads the version labels of the rule set from two files in the rule folder. scenarios.xml
 * supplies the XRechnung and EN 16931 versions and the date; resources/facturx/HERKUNFT.md
 * supplies ZUGFeRD and Factur-X. Each file is read in its own try, so a missing or unreadable file
 * leaves only its own properties null. Text and Grundlage turn those values into display lines: a
 * null version is either replaced by a hint or left out.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.XPath;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// Versionsangaben der Prüfregeln, aus dem Regelwerk gelesen; "nicht
    /// lesbar" ist ein Ergebnis, kein Fehler.
    /// </summary>
    internal sealed class Regelangaben
    {
        public const string Unlesbar = "Version nicht lesbar";

        public string XRechnung { get; private set; }
        public string Cen { get; private set; }
        public string Zugferd { get; private set; }
        public string FacturX { get; private set; }
        public string Datum { get; private set; }

        public static Regelangaben Lesen(string regelOrdner)
        {
            Regelangaben a = new Regelangaben();
            try
            {
                // Both the document and the reader have no resolver, so no external entity or
                // schema is fetched while loading.
                XmlDocument doc = new XmlDocument { XmlResolver = null };
                // DTDs sind gesperrt, externe Verweise werden nicht aufgelöst.
                using (XmlReader reader = XmlReader.Create(Path.Combine(regelOrdner, "scenarios.xml"), new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null
                })) doc.Load(reader);
                XmlNamespaceManager nsm = new XmlNamespaceManager(doc.NameTable);
                // If the root does not use this namespace, every SelectSingleNode returns null and
                // the properties stay null, without an exception.
                nsm.AddNamespace("s", "http://www.xoev.de/de/validator/framework/1/scenarios");
                // A missing node passes null into Erstes, which returns null.
                a.XRechnung = Erstes(RxXRechnung, doc.SelectSingleNode("/s:scenarios/s:name", nsm)?.InnerText);
                a.Cen = Erstes(RxCen, doc.SelectSingleNode("/s:scenarios/s:description", nsm)?.InnerText);
                Match datum = RxDatum.Match(doc.SelectSingleNode("/s:scenarios/s:date", nsm)?.InnerText ?? "");
                // The ISO form YYYY-MM-DD is reordered to DD.MM.YYYY. Anything other than exactly
                // that form, apart from surrounding whitespace, leaves Datum null.
                if (datum.Success) a.Datum = datum.Groups[3].Value + "." + datum.Groups[2].Value + "." + datum.Groups[1].Value;
            }
            catch (Exception ex) when (ex is IOException || ex is XmlException
                || ex is UnauthorizedAccessException || ex is XPathException) { }

            try
            {
                string herkunft = File.ReadAllText(Path.Combine(regelOrdner,
                    "resources", "facturx", "HERKUNFT.md"));
                // Both patterns search the same text, and each takes its first match.
                a.Zugferd = Erstes(RxZugferd, herkunft);
                a.FacturX = Erstes(RxFacturX, herkunft);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
            return a;
        }

        private static string Erstes(Regex rx, string text)
        {
            if (text == null) return null;
            Match m = rx.Match(text);
            // Group 1 is the dotted number. The patterns need at least two numeric parts, so a
            // bare integer after the name does not match.
            return m.Success ? m.Groups[1].Value : null;
        }

        /// <summary>"Name Version", aber ohne die Version, wenn sie unlesbar ist.</summary>
        private static string Mit(string name, string version)
        {
            return version == null ? name : name + " " + version;
        }

        /// <summary>"Name Version", bei unlesbarer Version mit diesem Hinweis.</summary>
        internal static string MitHinweis(string name, string version)
        {
            // Unlike Mit, this keeps a visible placeholder, so a missing version is noticeable in
            // the rule line.
            return name + " " + (version ?? "(" + Unlesbar + ")");
        }

        /// <summary>
        /// Die Zeile für "Prüfregeln:" mit dem Stand des Regelwerks.
        /// </summary>
        public string Text
        {
            get
            {
                // Shows XRechnung, EN 16931 and Factur-X only; the ZUGFeRD version appears only in
                // Grundlage. A missing date reads "nicht lesbar".
                return "Prüfregeln: " + MitHinweis("XRechnung", XRechnung) + " · " + MitHinweis("EN 16931", Cen) + " · " + MitHinweis("Factur-X", FacturX)
                    + " (Stand " + (Datum ?? "nicht lesbar") + ")";
            }
        }

        /// <summary>
        /// Die eine Zeile über die Rechtsgrundlage einer Prüfung; null, wenn der
        /// Profilkurzname unbekannt ist. alt: CEN ohne XRechnung-Erweiterung;
        /// peppol: CEN ohne Peppol-Regeln.
        /// </summary>
        public string Grundlage(string profil)
        {
            // Without a CEN version the label is just "CEN-Regeln".
            string cen = "CEN-Regeln" + (Cen == null ? "" : " " + Cen);
            switch (profil)
            {
                case "xrechnung": return Mit("XRechnung", XRechnung) + " und EN 16931 (KoSIT)";
                case "en16931": return "EN 16931 (" + cen + ")";
                case "xrechnung-alt": return "nur EN 16931 (" + cen + ")";
                case "peppol": return "nur EN 16931, ohne Peppol-Regeln";
                // Both profiles share one line naming ZUGFeRD and Factur-X, and versions are
                // omitted when unreadable.
                case "basic":
                case "extended": return Mit("ZUGFeRD", Zugferd) + " / " + Mit("Factur-X", FacturX);
                // Any other profile name, including null, gives no line.
                default: return null;
            }
        }

        private static readonly Regex RxXRechnung = new Regex("XRechnung\\s+([0-9]+(?:\\.[0-9]+)+)", RegexOptions.CultureInvariant);
        private static readonly Regex RxCen = new Regex("urn:cen\\.eu:en16931:2017\\s+in\\s+version\\s+([0-9]+(?:\\.[0-9]+)+)", RegexOptions.CultureInvariant);
        private static readonly Regex RxZugferd = new Regex("ZUGFeRD\\s+([0-9]+(?:\\.[0-9]+)+)", RegexOptions.CultureInvariant);
        private static readonly Regex RxFacturX = new Regex("Factur-X\\s+([0-9]+(?:\\.[0-9]+)+)", RegexOptions.CultureInvariant);
        /// <summary>
        /// Groups 1 to 3 are year, month and day, which Lesen reverses for display.
        /// </summary>
        private static readonly Regex RxDatum = new Regex(@"^\s*([0-9]{4})-([0-9]{2})-([0-9]{2})\s*$", RegexOptions.CultureInvariant);
    }
}
