using System;
using System.Collections.Generic;
using System.IO;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// Eine Vorstufe: der Wert eines vorhandenen Feldes wird zerlegt.
    /// Entsteht das Ergebnis nicht aus dem vorhandenen Feld, ist es keine
    /// Vorstufe, sondern ein <see cref="Eingabeposten"/>.
    /// </summary>
    internal sealed class Vorstufenposten
    {
        public Vorstufenposten(int nummer, string titel, string erklaerung)
        {
            Nummer = nummer;
            Titel = titel;
            Erklaerung = erklaerung;
        }

        public int Nummer { get; }
        public string Titel { get; }
        public string Erklaerung { get; }

        /// <summary>Der unveränderte Text — zur Anzeige der Änderung.</summary>
        public string Alt { get; init; }

        /// <summary>Der eingesetzte Text — zur Anzeige der Änderung.</summary>
        public string Neu { get; init; }
    }

    /// <summary>
    /// Eine Angabe, die aus dem vorhandenen Feld nicht folgt.
    /// </summary>
    internal sealed class Eingabeposten
    {
        /// <summary>
        /// The leading "@" sets this key apart from ordinary field keys in the same Angaben
        /// dictionary.
        /// </summary>
        public const string Ersteller = "@ersteller";

        public Eingabeposten(string schluessel, string bezeichnung, string erklaerung)
        {
            Schluessel = schluessel;
            Bezeichnung = bezeichnung;
            Erklaerung = erklaerung;
        }

        public string Schluessel { get; }
        public string Bezeichnung { get; }
        public string Erklaerung { get; }

        /// <summary>Der Stamm-Schlüssel der Angabe.</summary>
        public string Bt { get; init; }
        /// <summary>
        /// The default is an empty array, never null, so callers can iterate without checking.
        /// </summary>
        public IReadOnlyList<Wahlmoeglichkeit> Auswahl { get; init; } =
            Array.Empty<Wahlmoeglichkeit>();
        public bool Pflicht { get; init; }
        public string Vorbelegung { get; init; }
        public bool Gemerkt { get; init; }

        /// <summary>
        /// Das Feld kommt vorbelegt und ist gesperrt.
        /// </summary>
        public bool Gesperrt { get; init; }

        public Merkart Merken { get; init; }

        /// <summary>
        /// Verbindet Posten, die gemeinsam gelten.
        /// </summary>
        public string Gruppe { get; init; }
        public string Gruppenhinweis { get; init; }

        /// <summary>
        /// Der Rechtsgrund über der Eingabe.
        /// </summary>
        public string Wegen { get; init; }
        public string Muster { get; init; }
    }

    /// <summary>
    /// Die Vorlage zu dem, was zu tun bleibt.
    /// </summary>
    internal sealed class Reparaturvorlage
    {
        public Reparaturvorlage(string pfad)
        {
            Pfad = pfad;
        }

        public string Pfad { get; }
        /// <summary>
        /// This takes the file name from Pfad; a path ending in a separator gives an empty string.
        /// </summary>
        public string Name => Path.GetFileName(Pfad);

        /// <summary>Grund, warum nicht repariert wird; steht sonst null.</summary>
        public string Sperrgrund { get; init; }

        /// <summary>
        /// Die Meldung des Prüfers, ohne den gelesenen Zwischenstand.
        /// </summary>
        public string Meldung { get; init; }

        /// <summary>Die gelesenen Zahlen — im Bericht, nicht im Fenster.</summary>
        public string Zwischenstand { get; init; }

        public bool IstPdf { get; init; }
        public bool PdfSigniert { get; init; }
        public bool NurWarnungen { get; init; }
        public string Ersteller { get; init; }

        /// <summary>
        /// Ob noch etwas zu tun bleibt.
        /// </summary>
        public bool Reparierbar =>
            Sperrgrund == null && (Vorstufen.Count + Automatisch.Count + Bestaetigen.Count
                                   + Felder.Count + SchonErledigt.Count) > 0;
        /// <summary>
        /// Starts at 1 when nothing else is set.
        /// </summary>
        public int Runde { get; init; } = 1;

        /// <summary>Bleibt zu sehen, was schon erledigt ist.</summary>
        public IReadOnlyList<Reparaturposten> SchonErledigt { get; init; } =
            Array.Empty<Reparaturposten>();

        /// <summary>So wird aus einem vorhandenen Feld ein anderes.</summary>
        public IReadOnlyList<Vorstufenposten> Vorstufen { get; init; } =
            Array.Empty<Vorstufenposten>();

        /// <summary>Was ohne Zutun repariert wird.</summary>
        public IReadOnlyList<Reparaturposten> Automatisch { get; init; } =
            Array.Empty<Reparaturposten>();

        /// <summary>Was nur bestätigt werden muss.</summary>
        public IReadOnlyList<Bestaetigungsposten> Bestaetigen { get; init; } =
            Array.Empty<Bestaetigungsposten>();

        /// <summary>Was nicht aus dem Bestand zu erfinden ist.</summary>
        public IReadOnlyList<Eingabeposten> Felder { get; init; } =
            Array.Empty<Eingabeposten>();
        /// <summary>
        /// This flag is stored as given and is not derived from the lists; Felder being empty does
        /// not set it.
        /// </summary>
        public bool NurAutomatisch { get; init; }

        /// <summary>Was nicht repariert wird.</summary>
        public IReadOnlyList<Reparaturposten> Nicht { get; init; } =
            Array.Empty<Reparaturposten>();

        /// <summary>
        /// Plain text lines, empty by default, and they do not count towards Reparierbar.
        /// </summary>
        public IReadOnlyList<string> Hinweise { get; init; } = Array.Empty<string>();

        /// <summary>Nur für den Abgleich innen.</summary>
        public object Bezug { get; init; }
    }

    /// <summary>
    /// Was im Kasten steht.
    /// </summary>
    internal sealed class Reparatureingaben
    {
        /// <summary>
        /// „Übernehmen“ in einer Auswahl: der Wert bleibt, was er ist.
        /// </summary>
        public const int Uebernehmen = -1;

        /// <summary>Die gewählten Vorstufen (Nummern).</summary>
        public HashSet<int> Vorstufen { get; } = new HashSet<int>();

        /// <summary>Die eingegebenen Werte je Schlüssel.</summary>
        public Dictionary<string, string> Angaben { get; } =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>In welcher Maske welcher Wert steht (Nummer → Zeile).</summary>
        public Dictionary<int, int> Bestaetigt { get; } = new Dictionary<int, int>();

        /// <summary>Welche Eingaben der Ersteller sich gemerkt hat.</summary>
        public HashSet<string> Merken { get; } =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Ob eine vorhandene Signatur überschrieben werden darf.</summary>
        public bool SignaturUeberschreiben { get; set; }

        /// <summary>Die Angabe zum Schlüssel; steht sonst null.</summary>
        public string Wert(string schluessel)
        {
            // A missing key gives null and never throws, so callers must tell null ("not entered")
            // apart from an empty string ("entered as empty").
            return Angaben.TryGetValue(schluessel, out var w) ? w : null;
        }
    }

    /// <summary>
    /// Eine Änderung, die am Baum vorgenommen wurde.
    /// </summary>
    internal sealed class Aenderungszeile
    {
        public Aenderungszeile(string titel, string alt, string neu, string zusatz = null)
        {
            Titel = titel;
            Alt = alt;
            Neu = neu;
            Zusatz = zusatz;
        }
        public string Titel { get; }
        public string Alt { get; }
        public string Neu { get; }
        /// <summary>Anmerkung zur Änderung; steht sonst null.</summary>
        public string Zusatz { get; }

        /// <summary>Untergeordnete Änderungen; leer, wenn keine.</summary>
        public IReadOnlyList<Aenderungszeile> Einzelheiten { get; init; } =
            Array.Empty<Aenderungszeile>();

        /// <summary>
        /// Der Wert wurde nachberechnet, nachdem ein anderer Wert geändert wurde.
        /// </summary>
        public bool Nachberechnet { get; init; }

        /// <summary>Wert so, wie er in der XML steht — ohne die Soll-Anzeige.</summary>
        public string Roh { get; init; }
    }

    /// <summary>
    /// Das Ergebnis einer Reparatur.
    /// </summary>
    internal sealed class Reparaturausgang
    {
        public bool Erfolgreich { get; init; }
        public string Meldung { get; init; }
        public IReadOnlyList<Aenderungszeile> Aenderungen { get; init; } =
            Array.Empty<Aenderungszeile>();

        /// <summary>Posten, die nicht geändert wurden.</summary>
        public IReadOnlyList<Reparaturposten> Nicht { get; init; } =
            Array.Empty<Reparaturposten>();

        /// <summary>Posten, die nach dem Gang noch bleiben.</summary>
        public IReadOnlyList<Reparaturposten> Verbleibend { get; init; } =
            Array.Empty<Reparaturposten>();

        /// <summary>Was NACH dem Gang noch bleibt.</summary>
        public Reparaturvorlage Folgevorlage { get; init; }
        /// <summary>
        /// The default is an empty array, not null; a failed run leaves it empty unless it is set.
        /// </summary>
        public byte[] Bytes { get; init; } = Array.Empty<byte>();

        /// <summary>
        /// Der fertige Bericht.
        /// </summary>
        public Func<string, DateTime, string> Text { get; init; } =
            (n, z) => string.Empty;

        /// <summary>Die Zeilen des Berichts.</summary>
        public IReadOnlyList<string> Berichtszeilen { get; init; } =
            Array.Empty<string>();
        public bool Gueltig { get; init; }
        public int Fehler { get; init; }
        public int Hinweise { get; init; }

        /// <summary>
        /// Ob eine Nachberechnung stattgefunden hat.
        /// </summary>
        public bool Nachberechnet =>
            Erfolgreich && Aenderungen.Count > 0 && HatNachberechnete;
        public bool HatNachberechnete { get; init; }

        /// <summary>Prüfung nachher nur Warnungen — das ist nicht gescheitert.</summary>
        public bool NurWarnungen { get; init; }
    }

    /// <summary>
    /// Meldung auf einem zweiten Weg als der Prüfbericht.
    /// </summary>
    internal sealed class Reparaturhinweis : Exception
    {
        /// <summary>
        /// The message travels as the exception message; no inner exception is kept.
        /// </summary>
        public Reparaturhinweis(string meldung) : base(meldung)
        {
        }
    }
}
