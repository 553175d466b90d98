using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Talrolor.ERechnung.Lizenz
{
    /// <summary>
    /// Der örtliche Bindungsschlüssel eines Rechners, neu errechnet statt gelesen.
    /// </summary>
    /// <remarks>
    /// SHA-256 über die MachineGuid aus <c>HKLM\SOFTWARE\Microsoft\Cryptography</c>, die Seriennummer
    /// des Systemlaufwerks und die <see cref="Programmkennung"/>. Fehlen beide Rechnermerkmale, tritt
    /// die SID des angemeldeten Benutzers an ihre Stelle.
    /// </remarks>
    public static class Rechnerschluessel
    {
        /// <summary>Geht in den Hash ein, damit sich die Bindungsschlüssel verschiedener Produkte unterscheiden.</summary>
        public const string Programmkennung = "talrolor-erechnung";

        /// <summary>Vorsatz vor der Benutzer-SID im Ersatzfall.</summary>
        public const string SidVorsatz = "sid:";

        /// <summary>Der Bindungsschlüssel aus den Merkmalen von <paramref name="quelle"/>.</summary>
        public static string Berechne(IRechnerQuelle quelle)
        {
            return Berechne(quelle, out _);
        }

        /// <summary>
        /// Wie <see cref="Berechne(IRechnerQuelle)"/>, zeigt zusätzlich an, ob statt der Rechnermerkmale
        /// die Benutzer-SID genutzt wurde.
        /// </summary>
        public static string Berechne(IRechnerQuelle quelle, out bool ersatz)
        {
            if (quelle == null) throw new ArgumentNullException(nameof(quelle));
            string guid = quelle.MachineGuid ?? "";
            string serie = quelle.Seriennummer ?? "";
            // Die SID tritt nur ein, wenn beide Rechnermerkmale fehlen.
            ersatz = guid.Trim().Length == 0 && serie.Trim().Length == 0;
            if (!ersatz) return Berechne(guid, serie);
            string sid = (quelle.BenutzerSid ?? "").Trim();
            // With no SID either, the key is the hash of empty inputs, which is the same on every
            // such machine.
            return Berechne(sid.Length == 0 ? "" : SidVorsatz + sid, "");
        }

        /// <summary>SHA-256 (Hex in Kleinbuchstaben) über beide Merkmale und die Programmkennung.</summary>
        public static string Berechne(string machineGuid, string seriennummer)
        {
            // Features are trimmed and lowercased before hashing, so case or spacing differences
            // in the GUID do not change the binding. The newline keeps "ab"+"c" distinct from
            // "a"+"bc".
            string eingabe = (machineGuid ?? "").Trim().ToLowerInvariant() + "\n" + (seriennummer ?? "").Trim().ToLowerInvariant()
                + "\n" + Programmkennung;
            var roh = UTF8Encoding.UTF8.GetBytes(eingabe);
            using (var sha = System.Security.Cryptography.SHA256.Create())
            {
                var hash = sha.ComputeHash(roh);
                var s = new StringBuilder(64);
                foreach (byte b in hash) s.Append(b.ToString("x2"));
                return s.ToString();
            }
        }

        /// <summary>Der Bindungsschlüssel dieses Rechners unter dem gerade angemeldeten Windows-Konto.</summary>
        public static string Dieser() => Berechne(new WindowsRechnerQuelle());

        /// <summary>Wie <see cref="Dieser()"/>, zeigt zusätzlich an, ob die SID-Ersatzlösung griff.</summary>
        public static string Dieser(out bool ersatz) => Berechne(new WindowsRechnerQuelle(), out ersatz);
    }

    /// <summary>
    /// Die Merkmale, aus denen der Bindungsschlüssel errechnet wird: MachineGuid, die Seriennummer
    /// des Systemlaufwerks und die SID des angemeldeten Windows-Kontos.
    /// </summary>
    public interface IRechnerQuelle
    {
        /// <summary>Der Wert aus <c>HKLM\SOFTWARE\Microsoft\Cryptography:MachineGuid</c>, sonst leer.</summary>
        string MachineGuid { get; }
        /// <summary>Die Seriennummer des Systemlaufwerks, sonst leer.</summary>
        string Seriennummer { get; }
        /// <summary>Die SID des gerade angemeldeten Benutzers, sonst leer.</summary>
        string BenutzerSid { get; }
    }

    /// <summary>
    /// Liest die Merkmale aus der Registry, vom Systemlaufwerk und vom angemeldeten Windows-Konto.
    /// </summary>
    public sealed class WindowsRechnerQuelle : IRechnerQuelle
    {
        [DllImport("kernel32.dll", EntryPoint = "GetVolumeInformation", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool GetVolumeInformation(string rootPathName, StringBuilder volumeNameBuffer, int volumeNameSize, out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags, StringBuilder fileSystemNameBuffer, int nFileSystemNameSize);

        public string MachineGuid
        {
            get
            {
                try
                {
                    // The native registry view is opened on 64-bit Windows, so a 32-bit process
                    // still reads the same MachineGuid.
                    var sicht = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
                    using (var basis = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, sicht))
                    using (var krypto = basis.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                        return krypto?.GetValue("MachineGuid") as string ?? "";
                }
                catch (Exception ex) when (ex is System.Security.SecurityException || ex is System.IO.IOException || ex is UnauthorizedAccessException)
                {
                    return "";
                }
            }
        }

        public string Seriennummer
        {
            get
            {
                var wurzel = System.IO.Path.GetPathRoot(Environment.SystemDirectory);
                if (string.IsNullOrEmpty(wurzel)) return "";
                uint serie, laenge, flags;
                // The serial is formatted as eight lowercase hex digits. If the call fails, the
                // feature is empty.
                return GetVolumeInformation(wurzel, null, 0, out serie, out laenge, out flags, null, 0)
                    ? serie.ToString("x8") : "";
            }
        }

        public string BenutzerSid
        {
            get
            {
                try
                {
                    using (var identitaet = System.Security.Principal.WindowsIdentity.GetCurrent())
                        return identitaet.User?.Value ?? "";
                }
                catch (Exception ex) when (ex is System.Security.SecurityException || ex is UnauthorizedAccessException) { return ""; }
            }
        }
    }
}
