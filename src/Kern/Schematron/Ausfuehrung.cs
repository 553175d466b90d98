/*
 * Runs a rule set over one document. The document node is visited first, then every further node
 * in depth-first document order, and each element's attributes right after the element itself. For
 * each visited node Musterindex supplies candidate patterns and rule indices, and within a pattern
 * the first rule whose context matches fires its checks. Messages are kept in one list per pattern
 * and concatenated in pattern order at the end, so output order follows the patterns and not the
 * document position.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using Talrolor.ERechnung.Kern.XPath;

namespace Talrolor.ERechnung.Kern.Schematron;

/// <summary>
/// Prueflauf und Meldungsaufbau: je Knoten und Muster feuert die erste
/// passende Regel unter den Kandidaten des <see cref="Musterindex"/>.
/// </summary>
internal static class Ausfuehrung
{
  public static IReadOnlyList<Meldung> Pruefe(Regelwerk regelwerk, XPathNavigator dokument)
  {
    // The walk runs on a clone moved to the root, so it always starts at the document node and
    // leaves the caller's navigator where it was.
    XPathNavigator start = dokument.Clone();
    start.MoveToRoot();
    return new Lauf(regelwerk, Knoten.Aus(start)).Fuehre();
  }

  private sealed class Lauf
  {
    private readonly Regelwerk rw;
    private readonly Musterindex index;
    private readonly Knoten wurzel;
    private readonly Kontext global;
    private readonly Musterabgleich abgleich;
    private readonly List<Meldung>[] meldungen;
    private readonly bool[] dokumentGefeuert;

    public Lauf(Regelwerk rw, Knoten wurzel)
    {
      this.rw = rw;
      this.wurzel = wurzel;
      index = rw.Index;
      global = rw.GlobalerKontext(wurzel);
      abgleich = new Musterabgleich(global);
      meldungen = new List<Meldung>[rw.Muster.Count];
      for (int i = 0; i < meldungen.Length; i++) meldungen[i] = new List<Meldung>();
      dokumentGefeuert = new bool[rw.Muster.Count];
    }

    public IReadOnlyList<Meldung> Fuehre()
    {
      // With Generator.Skeleton only elements are visited in the loop. Top-level non-element
      // children are the exception and are visited too, skipping patterns that already fired on
      // the root. Other generators visit every node.
      bool nurElemente = rw.Generator == Generator.Skeleton;
      XPathNavigator n = wurzel.Kopie();
      // "/" liegt, wie im Skeleton, vor der Urelementschleife.
      Besuche(n, dokumentGefeuert, null);
      if (n.MoveToFirstChild())
      {
        for (;;)
        {
          bool element = n.NodeType == XPathNodeType.Element;
          if (!nurElemente || element)
          {
            Besuche(n, null, null);
          }
          else if (IstOberste(n))
          {
            Besuche(n, null, dokumentGefeuert);
          }
          if (element)
          {
            XPathNavigator a = n.Clone();
            if (a.MoveToFirstAttribute())
              do { Besuche(a, null, null); }
              while (a.MoveToNextAttribute());
          }
          // Descend first. Otherwise take the next sibling, climbing up until one exists, and end
          // the walk once the climb reaches the document node.
          if (n.MoveToFirstChild()) continue;
          bool weiter;
          for (;;)
          {
            weiter = n.MoveToNext();
            if (weiter || !n.MoveToParent() || n.NodeType == XPathNodeType.Root) break;
          }
          if (!weiter) break;
        }
      }
      var alle = new List<Meldung>();
      foreach (List<Meldung> m in meldungen) alle.AddRange(m);
      return alle;
    }

    private static bool IstOberste(XPathNavigator n)
    {
      XPathNavigator k = n.Clone();
      return k.MoveToParent() && k.NodeType == XPathNodeType.Root;
    }

    private void Besuche(XPathNavigator n, bool[]? gefeuert, bool[]? auslassen)
    {
      Wache.Takt();
      Knoten? knoten = null;
      foreach (Kandidaten kand in index.Fuer(n))
      {
        int mi = kand.Muster;
        if (auslassen != null && auslassen[mi]) continue;
        IReadOnlyList<Regel> regeln = rw.Muster[mi].Regeln;
        foreach (int ri in kand.Regeln)
        {
          // The Knoten wrapper is built at most once per visit, and only when a candidate rule is
          // actually tested.
          knoten ??= wurzel.Nachbar(n.Clone());
          bool passt;
          try
          {
            passt = abgleich.Passt(regeln[ri].Kontext, knoten);
          }
          catch (DynamischerFehler f)
          {
            throw new Verarbeitungsfehler(rw.Datei, regeln[ri].KontextText, null, f);
          }
          if (!passt) continue;
          Feuere(rw.Muster[mi], regeln[ri], knoten, meldungen[mi]);
          // Only the first matching rule of a pattern fires. On the root visit, gefeuert also
          // records the pattern, so later top-level visits can skip it.
          if (gefeuert == null) break;
          gefeuert[mi] = true;
          break;
        }
      }
    }

    private void Feuere(Muster muster, Regel regel, Knoten knoten, List<Meldung> aus)
    {
      // Rule variables are bound in order on top of the global context, with the visited node as
      // the context item.
      Kontext k = Variable.BindeAlle(regel.Variablen, global.MitElement(knoten));
      string? fundstelle = null;
      foreach (Pruefung p in regel.Pruefungen)
      {
        Wache.Takt();
        try
        {
          // An assert yields a message when its test is false and a report when it is true.
          // Comparing the test result with IstReport covers both cases.
          if (Auswerter.Wahrheitswert(p.Test, k) != p.IstReport) continue;
          var sb = new System.Text.StringBuilder();
          foreach (TextTeil t in p.Text) sb.Append(t.Werte(k));
          // The location path is computed only once a check fires, at most once per firing rule,
          // and shared by all its messages.
          fundstelle ??= EigeneFunktionen.SchXsltFundstelle(knoten);
          aus.Add(new Meldung(
            p.Id ?? "", p.Flag, p.Rolle, sb.ToString(),
            Fundstelle.Von(p.Fundstelle, knoten),
            p.IstReport,
            muster.Id, muster.Name, regel.KontextText, p.TestText, fundstelle));
        }
        catch (DynamischerFehler f)
        {
          throw new Verarbeitungsfehler(rw.Datei, regel.KontextText, p.Id, f);
        }
      }
    }
  }
}
