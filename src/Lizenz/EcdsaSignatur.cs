using System;

namespace Talrolor.ERechnung.Lizenz
{
    /// <summary>
    /// Wandelt eine DER-codierte ECDSA-Signatur (P-256) in die feste Form r || s.
    /// </summary>
    public static class EcdsaSignatur
    {
        const int Laenge = 32;

        /// <summary>Die Signatur als 64 Bytes r || s; <c>null</c>, wenn die DER-Form nicht streng stimmt.</summary>
        public static byte[] DerNachP1363(byte[] der)
        {
            // Only the short DER length form is accepted, and the sequence length must cover the
            // rest exactly.
            if (der == null || der.Length < 8 || der[0] != 0x30) return null;
            if (der[1] >= 0x80 || der[1] != der.Length - 2) return null;

            int pos = 2;
            var ergebnis = new byte[2 * Laenge];
            if (!LiesZahl(der, ref pos, ergebnis, 0)) return null;
            if (!LiesZahl(der, ref pos, ergebnis, Laenge)) return null;
            // Bytes left over after s make the signature invalid.
            if (pos != der.Length) return null;
            return ergebnis;
        }

        static bool LiesZahl(byte[] der, ref int pos, byte[] ziel, int versatz)
        {
            if (pos + 2 > der.Length || der[pos] != 0x02) return false;
            int laenge = der[pos + 1];
            if (laenge == 0 || laenge >= 0x80 || pos + 2 + laenge > der.Length) return false;

            int start = pos + 2;
            // Keine negative Zahl, keine überflüssige führende Null.
            if ((der[start] & 0x80) != 0) return false;
            // A leading zero is allowed only when the next byte has its high bit set, which is the
            // minimal DER encoding.
            if (laenge > 1 && der[start] == 0 && (der[start + 1] & 0x80) == 0) return false;
            if (der[start] == 0)
            {
                start++;
                laenge--;
                if (laenge == 0) return false;
            }
            if (laenge > Laenge) return false;

            // Shorter integers are right-aligned in the zero-filled buffer. Example: a 31-byte r
            // lands at offset 1.
            Buffer.BlockCopy(der, start, ziel, versatz + Laenge - laenge, laenge);
            pos = start + laenge;
            return true;
        }
    }
}
