namespace Talrolor.ERechnung.Lizenz
{
    /// <summary>Der Zustand eines Lizenzstands.</summary>
    public enum Lizenzzustand { Keine, Test, Jahr, Abgelaufen, UhrZurueckgestellt }

    /// <summary>Die Art eines signierten Belegs.</summary>
    public enum Belegtyp { Bestaetigung, Test, Jahr }

    /// <summary>Warum ein Beleg nicht gilt; <see cref="Keiner"/>, wenn er gilt.</summary>
    public enum Belegfehler { Keiner, Format, Signatur, Typ, Rechner }
}
