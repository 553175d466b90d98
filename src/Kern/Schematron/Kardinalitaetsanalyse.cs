/*
 * Resolves variable references and collects expressions for a Schematron/XSLT-style rule set, then
 * checks function calls, detects cycles among global variables and computes which variables hold
 * at most one item. The constructor registers and visits the globals, and Regel and Funktion visit
 * rules and function bodies, each keeping a linked scope chain (Bereich). Every top-level
 * expression is stored in ausdruecke, and every resolved reference is stored in referenzen.
 * PruefeFunktionen, PruefeZyklen and Berechne read those collections, so they only see what was
 * visited before them. Meldung holds one finished result of a check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Kern.XPath;

namespace Talrolor.ERechnung.Kern.Schematron
{
    internal sealed class Kardinalitaetsanalyse
    {
        /// <summary>
        /// Used only for its file name, which prefixes every error text built by Fehler.
        /// </summary>
        private readonly string datei;
        private readonly Dictionary<XmlQualifiedName, Variable> globale = new();
        /// <summary>
        /// Maps each reference node to its binding: a global, a rule or body variable, a parameter,
        /// or the Laufvariable sentinel for for/quantifier bindings.
        /// </summary>
        private readonly Dictionary<VariablenRef, Variable> referenzen = new();
        /// <summary>
        /// Memo for Einzeln; an entry set to false while it is being computed also stops recursion
        /// on cyclic references.
        /// </summary>
        private readonly Dictionary<Variable, bool> einzeln = new();
        /// <summary>
        /// Every top-level expression visited, with its source text and line; PruefeFunktionen and
        /// Berechne walk this list afterwards.
        /// </summary>
        private readonly List<(Ast Ast, Ort Ort)> ausdruecke = new();

        public Kardinalitaetsanalyse(string datei, IReadOnlyList<Variable> globaleVariablen)
        {
            this.datei = datei;
            // All names are registered before any expression is visited, so a global may refer to
            // another global declared later in the list.
            foreach (var v in globaleVariablen)
            {
                if (globale.ContainsKey(v.Name))
                    throw Fehler(v.Zeile, $"globale Variable ${XPathNamen.Text(v.Name)} doppelt (XTSE0630)");
                globale[v.Name] = v;
            }
            foreach (var v in globaleVariablen)
                Variable(v, null);
        }

        /// <summary>
        /// Error text keeps only the file name, not the directory, e.g. "regeln.sch, Zeile 12: …".
        /// </summary>
        private Ladefehler Fehler(int zeile, string text)
            => new($"{Path.GetFileName(datei)}, Zeile {zeile}: {text}");

        /// <summary>
        /// Visits the select expression, the expressions inside text content and the statement
        /// body, all in the caller's scope; the variable itself is not yet in scope here.
        /// </summary>
        private void Variable(Variable v, Bereich? b)
        {
            if (v.Ausdruck != null) Besuche(v.Ausdruck, b, new Ort(v.AusdruckText, v.Zeile));
            if (v.Inhalt != null) foreach (var t in v.Inhalt) if (t.Ausdruck != null)
                Besuche(t.Ausdruck, b, new Ort(t.AusdruckText, t.Zeile));
            if (v.Rumpf != null) Rumpf(v.Rumpf, b);
        }

        public void Regel(Regel r)
        {
            // The context is resolved with no local scope, so only globals are visible in it.
            Besuche(r.Kontext, null, new Ort(r.KontextText, r.Zeile));
            Bereich? b = null;
            foreach (var v in r.Variablen)
            {
                // Each rule variable sees only the variables declared before it, because it is
                // visited before its own scope entry is added.
                Variable(v, b);
                b = new Bereich(v.Name, v, b);
            }
            foreach (var p in r.Pruefungen)
            {
                // Location text gets the assertion id in parentheses when one exists, so errors
                // name the failing test.
                Besuche(p.Test, b, new Ort($"{p.TestText}{(p.Id != null ? $" ({p.Id})" : "")}", p.Zeile));
                foreach (var t in p.Text) if (t.Ausdruck != null) Besuche(t.Ausdruck, b, new Ort(t.AusdruckText, t.Zeile));
            }
        }

        public void Funktion(Funktionsdefinition f)
        {
            // Functions without a body have nothing to resolve.
            if (f.Rumpf == null) return;
            Bereich? b = null;
            // Parameters are chained in order, so the last one is innermost; lookup starts there,
            // so with a repeated name the later parameter wins.
            foreach (var p in f.Parameter) b = new Bereich(p.Name, p, b);
            Rumpf(f.Rumpf, b);
        }

        private void Rumpf(IReadOnlyList<Anweisung> anweisungen, Bereich? b)
        {
            foreach (var a in anweisungen)
                switch (a)
                {
                    case VariablenAnweisung v:
                        Variable(v.Variable, b);
                        // A declared variable is visible only to the statements after it in the
                        // same list.
                        b = new Bereich(v.Variable.Name, v.Variable, b);
                        break;
                    case SequenzAnweisung s:
                        Besuche(s.Ausdruck, b, new Ort(s.Text, s.Zeile));
                        break;
                    case WahlAnweisung w:
                        foreach (var z in w.Zweige)
                        {
                            Besuche(z.Test, b, new Ort(z.TestText, w.Zeile));
                            // Branch bodies receive the current chain by value, so variables
                            // declared inside a branch do not leak into later branches or
                            // statements.
                            Rumpf(z.Rumpf, b);
                        }
                        if (w.Sonst != null) Rumpf(w.Sonst, b);
                        break;
                }
        }

        private void Besuche(Ast a, Bereich? b, Ort ort)
        {
            ausdruecke.Add((a, ort));
            Gehe(a, b, ort);
        }

        private void Gehe(Ast a, Bereich? b, Ort ort)
        {
            switch (a)
            {
                case VariablenRef r:
                {
                    Variable? ziel = null;
                    // Walks outward from the innermost entry and stops at the first name match, so
                    // inner bindings shadow outer ones and globals.
                    for (var c = b; c != null && ziel == null; c = c.Aussen)
                        if (c.Name == r.Name) ziel = c.Variable ?? Laufvariable;
                    if (ziel == null && !globale.TryGetValue(r.Name, out ziel))
                        throw Fehler(ort.Zeile, $"Variable ${XPathNamen.Text(r.Name)} ist nicht definiert (XPST0008) in „{ort.Text}“");
                    referenzen[r] = ziel;
                    break;
                }
                case For f:
                    Bindungen(f.Bindungen, f.Rueckgabe, b, ort);
                    break;
                case Quantor q:
                    Bindungen(q.Bindungen, q.Bedingung, b, ort);
                    break;
                default:
                    foreach (var k in a.Kinder) Gehe(k, b, ort);
                    break;
            }
        }

        private void Bindungen(IReadOnlyList<Bindung> bindungen, Ast rumpf, Bereich? b, Ort ort)
        {
            foreach (var g in bindungen)
            {
                // Each range expression sees earlier bindings of the same clause but not its own
                // variable; the body sees all of them.
                Gehe(g.Bereich, b, ort);
                b = new Bereich(g.Variable, null, b);
            }
            Gehe(rumpf, b, ort);
        }

        /// <summary>
        /// Call after all rules and functions have been visited; a call matches only if name and
        /// argument count both fit.
        /// </summary>
        public void PruefeFunktionen(IFunktionen funktionen)
        {
            foreach (var (ast, ort) in ausdruecke)
                foreach (var n in ast.Nachfahren())
                    if (n is Funktionsaufruf a && funktionen.Finde(a.Name, a.Argumente.Count) == null)
                        throw Fehler(ort.Zeile, $"unbekannte Funktion {XPathNamen.Text(a.Name)}#{a.Argumente.Count} (XPST0017) in „{ort.Text}“");
        }

        public void PruefeZyklen(IReadOnlyList<Variable> globaleListe, IReadOnlyList<Funktionsdefinition> funktionen)
        {
            // Formats a node of the cycle path as "$name" for a variable or "name()" for a
            // function.
            string Anzeige(object o) => o is Variable v ? $"${XPathNamen.Text(v.Name)}" : $"{((Funktionsdefinition)o).Anzeige}()";
            var nachName = new Dictionary<string, Funktionsdefinition>();
            foreach (var f in funktionen)
                if (f.Rumpf != null) nachName[$"{{{f.Funktion.Name.Namespace}}}{f.Funktion.Name.Name}#{f.Parameter.Count}"] = f;

            var globaleMenge = new HashSet<Variable>(globaleListe);

            IEnumerable<object> Nachbarn(object o)
            {
                var asts = new List<Ast>();
                if (o is Variable v) Asts(v, asts); else Asts(((Funktionsdefinition)o).Rumpf, asts);
                foreach (var a in asts)
                    foreach (var n in a.Nachfahren())
                    {
                        // Only references that resolved to globals form edges, so locals,
                        // parameters and range variables never take part in a cycle.
                        if (n is VariablenRef r && referenzen.TryGetValue(r, out var ziel) && ziel != null && globaleMenge.Contains(ziel))
                            yield return ziel;
                        else if (n is Funktionsaufruf f && nachName.TryGetValue($"{{{f.Name.Namespace}}}{f.Name.Name}#{f.Argumente.Count}", out var ziel2))
                            yield return ziel2;
                    }
            }

            // Breadth-first search from each global; vorgaenger doubles as the visited set, and
            // the start is never in it, so getting back to the start is caught below.
            foreach (var v in globaleListe)
            {
                var vorgaenger = new Dictionary<object, object>();
                var queue = new Queue<object>();
                queue.Enqueue(v);
                while (queue.Count > 0)
                {
                    var k = queue.Dequeue();
                    foreach (var n in Nachbarn(k))
                    {
                        if (ReferenceEquals(n, v))
                        {
                            var pfad = new List<string>();
                            var x = k;
                            // Traces back from k to the start; for $a → f() → $a, k is f, giving
                            // ["f()", "$a"], which is reversed and closed to "$a → f() → $a"; a
                            // self-reference gives "$a → $a".
                            while (!ReferenceEquals(x, v)) { pfad.Add(Anzeige(x)); x = vorgaenger[x]; }
                            pfad.Add(Anzeige(v));
                            pfad.Reverse();
                            pfad.Add(Anzeige(v));
                            throw Fehler(v.Zeile, $"Zyklus zwischen globalen Variablen (XTDE0640): {string.Join(" → ", pfad)}");
                        }
                        if (!vorgaenger.ContainsKey(n)) { vorgaenger[n] = k; queue.Enqueue(n); }
                    }
                }
            }
        }

        private static void Asts(Variable v, List<Ast> aus)
        {
            if (v.Ausdruck != null) aus.Add(v.Ausdruck);
            if (v.Inhalt != null) foreach (var t in v.Inhalt) if (t.Ausdruck != null) aus.Add(t.Ausdruck);
            if (v.Rumpf != null) Asts(v.Rumpf, aus);
        }

        private static void Asts(IReadOnlyList<Anweisung> rumpf, List<Ast> aus)
        {
            foreach (var a in rumpf)
                switch (a)
                {
                    case VariablenAnweisung v: Asts(v.Variable, aus); break;
                    case SequenzAnweisung s: aus.Add(s.Ausdruck); break;
                    case WahlAnweisung w:
                        foreach (var z in w.Zweige) { aus.Add(z.Test); Asts(z.Rumpf, aus); }
                        if (w.Sonst != null) Asts(w.Sonst, aus);
                        break;
                }
        }

        /// <summary>
        /// Sentinel binding for for/quantifier variables; Einzeln always treats it as a single
        /// item.
        /// </summary>
        private static readonly Variable Laufvariable = new(new XmlQualifiedName("lauf"), false, null, null, null, null, null, null, 0);

        /// <summary>
        /// Needs referenzen filled; first fixes the at-most-one result of every referenced
        /// variable, then runs the check over every recorded expression.
        /// </summary>
        public void Berechne(Umgebung umgebung)
        {
            foreach (var v in referenzen.Values) Einzeln(v, umgebung);
            foreach (var (a, _) in ausdruecke) Kardinalitaet.HoechstensEins(a, umgebung);
        }

        /// <summary>
        /// False for references never resolved or variables not yet computed, so Berechne should
        /// run before this query.
        /// </summary>
        public bool Einzeln(VariablenRef r)
            => referenzen.TryGetValue(r, out var v) && (ReferenceEquals(v, Laufvariable) || einzeln.TryGetValue(v!, out var e) && e);

        private bool Einzeln(Variable v, Umgebung u)
        {
            if (ReferenceEquals(v, Laufvariable)) return true;
            if (einzeln.TryGetValue(v, out var alt)) return alt;
            // Placeholder before recursing: a variable reached again through its own references
            // counts as not single.
            einzeln[v] = false;
            bool e;
            if (v.Typ != null)
                e = v.Typ.Leer || v.Typ.Haeufigkeit == Haeufigkeit.Null || v.Typ.Haeufigkeit == Haeufigkeit.Optional;
            else if (v.IstParameter)
                e = false;
            else if (v.Ausdruck != null)
            {
                // Komplexerer Ausdruck — seine Variablenreferenzen zuerst durchgehen.
                foreach (var n in v.Ausdruck.Nachfahren())
                    if (n is VariablenRef r && referenzen.TryGetValue(r, out var ziel)) Einzeln(ziel, u);
                e = Kardinalitaet.HoechstensEins(v.Ausdruck, u);
            }
            else
                e = true;
            return einzeln[v] = e;
        }

        /// <summary>
        /// One entry in a singly linked scope chain, innermost first; Name is matched by lookup and
        /// Aussen leads outward.
        /// </summary>
        private sealed class Bereich
        {
            public readonly XmlQualifiedName? Name;
            public readonly Variable? Variable;
            public readonly Bereich? Aussen;

            public Bereich(XmlQualifiedName? name, Variable? variable, Bereich? aussen)
            {
                Name = name;
                Variable = variable;
                Aussen = aussen;
            }
        }

        /// <summary>
        /// Source text and line of a visited expression, used only in error messages.
        /// </summary>
        internal sealed class Ort
        {
            public readonly string Text;
            public readonly int Zeile;

            public Ort(string text, int zeile)
            {
                Text = text;
                Zeile = zeile;
            }
        }
    }

    /// <summary>
    /// One result of an assert or report, carrying pattern, rule context, test and node path for
    /// output.
    /// </summary>
    internal sealed class Meldung
    {
        public string Code { get; }
        public string Flag { get; }
        public string Rolle { get; }
        public string Text { get; }
        public string Fundstelle { get; }
        public string Knotenpfad { get; }
        public bool IstReport { get; }
        public string MusterId { get; }
        public string MusterName { get; }
        public string RegelKontext { get; }
        public string Test { get; }

        public Meldung(string code, string flag, string rolle, string text, string fundstelle, bool istReport, string musterId, string musterName, string regelKontext, string test, string knotenpfad)
        {
            Code = code;
            Flag = flag;
            Rolle = rolle;
            Text = text;
            Fundstelle = fundstelle;
            IstReport = istReport;
            MusterId = musterId;
            MusterName = musterName;
            RegelKontext = regelKontext;
            Test = test;
            Knotenpfad = knotenpfad;
        }

        /// <summary>
        /// e.g. "assert BR-01 [fatal] /Invoice: text", with surrounding whitespace trimmed from the
        /// text.
        /// </summary>
        public override string ToString() => $"{(IstReport ? "report" : "assert")} {Code} [{Flag}] {Fundstelle}: {Text.Trim()}";
    }
}
