using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// Die persönlichen Einstellungen der Oberfläche, eine kurze
    /// JSON-Datei.
    ///
    /// Die Datei darf fehlen oder kaputtgehen, das Programm läuft dann mit
    /// den Vorgaben weiter. Der Lade- wie der Speicherort sind
    /// parametrisierbar.
    /// </summary>
    [DataContract]
    internal sealed class Einstellungen
    {
        /// <summary>
        /// Der zuletzt gewählte Ausgabeordner. Leer, solange noch kein
        /// Ordner gewählt wurde.
        /// </summary>
        [DataMember(Name = "ausgabeordner", EmitDefaultValue = false)]
        public string Ausgabeordner { get; set; }

        /// <summary>
        /// Der zuletzt gewählte Ausgabeordner, falls er noch
        /// <i>existiert</i>.
        /// </summary>
        public string GueltigerAusgabeordner =>
            string.IsNullOrWhiteSpace(Ausgabeordner) || !Directory.Exists(Ausgabeordner)
                ? null
                : Ausgabeordner;

        /// <summary>
        /// Ob die Hilfe beim ersten Start schon gezeigt wurde.
        /// </summary>
        [DataMember(Name = "hilfe_gezeigt", EmitDefaultValue = false)]
        public bool HilfeGezeigt { get; set; }

        /// <summary>
        /// Meldet einmalig true und merkt sich das. Lässt sich die Datei
        /// nicht schreiben, kommt die Hilfe beim nächsten Start wieder.
        /// </summary>
        public static bool ErsteHilfe()
        {
            return ErsteHilfe(Ablageorte.Einstellungen);
        }

        public static bool ErsteHilfe(string datei)
        {
            // A missing or unreadable file loads as defaults with the flag unset, so help is
            // shown.
            Einstellungen e = Laden(datei);
            if (e.HilfeGezeigt)
            {
                return false;
            }

            e.HilfeGezeigt = true;
            // Only I/O and permission errors are caught; help is still reported as first-time, and
            // the next start will show it again.
            try
            {
                e.Speichern(datei);
            }
            catch (Exception fehler) when (fehler is IOException || fehler is UnauthorizedAccessException)
            {
                Protokoll.Info("Einstellungen nicht gespeichert (Hilfe beim ersten Start): " + fehler.GetType().Name);
            }

            return true;
        }

        public static Einstellungen Laden()
        {
            return Laden(Ablageorte.Einstellungen);
        }

        /// <summary>
        /// Lädt die Datei, fehlt sie oder ist sie nicht zu lesen, kommt eine
        /// leere Einstellung zurück.
        /// </summary>
        public static Einstellungen Laden(string datei)
        {
            try
            {
                // UTF-8 is used for reading; Speichern writes it without a BOM.
                return File.Exists(datei)
                    ? JsonDaten.Lesen<Einstellungen>(File.ReadAllText(datei, Encoding.UTF8))
                    : new Einstellungen();
            }
            catch (Exception fehler) when (fehler is IOException || fehler is UnauthorizedAccessException
                                           || fehler is InvalidDataException)
            {
                Protokoll.Info("Einstellungen unlesbar, es gelten die Vorgaben: " + fehler.GetType().Name);
                return new Einstellungen();
            }
        }

        public void Speichern()
        {
            Speichern(Ablageorte.Einstellungen);
        }

        /// <summary>
        /// Schreibt die Datei über eine Zwischendatei, die dann die alte
        /// ersetzt.
        /// </summary>
        public void Speichern(string datei)
        {
            // GetFullPath makes a bare file name resolve to the current folder, so
            // GetDirectoryName does not return an empty string for CreateDirectory.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(datei)));
            // The settings are written completely to the side file first, so the existing file is
            // never left half-written.
            string neu = datei + ".neu";
            File.WriteAllText(neu, JsonDaten.Schreiben(this), new UTF8Encoding(false));
            if (File.Exists(datei))
            {
                // File.Replace needs the target to exist, so a first save moves the file into
                // place instead.
                File.Replace(neu, datei, null);
            }
            else
            {
                // A ".neu" file left from an interrupted run is overwritten by WriteAllText above,
                // but Move fails if the target has appeared in the meantime.
                File.Move(neu, datei);
            }
        }
    }
}
