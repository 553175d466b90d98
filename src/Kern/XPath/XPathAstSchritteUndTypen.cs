/*
 * Defines the XPath syntax-tree nodes for path steps, name and kind tests, for and some/every
 * bindings, if/then/else, and the type expressions instance of, treat as, cast as and castable as.
 * Every Ast subclass here builds its Kinder list once in the constructor through Fest, from its
 * sub-expressions in source order. Tests, bindings and types are not Ast nodes and hang off their
 * owners as plain properties, so a walk over Kinder reaches the range and operand expressions but
 * never the names or types themselves. ToString on each class rebuilds XPath-like text, wrapping
 * compound expressions in parentheses so nesting stays visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;


namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>
    /// Schritt einer Schrittkette; die Kinder der <see cref="Schritt"/> sind ihre Prädikate.
    /// </summary>
    internal sealed class Schritt : Ast
    {
        /// <summary>
        /// The predicates become the step's only children, so a tree walk over Kinder visits the
        /// predicates but never the axis or the node test.
        /// </summary>
        public Schritt(Axis achse, Knotentest knotentest, IEnumerable<Ast> praedikate)
        {
            Achse = achse;
            Knotentest = knotentest;
            Praedikate = Fest(praedikate);
        }

        public Axis Achse { get; }
        public Knotentest Knotentest { get; }
        public IReadOnlyList<Ast> Praedikate { get; }

        public override IReadOnlyList<Ast> Kinder => Praedikate;

        /// <summary>
        /// The axis name comes from Achsen.Name, and each predicate is wrapped in brackets in list
        /// order; a child step testing *:a with one predicate p renders as the axis name, then
        /// "::*:a[p]".
        /// </summary>
        public override string ToString() => Achsen.Name(Achse) + "::" + Knotentest + string.Concat(Praedikate.Select(p => "[" + p + "]"));
    }

    /// <summary>Prüfung des Namens eines Knotens.</summary>
    internal abstract class Knotentest
    {
        public abstract override string ToString();
    }

    /// <summary>
    /// Namenstest. Ein <c>null</c>-Teil steht für <c>*</c>.
    /// </summary>
    internal sealed class Namenstest : Knotentest
    {
        /// <summary>
        /// Both parts are null, so this shared instance renders as "*".
        /// </summary>
        public static readonly Namenstest Alle = new Namenstest(null, null);

        public Namenstest(string namensraum, string lokal)
        {
            Namensraum = namensraum;
            Lokal = lokal;
        }

        public string Namensraum { get; }
        public string Lokal { get; }

        /// <summary>
        /// The four cases: no namespace and no local name give "*"; only a local name "x" gives
        /// "*:x"; only a namespace "u" gives "Q{u}*"; with both parts set, the text comes from
        /// XPathNamen.Text on the qualified name.
        /// </summary>
        public override string ToString()
            => Namensraum == null
                ? (Lokal == null ? "*" : "*:" + Lokal)
                : (Lokal == null ? "Q{" + Namensraum + "}*" : XPathNamen.Text(new XmlQualifiedName(Lokal, Namensraum)));
    }

    /// <summary>Prüfung der Art eines Knotens.</summary>
    internal sealed class Arttest : Knotentest
    {
        /// <summary>Test <c>node()</c>, der jeden Knoten zulässt.</summary>
        public static readonly Arttest AlleKnoten = new Arttest(KnotenArt.Node);

        /// <summary>
        /// Only one of the optional parts appears in ToString, chosen in the order Inhalt, PiZiel,
        /// Typ, Name, so values set beyond the first present part are not rendered.
        /// </summary>
        public Arttest(KnotenArt art, XmlQualifiedName name = null, XmlQualifiedName typ = null, bool nillable = false,
            string piZiel = null, Arttest inhalt = null)
        {
            Art = art;
            Name = name;
            Typ = typ;
            Nillable = nillable;
            PiZiel = piZiel;
            Inhalt = inhalt;
        }

        public KnotenArt Art { get; }
        public XmlQualifiedName Name { get; }
        public XmlQualifiedName Typ { get; }
        public bool Nillable { get; }
        public string PiZiel { get; }
        public Arttest Inhalt { get; }

        /// <summary>Das Wort der Art in der Ausgabe von <see cref="ToString"/>.</summary>
        public static string Wort(KnotenArt art)
        {
            // Every value not listed, SchemaAttribute included, falls to the default and yields
            // "schema-attribute".
            switch (art)
            {
                case KnotenArt.Node: return "node";
                case KnotenArt.Text: return "text";
                case KnotenArt.Comment: return "comment";
                case KnotenArt.ProcessingInstruction: return "processing-instruction";
                case KnotenArt.Element: return "element";
                case KnotenArt.Attribute: return "attribute";
                case KnotenArt.DocumentNode: return "document-node";
                case KnotenArt.SchemaElement: return "schema-element";
                default: return "schema-attribute";
            }
        }

        public override string ToString()
        {
            string inhalt;
            // A nested test wins first, as in document-node(element(a)); then a
            // processing-instruction target; then a type, where a missing name prints as "*" and
            // Nillable adds "?", for example element(*, t?); otherwise just the name, or nothing,
            // as in node().
            if (Inhalt != null)
            {
                inhalt = Inhalt.ToString();
            }
            else if (PiZiel != null)
            {
                inhalt = PiZiel;
            }
            else if (Typ != null)
            {
                inhalt = (Name == null ? "*" : XPathNamen.Text(Name)) + ", " + XPathNamen.Text(Typ) + (Nillable ? "?" : "");
            }
            else
            {
                inhalt = Name == null ? "" : XPathNamen.Text(Name);
            }
            return Wort(Art) + "(" + inhalt + ")";
        }
    }

    /// <summary>Die Bindung einer Variablen in <see langword="for"/> und <see langword="some"/>/<see langword="every"/>.</summary>
    internal sealed class Bindung
    {
        public Bindung(XmlQualifiedName variable, Ast bereich)
        {
            Variable = variable;
            Bereich = bereich;
        }

        public XmlQualifiedName Variable { get; }
        public Ast Bereich { get; }

        /// <summary>
        /// Renders as "$" plus the variable name, " in " and the range expression, for example "$x
        /// in R".
        /// </summary>
        public override string ToString() => "$" + XPathNamen.Text(Variable) + " in " + Bereich;
    }

    /// <summary><c>for … return …</c>.</summary>
    internal sealed class For : Ast
    {
        private readonly IReadOnlyList<Ast> kinder;

        public For(IEnumerable<Bindung> bindungen, Ast rueckgabe)
        {
            Bindungen = Fest(bindungen);
            Rueckgabe = rueckgabe;
            // The children are the binding ranges in order and then the return expression, so "for
            // $a in A, $b in B return R" gives [A, B, R]. The variable names are not children.
            kinder = Fest(Bindungen.Select(b => b.Bereich).Concat(new[] { rueckgabe }));
        }

        public IReadOnlyList<Bindung> Bindungen { get; }
        public Ast Rueckgabe { get; }

        public override IReadOnlyList<Ast> Kinder => kinder;

        public override string ToString() => "(for " + string.Join(", ", Bindungen) + " return " + Rueckgabe + ")";
    }

    /// <summary><c>some …</c> oder <c>every …</c>.</summary>
    internal sealed class Quantor : Ast
    {
        private readonly IReadOnlyList<Ast> kinder;

        /// <summary>
        /// When Jeder is true the quantifier is every; when it is false it is some. ToString picks
        /// the keyword the same way.
        /// </summary>
        public Quantor(bool jeder, IEnumerable<Bindung> bindungen, Ast bedingung)
        {
            Jeder = jeder;
            Bindungen = Fest(bindungen);
            Bedingung = bedingung;
            // The children follow the same layout as For: each binding range in order, then the
            // condition as the last child.
            kinder = Fest(Bindungen.Select(b => b.Bereich).Concat(new[] { bedingung }));
        }

        public bool Jeder { get; }
        public IReadOnlyList<Bindung> Bindungen { get; }
        public Ast Bedingung { get; }

        public override IReadOnlyList<Ast> Kinder => kinder;

        public override string ToString() => "(" + (Jeder ? "every " : "some ") + string.Join(", ", Bindungen) + " satisfies " + Bedingung + ")";
    }

    /// <summary><c>if (…) then … else …</c>.</summary>
    internal sealed class Wenn : Ast
    {
        private readonly IReadOnlyList<Ast> kinder;

        public Wenn(Ast bedingung, Ast dann, Ast sonst)
        {
            Bedingung = bedingung;
            Dann = dann;
            Sonst = sonst;
            // The children are always exactly three, in the order condition, then-branch,
            // else-branch.
            kinder = Fest(new[] { bedingung, dann, sonst });
        }

        public Ast Bedingung { get; }
        public Ast Dann { get; }
        public Ast Sonst { get; }

        public override IReadOnlyList<Ast> Kinder => kinder;

        public override string ToString() => "(if (" + Bedingung + ") then " + Dann + " else " + Sonst + ")";
    }

    /// <summary>Ein Sequenztyp im <c>instance of</c>.</summary>
    internal sealed class Sequenztyp
    {
        /// <summary>
        /// The flags and fields are not checked against each other here; ToString looks at Leer
        /// first, then Item, then Arttest, and only then at Atomar.
        /// </summary>
        public Sequenztyp(bool leer, bool item, Arttest arttest, XmlQualifiedName atomar, Haeufigkeit haeufigkeit)
        {
            Leer = leer;
            Item = item;
            Arttest = arttest;
            Atomar = atomar;
            Haeufigkeit = haeufigkeit;
        }

        /// <summary><c>empty-sequence()</c>.</summary>
        public bool Leer { get; }
        /// <summary><c>item()</c></summary>
        public bool Item { get; }
        /// <summary>Artprüfung, <c>node()</c> oder eine Art des Knotenbaums.</summary>
        public Arttest Arttest { get; }
        /// <summary>Atomarer oder benutzerdefinierter Typ, <c>null</c> bei <see cref="Leer"/>, <see cref="Item"/> oder <see cref="Arttest"/>.</summary>
        public XmlQualifiedName Atomar { get; }
        public Haeufigkeit Haeufigkeit { get; }

        public override string ToString()
        {
            // For the empty sequence the occurrence indicator is never appended, whatever
            // Haeufigkeit holds.
            if (Leer)
            {
                return "empty-sequence()";
            }
            string basis = Item ? "item()" : Arttest != null ? Arttest.ToString() : XPathNamen.Text(Atomar);
            // For example, Item with Beliebig renders as "item()*". Any Haeufigkeit value not
            // listed here adds no suffix.
            switch (Haeufigkeit)
            {
                case Haeufigkeit.Optional: return basis + "?";
                case Haeufigkeit.Beliebig: return basis + "*";
                case Haeufigkeit.MindestensEins: return basis + "+";
                default: return basis;
            }
        }
    }

    /// <summary>Ein einzelner Typ im <c>cast as</c> und <c>castable as</c>.</summary>
    internal sealed class Einzeltyp
    {
        public Einzeltyp(XmlQualifiedName typ, bool optional)
        {
            Typ = typ;
            Optional = optional;
        }

        public XmlQualifiedName Typ { get; }
        public bool Optional { get; }

        /// <summary>
        /// When Optional is set, the type name is followed by "?".
        /// </summary>
        public override string ToString() => XPathNamen.Text(Typ) + (Optional ? "?" : "");
    }

    /// <summary><c>… instance of …</c>.</summary>
    internal sealed class InstanceOf : Ast
    {
        private readonly IReadOnlyList<Ast> kinder;

        public InstanceOf(Ast operand, Sequenztyp typ)
        {
            Operand = operand;
            Typ = typ;
            // Only the operand is a child; the Sequenztyp is kept as a property and is not part of
            // the tree walk.
            kinder = Fest(new[] { operand });
        }

        public Ast Operand { get; }
        public Sequenztyp Typ { get; }

        public override IReadOnlyList<Ast> Kinder => kinder;

        /// <summary>
        /// The outer parentheses keep a chained type test unambiguous when it is nested inside
        /// another expression.
        /// </summary>
        public override string ToString() => "(" + Operand + " instance of " + Typ + ")";
    }

    /// <summary><c>… treat as …</c>.</summary>
    internal sealed class Treat : Ast
    {
        private readonly IReadOnlyList<Ast> kinder;

        public Treat(Ast operand, Sequenztyp typ)
        {
            Operand = operand;
            Typ = typ;
            // As with InstanceOf, the operand is the single child, and the target type is not
            // visited.
            kinder = Fest(new[] { operand });
        }

        public Ast Operand { get; }
        public Sequenztyp Typ { get; }

        public override IReadOnlyList<Ast> Kinder => kinder;

        public override string ToString() => "(" + Operand + " treat as " + Typ + ")";
    }

    /// <summary><c>… cast as …</c>.</summary>
    internal sealed class Cast : Ast
    {
        private readonly IReadOnlyList<Ast> kinder;

        public Cast(Ast operand, Einzeltyp typ)
        {
            Operand = operand;
            Typ = typ;
            // The single child is the operand; the Einzeltyp is held beside the tree rather than
            // in it.
            kinder = Fest(new[] { operand });
        }

        public Ast Operand { get; }
        public Einzeltyp Typ { get; }

        public override IReadOnlyList<Ast> Kinder => kinder;

        public override string ToString() => "(" + Operand + " cast as " + Typ + ")";
    }

    /// <summary><c>… castable as …</c>.</summary>
    internal sealed class Castable : Ast
    {
        private readonly IReadOnlyList<Ast> kinder;

        public Castable(Ast operand, Einzeltyp typ)
        {
            Operand = operand;
            Typ = typ;
            // The layout matches Cast: one operand child, with the Einzeltyp kept only as a
            // property.
            kinder = Fest(new[] { operand });
        }

        public Ast Operand { get; }
        public Einzeltyp Typ { get; }

        public override IReadOnlyList<Ast> Kinder => kinder;

        public override string ToString() => "(" + Operand + " castable as " + Typ + ")";
    }
}
