using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// Wo und wie eine reparierte Fassung abgelegt wird: im Ausgabeordner oder
    /// neben der Quelle, unter einem freien Namen mit dem Zusatz „repariert“.
    /// Geschrieben wird erst unter einem Zwischennamen, dann verschoben; so
    /// liegt nie ein halber Stand.
    /// </summary>
    internal static class Reparaturablage
    {
        public const string Zusatz = "repariert";

        /// <summary>Die erste Zeile der Textdatei; an ihr erkennt das Programm seine eigenen.</summary>
        public const string Textkennung = "Änderungen an der Rechnung";

        /// <summary>Die Fehler, mit denen das Anlegen, Schreiben oder Ablegen endet.</summary>
        public static bool IstSpeicherfehler(Exception x) =>
            x is IOException or UnauthorizedAccessException or System.Security.SecurityException
                or NotSupportedException or ArgumentException;

        /// <summary>
        /// Matches " (repariert)" or " (repariert N)" at the end of the name, so repairing a
        /// repaired copy does not pile up suffixes.
        /// </summary>
        private static readonly Regex RxZusatz = new(@"\s\(repariert(\s\d+)?\)$", RegexOptions.CultureInvariant);

        /// <summary>Der Name ohne Endung und ohne eigenen Zusatz.</summary>
        private static string Stamm(string name) =>
            RxZusatz.Replace(Path.GetFileNameWithoutExtension(name), "");

        /// <summary>Der erste Dateiname, der weder im Ordner vorhanden noch die Quelle selbst ist.</summary>
        public static string Dateiname(string ordner, string original)
        {
            // For example, "a (repariert 2).pdf" gives the stem "a" and first tries "a
            // (repariert).pdf", then "a (repariert 2).pdf", and so on.
            string stamm = Stamm(original);
            string endung = Path.GetExtension(original);
            string quelle = Path.GetFullPath(original);
            for (int n = 1; ; n++)
            {
                string name = stamm + " (" + Zusatz + (n == 1 ? "" : " " + n) + ")" + endung;
                string pfad = Path.Combine(ordner, name);
                // Also skips the source itself, for the case where the output folder is the source
                // folder and the source already carries the suffix.
                if (!File.Exists(pfad) && !string.Equals(Path.GetFullPath(pfad), quelle, StringComparison.OrdinalIgnoreCase))
                    return pfad;
            }
        }

        /// <summary>
        /// Order of choice: the output folder, then the source's folder, then the user's documents
        /// folder.
        /// </summary>
        public static string Ordner(string original, string ausgabeordner) =>
            ausgabeordner ?? Path.GetDirectoryName(Path.GetFullPath(original)) ?? Environment.GetFolderPath(Environment.SpecialFolder.Personal);

        /// <summary>
        /// Legt den Inhalt als neue Datei ab. Was liegt, bleibt liegen; die Datei
        /// kommt vollständig oder gar nicht.
        /// </summary>
        public static string Speichern(string original, string ausgabeordner, byte[] inhalt)
        {
            string ordner = Ordner(original, ausgabeordner);
            Directory.CreateDirectory(ordner);
            // A hidden-style temporary name with a random part, so parallel saves do not clash;
            // File.Move then puts the whole file in place at once.
            string zwischen = Path.Combine(ordner, "." + Stamm(original) + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".neu");
            File.WriteAllBytes(zwischen, inhalt);
            try
            {
                for (int versuch = 0; ; versuch++)
                {
                    string ziel = Dateiname(ordner, original);
                    // File.Move does not overwrite. If another process takes the name first, a new
                    // name is tried, up to 20 times; after that the IOException goes to the
                    // caller.
                    try { File.Move(zwischen, ziel); return ziel; }
                    catch (IOException) when (File.Exists(ziel) && versuch < 20) { }
                }
            }
            finally
            {
                // Removes the temporary file on failure; after a successful move it is gone
                // anyway.
                if (File.Exists(zwischen)) File.Delete(zwischen);
            }
        }

        /// <summary>Die Textdatei zur reparierten Fassung; eine fremde Datei gleichen Namens wird nicht überschrieben.</summary>
        public static string Textdatei(string repariert)
        {
            string stamm = Path.Combine(Path.GetDirectoryName(repariert) ?? "", Path.GetFileNameWithoutExtension(repariert));
            for (int n = 1; ; n++)
            {
                string name = stamm + (n == 1 ? "" : " (" + n + ")") + ".txt";
                // A text file of our own may be overwritten; someone else's file with the same
                // name makes the search move on to "name (2).txt" and beyond.
                if (!File.Exists(name) || IstEigeneText(name)) return name;
            }
        }

        private static bool IstEigeneText(string datei)
        {
            try
            {
                using var lesen = new StreamReader(datei, Encoding.UTF8);
                // The BOM is stripped so that a file written with UTF8Encoding(true) is still
                // recognised by its first line.
                return (lesen.ReadLine() ?? "").TrimStart('\uFEFF') == Textkennung;
            }
            catch (Exception x) when (x is IOException or UnauthorizedAccessException) { return false; }
        }

        public static string TextSpeichern(string repariert, string text)
        {
            string ziel = Textdatei(repariert);
            string zwischen = ziel + ".neu";
            // Written with a BOM; the text should begin with Textkennung so that Textdatei later
            // recognises it as the program's own.
            File.WriteAllText(zwischen, text, new UTF8Encoding(true));
            // Replace swaps in the finished file in one step; a missing target needs Move instead,
            // because Replace requires an existing target.
            if (File.Exists(ziel)) File.Replace(zwischen, ziel, null);
            else File.Move(zwischen, ziel);
            return ziel;
        }
    }
}
