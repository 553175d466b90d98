using Talrolor.ERechnung.Kern;

namespace Talrolor.ERechnung.Reparatur
{
    /// <summary>
    /// Eine Strategiefamilie. Eine Instanz je Klasse, ohne Zustand; gefunden über
    /// <see cref="StrategiefamilieAttribute"/>.
    /// </summary>
    public interface IStrategie
    {
        /// <summary>Der Vorschlag zum Befund nach dem Katalogeintrag; <c>null</c>, wenn sich nichts eindeutig ableiten lässt.</summary>
        Vorschlag Plane(Kontext kontext, Befund befund, Katalogeintrag eintrag);
    }

    /// <summary>Ein vorbereiteter Nachtrag (<see cref="Nachtragen.Nachtrag"/>).</summary>
    public interface INachtrag { }

    /// <summary>Die Stufe eines Vorschlags, wie im Katalog (<c>klasse</c>).</summary>
    public enum Reparaturklasse { Automatisch, Bestaetigen, Nachtragen, Nicht }

    /// <summary>Wo eine Angabe gemerkt wird.</summary>
    public enum Merkebene { Keine, Absender, Kunde }

    /// <summary>
    /// Die Art eines Eingriffs. Die Reihenfolge ist die der Ausführung: Einfügen vor Entfernen,
    /// damit eine Angabe an derselben Stelle das Entfernen eines leeren Elements erübrigt.
    /// </summary>
    public enum Eingriffsart { Bytes, Wert, Attribut, Einfuegen, Entfernen, Umsortieren }

    /// <summary>Wie ein Eingriff ausging.</summary>
    public enum Eingriffsausgang { Angewendet, Nichts, Fehlgeschlagen }
}
