/*
 * Evaluates a function or variable body statement by statement and returns one result sequence.
 * Each variable binding replaces the context, so it is visible to every later statement. The
 * values of sequence statements and of taken choice branches are joined in order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using Talrolor.ERechnung.Kern.XPath;

namespace Talrolor.ERechnung.Kern.Schematron;

/// <summary>
/// Anweisungen eines Funktions- oder Variablenrumpfs: Variablenbindung,
/// Sequenz und Wahl.
/// </summary>
internal static class Anweisungen
{
  public static Sequenz Werte(IReadOnlyList<Anweisung> anweisungen, Kontext k)
  {
    Sequenz? erste = null;
    List<Sequenz>? rest = null;
    foreach (Anweisung a in anweisungen)
    {
      Sequenz? w = null;
      switch (a)
      {
        case VariablenAnweisung v:
          k = v.Variable.Binde(k);
          break;
        case SequenzAnweisung s:
          w = Auswerter.Werte(s.Ausdruck, k);
          break;
        case WahlAnweisung wa:
          IReadOnlyList<Anweisung>? zweig = wa.Sonst;
          foreach (Zweig z in wa.Zweige)
          {
            if (Auswerter.Wahrheitswert(z.Test, k)) { zweig = z.Rumpf; break; }
          }
          // A choice whose tests are all false and that has no otherwise branch adds no value.
          if (zweig != null) w = Werte(zweig, k);
          break;
      }
      if (w == null) continue;
      // One value is returned as it is. Only a second value starts the list, and all its members
      // are then chained with SelectMany into one stream.
      if (erste == null && rest == null) erste = w;
      else
      {
        if (rest == null) { rest = new List<Sequenz> { erste! }; erste = null; }
        rest.Add(w);
      }
    }
    if (rest != null) return Sequenz.Strom(rest.SelectMany(t => t));
    return erste ?? Sequenz.Leer;
  }
}
