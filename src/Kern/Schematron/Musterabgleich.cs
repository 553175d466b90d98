using Talrolor.ERechnung.Kern.XPath;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.XPath;

namespace Talrolor.ERechnung.Kern.Schematron
{
    /// <summary>Prüft, ob ein Muster auf einen Knoten <em>passt</em> (XSLT-Mustersemantik).</summary>
    /// <remarks>
    /// Der Musterbaum wird von rechts nach links gegen die Elternkette abgeglichen, Pfade rückwärts,
    /// `union` an der Wurzel aufgefächert. Verankerte Teilausdrücke (absolute Pfade, Variablen,
    /// Funktionsaufrufe) werden vorwärts vom Wurzelknoten aus ausgewertet.
    /// </remarks>
    internal sealed class Musterabgleich
    {
        private readonly Kontext global;
        private readonly Dictionary<Ast, HashSet<Knoten>> verankert = new Dictionary<Ast, HashSet<Knoten>>();

        public Musterabgleich(Kontext global) => this.global = global;

        /// <summary>
        /// Errors with code SXLM0001 or an "IC-" prefix are passed on to the caller. Every other
        /// dynamic error only means that the pattern does not match.
        /// </summary>
        internal static bool IstEigeneGrenze(DynamischerFehler e) => e.Code == "SXLM0001" || e.Code.StartsWith("IC-", StringComparison.Ordinal);

        /// <summary>Passt <paramref name="n"/> auf die Musterdarstellung?</summary>
        public bool Passt(Ast muster, Knoten n)
        {
            // The entry point uses the always-true continuation, so nothing further is required
            // above the topmost matched step.
            try { return Passt(muster, n, global.MitElement(n), Immer); }
            catch (DynamischerFehler e) when (!IstEigeneGrenze(e)) { return false; }
        }

        /// <summary>
        /// Kernrekursion: prüft, ob <c>p</c> auf den bereits gewählten Knoten <c>n</c> passt, und bettet
        /// das <c>weiter</c> genannte Fortsetzungsprädikat darunter ein (Aufwärtsauswertung).
        /// </summary>
        private bool Passt(Ast p, Knoten n, Kontext k, Func<Knoten, bool> weiter)
        {
            switch (p)
            {
                // A union matches if either branch matches. The right branch is only tried when
                // the left one fails.
                case Binaer { Operator: BinaerOp.Union } u:
                    return Passt(u.Links, n, k, weiter) || Passt(u.Rechts, n, k, weiter);
                // Paths are matched backwards, starting at the last step (index Count - 1).
                case Pfad pf: return PasstPfad(pf, pf.Schritte.Count - 1, n, k, weiter);
                case Schritt s: return PasstSchritt(s, n, k, weiter);
                case KontextElement: return weiter(n);
                // A root pattern matches only the document node. It passes null upward because
                // nothing lies above the root.
                case Wurzel: return n.Art == XPathNodeType.Root ? weiter(null) : false;
                // Unanchored filters, and anchored ones without positional predicates, are matched
                // by structure, with their predicates checked at the node itself. Anchored filters
                // with positional predicates fall through to forward evaluation.
                case Filter f when !Von(f).Verankert || Von(f).OhnePosition:
                    return Passt(f.Primaer, n, k, weiter) && Praedikate(f.Praedikate, n, k);
                // Any other form is evaluated forward from the root. The null passed on tells the
                // caller that the anchor has consumed the rest of the pattern.
                default: return Verankert(p, n, k) && weiter(null);
            }
        }

        private bool PasstPfad(Pfad pfad, int i, Knoten n, Kontext k, Func<Knoten, bool> weiter)
        {
            // When all steps are used up, an absolute path also requires the current node to be
            // the document node. A relative path hands the node to the continuation.
            if (i < 0) return pfad.Absolut ? n.Art == XPathNodeType.Root && weiter(null) : weiter(n);
            var schritt = pfad.Schritte[i];
            if (Auswerter.IstNachfahrenSchritt(schritt))
            {
                // `//x` am Pfadanfang: passt, sobald der Baum an einem Dokumentknoten hängt.
                if (i == 0 && pfad.Absolut) return n.Wurzel().Art == XPathNodeType.Root && weiter(null);
                // A descendant step may skip any number of ancestors, so each ancestor, starting
                // with n itself, is tried as the place where the preceding step ends.
                for (Knoten vor = n; vor != null; vor = vor.Eltern())
                    if (PasstPfad(pfad, i - 1, vor, k, weiter)) return true;
                return false;
            }
            // A null from the step means an anchored part already covered everything to its left,
            // so the remaining steps are skipped.
            return Passt(schritt, n, k, v => v != null ? PasstPfad(pfad, i - 1, v, k, weiter) : weiter(null));
        }

