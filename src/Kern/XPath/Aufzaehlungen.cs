using System.Xml;

namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>Art eines Tokens aus dem <see cref="Lexer"/>.</summary>
    internal enum TokenArt
    {
        Ende, Dollar, KlammerAuf, KlammerZu, EckigAuf, EckigZu, Komma, At, Plus, Minus, Strich, Frage,
        Gleich, Ungleich, Kleiner, KleinerGleich, Groesser, GroesserGleich, Vor, Nach,
        Schraeg, DoppelSchraeg, Achsentrenner, Stern, SternLokal, PraefixStern, Punkt, ZweiPunkte,
        Zeichenkette, Ganzzahl, Dezimal, Gleitkomma, Name,
    }

    /// <summary>Die Atomtypen des Auswerters; Date steht für alle Zeitwerte.</summary>
    internal enum AtomTyp { String, UntypedAtomic, AnyUri, Boolean, Integer, Decimal, Double, Date }

    /// <summary>Die Achsen eines Schritts.</summary>
    internal enum Axis
    {
        Child, Descendant, Attribute, Self, DescendantOrSelf, FollowingSibling, Following, Namespace,
        Parent, Ancestor, PrecedingSibling, Preceding, AncestorOrSelf,
    }

    /// <summary>Zweistellige Operatoren: Logik, Arithmetik, Knotenmengen, Bereich.</summary>
    internal enum BinaerOp { Or, And, Plus, Minus, Mal, Div, Idiv, Mod, Union, Intersect, Except, To }

    /// <summary>Häufigkeitsangabe eines Sequenztyps (ohne, ?, *, +; Null für empty-sequence()).</summary>
    internal enum Haeufigkeit { GenauEins, Optional, Beliebig, MindestensEins, Null }

    /// <summary>Die Art eines Arttests.</summary>
    internal enum KnotenArt { Node, Text, Comment, ProcessingInstruction, Element, Attribute, DocumentNode, SchemaElement, SchemaAttribute }

    internal enum LiteralArt { Zeichenkette, Ganzzahl, Dezimal, Gleitkomma }

    /// <summary>Allgemeiner (=), Wert- (eq) oder Knotenvergleich (is, &lt;&lt;, &gt;&gt;).</summary>
    internal enum VergleichsArt { Allgemein, Wert, Knoten }

    internal enum VergleichsOp { Gleich, Ungleich, Kleiner, KleinerGleich, Groesser, GroesserGleich, Is, Vor, Nach }

    /// <summary>Der Rumpf einer Funktion: Kontext und schon angeglichene Argumente.</summary>
    internal delegate Sequenz Funktionsrumpf(Kontext kontext, Sequenz[] argumente);

    /// <summary>Verzeichnis der Funktionen nach Name und Stelligkeit.</summary>
    internal interface IFunktionen
    {
        /// <summary>Die Funktion; <c>null</c>, wenn keine passt.</summary>
        Funktion Finde(XmlQualifiedName name, int stelligkeit);
    }
}
