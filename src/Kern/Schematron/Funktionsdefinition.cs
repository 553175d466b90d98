using System.Collections.Generic;
using Talrolor.ERechnung.Kern.XPath;

namespace Talrolor.ERechnung.Kern.Schematron;

/// <summary>
/// Eigene Funktion aus einem <c>xsl:function</c>-Block. Bei Funktionen mit
/// C#-Nachbau fehlt der <see cref="Rumpf"/>; <see cref="Zeile"/> ist die
/// Quelltextzeile der Definition.
/// </summary>
internal sealed class Funktionsdefinition
{
  public string Anzeige { get; }
  public IReadOnlyList<Variable> Parameter { get; }
  /// <summary>
  /// Null for native functions, which are called directly instead of being evaluated from a body.
  /// </summary>
  public IReadOnlyList<Anweisung>? Rumpf { get; }
  public Funktion Funktion { get; }
  /// <summary>
  /// Source line used to place errors that refer to the definition.
  /// </summary>
  public int Zeile { get; }

  public Funktionsdefinition(
    string anzeige, IReadOnlyList<Variable> parameter,
    IReadOnlyList<Anweisung>? rumpf, Funktion funktion, int zeile)
  {
    Anzeige = anzeige;
    Parameter = parameter;
    Rumpf = rumpf;
    Funktion = funktion;
    Zeile = zeile;
  }
}
