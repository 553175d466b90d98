using System.Linq;
using System.Text;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>Form und Schreibweise der Lizenzschlüssel.</summary>
    internal static class Lizenzschluessel
    {
        /// <summary>Die erlaubten Zeichen, ohne leicht verwechselbare wie I, O, 0 und 1.</summary>
        public const string Zeichen = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        public const string TextForm = "Der Lizenzschlüssel hat 16 Zeichen in vier Vierergruppen, etwa ABCD-EFGH-JKLM-NPQR.";

        /// <summary>
        /// Bringt eine Eingabe in die Form XXXX-XXXX-XXXX-XXXX. Leerraum, Binde- und Gedankenstriche,
        /// Unterstriche und Punkte werden übergangen. Ist die Eingabe kein gültiger Schlüssel, ergibt das null.
        /// </summary>
        public static string? Normalisieren(string? eingabe)
        {
            if (eingabe == null) return null;

            var zeichen = new StringBuilder();
            // FormKC turns full-width letters and digits into their plain form, so a key typed in
            // a full-width font is still accepted.
            foreach (char roh in eingabe.Normalize(NormalizationForm.FormKC))
            {
                char c = char.ToUpperInvariant(roh);
                if (char.IsWhiteSpace(c) || c == '-' || c == '\u2010' || c == '\u2011'
                    || c == '\u2013' || c == '\u2014' || c == '_' || c == '.')
                {
                    continue;
                }
                // Any character outside the allowed set, including I, O, 0 and 1, rejects the
                // whole input rather than skipping the character.
                if (Zeichen.IndexOf(c) < 0) return null;
                zeichen.Append(c);
            }

            if (zeichen.Length != 16) return null;

            string text = zeichen.ToString();
            // For example abcd efgh-jklm.npqr becomes ABCD-EFGH-JKLM-NPQR.
            return string.Join("-", Enumerable.Range(0, 4).Select(gruppe => text.Substring(gruppe * 4, 4)));
        }
    }

    /// <summary>Der sechsstellige Code aus der Bestätigungsmail.</summary>
    internal static class Bestaetigungscode
    {
        /// <summary>
        /// Die sechs Ziffern ohne Leerraum und Bindestriche, oder null, wenn die Eingabe keinen
        /// gültigen Code ergibt.
        /// </summary>
        public static string? Normalisieren(string? eingabe)
        {
            if (eingabe == null) return null;

            var ziffern = new StringBuilder();
            foreach (char c in eingabe.Normalize(NormalizationForm.FormKC))
            {
                // Unlike licence keys, only whitespace and the plain hyphen are skipped here;
                // full-width digits become ASCII digits through FormKC.
                if (char.IsWhiteSpace(c) || c == '-') continue;
                if (c < '0' || c > '9') return null;
                ziffern.Append(c);
            }

            return ziffern.Length == 6 ? ziffern.ToString() : null;
        }
    }
}
