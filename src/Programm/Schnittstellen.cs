using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>Woher die Urteile kommen: der Prüfkern, die Beispiele oder ein Ausweg ohne Regeln.</summary>
    internal interface IPruefquelle
    {
        /// <summary>Dateien, die beim Start schon in die Liste kommen.</summary>
        IEnumerable<string> Startpfade { get; }
        /// <summary>Der Stand der Prüfregeln für die Statuszeile.</summary>
        string Regelstand { get; }
        /// <summary>Was die Prüfung verhindert; null, wenn nichts.</summary>
        string Stoerung { get; }
        string StoerungTitel { get; }
        Task VorladenAsync();
        Task<Ansichtsergebnis> PruefeAsync(string pfad, CancellationToken abbruch);
    }

    /// <summary>Eine Prüfquelle, die auch reparieren kann.</summary>
    internal interface IReparaturfaehig
    {
        IReparaturquelle Reparatur { get; }
    }

    /// <summary>Die Reparatur einer Datei: Plan, Angaben, Ausführung.</summary>
    internal interface IReparaturquelle
    {
        Reparaturvorlage Vorbereiten(string pfad, CancellationToken abbruch);
        Reparaturvorlage Heben(Reparaturvorlage vorlage, Reparatureingaben eingaben, CancellationToken abbruch);
        IReadOnlyDictionary<string, string> Gemerkt(Reparaturvorlage vorlage, string ersteller);
        /// <summary>Feld und Fehlertext je falscher Angabe; leer, wenn alles passt.</summary>
        IReadOnlyDictionary<string, string> Pruefen(Reparaturvorlage vorlage, Reparatureingaben eingaben);
        Reparaturausgang Reparieren(Reparaturvorlage vorlage, Reparatureingaben eingaben, CancellationToken abbruch);
        void Merken(Reparaturvorlage vorlage, Reparatureingaben eingaben);
    }

    /// <summary>Ob und wie oft repariert werden darf.</summary>
    internal interface IBerechtigung
    {
        bool Entwickler { get; }
        /// <summary>Sperre für jedes Reparieren; null, wenn grundsätzlich erlaubt.</summary>
        Sperre Grundsaetzlich();
        bool IstBestaetigt(string email);
        /// <summary>Übrige Reparaturen; null ohne Grenze.</summary>
        int? Rest();
        Sperre Kontingentsperre();
        void Zaehle();
        Lizenzanzeige Anzeige();
    }

    /// <summary>Ein Baustein eines Stapels, dessen Höhe von der Breite abhängt.</summary>
    internal interface IBaustein
    {
        int HoeheFuer(int breite);
    }

    /// <summary>Das Dateisystem, wie es die Dateisammlung durchsucht.</summary>
    internal interface IDateisystem
    {
        bool IstOrdner(string pfad);
        IEnumerable<string> Dateien(string ordner);
        IEnumerable<string> Unterordner(string ordner);
    }

    /// <summary>Prüft die Signatur einer heruntergeladenen Datei.</summary>
    internal interface ISignaturpruefung
    {
        Signaturbefund Pruefen(string datei);
    }
}
