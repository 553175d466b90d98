/*
 * Holds where the installation puts the program and its shortcuts, and which registry keys it uses
 * for the uninstall entry and the licence. The executable and shortcut paths are derived from
 * these folders. Standard fills the folders from Ablageorte and the current user's special
 * folders. The constructor accepts any other set of locations.
 */
using Microsoft.Win32;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>Wohin die Einrichtung das Programm legt und wo Apps &amp; Features es findet.</summary>
    internal sealed class Einrichtungsorte
    {
        /// <summary>Basis der Uninstall-Schlüssel.</summary>
        public const string UninstallBasis =
            @"Software\Microsoft\Windows\CurrentVersion\Uninstall\";

        public Einrichtungsorte(string programmordner, string startmenue, string desktop,
            string schluessel, string lizenzpfad)
        {
            Programmordner = programmordner;
            Startmenue = startmenue;
            Desktop = desktop;
            Schluessel = schluessel;
            Lizenzpfad = lizenzpfad;
        }

        /// <summary>
        /// Each read builds a new instance. Programs and DesktopDirectory are resolved for the
        /// account running the process, so Start menu and desktop belong to that same user.
        /// </summary>
        public static Einrichtungsorte Standard => new Einrichtungsorte(
            Ablageorte.Programmordner,
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.Programs),
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory),
            UninstallBasis + "talrolor-erechnung",
            @"Software\talrolor\E-Rechnung");

        /// <summary>Ordner, in den das Programm gelegt wird.</summary>
        public string Programmordner { get; }
        /// <summary>Startmenü desselben Nutzerkontos.</summary>
        public string Startmenue { get; }
        /// <summary>Desktop desselben Nutzerkontos.</summary>
        public string Desktop { get; }
        /// <summary>Ganzer Schlüssel unter Uninstall.</summary>
        public string Schluessel { get; }
        /// <summary>Registry-Schlüssel der Lizenz.</summary>
        public string Lizenzpfad { get; }

        /// <summary>
        /// These are computed on every access from the stored folders. For example, a
        /// Programmordner of C:\P yields C:\P\talrolor-erechnung.exe, and the shortcuts follow the
        /// same pattern in their folders.
        /// </summary>
        public string Zieldatei => System.IO.Path.Combine(Programmordner, "talrolor-erechnung.exe");
        public string Startmenueverknuepfung =>
            System.IO.Path.Combine(Startmenue, "talrolor E-Rechnung.lnk");
        public string Desktopverknuepfung =>
            System.IO.Path.Combine(Desktop, "talrolor E-Rechnung.lnk");
    }
}
