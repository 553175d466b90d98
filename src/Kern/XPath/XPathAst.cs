/*
 * Defines the concrete expression-tree nodes of the rule language: literals, variable references,
 * function calls, the context item and root, comma sequences, filters, binary and unary operators,
 * and comparisons. Every node is fixed once built. Constructors copy their parts into read-only
 * lists via Fest, and nodes with operands expose them through Kinder, so Ast.Nachfahren walks into
 * them in source order. ToString writes each node back as expression text and wraps every operator
 * in parentheses, so the printed form keeps the tree's grouping without needing precedence rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Xml;

namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>Literal (Zeichenkette oder Zahl) im Ausdruck.</summary>
    internal sealed class Literal:Ast
    {
        public Literal(LiteralArt art,string wert) {Art=art; Wert=wert;}
        public LiteralArt Art {get;}
        public string Wert {get;}
        /// <summary>
        /// String literals are quoted with apostrophes and inner apostrophes are doubled, so Wert
        /// it's prints as 'it''s'; numeric literals print their text unchanged.
        /// </summary>
        public override string ToString() {return Art==LiteralArt.Zeichenkette?"'"+Wert.Replace("'","''")+"'":Wert;}
    }

    /// <summary>Variablenbezug.</summary>
    internal sealed class VariablenRef:Ast
    {
        public VariablenRef(XmlQualifiedName name) {Name=name;}
        public XmlQualifiedName Name {get;}
        /// <summary>
        /// The name goes through XPathNamen.Text, so a name without a namespace prints as a bare
        /// $name.
        /// </summary>
        public override string ToString() {return "$"+XPathNamen.Text(Name);}
    }

    /// <summary>Funktionsaufruf.</summary>
    internal sealed class Funktionsaufruf:Ast
    {
        public Funktionsaufruf(XmlQualifiedName name,IEnumerable<Ast> argumente)
        {
            Name=name;
            Argumente=Fest(argumente);
        }
        public XmlQualifiedName Name {get;}
        public IReadOnlyList<Ast> Argumente {get;}
        /// <summary>
        /// Returning the arguments as children lets tree walks reach each argument, in call order.
        /// </summary>
        public override IReadOnlyList<Ast> Kinder {get {return Argumente;}}
        public override string ToString() {return XPathNamen.Text(Name)+"("+string.Join(", ",Argumente)+")";}
    }

    /// <summary>Kontextelement (<c>.</c>).</summary>
    internal sealed class KontextElement:Ast
    {
        /// <summary>
        /// A single shared instance; the private constructor allows no other, so every context-item
        /// node is this one object.
        /// </summary>
        public static readonly KontextElement Instanz=new KontextElement();
        private KontextElement() {}
        public override string ToString() {return ".";}
    }

    /// <summary>Wurzelausdruck (<c>/</c>).</summary>
    internal sealed class Wurzel:Ast
    {
        /// <summary>
        /// Like KontextElement, every root node is this one shared object.
        /// </summary>
        public static readonly Wurzel Instanz=new Wurzel();
        private Wurzel() {}
        public override string ToString() {return "/";}
    }

    /// <summary>Komma-Ausdruck.</summary>
    internal sealed class SequenzAusdruck:Ast
    {
        public SequenzAusdruck(IEnumerable<Ast> glieder) {Glieder=Fest(glieder);}
        public IReadOnlyList<Ast> Glieder {get;}
        public override IReadOnlyList<Ast> Kinder {get {return Glieder;}}
        /// <summary>
        /// Always parenthesized, so an empty sequence prints as () and two members as (a, b).
        /// </summary>
        public override string ToString() {return "("+string.Join(", ",Glieder)+")";}
    }

    /// <summary>Filterausdruck (Primärausdruck mit Prädikaten).</summary>
    internal sealed class Filter:Ast
    {
        private readonly IReadOnlyList<Ast> kinder;
        public Filter(Ast primaer,IEnumerable<Ast> praedikate)
        {
            Primaer=primaer;
            Praedikate=Fest(praedikate);
            // The primary comes first among the children, ahead of the predicates, so a preorder
            // walk visits it before them.
            kinder=Fest(new[] {primaer}.Concat(Praedikate));
        }
        public Ast Primaer {get;}
        public IReadOnlyList<Ast> Praedikate {get;}
        public override IReadOnlyList<Ast> Kinder {get {return kinder;}}
        /// <summary>
        /// A SequenzAusdruck already prints its own parentheses and is not wrapped again; any other
        /// primary is wrapped, so $x with predicate 1 prints as ($x)[1].
        /// </summary>
        public override string ToString() {return (Primaer is SequenzAusdruck?Primaer.ToString():"("+Primaer+")")+string.Concat(Praedikate.Select(x=>"["+x+"]"));}
    }

    /// <summary>Binärer Operator.</summary>
    internal sealed class Binaer:Ast
    {
        private readonly IReadOnlyList<Ast> kinder;
        public Binaer(BinaerOp op,Ast links,Ast rechts)
        {
            Operator=op; Links=links; Rechts=rechts;
            // The children are kept in the order left, then right, matching the evaluation and
            // print order.
            kinder=Fest(new[] {links,rechts});
        }
        public BinaerOp Operator {get;}
        public Ast Links {get;}
        public Ast Rechts {get;}
        public override IReadOnlyList<Ast> Kinder {get {return kinder;}}
        /// <summary>
        /// Gives the operator text for ToString and for the error messages in Arithmetik; an
        /// operator value outside the listed cases throws ArgumentOutOfRangeException.
        /// </summary>
        public static string Symbol(BinaerOp op)
        {
            switch(op)
            {
                case BinaerOp.Or: return "or";
                case BinaerOp.And: return "and";
                case BinaerOp.Plus: return "+";
                case BinaerOp.Minus: return "-";
                case BinaerOp.Mal: return "*";
                case BinaerOp.Div: return "div";
                case BinaerOp.Idiv: return "idiv";
                case BinaerOp.Mod: return "mod";
                case BinaerOp.Union: return "union";
                case BinaerOp.Intersect: return "intersect";
                case BinaerOp.Except: return "except";
                case BinaerOp.To: return "to";
                default: throw new ArgumentOutOfRangeException(nameof(op));
            }
        }
        /// <summary>
        /// Full parenthesization keeps the grouping: 1 + 2 * 3 parsed as a sum prints as (1 + (2 *
        /// 3)).
        /// </summary>
        public override string ToString() {return "("+Links+" "+Symbol(Operator)+" "+Rechts+")";}
    }

    /// <summary>Unärer Vorzeichenoperator.</summary>
    internal sealed class Unaer:Ast
    {
        private readonly IReadOnlyList<Ast> kinder;
        public Unaer(bool minus,Ast operand) {Minus=minus; Operand=operand; kinder=Fest(new[] {operand});}
        public bool Minus {get;}
        public Ast Operand {get;}
        public override IReadOnlyList<Ast> Kinder {get {return kinder;}}
        /// <summary>
        /// Minus applied to $x prints as (-$x), plus as (+$x).
        /// </summary>
        public override string ToString() {return "("+(Minus?"-":"+")+Operand+")";}
    }

    /// <summary>Vergleich (allgemein/Wert/Knoten).</summary>
    internal sealed class VergleichsAusdruck:Ast
    {
        private readonly IReadOnlyList<Ast> kinder;
        public VergleichsAusdruck(VergleichsArt art,VergleichsOp op,Ast links,Ast rechts)
        {
            Art=art; Operator=op; Links=links; Rechts=rechts;
            kinder=Fest(new[] {links,rechts});
        }
        public VergleichsArt Art {get;}
        public VergleichsOp Operator {get;}
        public Ast Links {get;}
        public Ast Rechts {get;}
        public override IReadOnlyList<Ast> Kinder {get {return kinder;}}
        public string Symbol()
        {
            // Value comparisons use the keyword forms and every other Art uses the symbol forms:
            // Gleich prints as eq for Art Wert, otherwise as =. The operators is, << and >> have
            // only one form.
            bool wert=Art==VergleichsArt.Wert;
            switch(Operator)
            {
                case VergleichsOp.Gleich: return wert?"eq":"=";
                case VergleichsOp.Ungleich: return wert?"ne":"!=";
                case VergleichsOp.Kleiner: return wert?"lt":"<";
                case VergleichsOp.KleinerGleich: return wert?"le":"<=";
                case VergleichsOp.Groesser: return wert?"gt":">";
                case VergleichsOp.GroesserGleich: return wert?"ge":">=";
                case VergleichsOp.Is: return "is";
                case VergleichsOp.Vor: return "<<";
                case VergleichsOp.Nach: return ">>";
                default: throw new ArgumentOutOfRangeException(nameof(Operator));
            }
        }
        public override string ToString() {return "("+Links+" "+Symbol()+" "+Rechts+")";}
    }
}
