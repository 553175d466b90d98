using System.Text;
using Talrolor.ERechnung.Kern.XPath;

namespace Talrolor.ERechnung.Kern.Schematron
{
  /// <summary>Ein Stück einer sch:name/sch:value-of-Ausgabe: fester Text oder ein Ausdruck, dessen Werte mit je einem Trenner verbunden werden.</summary>
  internal sealed class TextTeil
  {
    private TextTeil(string literal, string ausdruckText, Ast ausdruck, string trenner, int zeile)
    {
      Literal = literal;
      AusdruckText = ausdruckText;
      Ausdruck = ausdruck;
      Trenner = trenner;
      Zeile = zeile;
    }

    /// <summary>Fester Text; null bei einem Ausdruck.</summary>
    public string Literal { get; }

    /// <summary>Der Ausdruckstext.</summary>
    public string AusdruckText { get; }

    /// <summary>Der Ausdruck; null bei festem Text.</summary>
    public Ast Ausdruck { get; }

    /// <summary>Der Trenner zwischen den Werten.</summary>
    public string Trenner { get; }

    /// <summary>Die Zeile in der Datei.</summary>
    public int Zeile { get; }

    /// <summary>
    /// A literal never uses its separator; the blank only fills the field.
    /// </summary>
    public static TextTeil AusLiteral(string text) => new TextTeil(text, null, null, " ", 0);

    public static TextTeil AusAusdruck(string text, Ast ausdruck, string trenner, int zeile)
      => new TextTeil(null, text, ausdruck, trenner, zeile);

    /// <summary>Die Werte; leere Text-Knoten werden übergangen, aufeinanderfolgende Text-Knoten ohne Trenner verbunden.</summary>
    public string Werte(Kontext k)
    {
      if (Literal != null)
        return Literal;
      var b = new StringBuilder();
      var erster = true;
      var letzterKnotenText = false;
      foreach (var item in Auswerter.Werte(Ausdruck, k))
      {
        // Text nodes that follow one another are joined without a separator. For example, with the
        // separator " ", the text nodes "a" and "b" followed by the atom 3 give "ab 3".
        var knotenText = item is Knoten tk && tk.IstText;
        var teil = Umwandlung.Zeichenkette(item);
        // Empty text nodes are skipped entirely, so they neither start an output nor place a
        // separator.
        if (knotenText && teil.Length == 0)
          continue;
        if (!erster && !(knotenText && letzterKnotenText))
          b.Append(Trenner);
        b.Append(teil);
        erster = false;
        letzterKnotenText = knotenText;
      }
      return b.ToString();
    }

    public override string ToString() => Literal ?? "{" + AusdruckText + "}";
  }
}