        /// <summary>
        /// Passt der Schritt auf den gewählten Knoten? Achsen- und Knotentestdeckung wie
        /// <see cref="Auswerter"/>. Prädikate ohne Positionsbezug werden direkt am Knoten geprüft,
        /// sonst stellt <see cref="Ergibt"/> sicher, dass <c>n</c> unter den Werten des Schritts
        /// vom Kandidatenkontext aus liegt.
        /// </summary>
        private bool PasstSchritt(Schritt s, Knoten n, Kontext k, Func<Knoten, bool> weiter)
        {
            // The attribute and namespace axes select only nodes of their own kind. Child and
            // descendant never select attributes, namespaces or the document node.
            if (s.Achse == Axis.Attribute ? n.Art != XPathNodeType.Attribute
                : s.Achse == Axis.Namespace ? n.Art != XPathNodeType.Namespace
                : (s.Achse == Axis.Child || s.Achse == Axis.Descendant)
                    && (n.Art == XPathNodeType.Attribute || n.Art == XPathNodeType.Namespace || n.Art == XPathNodeType.Root))
                return false;
            if (!Auswerter.Passt(n.Navigator, s.Knotentest, Auswerter.Hauptart(s.Achse))) return false;
            bool mitPosition = !Von(s).OhnePosition;
            if (!mitPosition && !Praedikate(s.Praedikate, n, k)) return false;

            switch (s.Achse)
            {
                case Axis.Self: return (!mitPosition || Ergibt(s, n, n, k)) && weiter(n);
                case Axis.Child:
                case Axis.Attribute:
                case Axis.Namespace:
                    // For child, attribute and namespace steps the parent is the only possible
                    // context. A node without a parent cannot match.
                    if (n.Eltern() is Knoten v && (!mitPosition || Ergibt(s, v, n, k))) return weiter(v);
                    return false;
                default:
                    // For descendant the search starts at the parent, because the context node
                    // itself is excluded. For descendant-or-self it starts at n.
                    for (var vor = s.Achse == Axis.Descendant ? n.Eltern() : n; vor != null; vor = vor.Eltern())
                        if ((!mitPosition || Ergibt(s, vor, n, k)) && weiter(vor)) return true;
                    return false;
            }
        }

        private static bool Praedikate(IReadOnlyList<Ast> praedikate, Knoten n, Kontext k)
        {
            if (praedikate.Count == 0) return true;
            // Predicates run with n as focus, position 1 and size 1, so their result must not
            // depend on position.
            var fokus = k.MitFokus(n, 1, 1);
            foreach (var p in praedikate) if (!Auswerter.Wahrheitswert(p, fokus)) return false;
            return true;
        }

        /// <summary>Liegt <paramref name="n"/> — mit Fokus auf <paramref name="kontext"/> — in der Werteliste des Schritts?</summary>
        private static bool Ergibt(Schritt s, Knoten kontext, Knoten n, Kontext k)
        {
            // The step is evaluated forward again from the candidate context. The cost grows with
            // the size of that step's result.
            foreach (var v in Auswerter.Werte(s, k.MitFokus(kontext, 1, 1)))
                if (v is Knoten x && x.Equals(n)) return true;
            return false;
        }

        /// <summary>
        /// Verankerte Form: passt, wenn <paramref name="n"/> in der vom Wurzelknoten aus ausgewerteten
        /// Knotenmenge liegt. Ohne <c>current()</c> wird die Menge je Ausdruck zwischengespeichert.
        /// </summary>
        private bool Verankert(Ast p, Knoten n, Kontext k)
        {
            var wurzel = n.Wurzel();
            // With current() the result depends on the node being matched, so it is not cached.
            if (Von(p).Current)
                return Auswerter.Werte(p, k.MitFokus(wurzel, 1, 1)).Any(x => x is Knoten y && y.Equals(n));
            if (!verankert.TryGetValue(p, out var menge))
            {
                // The cache is keyed by the Ast instance. A failed evaluation is stored as null,
                // so it is not retried and never matches afterwards.
                try { menge = new HashSet<Knoten>(Auswerter.WerteVollstaendig(p, global.MitElement(wurzel)).OfType<Knoten>()); }
                catch (DynamischerFehler e) when (!IstEigeneGrenze(e)) { menge = null; }
                verankert[p] = menge;
            }
            return menge != null && menge.Contains(n);
        }

