using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Talrolor.ERechnung.Programm
{
    internal sealed partial class LizenzClient
    {
        /// <summary>
        /// Die Meldung je Fehlercode der API.
        ///
        /// <para>
        /// Bei einem unbekannten Code zeigt <see cref="Text"/> die bereinigte Meldung des
        /// Servers, es sei denn, sie ist leer oder enthält eine Adresse; dann steht
        /// <see cref="TextAllgemein"/> da.
        /// </para>
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> Texte = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["ungueltige_eingabe"] = "Die Angaben waren unvollständig. Prüf bitte deine Eingabe und versuch es noch einmal.",
            ["falsche_methode"] = "Bei uns ist gerade etwas schiefgelaufen. Bitte versuch es später noch einmal.",
            ["zu_viele_anfragen"] = "Du hast in kurzer Zeit viele Codes angefordert. Bitte warte etwas und versuch es später noch einmal.",
            ["mail_fehler"] = "Wir konnten die Mail gerade nicht verschicken. Bitte versuch es in ein paar Minuten noch einmal.",
            ["code_falsch"] = "Der Code stimmt nicht. Prüf bitte die sechs Ziffern in der Mail.",
            ["code_abgelaufen"] = "Der Code gilt nicht mehr. Fordere bitte einen neuen an.",
            ["zu_viele_versuche"] = "Der Code wurde zu oft falsch eingegeben. Fordere bitte einen neuen an.",
            ["schluessel_unbekannt"] = "Diesen Lizenzschlüssel kennen wir nicht. Prüf bitte die Schreibweise.",
            ["lizenz_gesperrt"] = "Dieser Lizenzschlüssel ist gesperrt. Melde dich bitte bei uns.",
            ["lizenz_abgelaufen"] = "Die Lizenz ist abgelaufen. Du kannst sie jederzeit verlängern.",
            ["zu_viele_rechner"] = "Der Lizenzschlüssel ist in diesem Jahr schon auf drei Rechnern aktiv. Melde dich bitte bei uns, dann finden wir eine Lösung.",
            ["nicht_aktiviert"] = "Auf diesem Rechner ist der Lizenzschlüssel noch nicht aktiviert. Gib ihn bitte noch einmal ein.",
            ["server_fehler"] = "Bei uns ist gerade etwas schiefgelaufen. Bitte versuch es später noch einmal.",
        };

        /// <summary>
        /// Meldungen mit Adressen oder Pfaden werden nicht angezeigt.
        /// </summary>
        private static readonly Regex RxAdresse = new Regex(@"(https?:|www\.|\.php|/)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
