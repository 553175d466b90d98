using System;
using System.Linq;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>Der Herausgeber, dessen Signatur zählt (<c>herausgeber.txt</c>); gegen ihn wird ein Signaturbefund geprüft.</summary>
    internal sealed class Herausgeber
    {
        public const string Ressource = "herausgeber.txt";

        public Herausgeber(string subject, string ausstellerAnfang, string eku)
        {
            Subject = subject;
            AusstellerAnfang = ausstellerAnfang;
            Eku = eku;
        }

        /// <summary>Der Anzeigename des signierenden Zertifikats genau so, von Windows geliefert.</summary>
        public string Subject { get; }
        /// <summary>Der Anfang des Ausstellernamens.</summary>
        public string AusstellerAnfang { get; }
        /// <summary>Die zweckgebundene erweiterte Schlüsselverwendung (1.3.6.1.4.1.311.97.…), deren Besitz einen Signierer ausweist.</summary>
        public string Eku { get; }

        /// <summary>
        /// Blank fields come from missing keys in the file; an incomplete publisher makes Passt
        /// always false, so an empty file never accepts a signature.
        /// </summary>
        public bool Vollstaendig => Subject.Length > 0 && AusstellerAnfang.Length > 0
            && Eku.StartsWith("1.3.6.1.4.1.311.97.", StringComparison.Ordinal);

        /// <summary>Aus dem Inhalt der Zeilen <c>schluessel=wert</c>.</summary>
        public static Herausgeber Lesen(string text)
        {
            // Only the first line with the key counts; keys are case-sensitive, and trimming each
            // line also removes the \r of CRLF files.
            string Wert(string schluessel) => text.Split('\n').Select(z => z.Trim()).Where(z => z.StartsWith(schluessel + "=", StringComparison.Ordinal))
                .Select(z => z.Substring(schluessel.Length + 1).Trim()).FirstOrDefault() ?? "";
            return new Herausgeber(Wert("subject"), Wert("aussteller"), Wert("eku"));
        }

        public static Herausgeber Eingebettet()
        {
            var bytes = Einbettung.Bytes(Ressource);
            // Null when the resource is not embedded; a leading byte order mark is stripped so the
            // first key still matches.
            return bytes == null ? null : Lesen(new System.Text.UTF8Encoding(false).GetString(bytes).TrimStart('\uFEFF'));
        }

        /// <summary>Ist die Signatur die des genannten Herausgebers: gleicher Inhaber, gleiche Schlüsselverwendung, gleicher Aussteller.</summary>
        public bool Passt(Signaturbefund b)
            => Vollstaendig && b.Gueltig && string.Equals(b.Herausgeber, Subject, StringComparison.Ordinal)
                && b.Aussteller != null && b.Aussteller.StartsWith(AusstellerAnfang, StringComparison.Ordinal)
                && b.Ekus.Contains(Eku);

        public override string ToString() => Subject + " / " + AusstellerAnfang + "… / " + Eku;
    }
}
