/*
 * Each public call sends a named request with a LizenzAnfrageJson to Senden, checks that the
 * fields it needs are in the returned data, and maps them to a small result object. The helpers
 * below turn problems into LizenzFehler values that carry a code, a text for the user and a reason
 * for the log. Lesen reads a response body with a size limit and strict UTF-8, and Netzfehler
 * sorts WebException statuses into codes. Verschluesselung changes the process-wide
 * ServicePointManager setting, so it affects every connection in the process.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// Die Kommunikation mit unserem Server. Der Aufruf blockiert, rufen Sie ihn in einer
    /// eigenen Aufgabe auf, sonst friert die Oberfläche ein wenn unser Server nicht antwortet.
    /// </summary>
    internal sealed partial class LizenzClient
    {
        public Codeanfrage CodeAnfordern(string email, string rechner)
        {
            // If the server leaves out the fields, the values fall back to 15 minutes and 5
            // attempts.
            LizenzDatenJson daten = Senden("code-anfordern",
                new LizenzAnfrageJson { Email = email.Trim(), Rechner = rechner });
            return new Codeanfrage
            {
                Minuten = daten.Minuten ?? 15,
                Versuche = daten.Versuche ?? 5,
            };
        }

        public Codepruefung CodePruefen(string email, string rechner, string code)
        {
            LizenzDatenJson daten = Senden("code-pruefen",
                new LizenzAnfrageJson { Email = email.Trim(), Rechner = rechner, Code = code });
            // Without a confirmation there is nothing the store could check, so the answer counts
            // as unreadable (antwort_unlesbar).
            if (string.IsNullOrEmpty(daten.Bestaetigung))
            {
                throw Unlesbar("code-pruefen ohne bestaetigung");
            }
            return new Codepruefung
            {
                Bestaetigung = daten.Bestaetigung,
                Test = string.IsNullOrEmpty(daten.Test) ? null : daten.Test,
            };
        }

        public Lizenzantwort Aktivieren(string schluessel, string rechner)
            => Lizenz("aktivieren", schluessel, rechner);

        public Lizenzantwort LizenzHolen(string schluessel, string rechner)
            => Lizenz("lizenz-holen", schluessel, rechner);

        /// <summary>
        /// Activation and license fetch share this method; name serves as the request name and also
        /// as the prefix of the error reason.
        /// </summary>
        private Lizenzantwort Lizenz(string name, string schluessel, string rechner)
        {
            LizenzDatenJson daten = Senden(name,
                new LizenzAnfrageJson { Schluessel = schluessel, Rechner = rechner });
            if (string.IsNullOrEmpty(daten.Lizenz))
            {
                throw Unlesbar(name + " ohne lizenz");
            }
            // A missing expiry date becomes an empty string.
            return new Lizenzantwort { Lizenz = daten.Lizenz, GueltigBis = daten.GueltigBis ?? "" };
        }

        /// <summary>
        /// Was ein Fehler zu bedeuten hat, als Text für die Oberfläche.
        /// </summary>
        public static string Text(string? code, string? meldung)
        {
            // A known code always wins over the server's own message.
            if (code != null && Texte.TryGetValue(code, out string? text))
            {
                return text;
            }
            string sauber = Aktualisierung.Sauber(meldung, 300);
            // For example, a message containing "https:" or any "/" falls back to the general
            // text, so no address or path reaches the screen.
            if (sauber.Length == 0 || RxAdresse.IsMatch(sauber))
            {
                return TextAllgemein;
            }
            return sauber;
        }

        private static LizenzFehler Unlesbar(string grund, Exception? innen = null)
            => new LizenzFehler(FehlerAntwort, TextAntwort, grund, innen);

        /// <summary>
        /// Schaltet TLS 1.2 zu und die veralteten Protokolle ab.
        /// </summary>
        private static void Verschluesselung()
        {
            SecurityProtocolType aktuell = ServicePointManager.SecurityProtocol;
#pragma warning disable CS0618 // Ssl3 ist überholt, darum wird die Vorgabe abgelehnt.
            // Only the Ssl3, Tls and Tls11 bits are cleared; other set bits stay, and Tls12 is
            // always added.
            if ((aktuell & (SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls
                          | SecurityProtocolType.Tls11)) != 0)
            {
                aktuell &= ~(SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls
                             | SecurityProtocolType.Tls11);
            }
#pragma warning restore CS0618
            ServicePointManager.SecurityProtocol = aktuell | SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// The method never returns; its return type lets it stand wherever a data result is
        /// expected.
        /// </summary>
        private static LizenzDatenJson Fehlerwurf(string name, string? code, string? meldung)
            => throw new LizenzFehler(code, Text(code, meldung), $"{name}: {code}");

        private static string Lesen(HttpWebResponse antwort)
        {
            // Eine Umleitung wird weder befolgt noch gelesen.
            if ((int)antwort.StatusCode >= 300 && (int)antwort.StatusCode < 400)
            {
                throw Unlesbar($"Umleitung {(int)antwort.StatusCode} wird nicht befolgt");
            }

            Stream strom = antwort.GetResponseStream() ?? throw Unlesbar("keine Antwort");
            using (strom)
            using (var puffer = new MemoryStream())
            {
                var stueck = new byte[8192];
                int gelesen;
                while ((gelesen = strom.Read(stueck, 0, stueck.Length)) > 0)
                {
                    // The check runs before each write, so the buffer never exceeds MaxAntwort;
                    // with 60000 bytes buffered, a further 8192-byte read throws.
                    if (puffer.Length + gelesen > MaxAntwort)
                    {
                        throw Unlesbar("Antwort zu groß");
                    }
                    puffer.Write(stueck, 0, gelesen);
                }

                try
                {
                    // Passing true makes invalid byte sequences throw a DecoderFallbackException,
                    // which derives from ArgumentException and is caught below.
                    return new UTF8Encoding(false, true).GetString(puffer.ToArray());
                }
                catch (ArgumentException fehler)
                {
                    throw Unlesbar("Antwort ist kein UTF-8", fehler);
                }
            }
        }

        private static LizenzFehler Netzfehler(string name, WebException fehler)
        {
            // The exception message is passed through Protokoll.Bereinige before it goes into the
            // logged reason.
            string grund = $"{name}: {fehler.Status}: {Protokoll.Bereinige(fehler.Message)}";
            switch (fehler.Status)
            {
                case WebExceptionStatus.TrustFailure:
                case WebExceptionStatus.SecureChannelFailure:
                    return new LizenzFehler(FehlerSicher, TextSicher, grund, fehler);
                case WebExceptionStatus.Timeout:
                    return new LizenzFehler(FehlerZeit, TextZeit, grund, fehler);
                // An HTTP error status counts as an unreadable answer, not as a missing network.
                case WebExceptionStatus.ProtocolError:
                    return Unlesbar(grund, fehler);
                default:
                    return new LizenzFehler(FehlerNetz, TextNetz, grund, fehler);
            }
        }
    }
}
