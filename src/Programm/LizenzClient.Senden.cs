/*
 * Sends a request as JSON by POST to a named endpoint below _basis and returns the data part of
 * the API envelope. Transport failures become Netzfehler, a body that is not the envelope's JSON
 * becomes Unlesbar, and an envelope whose success flag is false goes to Fehlerwurf with the
 * server's code and message.
 */
using System.IO;
using System.Net;
using System.Text;

namespace Talrolor.ERechnung.Programm
{
    internal sealed partial class LizenzClient
    {
        /// <summary>
        /// Der eine Aufruf: die Anfrage als JSON per POST an die Adresse, die Antwort aus der Hülle.
        /// Bei <c>success</c> false wirft er den Fehler des Servers als <see cref="LizenzFehler"/>.
        /// </summary>
        private LizenzDatenJson Senden(string name, LizenzAnfrageJson anfrage)
        {
            Verschluesselung();
            byte[] koerper = Encoding.UTF8.GetBytes(JsonDaten.Schreiben(anfrage));

            var http = (HttpWebRequest)WebRequest.Create(new System.Uri(_basis, name));
            http.Method = "POST";
            http.ContentType = "application/json; charset=utf-8";
            http.Headers[KopfClient] = Programm.Version;
            // The same limit applies to the connection and to writing and reading the streams, so
            // a stalled body is also cut off after Sekunden seconds.
            http.Timeout = http.ReadWriteTimeout = Sekunden * 1000;
            // Redirects are not followed, so the POST and its body only go to the address built
            // from _basis and the name.
            http.AllowAutoRedirect = false;

            string text;
            try
            {
                using (var strom = http.GetRequestStream()) strom.Write(koerper, 0, koerper.Length);
                using (var antwort = (HttpWebResponse)http.GetResponse()) text = Lesen(antwort);
            }
            catch (WebException fehler)
            {
                throw Netzfehler(name, fehler);
            }

            LizenzHuelleJson huelle;
            try
            {
                huelle = JsonDaten.Lesen<LizenzHuelleJson>(text);
            }
            catch (InvalidDataException fehler)
            {
                throw Unlesbar(name + ": Antwort ist kein JSON der API", fehler);
            }
            // The error object may be missing from the envelope, so code and message can reach
            // Fehlerwurf as null.
            if (!huelle.Erfolg) return Fehlerwurf(name, huelle.Fehler?.Code, huelle.Fehler?.Meldung);
            // A successful answer without data yields an empty data object, so callers never
            // receive null here.
            return huelle.Daten ?? new LizenzDatenJson();
        }
    }
}
