namespace Talrolor.ERechnung.Kern.Xsd
{
    /// <summary>Art einer Meldung des .NET-Validators, erkannt an ihrem englischen Text.</summary>
    internal enum NetArt
    {
        Unbekannt, UngueltigesKind, Unvollstaendig, ElementNichtDeklariert, AttributNichtDeklariert, AttributFehlt,
        AttributWert, AttributFesterWert, ElementWert, ElementFesterWert, TextNichtErlaubt, KindNichtErlaubt,
        NilNichtErlaubt, InhaltTrotzNil, NilMitFestemWert, XsiTypUnbekannt, XsiTypNichtAbgeleitet, XsiTypKeinQName, XsiTypAbstrakt
    }
}
