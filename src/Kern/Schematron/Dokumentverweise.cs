/*
 * Collects the distinct string literals passed as the only argument to the standard document
 * function anywhere in a rule set. It can also preload them: each is resolved against the static
 * base URI and handed to the configured loader. A missing document, an invalid URI or a dynamic
 * error becomes a Ladefehler naming the rule-set file.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Talrolor.ERechnung.Kern.XPath;

namespace Talrolor.ERechnung.Kern.Schematron;

/// <summary>
/// Zeichenketten-Argumente der <c>document</c>-Aufrufe eines Regelwerks.
/// Sind Dokumentlader und statische Basis gesetzt, werden die Verweise vor
/// dem ersten Prueflauf geladen, fehlende oder ungueltige Verweise fallen
/// schon hier auf.
/// </summary>
internal static class Dokumentverweise
{
  public static IReadOnlyList<string> Literale(Regelwerk rw)
  {
    var gefunden = new List<string>();
    foreach (Ast wurzel in Ausdruecke(rw))
    {
      foreach (Ast n in wurzel.Nachfahren())
      {
        // Only calls named document in the standard function namespace with exactly one argument
        // count, and only when that argument is a string literal. Computed arguments are not
        // collected.
        if (n is not Funktionsaufruf f) continue;
        if (f.Name.Name != "document"
            || f.Name.Namespace != "http://www.w3.org/2005/xpath-functions"
            || f.Argumente.Count != 1) continue;
        if (f.Argumente[0] is not Literal l
            || l.Art != LiteralArt.Zeichenkette) continue;
        // Duplicates are dropped while the order of first occurrence is kept.
        if (!gefunden.Contains(l.Wert)) gefunden.Add(l.Wert);
      }
    }
    return gefunden;
  }

  public static void Lade(Regelwerk rw)
  {
    System.Func<string, Knoten?>? lader = rw.Umgebung.Dokumentlader;
    string? basis = rw.Umgebung.StatischeBasis;
    // Without a loader or a base URI nothing is preloaded and no error is raised here.
    if (lader == null || basis == null) return;
    foreach (string verweis in Literale(rw))
    {
      try
      {
        // A relative literal resolves against the base, while an absolute one replaces the base
        // entirely, following System.Uri resolution.
        var ziel = new System.Uri(new System.Uri(basis), verweis);
        if (lader(ziel.AbsoluteUri) == null)
        {
          throw new Ladefehler(
            Path.GetFileName(rw.Datei) + ": document('" + verweis + "') nicht verfügbar");
        }
      }
      catch (DynamischerFehler f)
      {
        throw new Ladefehler(Path.GetFileName(rw.Datei) + ": " + f.Message);
      }
      catch (System.UriFormatException)
      {
        throw new Ladefehler(
          Path.GetFileName(rw.Datei) + ": document('" + verweis + "') ist keine gültige URI");
      }
    }
  }

  /// <summary>
  /// Yields global variables first. Then, for each pattern and rule, it yields the rule context,
  /// the rule variables, and each check's test and text expressions. Nachfahren on each yielded
  /// root reaches calls nested inside them.
  /// </summary>
  private static IEnumerable<Ast> Ausdruecke(Regelwerk rw)
  {
    foreach (Variable v in rw.Globale)
      foreach (Ast a in AusVariable(v)) yield return a;
    foreach (Muster muster in rw.Muster)
      foreach (Regel regel in muster.Regeln)
      {
        yield return regel.Kontext;
        foreach (Variable v in regel.Variablen)
          foreach (Ast a in AusVariable(v)) yield return a;
        foreach (Pruefung pruefung in regel.Pruefungen)
        {
          yield return pruefung.Test;
          foreach (TextTeil t in pruefung.Text)
            if (t.Ausdruck != null) yield return t.Ausdruck;
        }
      }
  }

  private static IEnumerable<Ast> AusVariable(Variable v)
  {
    if (v.Ausdruck != null) yield return v.Ausdruck;
    if (v.Inhalt != null)
      foreach (TextTeil t in v.Inhalt)
        if (t.Ausdruck != null) yield return t.Ausdruck;
    if (v.Rumpf != null)
      foreach (Ast a in AusRumpf(v.Rumpf)) yield return a;
  }

  /// <summary>
  /// Recurses into every choice branch, including its test, and into nested variable bodies through
  /// AusVariable.
  /// </summary>
  private static IEnumerable<Ast> AusRumpf(IReadOnlyList<Anweisung> rumpf)
  {
    foreach (Anweisung anweisung in rumpf)
    {
      switch (anweisung)
      {
        case VariablenAnweisung va:
          foreach (Ast a in AusVariable(va.Variable)) yield return a;
          break;
        case SequenzAnweisung sa:
          yield return sa.Ausdruck;
          break;
        case WahlAnweisung wa:
          foreach (Zweig zweig in wa.Zweige)
          {
            yield return zweig.Test;
            foreach (Ast a in AusRumpf(zweig.Rumpf)) yield return a;
          }
          if (wa.Sonst != null)
            foreach (Ast a in AusRumpf(wa.Sonst)) yield return a;
          break;
      }
    }
  }
}