        private sealed class Merkmale
        {
            public readonly bool Verankert, Current, OhnePosition;
            public Merkmale(Ast p)
            {
                Verankert = Musterabgleich.IstVerankert(p);
                // Only a current() call with zero arguments, anywhere in the expression, is
                // counted.
                Current = p.Nachfahren().Any(a => a is Funktionsaufruf f && f.Name.Name == "current" && f.Argumente.Count == 0);
                var praedikate = p is Schritt s ? s.Praedikate : p is Filter f ? f.Praedikate : Array.Empty<Ast>();
                OhnePosition = praedikate.All(Auswerter.OhnePosition);
            }
        }
        private static readonly Func<Knoten, bool> Immer = _ => true;
        /// <summary>
        /// Features are computed once per Ast instance and released together with it.
        /// </summary>
        private static readonly ConditionalWeakTable<Ast, Merkmale> MerkmalTabelle = new ConditionalWeakTable<Ast, Merkmale>();
        private static Merkmale Von(Ast ast) => MerkmalTabelle.GetValue(ast, a => new Merkmale(a));

        // ------------------------------------------------------------------ Ladeprüfung

        /// <summary>
        /// Ist diese Darstellung <em>für sich genommen</em> verankert, d.h. beginnt sie an der Wurzel,
        /// an einer Variablen oder an einem Funktionsaufruf statt am Kontextknoten?
        /// </summary>
        internal static bool IstVerankert(Ast p)
        {
            switch (p)
            {
                // A path is anchored if it is absolute or if its first step is anchored.
                case Pfad pf: return pf.Absolut || IstVerankert(pf.Schritte[0]);
                case Wurzel: case VariablenRef: case Funktionsaufruf: return true;
                // A binary expression is anchored only if both of its operands are.
                case Binaer b: return IstVerankert(b.Links) && IstVerankert(b.Rechts);
                case Filter f: return IstVerankert(f.Primaer);
                default: return false;
            }
        }

        /// <summary>
        /// Prüft die <em>Strukturform</em> eines Kontextmusters beim Laden: abgelehnt werden
        /// <c>intersect</c>/<c>except</c>, verankerte Teile mitten im Pfad, Positionsprädikate auf
        /// nicht verankerten Filtern, nicht unterstützte Achsen, <c>document-node()</c> als Schritt
        /// sowie unbekannte, nicht verankerte Ausdrücke.
        /// </summary>
        internal static void PruefeForm(Ast p, string datei, Regel regel)
        {
            // The message gives the file name without its directory, the rule line and the context
            // text.
            void Fehler(string grund) => throw new Ladefehler($"{Path.GetFileName(datei)}, Zeile {regel.Zeile}: Kontextmuster „{regel.KontextText}“ wird nicht unterstützt ({grund})");
            switch (p)
            {
                case Binaer { Operator: BinaerOp.Intersect or BinaerOp.Except } b:
                    Fehler(b.Operator == BinaerOp.Intersect ? "intersect" : "except"); break;
                case Binaer { Operator: BinaerOp.Union } b:
                    PruefeForm(b.Links, datei, regel); PruefeForm(b.Rechts, datei, regel); break;
                case Pfad pf:
                    for (int i = 0; i < pf.Schritte.Count; i++)
                    {
                        var s = pf.Schritte[i];
                        // An anchored part after the first step would restart at the root, and the
                        // backward match cannot express that.
                        if (i > 0 && !(s is Schritt) && IstVerankert(s))
                            Fehler("verankerter Teil mitten im Pfad: " + s);
                        // Steps recognised as descendant steps are not checked individually.
                        if (!(s is Schritt schritt && Auswerter.IstNachfahrenSchritt(schritt))) PruefeForm(s, datei, regel);
                    }
                    break;
                case Filter f:
                    // Positional predicates need anchored forward evaluation, so they are rejected
                    // on unanchored filters.
                    if (!IstVerankert(f) && !f.Praedikate.All(Auswerter.OhnePosition)) Fehler("Positionsprädikat auf " + f.Primaer);
                    PruefeForm(f.Primaer, datei, regel); break;
                case Schritt s:
                    if (s.Achse != Axis.Child && s.Achse != Axis.Attribute && s.Achse != Axis.Self && s.Achse != Axis.Descendant && s.Achse != Axis.DescendantOrSelf && s.Achse != Axis.Namespace)
                        Fehler("Achse " + Achsen.Name(s.Achse));
                    if (s.Knotentest is Arttest { Art: KnotenArt.DocumentNode })
                        Fehler("document-node() als Schritt");
                    break;
                // Die Grundformen ohne weiteren Unterausdruck. Eine neue Ast-Form fällt an das strenge
                // `IstVerankert`-Ende unten, statt durch Vergessen zugelassen zu werden.
                case KontextElement: case Wurzel: break;
                default:
                    // Unbekannte, nicht verankerte Formen werden abgelehnt statt stillschweigend angenommen.
                    if (!IstVerankert(p)) Fehler("Ausdruck " + p);
                    break;
            }
        }
    }
}
