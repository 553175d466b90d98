/*
 * Checks a file's Authenticode signature through WinVerifyTrust and turns the outcome into a
 * Signaturbefund. Pruefen first runs Vertrauen with revocation checking over the whole chain. When
 * that fails only because revocation could not be determined, it runs Vertrauen again with
 * revocation checking switched off. Vertrauen hands WinVerifyTrust unmanaged copies of the two
 * WINTRUST structures and keeps the verification state open just long enough for
 * Signaturzertifikat to pull the signing certificate out of the provider data; it then always
 * closes that state. The certificate's subject, issuer and enhanced key usages feed the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>Windows' eigene Authenticode-Prüfung (WinVerifyTrust): Kette, Ablauf, Sperren und Verlässlichkeit.</summary>
    internal sealed class Authenticode : ISignaturpruefung
    {
        // ---- WINTRUST: WINTRUST_DATA und WINTRUST_FILE_INFO -------------------------------------

        private struct WINTRUST_DATA
        {
            /// <summary>
            /// Field order mirrors the native WINTRUST_DATA, since the whole struct is copied into
            /// unmanaged memory and read back after the call.
            /// </summary>
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            /// <summary>
            /// StructureToPtr marshals this as a newly allocated wide string, which Vertrauen
            /// releases with DestroyStructure.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>WINTRUST_ACTION_GENERIC_VERIFY_V2 aus WinTrust.h: {00AAC56B-CD44-11d0-8CC2-00C04FC295EE}.</summary>
        private static readonly Guid GenericVerifyV2 = new Guid(0x00AAC56BU, 0xCD44, 0x11D0, 0x8C, 0xC2, 0x00, 0xC0, 0x4F, 0xC2, 0x95, 0xEE);

        /// <summary>
        /// These are the values handed to WinVerifyTrust: no UI, revocation over the whole chain or
        /// none, a file as subject, and the verify and close state actions that bracket each check.
        /// </summary>
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_REVOKE_WHOLECHAIN = 1, WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_VERIFY = 1, WTD_STATEACTION_CLOSE = 2;
        /// <summary>
        /// This is a dwProvFlags bit, set only for the offline run together with WTD_REVOKE_NONE.
        /// </summary>
        private const uint WTD_REVOCATION_CHECK_NONE = 0x00000010;

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid aktion, IntPtr daten);

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern IntPtr WTHelperProvDataFromStateData(IntPtr hStateData);

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr pProvData, uint idxSigner, bool fCounterSigner, uint idxCounterSigner);

        // ---- WTHELPER: die geprüfte Zertifikatskette --------------------------------------------

        [StructLayout(LayoutKind.Sequential)]
        private struct CRYPT_PROVIDER_SGNR
        {
            public uint cbStruct;
            /// <summary>
            /// A FILETIME split into two halves, declared so that csCertChain and pasCertChain land
            /// at their native offsets.
            /// </summary>
            public uint ftNiedrig, ftHoch;
            public uint csCertChain;
            public IntPtr pasCertChain; // CRYPT_PROVIDER_CERT[]
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct CRYPT_PROVIDER_CERT
        {
            public uint cbStruct;
            /// <summary>
            /// Pointer to the native certificate context that Signaturzertifikat wraps in an
            /// X509Certificate2.
            /// </summary>
            public IntPtr pCert;
        }

        /// <summary>Hält WinVerifyTrust auch die Zertifikate wach; das signierende Zertifikat steht im schließenden Durchlauf nicht mehr zur Verfügung.</summary>
        private static (int Ergebnis, X509Certificate2 Zertifikat) Vertrauen(string datei, bool online)
        {
            var dateiInfo = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = datei };
            // Both blocks are unmanaged because WinVerifyTrust takes a pointer and writes the
            // state handle back into the data block.
            var dateiPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            var datenPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_DATA>());
            try
            {
                Marshal.StructureToPtr(dateiInfo, dateiPtr, false);
                var daten = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = online ? WTD_REVOKE_WHOLECHAIN : WTD_REVOKE_NONE,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = dateiPtr,
                    dwStateAction = WTD_STATEACTION_VERIFY,
                    dwProvFlags = online ? 0 : WTD_REVOCATION_CHECK_NONE
                };
                Marshal.StructureToPtr(daten, datenPtr, false);
                var ergebnis = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, datenPtr);
                // Reads the block back to pick up hWVTStateData, which the verify call filled in
                // and the close call needs.
                daten = Marshal.PtrToStructure<WINTRUST_DATA>(datenPtr);
                X509Certificate2 zertifikat = null;
                // The certificate is read only on success. The close in finally runs even if this
                // throws, so the state handle is always released.
                try { if (ergebnis == 0) zertifikat = Signaturzertifikat(daten.hWVTStateData); }
                finally
                {
                    daten.dwStateAction = WTD_STATEACTION_CLOSE;
                    // Writes the same block with the close action, so WinVerifyTrust receives the
                    // state handle it handed out.
                    Marshal.StructureToPtr(daten, datenPtr, true);
                    WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, datenPtr);
                }
                return (ergebnis, zertifikat);
            }
            finally
            {
                // Frees the path string that StructureToPtr allocated for pcwszFilePath before the
                // block itself is freed.
                Marshal.DestroyStructure<WINTRUST_FILE_INFO>(dateiPtr);
                Marshal.FreeHGlobal(dateiPtr);
                Marshal.FreeHGlobal(datenPtr);
            }
        }

        /// <summary>Das Zertifikat, das Windows selbst geprüft hat, holt WinTrust: sind unsichtbare Nachziehzertifikate der Kette beigemischt, liegt das signierende Zertifikat nicht am Anfang des Speichers.</summary>
        private static X509Certificate2 Signaturzertifikat(IntPtr zustand)
        {
            // A missing link anywhere in state, provider data, signer or chain yields null, which
            // Pruefen reports as an unreadable certificate.
            if (zustand == IntPtr.Zero) return null;
            var anbieter = WTHelperProvDataFromStateData(zustand);
            if (anbieter == IntPtr.Zero) return null;
            // Signer index 0 with no countersigner selects the primary signature.
            var signer = WTHelperGetProvSignerFromChain(anbieter, 0, false, 0);
            if (signer == IntPtr.Zero) return null;
            var signierer = Marshal.PtrToStructure<CRYPT_PROVIDER_SGNR>(signer);
            if (signierer.csCertChain == 0 || signierer.pasCertChain == IntPtr.Zero) return null;
            // Die Kette beginnt beim signierenden Zertifikat; Aussteller kommen nach.
            var erstesZertifikat = Marshal.PtrToStructure<CRYPT_PROVIDER_CERT>(signierer.pasCertChain);
            if (erstesZertifikat.pCert == IntPtr.Zero) return null;
            // A context that cannot be wrapped also yields null instead of an exception.
            try { return new X509Certificate2(erstesZertifikat.pCert); }
            catch (System.Security.Cryptography.CryptographicException) { return null; }
        }

        // ---- Ergebnisse -------------------------------------------------------------------------

        internal const int TRUST_E_NOSIGNATURE = unchecked((int)0x800B0100);
        /// <summary>
        /// CERT_E_REVOKED and CRYPT_E_REVOKED both read as revoked. The last three codes start the
        /// offline retry in Pruefen.
        /// </summary>
        internal const int CERT_E_REVOKED = unchecked((int)0x800B010C);
        internal const int CRYPT_E_REVOKED = unchecked((int)0x80092010);
        internal const int CRYPT_E_NO_REVOCATION_CHECK = unchecked((int)0x80092012);
        internal const int CRYPT_E_REVOCATION_OFFLINE = unchecked((int)0x80092013);
        internal const int CERT_E_REVOCATION_FAILURE = unchecked((int)0x800B010E);

        public Signaturbefund Pruefen(string datei)
        {
            // The first run always checks revocation over the whole chain.
            var (ergebnis, zertifikat) = Vertrauen(datei, true);
            // Ohne Netz, oder wenn die Sperrprüfung scheitert: das Vertrauen und der Ablauf wiegen auch offline.
            if (ergebnis == CRYPT_E_REVOCATION_OFFLINE || ergebnis == CRYPT_E_NO_REVOCATION_CHECK || ergebnis == CERT_E_REVOCATION_FAILURE)
            {
                // Releases any certificate from the first run before the tuple is overwritten by
                // the offline result.
                zertifikat?.Dispose();
                Protokoll.Info("Sperrprüfung der Signatur nicht möglich (0x" + ergebnis.ToString("X8") + "), geprüft ohne Sperrprüfung");
                (ergebnis, zertifikat) = Vertrauen(datei, false);
            }
            using (zertifikat)
            {
                // Worked example: an offline retry that still reports CRYPT_E_REVOCATION_OFFLINE
                // matches neither named case. It gives "Signatur ungültig (0x80092013)", with the
                // code as eight upper-case hex digits.
                if (ergebnis != 0)
                {
                    var grund = ergebnis == TRUST_E_NOSIGNATURE ? "nicht signiert"
                        : ergebnis == CERT_E_REVOKED || ergebnis == CRYPT_E_REVOKED ? "Zertifikat widerrufen"
                        : "Signatur ungültig (0x" + ergebnis.ToString("X8") + ")";
                    return new Signaturbefund(false, null, grund, null, null);
                }
                if (zertifikat == null)
                    return new Signaturbefund(false, null, "Signaturzertifikat nicht lesbar", null, null);
                // Die erweiterten Schlüsselverwendungen, nach denen im Abgleich gesucht wird.
                var ekus = new List<string>();
                // Gathers the OIDs from every EKU extension. With none, the list stays empty, and
                // Herausgeber.Passt then cannot find its EKU.
                foreach (var erweiterung in zertifikat.Extensions.OfType<X509EnhancedKeyUsageExtension>())
                    foreach (var oid in erweiterung.EnhancedKeyUsages) ekus.Add(oid.Value);
                // Subject and issuer are passed unchanged. Herausgeber.Passt compares the subject
                // exactly and the issuer by its prefix.
                return new Signaturbefund(true, zertifikat.Subject, "signiert: " + zertifikat.Subject + " (" + zertifikat.Issuer + ")", zertifikat.Issuer, ekus);
            }
        }
    }
}
