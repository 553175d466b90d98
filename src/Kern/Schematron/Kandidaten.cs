namespace Talrolor.ERechnung.Kern.Schematron;

/// <summary>
/// Ein Muster und die Indizes seiner Regeln, die der
/// <see cref="Musterindex"/> fuer einen Knoten nennt.
/// </summary>
internal sealed class Kandidaten
{
  public int Muster { get; }
  /// <summary>
  /// Indexes into the pattern's rule list, in the order they are tried; the first rule that matches
  /// wins.
  /// </summary>
  public int[] Regeln { get; }

  public Kandidaten(int muster, int[] regeln)
  {
    Muster = muster;
    Regeln = regeln;
  }
}
