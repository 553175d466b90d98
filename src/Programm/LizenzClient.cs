using System;
using System.Runtime.Serialization.Json;

namespace Talrolor.ERechnung.Programm
{
    internal sealed partial class LizenzClient
    {
        public const string Adresse = "https://www.beispielanbieter.example/api/erechnung/";

        /// <summary>Die größte Antwort in Bytes, die gelesen wird.</summary>
        public const int MaxAntwort = 65536;

        public const string KopfClient = "X-ERechnung-Client";

        public const string FehlerNetz = "kein_netz";
        public const string FehlerZeit = "zeitueberschreitung";
        public const string FehlerSicher = "unsicher";
        public const string FehlerAntwort = "antwort_unlesbar";
        public const string FehlerBeleg = "beleg_ungueltig";

        public const string TextNetz = "Wir erreichen unseren Server gerade nicht. Prüf bitte deine Internetverbindung und versuch es noch einmal.";
        public const string TextZeit = "Unser Server antwortet gerade nicht. Bitte versuch es in ein paar Minuten noch einmal.";
        public const string TextSicher = "Die Verbindung zu unserem Server ließ sich nicht sicher aufbauen. Prüf bitte Datum und Uhrzeit deines Rechners und versuch es noch einmal.";
        public const string TextAntwort = "Die Antwort unseres Servers war unvollständig. Bitte versuch es später noch einmal.";
        public const string TextBeleg = "Die Antwort unseres Servers ließ sich nicht bestätigen. Bitte versuch es später noch einmal.";
        public const string TextAllgemein = "Bei uns ist gerade etwas schiefgelaufen. Bitte versuch es später noch einmal.";

        private readonly Uri _basis;

        /// <summary>Wie lange auf eine Antwort gewartet wird.</summary>
        public int Sekunden { get; set; } = 15;

        public LizenzClient(Uri basis)
        {
            if (basis == null) throw new ArgumentNullException(nameof(basis));
            if (!basis.IsAbsoluteUri)
            {
                throw new ArgumentException("Adresse der Lizenz-API muss absolut sein", nameof(basis));
            }

            _basis = Basisadresse(basis, "Lizenz-API nur über HTTPS");
        }

        /// <summary>Die Adresse eines Servers des Programms, mit Schrägstrich am Ende; sonst
        /// ArgumentException mit dem Fehlertext.</summary>
        internal static Uri Basisadresse(Uri basis, string fehler)
        {
            // Unverschlüsselt nur zum eigenen Rechner, etwa für Tests.
            bool erlaubt = basis.Scheme == Uri.UriSchemeHttps
                           || (basis.Scheme == Uri.UriSchemeHttp && basis.IsLoopback);
            if (!erlaubt)
            {
                throw new ArgumentException(fehler, nameof(basis));
            }

            // A trailing slash is ensured so that relative endpoint names such as code-pruefen are
            // appended to the path rather than replacing its last segment.
            return basis.AbsoluteUri.EndsWith("/", StringComparison.Ordinal)
                ? basis
                : new Uri(basis.AbsoluteUri + "/");
        }

        public static LizenzClient Standard() => new LizenzClient(new Uri(Adresse));
    }

    /// <summary>
    /// Anfrage an den Server. Leere Felder werden nicht mitgeschickt.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    internal sealed class LizenzAnfrageJson
    {
        /// <summary>
        /// With EmitDefaultValue false, null fields are left out of the JSON entirely, so each call
        /// sends only the fields it sets.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "email", EmitDefaultValue = false)] public string? Email { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "rechner", EmitDefaultValue = false)] public string? Rechner { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "code", EmitDefaultValue = false)] public string? Code { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "schluessel", EmitDefaultValue = false)] public string? Schluessel { get; set; }
    }

    /// <summary>
    /// Die Hülle der API: alle Antworten haben den Kopf `success` und liegen bei Erfolg
    /// in `data`, sonst in `error`.
    /// </summary>
    [System.Runtime.Serialization.DataContract]
    internal sealed class LizenzHuelleJson
    {
        /// <summary>
        /// Erfolg decides whether Daten or Fehler is to be read; the other field may be missing.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "success")] public bool Erfolg { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "data")] public LizenzDatenJson? Daten { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "error")] public LizenzFehlerJson? Fehler { get; set; }
    }

    /// <summary>Der Inhalt einer erfolgreichen Antwort, je nach Aufruf nur ein Teil davon.</summary>
    [System.Runtime.Serialization.DataContract]
    internal sealed class LizenzDatenJson
    {
        /// <summary>
        /// All data fields are nullable because each call fills only its own part; missing numbers
        /// are later replaced by defaults.
        /// </summary>
        [System.Runtime.Serialization.DataMember(Name = "gueltig_minuten")] public int? Minuten { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "versuche")] public int? Versuche { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "bestaetigung")] public string? Bestaetigung { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "test")] public string? Test { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "lizenz")] public string? Lizenz { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "gueltig_bis")] public string? GueltigBis { get; set; }
    }

    /// <summary>Der Teil einer fehlgeschlagenen Antwort.</summary>
    [System.Runtime.Serialization.DataContract]
    internal sealed class LizenzFehlerJson
    {
        [System.Runtime.Serialization.DataMember(Name = "code")] public string? Code { get; set; }
        [System.Runtime.Serialization.DataMember(Name = "message")] public string? Meldung { get; set; }
    }

    /// <summary>
    /// Worauf ein Fehlschlag hinausläuft.
    ///
    /// <para>
    /// <see cref="Nutzertext"/> ist für die Oberfläche gedacht, die Meldung mit dem Grund
    /// für das Protokoll.
    /// </para>
    /// </summary>
    internal sealed class LizenzFehler : Exception
    {
        /// <summary>
        /// Code selects the kind of failure, Nutzertext is shown to the user, and grund becomes the
        /// exception message for the log.
        /// </summary>
        public LizenzFehler(string code, string nutzertext, string grund, Exception? innen = null)
            : base(grund, innen)
        {
            Code = code;
            Nutzertext = nutzertext;
        }

        public string Code { get; }
        public string Nutzertext { get; }
    }

    internal sealed class Codeanfrage
    {
        /// <summary>Wie lange der Code gilt, in Minuten.</summary>
        public int Minuten { get; set; }
        /// <summary>Wie oft man falsch eintippen darf, bevor ein neuer Code nötig ist.</summary>
        public int Versuche { get; set; }
    }

    internal sealed class Codepruefung
    {
        /// <summary>
        /// Das signierte Datenpaket in der Form DATEN.SIGNATUR, so wie es die
        /// Ablage nimmt. Geprüft wird es hier nicht, das macht die Ablage mit dem
        /// eingebetteten Schlüssel.
        /// </summary>
        public string Bestaetigung { get; set; } = "";

        /// <summary>
        /// Die Testlizenz, falls der Server eine mitgibt. Das Programm schaltet sie erst frei,
        /// wenn die Ablage sie annimmt.
        /// </summary>
        public string? Test { get; set; }
    }

    internal sealed class Lizenzantwort
    {
        /// <summary>DATEN.SIGNATUR</summary>
        public string Lizenz { get; set; } = "";
        /// <summary>Das Ablaufdatum, wie der Server es gerechnet hat.</summary>
        public string GueltigBis { get; set; } = "";
    }
}
