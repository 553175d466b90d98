/*
 * Evaluates parsed XPath expression trees against a Kontext and returns either a Sequenz or an
 * effective boolean value. Werte dispatches on the node type: comma sequences, paths, steps,
 * filters and for expressions become lazy item streams through Strom, while Wahrheitswert takes
 * shortcuts for and, or, not, boolean, quantifiers and general comparisons. Path evaluation
 * tracks, after each axis, whether the stream is still in document order without duplicates. It
 * sorts with SortiereEindeutig only when that is no longer certain. Axis steps walk XPathNavigator
 * clones and apply predicates in axis order. Two ConditionalWeakTables cache parsed literal values
 * and the rewrite of `//` followed by a child or attribute step.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.XPath;

namespace Talrolor.ERechnung.Kern.XPath
{
    internal static class Auswerter
    {
        /// <summary>
        /// Central dispatcher: each case evaluates its own sub-expressions recursively through
        /// Werte, Strom or Wahrheitswert with the same or an extended Kontext. An AST type without
        /// a case ends in NotSupportedException.
        /// </summary>
        public static Sequenz Werte(Ast ausdruck, Kontext k)
        {
            switch (ausdruck)
            {
                // Literals are parsed once per AST node. The table keeps the resulting Sequenz for
                // as long as the Literal object is alive.
                case Literal l: return Literale.GetValue(l, LiteralWert);
                case VariablenRef v: return k.Variable(v.Name);
                case KontextElement _: return Sequenz.Aus(k.KontextItem());
                case Wurzel _: return Sequenz.Aus(WurzelVon(k));
                case Funktionsaufruf f: return Rufe(f, k);
                case SequenzAusdruck _:
                case Pfad _:
                case Schritt _:
                case Filter _:
                // These expressions are not evaluated here. Their items are produced on demand
                // when the returned Sequenz is enumerated.
                case For _: return Sequenz.Strom(Strom(ausdruck, k));
                case Binaer b: return BinaerWerte(b, k);
                case Unaer u:
                {
                    // A null result from Vorzeichen, for example when the operand is empty,
                    // becomes the empty sequence.
                    var ergebnis = Arithmetik.Vorzeichen(u.Minus, Werte(u.Operand, k));
                    return ergebnis == null ? Sequenz.Leer : Sequenz.Aus(ergebnis);
                }
                case VergleichsAusdruck v: return VergleichWerte(v, k);
                case Quantor q: return Sequenz.Aus(QuantorWert(q, 0, k));
                // Only the branch that the condition selects is evaluated.
                case Wenn w: return Werte(Wahrheitswert(w.Bedingung, k) ? w.Dann : w.Sonst, k);
                case InstanceOf i: return Sequenz.Aus(Umwandlung.IstInstanz(Werte(i.Operand, k), i.Typ));
                case Treat t:
                {
                    var s = Werte(t.Operand, k);
                    // The operand's value is returned unchanged when it matches the type.
                    // Otherwise evaluation fails with XPDY0050.
                    if (!Umwandlung.IstInstanz(s, t.Typ))
                        throw new DynamischerFehler(
                            "XPDY0050", "treat as " + t.Typ + " trifft nicht zu");
                    return s;
                }
                case Cast c: return CastWerte(c, k);
                case Castable c: return Sequenz.Aus(CastableWert(c, k));
                default: throw new System.NotSupportedException(
                    "Ausdruck nicht unterstützt: " + ausdruck.GetType().Name);
            }
        }

        // erzwingt die vollständige Auswertung der Sequenz
        public static Sequenz WerteVollstaendig(Ast ausdruck, Kontext k)
        {
            var s = Werte(ausdruck, k);
            _ = s.Count;
            return s;
        }

        /// <summary>
        /// Parses the literal text according to its kind. Any kind other than string, integer or
        /// decimal is read as a double.
        /// </summary>
        private static Sequenz LiteralWert(Literal l)
        {
            switch (l.Art)
            {
                case LiteralArt.Zeichenkette:
                    return Sequenz.Aus(Atom.Zeichenkette(l.Wert));
                case LiteralArt.Ganzzahl:
                    System.Numerics.BigInteger gz;
                    Dezimal.LiesGanzzahl(l.Wert, out gz);
                    return Sequenz.Aus(Atom.Ganzzahl(gz));
                case LiteralArt.Dezimal:
                    Dezimal d;
                    Dezimal.Lies(l.Wert, out d);
                    return Sequenz.Aus(Atom.Dezimalzahl(d));
                default:
                    double v;
                    Gleitkomma.Lies(l.Wert, out v);
                    return Sequenz.Aus(Atom.Double(v));
            }
        }

        /// <summary>
        /// Used for `/` and for absolute paths. The context item must be a node; otherwise XPDY0050
        /// is raised. The result is that node's root.
        /// </summary>
        private static Knoten WurzelVon(Kontext k)
        {
            var knoten = k.KontextItem() as Knoten;
            if (knoten == null)
                throw new DynamischerFehler(
                    "XPDY0050", "„/“ braucht einen Knoten als Kontext");
            return knoten.Wurzel();
        }

        /// <summary>
        /// Looks up the function by name and argument count before any argument is evaluated. An
        /// unknown name#arity therefore fails with XPST0017 without side effects from the
        /// arguments.
        /// </summary>
        private static Sequenz Rufe(Funktionsaufruf f, Kontext k)
        {
            var anzahl = f.Argumente.Count;
            var funktion = k.Funktionen.Finde(f.Name, anzahl)
                ?? throw new DynamischerFehler(
                    "XPST0017", "Unbekannte Funktion " + XPathNamen.Text(f.Name) + "#" + anzahl);
            // Arguments are evaluated left to right through Werte and handed over as an array of
            // Sequenz, one per parameter.
            var argumente = new Sequenz[anzahl];
            for (var i = 0; i < anzahl; i++)
                argumente[i] = Werte(f.Argumente[i], k);
            return funktion.Rufe(k, argumente);
        }

        // --- Sequenzausdrücke streamen ---

        private static System.Collections.Generic.IEnumerable<Item> Strom(Ast ausdruck, Kontext k)
        {
            // Returns items lazily for the stream-capable expression kinds. Any other expression
            // is evaluated through Werte and its Sequenz is enumerated.
            switch (ausdruck)
            {
                case SequenzAusdruck f: return FolgeStrom(f, k);
                case Pfad p: return PfadStrom(p, k);
                case Schritt s: return SchrittStrom(s, k);
                case Filter f: return FilterStrom(f, k);
                case For f: return ForStrom(f, 0, k);
                // Sequenz is used directly as IEnumerable<Item> here.
                default: return Werte(ausdruck, k);
            }
        }

        /// <summary>
        /// The comma operator: each member is streamed in turn, so the items keep the order in
        /// which the members are written.
        /// </summary>
        private static IEnumerable<Item> FolgeStrom(SequenzAusdruck s, Kontext k)
        {
            foreach (var glied in s.Glieder)
                foreach (var item in Strom(glied, k))
                    yield return item;
        }

        /// <summary>
        /// Computes the effective boolean value. Several cases avoid building a Sequenz at all.
        /// </summary>
        public static bool Wahrheitswert(Ast ausdruck, Kontext k)
        {
            switch (ausdruck)
            {
                case Binaer b when b.Operator == BinaerOp.And:
                {
                    // If the right operand is a constant false, the result is false without
                    // evaluating the left operand. Otherwise && evaluates left first and skips the
                    // right side when left is false.
                    var rechts = Konstanten.Wahrheitswert(b.Rechts);
                    if (rechts == false) return false;
                    return Wahrheitswert(b.Links, k) && Wahrheitswert(b.Rechts, k);
                }
                case Binaer b when b.Operator == BinaerOp.Or:
                {
                    // Mirror of the and case: a constant-true right operand gives true
                    // immediately, and || skips the right side once left is true.
                    var rechts = Konstanten.Wahrheitswert(b.Rechts);
                    if (rechts == true) return true;
                    return Wahrheitswert(b.Links, k) || Wahrheitswert(b.Rechts, k);
                }
                case VergleichsAusdruck v when v.Art == VergleichsArt.Allgemein:
                    return Allgemein(v, k);
                case Quantor q:
                    return QuantorWert(q, 0, k);
                // not(x) and boolean(x) are computed from the argument's boolean value. Comparing
                // it with (name == "boolean") returns the value for boolean and its negation for
                // not. For example, not(x) with x true gives true == false, which is false.
                case Funktionsaufruf f when f.Name.Namespace == "http://www.w3.org/2005/xpath-functions" &&
                    f.Argumente.Count == 1 &&
                    (f.Name.Name == "not" || f.Name.Name == "boolean"):
                    return Wahrheitswert(f.Argumente[0], k) == (f.Name.Name == "boolean");
                default:
                    // All other expressions are evaluated fully and converted by
                    // Umwandlung.Wahrheitswert.
                    return Umwandlung.Wahrheitswert(Werte(ausdruck, k));
            }
        }

        // --- binäre Operatoren ---

        private static Sequenz BinaerWerte(Binaer b, Kontext k)
        {
            // Groups the operators into logical, node-set, range and arithmetic cases; each case
            // evaluates its operands itself.
            switch (b.Operator)
            {
                case BinaerOp.And:
                case BinaerOp.Or:
                    return Sequenz.Aus(Wahrheitswert(b, k));
                case BinaerOp.Union:
                {
                    // Both operands must be node lists; the operator name is passed for the error
                    // message. Concatenation followed by SortiereEindeutig yields document order
                    // without duplicates.
                    var alle = new List<Item>(Umwandlung.Knotenliste(Werte(b.Links, k), "union"));
                    alle.AddRange(Umwandlung.Knotenliste(Werte(b.Rechts, k), "union"));
                    return Sequenz.Aus(SortiereEindeutig(alle));
                }
                case BinaerOp.Intersect:
                case BinaerOp.Except:
                {
                    var fall = b.Operator == BinaerOp.Intersect ? "intersect" : "except";
                    var links = Umwandlung.Knotenliste(Werte(b.Links, k), fall);
                    // Membership in the right side uses Knoten's own equality. intersect keeps
                    // left nodes found there, and except keeps the ones not found. For example,
                    // with left (a, b, c) and right (b), intersect keeps (b) and except keeps (a,
                    // c).
                    var rechts = new HashSet<Knoten>(
                        Umwandlung.Knotenliste(Werte(b.Rechts, k), fall));
                    var halten = b.Operator == BinaerOp.Intersect;
                    var erg = new List<Item>();
                    foreach (var knoten in links)
                        if (rechts.Contains(knoten) == halten) erg.Add(knoten);
                    return Sequenz.Aus(SortiereEindeutig(erg));
                }
                case BinaerOp.To:
                {
                    // Either bound may be empty, in which case the whole range is empty.
                    var von = Grenze(Werte(b.Links, k));
                    var bis = Grenze(Werte(b.Rechts, k));
                    if (von == null || bis == null) return Sequenz.Leer;
                    return Bereich(von.Value, bis.Value);
                }
                default:
                {
                    // A constant-empty right operand makes the result empty without evaluating the
                    // left side. An empty left operand likewise skips evaluating the right.
                    if (Konstanten.IstLeer(b.Rechts)) return Sequenz.Leer;
                    var links = Arithmetik.Operand(Werte(b.Links, k), b.Operator);
                    if (links == null) return Sequenz.Leer;
                    var rechts = Arithmetik.Operand(Werte(b.Rechts, k), b.Operator);
                    if (rechts == null) return Sequenz.Leer;
                    return Sequenz.Aus(Arithmetik.Rechne(b.Operator, links, rechts));
                }
            }
        }

        // Der Bereich wird am Stück gebaut; mehr als 50.000.000 Zahlen sind ein Fehler.
        private static Sequenz Bereich(System.Numerics.BigInteger von, System.Numerics.BigInteger bis)
        {
            // An inverted range such as 5 to 3 is empty rather than an error.
            if (von > bis) return Sequenz.Leer;
            // Both bounds are inclusive, so 3 to 5 gives anzahl = 3 and the items 3, 4, 5.
            var anzahl = bis - von + 1;
            if (anzahl > 50000000L)
                throw new DynamischerFehler(
                    "XPDY0130", "Bereich zu groß: " + anzahl + " Zahlen");
            // The limit check above keeps anzahl within int range, so this cast cannot overflow.
            var items = new Item[(int)anzahl];
            for (var i = 0; i < items.Length; i++) items[i] = Atom.Ganzzahl(von + i);
            return Sequenz.Uebernimm(items);
        }

        /// <summary>
        /// Reads one bound of `to`. An empty operand gives null, and more than one item is rejected
        /// by Umwandlung.Einzeln.
        /// </summary>
        private static System.Numerics.BigInteger? Grenze(Sequenz s)
        {
            var atom = Umwandlung.Einzeln(s, "Operand von to");
            if (atom == null) return null;
            // Untyped values, for example from attribute nodes, are cast to xs:integer first. Any
            // other non-integer type fails with XPTY0004.
            if (atom.Typ == AtomTyp.UntypedAtomic) atom = Umwandlung.Caste(atom, AtomTyp.Integer);
            if (atom.Typ != AtomTyp.Integer)
                throw new DynamischerFehler(
                    "XPTY0004", "Operand von to ist kein xs:integer (xs:" +
                                Umwandlung.Name(atom.Typ) + ")");
            return atom.GanzzahlWert;
        }

        // --- Vergleiche ---

        private static Sequenz VergleichWerte(VergleichsAusdruck v, Kontext k)
        {
            // Dispatches on the comparison kind. General comparisons produce a boolean; value and
            // node comparisons may produce the empty sequence.
            switch (v.Art)
            {
                case VergleichsArt.Allgemein:
                    return Sequenz.Aus(Allgemein(v, k));
                case VergleichsArt.Wert:
                {
                    // An empty operand on either side makes a value comparison empty. A
                    // constant-empty right side avoids evaluating the left at all.
                    if (Konstanten.IstLeer(v.Rechts)) return Sequenz.Leer;
                    var links = Umwandlung.Einzeln(Werte(v.Links, k), "Wertvergleich");
                    if (links == null) return Sequenz.Leer;
                    var rechts = Umwandlung.Einzeln(Werte(v.Rechts, k), "Wertvergleich");
                    return Vergleich.Wertvergleich(
                        v.Operator, links, rechts, k.Umgebung.ImpliziteZone);
                }
                default:
                {
                    // Node comparisons (is, <<, >>) need at most one node per side. An empty left
                    // side gives the empty sequence before the right side is evaluated.
                    var links = Vergleich.EinKnoten(Werte(v.Links, k));
                    if (links == null) return Sequenz.Leer;
                    var rechts = Vergleich.EinKnoten(Werte(v.Rechts, k));
                    return Vergleich.Knotenvergleich(v.Operator, links, rechts);
                }
            }
        }

        // --- Allgemeine Vergleichsoperatoren ---

        private static bool Allgemein(VergleichsAusdruck v, Kontext k)
        {
            var zone = k.Umgebung.ImpliziteZone;
            // Existential semantics: an operand that is statically empty can never produce a
            // matching pair.
            if (Konstanten.IstLeer(v.Links) || Konstanten.IstLeer(v.Rechts)) return false;
            // HoechstensEins is a static estimate. The branches below still check the actual item
            // count at run time before choosing the pairing strategy.
            var linksEinzeln = Kardinalitaet.HoechstensEins(v.Links, k.Umgebung);
            var rechtsEinzeln = Kardinalitaet.HoechstensEins(v.Rechts, k.Umgebung);

            if (linksEinzeln)
            {
                var links = Werte(v.Links, k);
                if (links.IstLeer) return false;
                // The left side holds exactly one item here, so it is atomized once and compared
                // against each right-hand value.
                if (!links.HatMindestens(2))
                {
                    var anfang = Umwandlung.Atomisiere(links[0]);
                    if (rechtsEinzeln)
                    {
                        var rechts = Werte(v.Rechts, k);
                        if (rechts.IstLeer) return false;
                        // The flag passed to GegenEinen is true when the single atom comes from
                        // the left operand and false when it comes from the right. This keeps the
                        // operand order of non-symmetric operators such as < intact.
                        return rechts.HatMindestens(2)
                            ? Vergleich.GegenEinen(v.Operator, rechts, anfang, true, zone)
                            : Vergleich.Paar(v.Operator, anfang, Umwandlung.Atomisiere(rechts[0]), zone);
                    }
                    return Vergleich.GegenEinen(
                        v.Operator, Strom(v.Rechts, k), anfang, true, zone);
                }
                // The left side was expected to be single but has several items, so Abwechselnd is
                // used with the right side still streamed.
                return Vergleich.Abwechselnd(v.Operator, links, Strom(v.Rechts, k), zone);
            }
            // Only the right side is expected to be single. The left operand is passed as an
            // unevaluated stream.
            if (rechtsEinzeln)
            {
                var links = Strom(v.Links, k);
                var rechts = Werte(v.Rechts, k);
                if (rechts.IstLeer) return false;
                return rechts.HatMindestens(2)
                    ? Vergleich.Abwechselnd(v.Operator, links, rechts, zone)
                    : Vergleich.GegenEinen(v.Operator, links, Umwandlung.Atomisiere(rechts[0]), false, zone);
            }
            // Neither side is known to be single, so both are passed as streams.
            return Vergleich.Abwechselnd(v.Operator, Strom(v.Links, k), Strom(v.Rechts, k), zone);
        }

        // --- for ---

        private static IEnumerable<Item> ForStrom(For f, int stufe, Kontext k)
        {
            // stufe indexes the binding being expanded. When all bindings are bound, the return
            // expression is streamed in the innermost context.
            if (stufe == f.Bindungen.Count)
            {
                foreach (var item in Strom(f.Rueckgabe, k)) yield return item;
                yield break;
            }
            var b = f.Bindungen[stufe];
            // Each item of the binding's range gets its own Kontext with the variable bound to
            // that item. Later bindings therefore vary fastest: for $a in (1,2), $b in (3,4)
            // visits (1,3), (1,4), (2,3), (2,4).
            foreach (var item in Strom(b.Bereich, k))
                foreach (var ergebnis in ForStrom(
                    f, stufe + 1, k.MitVariable(b.Variable, Sequenz.Aus(item))))
                    yield return ergebnis;
        }

        // --- some/every ---
        // some liefert true, sobald ein Vertreter gilt, every false, sobald einer nicht gilt.

        private static bool QuantorWert(Quantor q, int stufe, Kontext k)
        {
            // Bindings are expanded recursively like in ForStrom. Once all variables are bound,
            // the condition's boolean value is the answer for this combination.
            if (stufe == q.Bindungen.Count) return Wahrheitswert(q.Bedingung, k);
            var b = q.Bindungen[stufe];
            foreach (var item in Strom(b.Bereich, k))
            {
                var gilt = QuantorWert(q, stufe + 1, k.MitVariable(b.Variable, Sequenz.Aus(item)));
                if (q.Jeder && !gilt) return false;
                if (!q.Jeder && gilt) return true;
            }
            // Reached only when no combination decided early. With an empty range, some gives
            // false and every gives true.
            return q.Jeder;
        }

        // --- cast / castable ---

        // cast: leer ist nur mit ? zulässig
        private static Sequenz CastWerte(Cast c, Kontext k)
        {
            // More than one item is rejected by Umwandlung.Einzeln. An empty operand is handled
            // below according to the `?` marker.
            var atom = Umwandlung.Einzeln(Werte(c.Operand, k), "cast as");
            if (atom == null)
            {
                if (c.Typ.Optional) return Sequenz.Leer;
                throw new DynamischerFehler(
                    "XPTY0004", "cast as " + c.Typ + " auf leere Sequenz");
            }
            return Sequenz.Aus(Umwandlung.Caste(atom, c.Typ.Typ));
        }

        /// <summary>
        /// Never throws for the wrong cardinality. Two or more items give false, and an empty
        /// operand is castable only to an optional type.
        /// </summary>
        private static bool CastableWert(Castable c, Kontext k)
        {
            var s = Werte(c.Operand, k);
            if (s.HatMindestens(2)) return false;
            if (s.IstLeer) return c.Typ.Optional;
            return Umwandlung.Castbar(Umwandlung.Atomisiere(s[0]), c.Typ.Typ);
        }

        // --- Achsenschritte ---

        // Die Hauptart einer Achse bestimmt, welche Art ein Namenstest trifft
        internal static XPathNodeType Hauptart(Axis achse)
        {
            // Principal node kind: the namespace and attribute axes match their own kind, and
            // every other axis matches elements.
            switch (achse)
            {
                case Axis.Namespace: return XPathNodeType.Namespace;
                case Axis.Attribute: return XPathNodeType.Attribute;
                default: return XPathNodeType.Element;
            }
        }

        /// <summary>
        /// Decides whether the navigator's current node satisfies a node test. Any test that is not
        /// a Namenstest must be an Arttest.
        /// </summary>
        internal static bool Passt(XPathNavigator n, Knotentest test, XPathNodeType hauptart)
        {
            switch (test)
            {
                // A name test only matches nodes of the axis' principal kind. A null local name or
                // namespace acts as a wildcard, so *:x, p:* and * all go through the same checks.
                case Namenstest t:
                    if (n.NodeType != hauptart) return false;
                    if (t.Lokal != null && n.LocalName != t.Lokal) return false;
                    if (t.Namensraum != null && n.NamespaceURI != t.Namensraum) return false;
                    return true;
                default: return Umwandlung.PasstKnoten(n, (Arttest)test);
            }
        }

        /// <summary>
        /// Attribute and namespace nodes have no siblings on the sibling axes. The following and
        /// preceding axes start from their parent element instead.
        /// </summary>
        private static bool IstAttributOderNamensraum(XPathNavigator n)
        {
            return n.NodeType == XPathNodeType.Attribute ||
                   n.NodeType == XPathNodeType.Namespace;
        }

        // Wählt die Knoten einer Achse aus; bei der Attributachse holt sie
        // auch die Attribute der Nachfahren, wenn attributeDerNachfahren es verlangt.
        private static void Achse(Knoten start, Axis achse, Knotentest test,
            List<Item> aus, bool attributeDerNachfahren)
        {
            // Works on a clone so that the caller's navigator stays where it is. Each node that is
            // kept is cloned again, because the walking navigator keeps moving.
            var haupt = Hauptart(achse);
            var n = start.Navigator.Clone();
            switch (achse)
            {
                case Axis.Child:
                    // Children are visited with MoveToNext, so the results are in document order.
                    if (!n.MoveToFirstChild()) return;
                    do
                    {
                        if (Passt(n, test, haupt))
                            aus.Add(start.Nachbar(n.Clone()));
                    }
                    while (n.MoveToNext());
                    return;
                case Axis.Attribute:
                    // With attributeDerNachfahren the attributes of the start element and of every
                    // descendant are collected. This serves the rewritten `//@x`.
                    if (attributeDerNachfahren)
                    {
                        Attribute(start, n, test, aus);
                        Nachfahren(n, x => Attribute(start, x, test, aus));
                    }
                    else Attribute(start, n, test, aus);
                    return;
                case Axis.Self:
                    // Self and the -or-self axes add the start Knoten itself instead of wrapping a
                    // new navigator.
                    if (Passt(n, test, haupt)) aus.Add(start);
                    return;
                case Axis.Parent:
                    if (!n.MoveToParent()) return;
                    // n is not moved after this, so it is wrapped without a clone.
                    if (Passt(n, test, haupt)) aus.Add(start.Nachbar(n));
                    return;
                case Axis.Descendant:
                    Nachfahren(n, x => { if (Passt(x, test, haupt)) aus.Add(start.Nachbar(x.Clone())); });
                    return;
                case Axis.DescendantOrSelf:
                    if (Passt(n, test, haupt)) aus.Add(start);
                    Nachfahren(n, x => { if (Passt(x, test, haupt)) aus.Add(start.Nachbar(x.Clone())); });
                    return;
                case Axis.Ancestor:
                    // Ancestors are added nearest first, the same order as preceding siblings and
                    // preceding nodes.
                    while (n.MoveToParent())
                        if (Passt(n, test, haupt)) aus.Add(start.Nachbar(n.Clone()));
                    return;
                case Axis.AncestorOrSelf:
                    if (Passt(n, test, haupt)) aus.Add(start);
                    while (n.MoveToParent())
                        if (Passt(n, test, haupt)) aus.Add(start.Nachbar(n.Clone()));
                    return;
                case Axis.FollowingSibling:
                    if (IstAttributOderNamensraum(n)) return;
                    while (n.MoveToNext())
                        if (Passt(n, test, haupt)) aus.Add(start.Nachbar(n.Clone()));
                    return;
                case Axis.PrecedingSibling:
                    if (IstAttributOderNamensraum(n)) return;
                    while (n.MoveToPrevious())
                        if (Passt(n, test, haupt)) aus.Add(start.Nachbar(n.Clone()));
                    return;
                case Axis.Following:
                    Folgende(start, n, test, haupt, aus);
                    return;
                case Axis.Preceding:
                    Vorige(start, n, test, haupt, aus);
                    return;
                case Axis.Namespace:
                    // Only elements have namespace nodes. Scope All includes inherited and
                    // implicit declarations as XPathNavigator reports them.
                    if (n.NodeType != XPathNodeType.Element) return;
                    if (!n.MoveToFirstNamespace(XPathNamespaceScope.All)) return;
                    do
                    {
                        if (Passt(n, test, haupt))
                            aus.Add(start.Nachbar(n.Clone()));
                    }
                    while (n.MoveToNextNamespace(XPathNamespaceScope.All));
                    return;
            }
        }

        /// <summary>
        /// Adds the matching attributes of one element. Non-element nodes contribute nothing.
        /// </summary>
        private static void Attribute(Knoten start, XPathNavigator element,
            Knotentest test, List<Item> aus)
        {
            if (element.NodeType != XPathNodeType.Element) return;
            // The clone keeps `element` on the element itself, which the descendant walk in Achse
            // relies on.
            var a = element.Clone();
            if (!a.MoveToFirstAttribute()) return;
            do
            {
                if (Passt(a, test, XPathNodeType.Attribute))
                    aus.Add(start.Nachbar(a.Clone()));
            }
            while (a.MoveToNextAttribute());
        }

        // Die Nachfahren in Dokumentreihenfolge, iterativ besucht, damit tiefe
        // Dokumente nicht in einen Stapelüberlauf laufen.
        private static void Nachfahren(XPathNavigator von, System.Action<XPathNavigator> besuche)
        {
            // Pre-order walk below `von`, excluding `von` itself. tiefe counts the levels below
            // `von`.
            var n = von.Clone();
            if (!n.MoveToFirstChild()) return;
            var tiefe = 1;
            for (;;)
            {
                Wache.Takt();
                // das Kind wird besucht, bevor wir hinabsteigen
                besuche(n);
                // Children come before the following siblings, which keeps document order.
                if (n.MoveToFirstChild()) { tiefe++; continue; }
                for (;;)
                {
                    if (n.MoveToNext()) break;
                    // No sibling is left, so the walk climbs one level. Reaching tiefe 0 means it
                    // is back at `von`, and the walk ends. For example, with von → A → B the
                    // visits are A, B; the walk then climbs from B to A and from A to von.
                    n.MoveToParent();
                    tiefe--;
                    if (tiefe == 0) return;
                }
            }
        }

        // Alle Knoten, die bis auf die Attribute und die Nachfahren des
        // Kontextknotens nach ihm liegen, in Dokumentreihenfolge.
        private static void Folgende(Knoten start, XPathNavigator n, Knotentest test,
            XPathNodeType haupt, List<Item> aus)
        {
            // Collects one candidate if it matches. It is cloned because the walking navigator
            // keeps moving.
            void Nimm(XPathNavigator x)
            {
                if (Passt(x, test, haupt)) aus.Add(start.Nachbar(x.Clone()));
            }

            // Bei einem Attribut oder Namensraumknoten folgen auch die
            // Nachfahren seines Elternelements.
            if (IstAttributOderNamensraum(n))
            {
                // After this n is the parent element, and the loop below adds that element's
                // following siblings and those of its ancestors.
                n.MoveToParent();
                Nachfahren(n, Nimm);
            }
            // At each level, from the start upward, every following sibling is added before its
            // descendants. Nearer levels come first, which is document order.
            do
            {
                var s = n.Clone();
                while (s.MoveToNext())
                {
                    Nimm(s);
                    Nachfahren(s, Nimm);
                }
            }
            while (n.MoveToParent());
        }

        // Alle Knoten vor dem Start, die nicht seine Vorfahren sind; gesammelt
        // ab der Wurzel bis zum Start.
        private static void Vorige(Knoten start, XPathNavigator n, Knotentest test,
            XPathNodeType haupt, List<Item> aus)
        {
            // An attribute or namespace node is replaced by its parent element, which then marks
            // where the walk stops.
            if (IstAttributOderNamensraum(n)) n.MoveToParent();
            // anker is compared by Ordnung, so the walk from the root stops exactly at this node.
            // Its descendants come later in document order and are never reached.
            var anker = start.Nachbar(n.Clone());

            // Die zu überspringenden Vorfahren, nach ihrer Ordnung.
            var vorfahren = new HashSet<long>();
            // Ancestors also precede the start in document order, but they are not on the
            // preceding axis, so their Ordnung values are collected to skip them.
            var vater = n.Clone();
            while (vater.MoveToParent()) vorfahren.Add(start.Nachbar(vater.Clone()).Ordnung);

            // The walk starts at the root's first child, so the root node itself is never a
            // candidate.
            var wurzel = n.Clone(); wurzel.MoveToRoot();
            var vorige = new List<Item>();
            // Same iterative pre-order walk as Nachfahren, but over the whole document from the
            // first top-level node. It returns as soon as anker is reached.
            void SammleVorige(XPathNavigator x)
            {
                var tiefe = 1;
                for (;;)
                {
                    var knoten = start.Nachbar(x.Clone());
                    if (knoten.Ordnung == anker.Ordnung) return;
                    if (!vorfahren.Contains(knoten.Ordnung) && Passt(x, test, haupt))
                        vorige.Add(knoten);
                    if (x.MoveToFirstChild()) { tiefe++; continue; }
                    for (;;)
                    {
                        if (x.MoveToNext()) break;
                        x.MoveToParent();
                        if (--tiefe == 0) return;
                    }
                }
            }
            if (wurzel.MoveToFirstChild()) SammleVorige(wurzel);
            vorige.Reverse();   // von vorn her gesammelt, aber rückwärtslaufend
            aus.AddRange(vorige);
        }

        // --- Geordnetheit ---
        // Neuer Stand einer Folge nach einer Achse, abhängend vom vorigen.

        private enum Ordnung { Einzeln, GeordnetGleichrangig, Geordnet, Unbekannt }

        // null: die Folge muss nach dem Schritt sortiert werden.
        private static Ordnung? Nachher(Ordnung vorher, Axis achse)
        {
            // Decides from the previous state and the axis whether the stream stays in document
            // order without duplicates after this step. For example, /a/b/c goes from Einzeln to
            // GeordnetGleichrangig and stays there, so nothing is sorted.
            switch (vorher)
            {
                // From a single node every axis yields a duplicate-free sequence in the order it
                // is produced. Only the small set of one-level axes keeps the GeordnetGleichrangig
                // state.
                case Ordnung.Einzeln:
                    switch (achse)
                    {
                        case Axis.Child: case Axis.Attribute: case Axis.Self:
                        case Axis.FollowingSibling: case Axis.Namespace:
                        case Axis.Parent: case Axis.PrecedingSibling:
                            return Ordnung.GeordnetGleichrangig;
                        default:
                            return Ordnung.Geordnet;
                    }
                // The descendants of several such nodes do not overlap and follow one another in
                // order. Parent, ancestor and sibling axes can overlap or interleave and need
                // sorting.
                case Ordnung.GeordnetGleichrangig:
                    switch (achse)
                    {
                        case Axis.Child: case Axis.Attribute:
                        case Axis.Self: case Axis.Namespace:
                            return Ordnung.GeordnetGleichrangig;
                        case Axis.Descendant: case Axis.DescendantOrSelf:
                            return Ordnung.Geordnet;
                        default:
                            return null;
                    }
                // Only axes that stay on the node itself or its own attributes and namespaces keep
                // a general ordered stream ordered.
                case Ordnung.Geordnet:
                    if (achse == Axis.Attribute || achse == Axis.Self || achse == Axis.Namespace)
                        return Ordnung.Geordnet;
                    return null;
                // Unbekannt, the state after a non-axis first step, always needs sorting.
                default:
                    return null;
            }
        }

        // Erkennt den Schritt descendant-or-self::node() ohne Prädikate (`//`).
        internal static bool IstNachfahrenSchritt(Ast a)
        {
            // The Knotentest must be a kind test for node(); a name test or any other kind test
            // does not count.
            var s = a as Schritt;
            return s != null && s.Achse == Axis.DescendantOrSelf && s.Praedikate.Count == 0 &&
                (s.Knotentest as Arttest)?.Art == KnotenArt.Node;
        }

        /// <summary>
        /// Wraps the rewritten step so that a null result ("no rewrite possible") can be cached as
        /// well.
        /// </summary>
        private sealed class Abkuerzung { public readonly Schritt Ersatz; public Abkuerzung(Schritt ersatz) { Ersatz = ersatz; } }
        private static readonly ConditionalWeakTable<Schritt, Abkuerzung> Abkuerzungen =
            new ConditionalWeakTable<Schritt, Abkuerzung>();

        private static readonly ConditionalWeakTable<Literal, Sequenz> Literale =
            new ConditionalWeakTable<Literal, Sequenz>();

        private static Schritt AbkuerzungFuer(Schritt folgender)
            => Abkuerzungen.GetValue(folgender, s => new Abkuerzung(
                (s.Achse == Axis.Child || s.Achse == Axis.Attribute) && s.Praedikate.All(OhnePosition)
                    ? new Schritt(s.Achse == Axis.Child ? Axis.Descendant : Axis.Attribute,
                        s.Knotentest, s.Praedikate)
                    : null)).Ersatz;

        /// <summary>
        /// Functions in the standard namespace whose results are used here as booleans, never as
        /// position numbers.
        /// </summary>
        private static readonly HashSet<string> WahrheitsFunktionen = new HashSet<string> {
            "not", "true", "false", "boolean", "exists", "empty", "contains", "starts-with", "ends-with", "matches" };

        /// <summary>
        /// True when the predicate's value is never a number and no nested expression calls
        /// position() or last().
        /// </summary>
        internal static bool OhnePosition(Ast p)
        {
            return LiefertKeineZahl(p) && p.Nachfahren().All(x =>
                !(x is Funktionsaufruf f && f.Name.Namespace == "http://www.w3.org/2005/xpath-functions" &&
                  (f.Name.Name == "position" || f.Name.Name == "last")));
        }

        // Ob ein Prädikat sicher keine Zahl liefert, also nicht als Position zu lesen ist.
        private static bool LiefertKeineZahl(Ast p)
        {
            switch (p)
            {
                // Only string literals are known not to be numbers; a numeric literal is a
                // position.
                case Literal l: return l.Art == LiteralArt.Zeichenkette;
                case VergleichsAusdruck _:
                case Quantor _:
                case InstanceOf _:
                case Castable _:
                case Schritt _:
                    // liefern nie eine Zahl
                    return true;
                // Logical operators give booleans and set operators give nodes. Arithmetic and
                // `to` can give numbers.
                case Binaer b:
                    return b.Operator == BinaerOp.And || b.Operator == BinaerOp.Or ||
                           b.Operator == BinaerOp.Union || b.Operator == BinaerOp.Intersect ||
                           b.Operator == BinaerOp.Except;
                // A path ending in an axis step yields nodes. A path ending in an expression step
                // may yield numbers.
                case Pfad p2:
                    return p2.Schritte.Count > 0 && p2.Schritte[p2.Schritte.Count - 1] is Schritt;
                case Funktionsaufruf f:
                    return f.Name.Namespace == "http://www.w3.org/2005/xpath-functions" && WahrheitsFunktionen.Contains(f.Name.Name);
                default:
                    return false;
            }
        }

        // --- Pfade ---

        private static IEnumerable<Item> PfadStrom(Pfad p, Kontext k)
        {
            // aktuell is the stream built so far and ordnung is its known order state. Each step
            // wraps the previous stream.
            IEnumerable<Item> aktuell;
            var ordnung = Ordnung.Einzeln;
            int start;
            // An absolute path starts with the root as a single node and applies every step to it,
            // so even the first step runs through the order tracking below.
            if (p.Absolut)
            {
                aktuell = new Item[] { WurzelVon(k) };
                start = 0;
            }
            else
            {
                var ersterAst = p.Schritte[0];
                aktuell = Strom(ersterAst, k);
                var erster = ersterAst as Schritt;
                // Nachher from Einzeln always has a value, so .Value cannot fail. A non-axis first
                // step leaves the order unknown.
                ordnung = erster != null ? Nachher(Ordnung.Einzeln, erster.Achse).Value : Ordnung.Unbekannt;
                start = 1;
            }
            for (var i = start; i < p.Schritte.Count; i++)
            {
                var schritt = p.Schritte[i];
                bool letzter = i == p.Schritte.Count - 1;
                // A bare `//` in front of another step can merge with that step into one
                // descendant walk.
                if (IstNachfahrenSchritt(schritt) && !letzter)
                {
                    var folgender = p.Schritte[i + 1] as Schritt;
                    Schritt ersatz;
                    if (folgender != null && (ersatz = AbkuerzungFuer(folgender)) != null)
                    {
                        // The merged step is tracked like a descendant step, even when it collects
                        // attributes.
                        var nach = Nachher(ordnung, Axis.Descendant);
                        aktuell = Knotenschritt(aktuell, ersatz, k, ersatz.Achse == Axis.Attribute, nach.HasValue);
                        ordnung = nach ?? Ordnung.Geordnet;
                        // The following step has been consumed by the merge and is skipped.
                        i++;
                        continue;
                    }
                }
                // verzoegert is true when the order is still known, in which case the step
                // streams. Otherwise its results are collected and sorted.
                if (schritt is Schritt achsenschritt)
                {
                    var nach = Nachher(ordnung, achsenschritt.Achse);
                    // Bleibt die Folge geordnet, geht der Strom als Iterator durch.
                    aktuell = Knotenschritt(aktuell, achsenschritt, k, false, nach.HasValue);
                    ordnung = nach ?? Ordnung.Geordnet;
                }
                else
                {
                    // An expression step can produce anything, so later axis steps treat its
                    // output as ordered but will sort when Nachher says so.
                    aktuell = Ausdrucksschritt(aktuell, schritt, k);
                    ordnung = Ordnung.Geordnet;
                }
            }
            return aktuell;
        }

        /// <summary>
        /// Path steps need nodes as input. An atomic value fails with XPTY0019.
        /// </summary>
        private static Knoten AlsKnoten(Item item)
        {
            var k = item as Knoten;
            if (k != null) return k;
            throw new DynamischerFehler("XPTY0019", "Pfadschritt auf einem atomaren Wert");
        }

        /// <summary>
        /// Applies one axis step to every input node. In streaming mode the results are passed on
        /// node by node; otherwise they are gathered, sorted and de-duplicated first.
        /// </summary>
        private static IEnumerable<Item> Knotenschritt(IEnumerable<Item> eingabe, Schritt s,
            Kontext k, bool attributeDerNachfahren, bool verzoegert)
        {
            if (verzoegert)
            {
                foreach (var item in eingabe)
                    foreach (var ergebnis in Achsenschritt(AlsKnoten(item), s, k, attributeDerNachfahren))
                        yield return ergebnis;
                yield break;
            }

            var aus = new List<Item>();
            foreach (var item in eingabe)
                aus.AddRange(Achsenschritt(AlsKnoten(item), s, k, attributeDerNachfahren));
            foreach (var ergebnis in SortiereEindeutig(aus)) yield return ergebnis;
        }

        // Ein Schritt, der kein Achsenschritt ist: atomare Werte gehen durch, wie sie
        // kommen, Knoten werden sortiert; gemischt ist ein Fehler.
        private static IEnumerable<Item> Ausdrucksschritt(IEnumerable<Item> eingabe, Ast schritt, Kontext k)
        {
            // Wrapped as a Sequenz so the focus can report the size of the whole input to
            // position() and last().
            var folge = Sequenz.Strom(eingabe);
            var knoten = (List<Item>)null;
            bool atomar = false;
            // Positions count from 1 over the input nodes.
            var position = 0;
            foreach (var item in folge)
            {
                position++;
                foreach (var ergebnis in Strom(schritt, k.MitFokus(AlsKnoten(item), position, folge)))
                {
                    // Atomic results are passed on immediately, while node results are buffered
                    // for sorting. The second kind to appear triggers XPTY0018 at that point.
                    if (ergebnis is Knoten) { if (atomar) throw Gemischt(); (knoten ?? (knoten = new List<Item>())).Add(ergebnis); }
                    else { if (knoten != null) throw Gemischt(); atomar = true; yield return ergebnis; }
                }
            }
            // Node results from all inputs are returned once, in document order without
            // duplicates.
            if (knoten != null) foreach (var ergebnis in SortiereEindeutig(knoten)) yield return ergebnis;
        }

        private static DynamischerFehler Gemischt()
        {
            return new DynamischerFehler("XPTY0018", "Letzter Pfadschritt liefert Knoten und atomare Werte gemischt");
        }

        // --- Schritte ---

        private static IEnumerable<Item> SchrittStrom(Schritt s, Kontext k)
        {
            // A step on its own starts from the context node.
            return Achsenschritt(k.KontextKnoten(), s, k, false);
        }

        // Sortiert in Dokumentreihenfolge und verwirft Doppelte; eine bereits
        // streng geordnete Liste wird unverändert zurückgegeben.
        internal static List<Item> SortiereEindeutig(List<Item> knoten)
        {
            // Fast path: when every neighbour compares strictly less, the list is already sorted
            // and duplicate-free and is returned as the same instance. All items must be Knoten.
            var sortiert = true;
            for (var i = 1; i < knoten.Count; i++)
                if (((Knoten)knoten[i - 1]).CompareTo((Knoten)knoten[i]) >= 0)
                { sortiert = false; break; }
            if (sortiert) return knoten;
            // After sorting, equal nodes are adjacent, so comparing each node with its predecessor
            // removes duplicates. For example, (c, a, c) sorts to (a, c, c) and becomes (a, c).
            knoten.Sort((a, b) => ((Knoten)a).CompareTo((Knoten)b));
            var erg = new List<Item>(knoten.Count);
            Knoten vorher = null;
            foreach (Knoten knoten2 in knoten)
            {
                if (vorher == null || !vorher.Equals(knoten2)) erg.Add(knoten2);
                vorher = knoten2;
            }
            return erg;
        }

        /// <summary>
        /// Collects the axis nodes into a fresh list, then applies the predicates in axis order.
        /// </summary>
        private static IEnumerable<Item> Achsenschritt(
            Knoten start, Schritt s, Kontext k, bool attributeDerNachfahren)
        {
            Wache.Takt();
            var gefunden = new List<Item>();
            Achse(start, s.Achse, s.Knotentest, gefunden, attributeDerNachfahren);
            if (s.Praedikate.Count == 0)
            {
                // Without predicates the list only needs flipping for the axes that
                // Achsen.IstRueckwaerts reports, which gives document order.
                if (Achsen.IstRueckwaerts(s.Achse)) gefunden.Reverse();
                return gefunden;
            }
            // Die Positionen zählen in Achsenreihenfolge, bei Rückwärtsachsen also
            // vom Kontextknoten aus
            IEnumerable<Item> aktuell = gefunden;
            // Each predicate filters the output of the previous one, so positions restart in every
            // predicate.
            foreach (var praedikat in s.Praedikate) aktuell = Praedikat(aktuell, praedikat, k);
            if (!Achsen.IstRueckwaerts(s.Achse)) return aktuell;
            var erg = new List<Item>(aktuell);
            erg.Reverse();
            return erg;
        }

        // --- Filter ---

        private static IEnumerable<Item> FilterStrom(Filter f, Kontext k)
        {
            // The primary expression is streamed, and each predicate wraps the previous stream in
            // order.
            IEnumerable<Item> aktuell = Strom(f.Primaer, k);
            foreach (var praedikat in f.Praedikate)
                aktuell = Praedikat(aktuell, praedikat, k);
            return aktuell;
        }

        /// <summary>
        /// Yields the items of the input for which predicate p holds. The numeric literal and
        /// last() cases select a single item without evaluating p once per item.
        /// </summary>
        private static IEnumerable<Item> Praedikat(IEnumerable<Item> eingabe, Ast p, Kontext k)
        {
            // Ein Zahlenliteral wählt direkt die Position aus.
            if (p is Literal lit && lit.Art != LiteralArt.Zeichenkette)
            {
                // The literal is read through the Literale cache and converted to double.
                var zahl = ((Atom)Werte(lit, k)[0]).AlsDouble();
                // Only whole numbers from 1 to int.MaxValue can name a position. [0], [1.5] or
                // [NaN] select nothing.
                if (!double.IsNaN(zahl) && !double.IsInfinity(zahl) &&
                    zahl >= 1 && zahl == System.Math.Floor(zahl) && zahl <= int.MaxValue)
                {
                    var ziel = Sequenz.Strom(eingabe);
                    // HatMindestens checks only that enough items exist. [3] on five items returns
                    // the one at index 2.
                    if (ziel.HatMindestens((int)zahl)) yield return ziel[(int)zahl - 1];
                }
                yield break;
            }
            if (p is Funktionsaufruf f && f.Argumente.Count == 0 &&
                f.Name.Namespace == "http://www.w3.org/2005/xpath-functions" && f.Name.Name == "last")
            {
                // last() needs the full count. An empty input yields nothing.
                var ziel = Sequenz.Strom(eingabe);
                var n = ziel.Count;
                if (n > 0) yield return ziel[n - 1];
                yield break;
            }

            // Decided once per predicate: a non-numeric predicate is judged only by its boolean
            // value.
            var keineZahl = LiefertKeineZahl(p);

            var alle = Sequenz.Strom(eingabe);
            var position = 0;
            foreach (var item in alle)
            {
                Wache.Takt();
                position++;
                // Each item gets a focus with its 1-based position and the whole input as context
                // size.
                var fokus = k.MitFokus(item, position, alle);
                bool gewählt;
                if (keineZahl)
                    gewählt = Wahrheitswert(p, fokus);
                else
                {
                    var ergebnis = Werte(p, fokus);
                    // A single numeric result is a position test. A double is compared directly,
                    // and any other numeric type is compared with the position as Dezimal, so
                    // [2.0] selects position 2 and [2.5] selects nothing. Every other result falls
                    // back to its boolean value.
                    if (!ergebnis.IstLeer && !ergebnis.HatMindestens(2) &&
                        ergebnis[0] is Atom a && a.IstZahl)
                        gewählt = a.Typ == AtomTyp.Double ? a.DoubleWert == position
                                                          : a.DezimalWert.CompareTo(Dezimal.Ganz(position)) == 0;
                    else
                        gewählt = Umwandlung.Wahrheitswert(ergebnis);
                }
                if (gewählt) yield return item;
            }
        }
    }
}
