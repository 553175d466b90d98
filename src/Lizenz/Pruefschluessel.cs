/*
 * Turns a PEM public key into the raw x and y coordinates of a P-256 point and uses them to check
 * ECDSA signatures with SHA-256. The constructor checks all of the input up front, including a
 * trial import, so that later checks can only fail because of the signature or the data. Each
 * check builds a new ECDsaCng from the stored coordinates and disposes of it afterwards.
 * Eingebettet and Fingerabdruck each read the same manifest resource on their own.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Talrolor.ERechnung.Lizenz
{
    /// <summary>
    /// Der öffentliche Prüfschlüssel der Lizenzbelege, aufgelöst aus der kleinen
    /// X.509-Form (SubjectPublicKeyInfo) im PEM-Umschlag.
    /// </summary>
    /// <remarks>
    /// Die SPKI-Hülle eines P-256-Schlüssels ist von Hand bekannt: 27 feste Bytes
    /// bis einschließlich des Kennbytes 0x04 für den unkomprimierten Punkt, dahinter x und y.
    /// </remarks>
    public sealed class Pruefschluessel
    {
        public const string Ressource = "Talrolor.ERechnung.Lizenz.oeffentlich.pem";

        const string Anfang = "-----BEGIN PUBLIC KEY-----";
        const string Schluss = "-----END PUBLIC KEY-----";

        /// <summary>
        /// The fields are filled once in the constructor and only read after that.
        /// </summary>
        readonly byte[] _x = new byte[32];
        readonly byte[] _y = new byte[32];

        public Pruefschluessel(string pem)
        {
            if (pem == null) throw new ArgumentNullException(nameof(pem));

            int anfang = pem.IndexOf(Anfang, StringComparison.Ordinal);
            // The search for the end marker starts at the begin marker, so an end marker that
            // comes before it is not matched.
            int ende = anfang < 0 ? -1 : pem.IndexOf(Schluss, anfang, StringComparison.Ordinal);
            if (anfang < 0 || ende < 0) throw new FormatException("kein öffentlicher Schlüssel im PEM-Format");

            byte[] spki;
            // The text between the markers goes in with its line breaks, because
            // Convert.FromBase64String skips whitespace. Any other stray character raises a
            // FormatException, which is thrown again with its own message.
            try { spki = Convert.FromBase64String(pem.Substring(anfang + Anfang.Length, ende - anfang - Anfang.Length)); }
            catch (FormatException) { throw new FormatException("PEM-Inhalt ist kein Base64"); }

            // Erwartete Laenge: fester Vorsatz plus je 32 Bytes x und y.
            if (spki.Length != SpkiVorsatz.Length + 64)
                throw new FormatException("kein P-256-Schlüssel");
            // Any other curve or a compressed point gives a different length or different bytes,
            // so it is rejected here.
            for (int i = 0; i < SpkiVorsatz.Length; i++)
                if (spki[i] != SpkiVorsatz[i]) throw new FormatException("kein P-256-Schlüssel");

            Buffer.BlockCopy(spki, SpkiVorsatz.Length, _x, 0, 32);
            Buffer.BlockCopy(spki, SpkiVorsatz.Length + 32, _y, 0, 32);
            // The trial import is disposed of at once. A CryptographicException becomes a
            // FormatException, so callers only ever see one exception type for bad input.
            try { using (Erzeuge()) { } }
            catch (CryptographicException ex) { throw new FormatException("öffentlicher Schlüssel unbrauchbar: " + ex.Message); }
        }

        /// <summary>Der einkompilierte Prüfschlüssel; <c>null</c>, wenn die Ressource fehlt.</summary>
        public static Pruefschluessel Eingebettet()
        {
            using (var strom = typeof(Pruefschluessel).Assembly.GetManifestResourceStream(Ressource))
            {
                // GetManifestResourceStream gives null when no resource has this name. That is the
                // only case in which this method returns null.
                if (strom == null) return null;
                // A resource that is present but malformed throws a FormatException from the
                // constructor.
                using (var leser = new StreamReader(strom)) return new Pruefschluessel(leser.ReadToEnd());
            }
        }

        /// <summary>SHA-256 des einkompilierten PEMs; <c>null</c>, wenn die Ressource fehlt.</summary>
        public static string Fingerabdruck()
        {
            using (var strom = typeof(Pruefschluessel).Assembly.GetManifestResourceStream(Ressource))
            {
                if (strom == null) return null;
                using (var sha = SHA256.Create())
                {
                    // The hash covers the raw resource bytes, not the parsed key. Because of that,
                    // a change in line endings alone changes the fingerprint.
                    var hash = sha.ComputeHash(strom);
                    var s = new StringBuilder(64);
                    foreach (byte b in hash) s.Append(b.ToString("x2"));
                    return s.ToString();
                }
            }
        }

        /// <summary>
        /// The caller owns the returned object. On failure the half-built object is disposed of
        /// before the exception goes on.
        /// </summary>
        ECDsaCng Erzeuge()
        {
            var cng = new ECDsaCng();
            try
            {
                cng.ImportParameters(new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = (byte[])_x.Clone(), Y = (byte[])_y.Clone() },
                });
                return cng;
            }
            catch { cng.Dispose(); throw; }
        }

        /// <summary>Prüft eine DER-Signatur (ECDSA, SHA-256) über <paramref name="daten"/>.</summary>
        internal bool Pruefe(byte[] daten, byte[] derSignatur)
        {
            var p1363 = EcdsaSignatur.DerNachP1363(derSignatur);
            // A signature that is not in strict DER form is rejected before any cryptography runs.
            if (p1363 == null) return false;
            try
            {
                // VerifyData hashes daten with SHA-256 and checks the 64-byte r || s form.
                using (var cng = Erzeuge()) return cng.VerifyData(daten, p1363, HashAlgorithmName.SHA256);
            }
            catch (CryptographicException) { return false; }
        }

        /// <summary>
        /// These 27 bytes are compared as they are against the start of the decoded key. They are
        /// static, so they are set before any constructor runs.
        /// </summary>
        static readonly byte[] SpkiVorsatz = new byte[]
        {
            0x30, 0x59, 0x30, 0x13, 0x06, 0x07, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x02, 0x01, 0x06, 0x08, 0x2A, 0x86, 0x48, 0xCE, 0x3D, 0x03, 0x01, 0x07, 0x03, 0x42, 0x00, 0x04
        };
    }
}
