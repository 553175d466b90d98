using System;

namespace Talrolor.ERechnung.Lizenz
{
    /// <summary>
    /// Liest Base64url ohne Auffüllzeichen.
    /// </summary>
    internal static class Base64url
    {
        /// <summary>Die Bytes zu <paramref name="text"/>; <c>null</c> bei leerem oder ungültigem Text.</summary>
        public static byte[] Lies(string text)
        {
            // A length of 4n+1 can never be valid Base64. Any other length is padded below.
            if (string.IsNullOrEmpty(text) || text.Length % 4 == 1) return null;

            foreach (char c in text)
            {
                if (!(c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '-' || c == '_'))
                    return null;
            }

            string base64 = text.Replace('-', '+').Replace('_', '/');
            // Example: length 10 gets two '=' characters, and length 12 gets none.
            base64 += new string('=', (4 - base64.Length % 4) % 4);
            try { return Convert.FromBase64String(base64); }
            catch (FormatException) { return null; }
        }
    }
}
