using System.Runtime.CompilerServices;

namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>
    /// Statische Abschätzung, ob ein Ausdruck höchstens ein Item liefert. Sie ist vorsichtig: false
    /// heißt nur „nicht sicher“. Das Ergebnis wird je Ausdruck gemerkt.
    /// </summary>
    internal static class Kardinalitaet
    {
        private static readonly ConditionalWeakTable<Ast, object> Gemerkt = new ConditionalWeakTable<Ast, object>();

        public static bool HoechstensEins(Ast ausdruck, Umgebung umgebung)
        {
            if (Gemerkt.TryGetValue(ausdruck, out object alt)) return (bool)alt;
            bool e = Bestimme(ausdruck, umgebung);
            Gemerkt.GetValue(ausdruck, _ => e);
            return e;
        }

        private static bool Bestimme(Ast ausdruck, Umgebung u)
        {
            switch (ausdruck)
            {
                case Literal _:
                case KontextElement _:
                case Wurzel _:
                case Unaer _:
                case VergleichsAusdruck _:
                case Quantor _:
                case InstanceOf _:
                case Cast _:
                case Castable _:
                    return true;
                case VariablenRef v:
                    return u.EinzelneVariable != null && u.EinzelneVariable(v);
                case Binaer b:
                    // Logik und Arithmetik ergeben ein Atom oder nichts; Mengen und Bereiche mehr.
                    return b.Operator != BinaerOp.Union && b.Operator != BinaerOp.Intersect &&
                           b.Operator != BinaerOp.Except && b.Operator != BinaerOp.To;
                case Funktionsaufruf f:
                {
                    var t = u.Funktionen.Finde(f.Name, f.Argumente.Count)?.Ergebnis;
                    return t != null && (t.Leer || t.Haeufigkeit == Haeufigkeit.GenauEins ||
                                         t.Haeufigkeit == Haeufigkeit.Optional || t.Haeufigkeit == Haeufigkeit.Null);
                }
                case SequenzAusdruck s:
                    return s.Glieder.Count == 0 || s.Glieder.Count == 1 && HoechstensEins(s.Glieder[0], u);
                case Wenn w:
                    return HoechstensEins(w.Dann, u) && HoechstensEins(w.Sonst, u);
                case Treat t:
                    return HoechstensEins(t.Operand, u);
                case Filter f:
                    return HoechstensEins(f.Primaer, u);
                case Schritt s:
                    // self und parent liefern je Kontextknoten höchstens einen Knoten, ein
                    // Attribut mit festem Namen ebenso.
                    return s.Achse == Axis.Self || s.Achse == Axis.Parent ||
                           s.Achse == Axis.Attribute && s.Knotentest is Namenstest n && n.Lokal != null && n.Namensraum != null;
                case Pfad p:
                    // Liefert jeder Schritt je Eingabeknoten höchstens einen, gilt das für den Pfad.
                    foreach (var schritt in p.Schritte)
                        if (!HoechstensEins(schritt, u)) return false;
                    return true;
                default:
                    return false;
            }
        }
    }
}
