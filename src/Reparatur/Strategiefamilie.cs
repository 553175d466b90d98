using System;
using System.Xml.XPath;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Kern.Xsd;

namespace Talrolor.ERechnung.Reparatur
{
    /// <summary>
    /// Markiert eine Klasse als Strategiefamilie mit einem Namen.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = false)]
    public sealed class StrategiefamilieAttribute : Attribute
    {
        public string Name { get; }
        public StrategiefamilieAttribute(string name) => Name = name;
    }

    /// <summary>
    /// Alles, was eine Strategie an Vorwissen hat: das geprüfte Dokument, seine Zerlegung und das Schema.
    /// </summary>
    public sealed class Kontext
    {
        /// <summary>Das Ergebnis des Laufs, auf den die Reparatur antwortet.</summary>
        public Pruefergebnis Ergebnis { get; }

        /// <summary>Die Bytes, die geprüft wurden.</summary>
        public byte[] Bytes { get; }

        public XmlEditor Editor { get; }

        /// <summary>Wenn <see cref="Editor"/> ausfällt, der Grund, sonst nichts.</summary>
        public string EditorFehler { get; }

        public XmlKarte Karte => Editor?.Karte;

        public string Syntax => Ergebnis.Syntax;
        /// <summary>
        /// Any syntax whose name starts with ubl counts as UBL, case-insensitively; CII must match
        /// exactly.
        /// </summary>
        public bool IstUbl => Syntax != null && Syntax.StartsWith("ubl", StringComparison.OrdinalIgnoreCase);
        public bool IstCii => string.Equals(Syntax, "cii", StringComparison.OrdinalIgnoreCase);

        public string Profil => Ergebnis.Profil;
        public string Kennung => Ergebnis.Kennung;
        public string Szenario => Ergebnis.Szenario;

        public Einfuegeposition Positionen { get; }

        /// <summary>Der Reparaturkatalog; ohne Angabe wird er geladen.</summary>
        public Reparaturkatalog Katalog { get; }

        /// <summary>Die Codelisten der Regeln. Leer, wo keine übergeben sind.</summary>
        public Codelisten Codelisten { get; }

        public Kontext(Pruefergebnis ergebnis, Einfuegeposition positionen, Codelisten codelisten = null, Reparaturkatalog katalog = null, byte[] bytes = null)
        {
            Ergebnis = ergebnis ?? throw new ArgumentNullException(nameof(ergebnis));
            // Explicitly passed bytes come before the bytes of the result; if neither is present,
            // an empty array stands for no XML.
            Bytes = bytes ?? ergebnis.XmlBytes ?? Array.Empty<byte>();
            Positionen = positionen;
            Codelisten = codelisten ?? Codelisten.Leer;
            Katalog = katalog ?? Reparaturkatalog.Lade();
            // With no bytes the editor stays null, so Karte and ElementVon return null instead of
            // throwing.
            if (Bytes.Length == 0)
            {
                EditorFehler = "Es gibt keine XML.";
                return;
            }
            // Only unsupported or malformed input is recorded as EditorFehler; any other exception
            // from the editor is passed on.
            try
            {
                Editor = new XmlEditor(Bytes);
            }
            catch (NotSupportedException err)
            {
                EditorFehler = err.Message;
            }
            catch (FormatException err)
            {
                EditorFehler = err.Message;
            }
        }

        /// <summary>
        /// Das Element, auf das ein Fund zeigt: zuerst der Knotenpfad, sonst über die Originalzeile und -spalte.
        /// <c>null</c>, wenn nichts passt.
        /// </summary>
        public KartenElement ElementVon(Talrolor.ERechnung.Kern.Befund befund)
        {
            if (Karte == null) return null;
            // The root path "/" says nothing about where the finding is, so in that case the
            // position in the original text is used.
            if (befund.Knotenpfad != null && befund.Knotenpfad != "/")
            {
                var e = Karte.FindeElement(befund.Knotenpfad);
                if (e != null) return e;
            }
            // Line and column are used only when both are present.
            if (befund.OriginalZeile is int zeile && befund.OriginalSpalte is int spalte)
                return Karte.ElementBei(zeile, spalte);
            return null;
        }
    }
}
