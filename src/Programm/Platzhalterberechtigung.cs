/*
 * Placeholder IBerechtigung that keeps repair locked. Entwickler has no setter and is never
 * assigned, so it stays false. As a result, Grundsaetzlich returns a Sperre with the fixed title
 * and hint on every call, and IstBestaetigt returns false for any email. Rest and Kontingentsperre
 * return null, Zaehle does nothing, and Fuer ignores its options.
 */
namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// Platzhalter für die Berechtigung. Grundsätzlich gesperrt; wer Entwickler ist,
    /// darf sich bestätigen lassen. Das Reparieren ist damit nie freigegeben.
    /// </summary>
    internal sealed class Platzhalterberechtigung : IBerechtigung
    {
        public const string Titel = "Reparieren ist noch nicht freigeschaltet";
        public const string Hinweis = "Reparieren ist in dieser Fassung nicht freigeschaltet. Prüfen kannst du weiter ohne Grenze.";
        public const string Anzeigetext = "Reparieren: noch nicht freigeschaltet";

        public Platzhalterberechtigung() { }

        public static Platzhalterberechtigung Fuer(Startoptionen optionen) => new();

        public bool Entwickler { get; }

        public Sperre Grundsaetzlich() => Entwickler ? null : new Sperre(Titel, Hinweis);

        public bool IstBestaetigt(string email) => Entwickler && !string.IsNullOrWhiteSpace(email);

        public int? Rest() => null;

        public Sperre Kontingentsperre() => null;

        public void Zaehle() { }

        public Lizenzanzeige Anzeige() => new(Anzeigetext, null, false);
    }
}
