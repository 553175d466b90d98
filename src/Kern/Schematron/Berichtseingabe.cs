using System.Text.RegularExpressions;
using System.Xml;

namespace Talrolor.ERechnung.Kern.Schematron;

/// <summary>
/// Pruefung eingelesener Berichtsmeldungen: Code und, falls vorhanden,
/// Flag muessen gueltige NMTOKEN sein.
/// </summary>
internal static class Berichtseingabe
{
  private static readonly Regex RxLeerraum = new Regex("[ \t\n\r]+", RegexOptions.CultureInvariant);

  public static bool Ungueltig(Meldung m)
  {
    return !IstNmtoken(m.Code) || (m.Flag != null && !IstNmtoken(m.Flag));
  }

  // Weissraum wird vor der Pruefung zusammengefasst und an den Enden entfernt.
  internal static bool IstNmtoken(string wert)
  {
    // For example, " a\tb " becomes "a b", which then fails the NMTOKEN check because of the inner
    // space.
    string zusammengefasst = RxLeerraum.Replace(wert, " ").Trim(' ');
    // Input that is empty or only whitespace is never a valid token.
    if (zusammengefasst.Length == 0) return false;
    try
    {
      XmlConvert.VerifyNMTOKEN(zusammengefasst);
      return true;
    }
    catch (XmlException)
    {
      return false;
    }
  }
}
