/*
 * Turns XPath expression text, match patterns and sequence-type annotations into syntax trees by
 * recursive descent over a token list that the lexer produces up front. Each public entry point
 * creates a fresh parser, calls one grammar rule and then requires that all input was consumed.
 * The grammar methods call each other in the order of the precedence chain below. Each one returns
 * a subtree and leaves the shared index on the first token it did not use. Namespace prefixes are
 * resolved while parsing against the supplied dictionary, and syntax errors are raised as a
 * Ladefehler carrying the source text and the token position.
 */
using System;
using System.Collections.Generic;
using System.Xml;

namespace Talrolor.ERechnung.Kern.XPath
{
    // ------------------------------------------------------------------
    //  Parser
    //
    //  Grammatik nach XPath 3.1.
    //  Die Präzedenzkette (aufsteigend) ist:
    //
    //      Oder            or
    //      Und             and
    //      Vergleiche      = != < <= > >= eq ne lt le gt ge is << >>
    //      Bereich         to
    //      Additiv         + -
    //      Multiplikativ   * div idiv mod
    //      Vereinigung     union |
    //      SchnittDiff.    intersect except
    //      Nacheinander    instance of / treat as / castable as / cast as
    //      Vorzeichen      - +
    //      Pfad            /  //  Präfixschritte   Filter
    //      Primaer         Literal, Variable, (Ausdruck), Funktionsaufruf
    // ------------------------------------------------------------------
    internal sealed class Parser
    {
        /// <summary>
        /// The source text is kept only so that error objects can report it together with a token
        /// position.
        /// </summary>
        private readonly string text;
        /// <summary>
        /// The complete token list from the lexer. Grammar methods read it through the index and
        /// never change it.
        /// </summary>
        private readonly IReadOnlyList<Token> token;
        /// <summary>
        /// Prefix-to-namespace map that the caller supplies. It is consulted for every prefixed
        /// name, step test and function name.
        /// </summary>
        private readonly IDictionary<string, string> namensraeume;
        /// <summary>
        /// Position of the current token. It starts at 0 and is moved by Weiter or, where two
        /// tokens are already known to match, by adding 2 directly.
        /// </summary>
        private int index;

        /// <summary>
        /// Lexes the entire text in the constructor, so a lexical error surfaces before any grammar
        /// rule runs.
        /// </summary>
        private Parser(string text, IDictionary<string, string> namensraeume)
        {
            this.text = text;
            this.namensraeume = namensraeume;
            this.token = Lexer.Zerlege(text);
        }

        /// <summary>Zerlegt einen gewöhnlichen XPath-Ausdruck in seinen Syntaxbaum.</summary>
        public static Ast Parse(string ausdruck, IDictionary<string, string> namensraeume)
        {
            // A new parser per call keeps the index and token list from being shared between
            // parses.
            Parser p = new Parser(ausdruck, namensraeume);
            Ast wurzel = p.Ausdruck();
            // Without this check, trailing input such as the ")" in "a)" would be silently
            // ignored, because Ausdruck stops at the first token it cannot use.
            p.ErwarteEnde();
            return wurzel;
        }

        /// <summary>Zerlegt ein match-Muster in seinen Syntaxbaum.</summary>
        public static Ast ParseMuster(string muster, IDictionary<string, string> namensraeume)
        {
            // Same pattern as Parse, but starts at the pattern grammar, which admits fewer step
            // forms.
            Parser p = new Parser(muster, namensraeume);
            Ast wurzel = p.Muster();
            p.ErwarteEnde();
            return wurzel;
        }

        /// <summary>Zerlegt eine SequenceType-Angabe (z. B. in instance of).</summary>
        public static Sequenztyp ParseSequenztyp(string typ, IDictionary<string, string> namensraeume)
        {
            // Parses a sequence type on its own and rejects anything left after the occurrence
            // indicator.
            Parser p = new Parser(typ, namensraeume);
            Sequenztyp ergebnis = p.SequenzTyp();
            p.ErwarteEnde();
            return ergebnis;
        }

        // -------------------------------------------------- Tokenbehandlung

        private Token Aktuell { get { return token[index]; } }

        /// <summary>
        /// Looks ahead without consuming. The position is clamped to the last token, so looking
        /// past the end yields the last token instead of an index error.
        /// </summary>
        private Token Vorschau(int versatz = 1)
        {
            return token[Math.Min(index + versatz, token.Count - 1)];
        }

        /// <summary>
        /// Compares only the token kind. Word operators such as "and" are checked with IstWort
        /// instead.
        /// </summary>
        private bool Ist(TokenArt art) { return Aktuell.Art == art; }

        /// <summary>Prüft auf einen ungeschützen Namen (kein Präfix!).</summary>
        private bool IstWort(string wort) { return Aktuell.IstWort(wort); }

        /// <summary>
        /// Returns the token it consumes. The index does not move past an end token, so repeated
        /// calls at the end keep returning it.
        /// </summary>
        private Token Weiter()
        {
            Token aktuell = Aktuell;
            if (aktuell.Art != TokenArt.Ende)
                index++;
            return aktuell;
        }

        /// <summary>
        /// Builds the exception without throwing it, so call sites write "throw Fehler(...)" and
        /// the compiler sees that control does not continue.
        /// </summary>
        private Ladefehler Fehler(string grund)
        {
            return Fehler(grund, Aktuell);
        }

        private Ladefehler Fehler(string grund, Token t)
        {
            // The position comes from the given token. This lets QName and Namensraum point at the
            // offending name rather than at the current token.
            return new Ladefehler(grund, text, t.Position);
        }

        /// <summary>
        /// Produces a readable token description for error messages.
        /// </summary>
        private static string Beschreibe(Token t)
        {
            if (t.Art == TokenArt.Ende)
                return "Ende des Ausdrucks";
            if (t.Art == TokenArt.Zeichenkette)
                return "Zeichenkette „'" + t.Text.Replace("'", "''") + "'“";
            return "„" + t.Text + "“";
        }

        /// <summary>
        /// Consumes and returns the token when it has the expected kind; otherwise throws with a
        /// description of what was found instead.
        /// </summary>
        private Token Erwarte(TokenArt art, string was)
        {
            if (!Ist(art))
                throw Fehler(was + " erwartet, gefunden " + Beschreibe(Aktuell));
            return Weiter();
        }

        private void ErwarteWort(string wort)
        {
            if (!IstWort(wort))
                throw Fehler("„" + wort + "“ erwartet, gefunden " + Beschreibe(Aktuell));
            Weiter();
        }

        /// <summary>
        /// Does not consume anything. It only checks that the grammar rule stopped exactly at the
        /// end token.
        /// </summary>
        private void ErwarteEnde()
        {
            if (!Ist(TokenArt.Ende))
                throw Fehler("Unerwartet: " + Beschreibe(Aktuell));
        }

        /// <summary>
        /// Looks the prefix up in the supplied dictionary first, so a caller mapping for "xml"
        /// takes precedence over the built-in binding below.
        /// </summary>
        private string Namensraum(string praefix, Token t)
        {
            string raum;
            if (namensraeume.TryGetValue(praefix, out raum))
                return raum;

            // Das Präfix „xml“ ist immer ohne Deklaration gebunden.
            if (praefix == "xml")
                return "http://www.w3.org/XML/1998/namespace";

            // An unbound prefix is a parse error located at the token that used it.
            throw Fehler("Unbekanntes Namensraum-Präfix „" + praefix + "“", t);
        }

        /// <summary>
        /// Resolves a name token to a qualified name. The standard argument is the namespace for
        /// unprefixed names: "" for variables, types and name tests, and the functions namespace
        /// for function calls.
        /// </summary>
        private XmlQualifiedName QName(Token t, string standard)
        {
            if (t.Art != TokenArt.Name)
                throw Fehler("Name erwartet, gefunden " + Beschreibe(t), t);

            string raum = (t.Praefix == null) ? standard : Namensraum(t.Praefix, t);
            return new XmlQualifiedName(t.Lokal, raum);
        }

        // ------------------------------------------------------ Ausdruck

        /// <summary>Komma-Ausdruck; das Komma baut eine Sequenzverkettung auf.</summary>
        private Ast Ausdruck()
        {
            // A single expression is returned unwrapped. Only when a comma follows is a
            // SequenzAusdruck built, e.g. "1, 2, 3" gives one node with three items.
            Ast links = EinzelAusdruck();
            if (!Ist(TokenArt.Komma))
                return links;

            List<Ast> st = new List<Ast> { links };
            while (Ist(TokenArt.Komma))
            {
                Weiter();
                st.Add(EinzelAusdruck());
            }
            return new SequenzAusdruck(st);
        }

        /// <summary>Ein Ausdruck, der nach dem Komma weitergehen muss.</summary>
        private Ast EinzelAusdruck()
        {
            // for $x in ... return ...
            if (IstWort("for") && Vorschau().Art == TokenArt.Dollar)
            {
                // Consumes "for". Bindungen then expects the "$".
                Weiter();
                List<Bindung> bindungen = Bindungen();
                ErwarteWort("return");
                return new For(bindungen, EinzelAusdruck());
            }

            // some/every $x in ... satisfies ...
            if ((IstWort("some") || IstWort("every")) && Vorschau().Art == TokenArt.Dollar)
            {
                // The consumed keyword decides the quantifier: true for every, false for some.
                bool alle = Weiter().Lokal == "every";
                List<Bindung> bindungen = Bindungen();
                ErwarteWort("satisfies");
                return new Quantor(alle, bindungen, EinzelAusdruck());
            }

            // if (...) then ... else ...
            if (IstWort("if") && Vorschau().Art == TokenArt.KlammerAuf)
            {
                // Consumes both "if" and "(", which the lookahead above has already confirmed.
                Weiter();
                Weiter();
                // The condition is a full Ausdruck, so "if (a, b)" tests a two-item sequence.
                Ast bedingung = Ausdruck();
                Erwarte(TokenArt.KlammerZu, "„)“");
                ErwarteWort("then");
                Ast dann = EinzelAusdruck();
                ErwarteWort("else");
                return new Wenn(bedingung, dann, EinzelAusdruck());
            }

            // No keyword form applies, so parsing goes down the operator precedence chain.
            return Oder();
        }

        /// <summary>
        /// Reads one or more "$name in expr" clauses separated by commas. Each binding expression
        /// is an EinzelAusdruck, so a comma ends it instead of building a sequence.
        /// </summary>
        private List<Bindung> Bindungen()
        {
            List<Bindung> st = new List<Bindung>();
            while (true)
            {
                Erwarte(TokenArt.Dollar, "„$“");
                // Variable names without a prefix get the empty namespace.
                XmlQualifiedName name = QName(Weiter(), "");
                ErwarteWort("in");
                st.Add(new Bindung(name, EinzelAusdruck()));
                if (!Ist(TokenArt.Komma))
                    return st;
                Weiter();
            }
        }

        // ------------------------------------------- binäre Operatoren

        private Ast Oder()
        {
            // Left-associative: "a or b or c" becomes Or(Or(a, b), c). Because Und is called for
            // each operand, "and" binds tighter.
            Ast links = Und();
            while (IstWort("or"))
            {
                Weiter();
                links = new Binaer(BinaerOp.Or, links, Und());
            }
            return links;
        }

        private Ast Und()
        {
            Ast links = Vergleiche();
            while (IstWort("and"))
            {
                Weiter();
                links = new Binaer(BinaerOp.And, links, Vergleiche());
            }
            return links;
        }

        /// <summary>
        /// Reads at most one comparison. In "a = b = c" the second "=" is left unconsumed, and at
        /// top level ErwarteEnde then rejects it.
        /// </summary>
        private Ast Vergleiche()
        {
            Ast links = Bereich();
            VergleichsArt art;
            VergleichsOp op;
            if (!VergleichsOperator(out art, out op))
                return links;

            // VergleichsOperator only inspects the token, so the operator is consumed here.
            Weiter();
            return new VergleichsAusdruck(art, op, links, Bereich());
        }

        /// <summary>Liest den aktuellen Vergleichsoperator (Symbol oder Wort).</summary>
        private bool VergleichsOperator(out VergleichsArt art, out VergleichsOp op)
        {
            // The defaults are the general kind and Gleich, so the "=" case and the "eq" case only
            // need to change the kind.
            art = VergleichsArt.Allgemein;
            op = VergleichsOp.Gleich;

            switch (Aktuell.Art)
            {
                case TokenArt.Gleich: return true;
                case TokenArt.Ungleich: op = VergleichsOp.Ungleich; return true;
                case TokenArt.Kleiner: op = VergleichsOp.Kleiner; return true;
                case TokenArt.KleinerGleich: op = VergleichsOp.KleinerGleich; return true;
                case TokenArt.Groesser: op = VergleichsOp.Groesser; return true;
                case TokenArt.GroesserGleich: op = VergleichsOp.GroesserGleich; return true;
                case TokenArt.Vor: art = VergleichsArt.Knoten; op = VergleichsOp.Vor; return true;
                case TokenArt.Nach: art = VergleichsArt.Knoten; op = VergleichsOp.Nach; return true;
                case TokenArt.Name:
                    // Mit Präfix kann ein Name niemals der Operator sein.
                    if (Aktuell.Praefix != null)
                        return false;
                    // Every unprefixed word operator is a value comparison, except "is", which is
                    // switched to a node comparison below.
                    art = VergleichsArt.Wert;
                    switch (Aktuell.Lokal)
                    {
                        case "eq": return true;
                        case "ne": op = VergleichsOp.Ungleich; return true;
                        case "lt": op = VergleichsOp.Kleiner; return true;
                        case "le": op = VergleichsOp.KleinerGleich; return true;
                        case "gt": op = VergleichsOp.Groesser; return true;
                        case "ge": op = VergleichsOp.GroesserGleich; return true;
                        case "is": art = VergleichsArt.Knoten; op = VergleichsOp.Is; return true;
                        default: return false;
                    }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Like Vergleiche, only one "to" is read. "1 to 3 to 5" leaves the second "to" for the
        /// caller.
        /// </summary>
        private Ast Bereich()
        {
            Ast links = Additiv();
            if (!IstWort("to"))
                return links;
            Weiter();
            return new Binaer(BinaerOp.To, links, Additiv());
        }

        private Ast Additiv()
        {
            Ast links = Multiplikativ();
            while (Ist(TokenArt.Plus) || Ist(TokenArt.Minus))
            {
                // The consumed token decides the operator. Left association gives "5 - 2 - 1" as
                // Minus(Minus(5, 2), 1).
                BinaerOp op = Weiter().Art == TokenArt.Plus ? BinaerOp.Plus : BinaerOp.Minus;
                links = new Binaer(op, links, Multiplikativ());
            }
            return links;
        }

        private Ast Multiplikativ()
        {
            // A star reaching this point after an operand is multiplication. In step position the
            // same token is read as a name test by SchrittAusdruck.
            Ast links = Vereinigung();
            while (true)
            {
                BinaerOp op;
                // The word operators match only without a prefix, because IstWort rejects prefixed
                // names.
                if (Ist(TokenArt.Stern)) op = BinaerOp.Mal;
                else if (IstWort("div")) op = BinaerOp.Div;
                else if (IstWort("idiv")) op = BinaerOp.Idiv;
                else if (IstWort("mod")) op = BinaerOp.Mod;
                else return links;

                Weiter();
                links = new Binaer(op, links, Vereinigung());
            }
        }

        private Ast Vereinigung()
        {
            Ast links = SchnittDifferenz();
            // The symbol "|" and the word "union" build the same Union node.
            while (Ist(TokenArt.Strich) || IstWort("union"))
            {
                Weiter();
                links = new Binaer(BinaerOp.Union, links, SchnittDifferenz());
            }
            return links;
        }

        private Ast SchnittDifferenz()
        {
            Ast links = InstanzVon();
            while (IstWort("intersect") || IstWort("except"))
            {
                // The consumed token's local name decides between Intersect and Except.
                BinaerOp op = Weiter().Lokal == "intersect" ? BinaerOp.Intersect : BinaerOp.Except;
                links = new Binaer(op, links, InstanzVon());
            }
            return links;
        }

        /// <summary>
        /// Two-word operators are recognised only when both words are adjacent tokens, e.g.
        /// "instance" followed by "of".
        /// </summary>
        private bool IstWortpaar(string erstes, string zweites)
        {
            return IstWort(erstes) && Vorschau().IstWort(zweites);
        }

        private Ast InstanzVon()
        {
            Ast links = BehandleAls();
            if (!IstWortpaar("instance", "of"))
                return links;
            // Skips both words that IstWortpaar has checked, then reads the type.
            index += 2;
            // At most one "instance of" is applied. The four type operators nest from here down to
            // UmwandelnAls, so cast binds tightest.
            return new InstanceOf(links, SequenzTyp());
        }

        private Ast BehandleAls()
        {
            Ast links = UmwandelbarAls();
            if (!IstWortpaar("treat", "as"))
                return links;
            index += 2;
            return new Treat(links, SequenzTyp());
        }

        private Ast UmwandelbarAls()
        {
            Ast links = UmwandelnAls();
            if (!IstWortpaar("castable", "as"))
                return links;
            index += 2;
            // castable and cast take a single type with an optional "?", not a full sequence type.
            return new Castable(links, EinzelTyp());
        }

        private Ast UmwandelnAls()
        {
            Ast links = Vorzeichen();
            if (!IstWortpaar("cast", "as"))
                return links;
            index += 2;
            return new Cast(links, EinzelTyp());
        }

        /// <summary>
        /// Recursive, so repeated signs nest: "--1" becomes Unaer(true, Unaer(true, 1)).
        /// </summary>
        private Ast Vorzeichen()
        {
            if (!Ist(TokenArt.Minus) && !Ist(TokenArt.Plus))
                return PfadAusdruck();
            bool negativ = Weiter().Art == TokenArt.Minus;
            return new Unaer(negativ, Vorzeichen());
        }

        // ------------------------------------------------------ match-Muster

        private static readonly HashSet<string> MusterFunktionen = new HashSet<string>
        {
            "doc", "id", "element-with-id", "key", "root",
        };

        /// <summary>
        /// Words that start a kind test when followed by "(" and so must not be parsed as function
        /// calls.
        /// </summary>
        private static readonly HashSet<string> ArtWorte = new HashSet<string>
        {
            "node", "text", "comment", "processing-instruction", "element",
            "attribute", "document-node", "schema-element", "schema-attribute",
        };

        /// <summary>
        /// A leading "." pattern is handled here, because the pattern step grammar does not accept
        /// the dot. Predicates turn it into a Filter over the context item.
        /// </summary>
        private Ast Muster()
        {
            if (Ist(TokenArt.Punkt))
            {
                Weiter();
                List<Ast> praedikate = Praedikate();
                if (praedikate.Count > 0)
                    return new Filter(KontextElement.Instanz, praedikate);
                return KontextElement.Instanz;
            }
            return MusterVereinigung();
        }

        /// <summary>
        /// Same structure as Vereinigung, but the operands are pattern paths, so arithmetic and
        /// comparisons cannot appear outside predicates.
        /// </summary>
        private Ast MusterVereinigung()
        {
            Ast links = MusterSchnitt();
            while (Ist(TokenArt.Strich) || IstWort("union"))
            {
                Weiter();
                links = new Binaer(BinaerOp.Union, links, MusterSchnitt());
            }
            return links;
        }

        private Ast MusterSchnitt()
        {
            Ast links = PfadMuster();
            while (IstWort("intersect") || IstWort("except"))
            {
                BinaerOp op = Weiter().Lokal == "intersect" ? BinaerOp.Intersect : BinaerOp.Except;
                links = new Binaer(op, links, PfadMuster());
            }
            return links;
        }

        /// <summary>
        ///  PathExpr in einem Muster: PatternStep und PredicateList;
        ///  „/“ und „//“ münden in PatternRelativePart.
        /// </summary>
        private Ast PfadMuster()
        {
            // MusterAnfang reads only the first step, so function calls and variables are allowed
            // at the start of a pattern path and nowhere else.
            return Pfadgeruest(MusterAnfang, MusterSchritt, true);
        }

        /// <summary>Erster Schritt eines Musterpfads: Funktionsaufruf oder Variable mit Prädikaten, sonst ein Musterschritt.</summary>
        private Ast MusterAnfang()
        {
            // A pattern may begin with one of the listed functions (unprefixed) or a variable,
            // optionally followed by predicates; any other start is an ordinary pattern step.
            Token t = Aktuell;
            bool funktion = t.Art == TokenArt.Name && t.Praefix == null
                && Vorschau().Art == TokenArt.KlammerAuf
                && MusterFunktionen.Contains(t.Lokal);

            if (funktion || t.Art == TokenArt.Dollar)
            {
                // Primaer handles the "$" case and reads the variable reference.
                Ast basis = funktion ? Funktionsaufruf() : Primaer();
                List<Ast> praedikate = Praedikate();
                return (praedikate.Count == 0) ? basis : new Filter(basis, praedikate);
            }

            return MusterSchritt();
        }

        /// <summary>In Mustern zulässige Achsen.</summary>
        private static bool IstMusterAchse(Axis achse)
        {
            // The six axes accepted in pattern steps. Any other axis name in a pattern is rejected
            // in MusterSchritt.
            return achse == Axis.Child || achse == Axis.Descendant || achse == Axis.Attribute
                || achse == Axis.Self || achse == Axis.DescendantOrSelf || achse == Axis.Namespace;
        }

        /// <summary>
        ///  Ein Musterschritt: geklammertes Muster oder NodeTest bzw. KindNodeTest,
        ///  dem höchstens „@“ oder eine in Mustern erlaubte Achse vorangestellt wurde.
        /// </summary>
        private Ast MusterSchritt()
        {
            Token t = Aktuell;

            // Geklammertes Muster, gegebenenfalls mit Prädikaten.
            if (t.Art == TokenArt.KlammerAuf)
            {
                Weiter();
                Ast basis = MusterVereinigung();
                Erwarte(TokenArt.KlammerZu, "„)“");
                List<Ast> praedikate = Praedikate();
                return (praedikate.Count == 0) ? basis : new Filter(basis, praedikate);
            }

            // Child is the default axis. The offen flag records whether "@" or an explicit axis
            // was written, which blocks the automatic switch to the attribute axis below.
            Axis achse = Axis.Child;
            bool offen = false;

            if (t.Art == TokenArt.At)
            {
                Weiter();
                achse = Axis.Attribute;
                offen = true;
            }
            else if (t.Art == TokenArt.Name && Vorschau().Art == TokenArt.Achsentrenner)
            {
                Axis name;
                // A prefixed axis name, an unknown axis, or a valid axis not allowed in patterns
                // all give the same error.
                if (t.Praefix != null || !Achsen.Finde(t.Lokal, out name) || !IstMusterAchse(name))
                    throw Fehler("In Mustern ist die Achse „" + t.Text + "“ nicht erlaubt");
                // Skips the axis name and the "::" separator.
                index += 2;
                achse = name;
                offen = true;
            }
            else
            {
                // With muster true, literals, ".", "..", and "$" cannot start a step here.
                if (!KannSchrittBeginnen(true))
                    throw Fehler("Musterschritt erwartet, gefunden " + Beschreibe(t));

                if (t.Art == TokenArt.Name && Vorschau().Art == TokenArt.KlammerAuf)
                {
                    // A name followed by "(" is accepted in this position only if it is an
                    // unprefixed kind-test word, e.g. text().
                    if (t.Praefix != null || !ArtWorte.Contains(t.Lokal))
                        throw Fehler("Funktionsaufruf „" + t.Text + "“ ist in Mustern nur am Anfang erlaubt");
                }
            }

            Knotentest test = LiesKnotentest(achse);

            // Ein auf eine Attributart prüfender Schritt ohne ausdrückliche Achse wählt die Achse „attribute“.
            if (!offen && test is Arttest art && (art.Art == KnotenArt.Attribute || art.Art == KnotenArt.SchemaAttribute))
                achse = Axis.Attribute;

            return new Schritt(achse, test, Praedikate());
        }

        /// <summary>Pfadteil // in einem Pfadgerüst</summary>
        private static Schritt NachfahrenSchritt()
        {
            // Stands for "//": descendant-or-self::node() with no predicates, inserted as a
            // separate path part.
            return new Schritt(Axis.DescendantOrSelf, Arttest.AlleKnoten, new Ast[0]);
        }

        /// <summary>
        ///  Der aktuelle Token könnte einen Schritt oder eine Primärdatenart beginnen.
        /// </summary>
        private bool KannSchrittBeginnen(bool muster)
        {
            // Used after a leading "/" to tell a lone root from a root followed by a step, and as
            // a guard in MusterSchritt.
            switch (Aktuell.Art)
            {
                case TokenArt.Name:
                case TokenArt.Stern:
                case TokenArt.PraefixStern:
                case TokenArt.SternLokal:
                case TokenArt.At:
                case TokenArt.KlammerAuf:
                    return true;
                case TokenArt.Punkt:
                case TokenArt.ZweiPunkte:
                case TokenArt.Dollar:
                case TokenArt.Zeichenkette:
                case TokenArt.Ganzzahl:
                case TokenArt.Dezimal:
                case TokenArt.Gleitkomma:
                    // These tokens can start a step in ordinary expressions but not in patterns.
                    return !muster;
                default:
                    return false;
            }
        }

        /// <summary>
        ///  Pfadausdruck — relative Pfade sowie absolute Pfade mit „/“ und „//“.
        /// </summary>
        private Ast PfadAusdruck()
        {
            // For ordinary expressions the first step and later steps use the same step reader.
            return Pfadgeruest(SchrittAusdruck, SchrittAusdruck, false);
        }

        /// <summary>
        ///  Baut einen Pfad aus den Anführern „/“, „//“ und einem
        ///  Erstschritt auf; <paramref name="anfang" /> liest den ersten
        ///  Schritt eines relativen Pfads.<br/>
        ///  Der Aufruf findet ausschließlich vom Komfortpfadausdruck und vom 
        ///  Musterstil aus statt.
        /// </summary>
        private Ast Pfadgeruest(Func<Ast> anfang, Func<Ast> schritt, bool muster)
        {
            // Collects the path parts in order. "//" inserts NachfahrenSchritt parts between them.
            List<Ast> teile = new List<Ast>();
            // Checked before the leading slash is consumed. It decides whether the result is an
            // absolute Pfad.
            bool absolut = Ist(TokenArt.Schraeg) || Ist(TokenArt.DoppelSchraeg);

            if (Ist(TokenArt.Schraeg))
            {
                Weiter();
                if (!KannSchrittBeginnen(muster))
                    return Wurzel.Instanz; // alleinstehendes /
                teile.Add(schritt());
            }
            else if (Ist(TokenArt.DoppelSchraeg))
            {
                Weiter();
                // Example: "//a" yields parts [descendant-or-self::node(), a] and is marked
                // absolute.
                teile.Add(NachfahrenSchritt());
                teile.Add(schritt());
            }
            else
            {
                // Only a relative path uses the anfang reader for its first step. After any "/"
                // the schritt reader is used.
                teile.Add(anfang());
            }

            while (Ist(TokenArt.Schraeg) || Ist(TokenArt.DoppelSchraeg))
            {
                if (Weiter().Art == TokenArt.DoppelSchraeg)
                    teile.Add(NachfahrenSchritt());
                teile.Add(schritt());
            }

            if (!absolut && teile.Count == 1)
                return teile[0];
            return new Pfad(absolut, teile);
        }

        /// <summary>Ein Pfadschritt des Komfortpfadausdrucks: einfacher Schritt, Achsenschritt oder Primäraudruck mit Praedikaten.</summary>
        private Ast SchrittAusdruck()
        {
            // The checks below run in order: "..", "@", explicit axis, kind test, name test, and
            // finally a primary expression. The order matters because a name may start several of
            // these forms.
            Token t = Aktuell;

            // elternachse „..“
            if (t.Art == TokenArt.ZweiPunkte)
            {
                Weiter();
                // ".." is parent::node() and may still take predicates.
                return new Schritt(Axis.Parent, Arttest.AlleKnoten, Praedikate());
            }

            if (t.Art == TokenArt.At)
            {
                Weiter();
                return new Schritt(Axis.Attribute, LiesKnotentest(Axis.Attribute), Praedikate());
            }

            // Ausdrucksschritt: <achse::knotentest>[praedikat]
            if (t.Art == TokenArt.Name && Vorschau().Art == TokenArt.Achsentrenner)
            {
                Axis achse;
                // Any axis known to Achsen is allowed here, unlike in patterns.
                if (t.Praefix != null || !Achsen.Finde(t.Lokal, out achse))
                    throw Fehler("Unbekannte Achse „" + t.Text + "“");
                // Skips the axis name and "::".
                index += 2;
                return new Schritt(achse, LiesKnotentest(achse), Praedikate());
            }

            // Namen mit Arttest
            if (t.Art == TokenArt.Name && Vorschau().Art == TokenArt.KlammerAuf
                && t.Praefix == null && ArtWorte.Contains(t.Lokal))
            {
                Knotentest test = LiesKnotentest(Axis.Child);
                Arttest art = test as Arttest;
                // A kind test for attributes moves the step to the attribute axis; every other
                // kind test stays on the child axis.
                return new Schritt((art != null && (art.Art == KnotenArt.Attribute
                    || art.Art == KnotenArt.SchemaAttribute)) ? Axis.Attribute : Axis.Child, test, Praedikate());
            }

            // Namenstest: Name ohne „(“ (kann kein Funktionsaufruf sein).
            // node() ist ein Arttest, obwohl es ein Funktionsaufrufzeichen aufweist.
            if ((t.Art == TokenArt.Name && Vorschau().Art != TokenArt.KlammerAuf)
                || t.Art == TokenArt.Stern || t.Art == TokenArt.PraefixStern || t.Art == TokenArt.SternLokal)
            {
                // Names not followed by "(" and the three star forms become child-axis name tests.
                return new Schritt(Axis.Child, LiesKnotentest(Axis.Child), Praedikate());
            }

            // Alles andere ist ein Primäraudruck, dem Präd. folgen können.
            Ast basis = Primaer();
            List<Ast> praedikate = Praedikate();
            // Without predicates the primary is returned as is. Otherwise a Filter wraps it.
            return (praedikate.Count == 0) ? basis : new Filter(basis, praedikate);
        }

        /// <summary>
        /// Reads zero or more bracketed predicates. Each one is a full Ausdruck, so a comma inside
        /// brackets builds a sequence. An empty list lets callers skip the Filter node.
        /// </summary>
        private List<Ast> Praedikate()
        {
            List<Ast> st = new List<Ast>();
            while (Ist(TokenArt.EckigAuf))
            {
                Weiter();
                st.Add(Ausdruck());
                Erwarte(TokenArt.EckigZu, "„]“");
            }
            return st;
        }

        /// <summary>Knotentest hinter einer Achse: Namenstest mit Präfix oder Arttest.</summary>
        private Knotentest LiesKnotentest(Axis achse)
        {
            Token t = Aktuell;

            // A plain "*" matches any name in any namespace.
            if (t.Art == TokenArt.Stern)
            {
                Weiter();
                return Namenstest.Alle;
            }
            if (t.Art == TokenArt.SternLokal)
            {
                Weiter();
                // "*:local" leaves the namespace open and fixes only the local name.
                return new Namenstest(null, t.Lokal);
            }
            if (t.Art == TokenArt.PraefixStern)
            {
                Weiter();
                // "p:*" fixes the namespace from the prefix and leaves the local name open.
                return new Namenstest(Namensraum(t.Praefix, t), null);
            }
            if (t.Art != TokenArt.Name)
                throw Fehler("Knotentest erwartet nach Achse " + Achsen.Name(achse) + ", gefunden " + Beschreibe(t));

            // LiesArttest consumes the kind word itself, so no token is consumed before this
            // branch.
            if (t.Praefix == null && ArtWorte.Contains(t.Lokal) && Vorschau().Art == TokenArt.KlammerAuf)
                return LiesArttest();

            Weiter();
            // An unprefixed name test is given the empty namespace.
            XmlQualifiedName name = QName(t, "");
            return new Namenstest(name.Namespace, name.Name);
        }

        private Arttest LiesArttest()
        {
            // Consumes the kind word and then the "(".
            string art = Weiter().Lokal;
            Erwarte(TokenArt.KlammerAuf, "„(“");

            Arttest ergebnis;
            switch (art)
            {
                case "node":
                    ergebnis = Arttest.AlleKnoten;
                    break;
                case "text":
                    ergebnis = new Arttest(KnotenArt.Text, null, null, false, null, null);
                    break;
                case "comment":
                    ergebnis = new Arttest(KnotenArt.Comment, null, null, false, null, null);
                    break;
                case "processing-instruction":
                    string ziel = null;
                    // The processing-instruction target may be given as a string literal, which is
                    // trimmed, or as an unprefixed name. Without either the test has no target.
                    if (Ist(TokenArt.Zeichenkette))
                        ziel = Weiter().Text.Trim();
                    else if (Ist(TokenArt.Name) && Aktuell.Praefix == null)
                        ziel = Weiter().Lokal;
                    ergebnis = new Arttest(KnotenArt.ProcessingInstruction, null, null, false, ziel, null);
                    break;
                case "element":
                case "attribute":
                    ergebnis = ElementOderAttributTest(art == "element" ? KnotenArt.Element : KnotenArt.Attribute);
                    break;
                case "schema-element":
                case "schema-attribute":
                    ergebnis = new Arttest(art == "schema-element" ? KnotenArt.SchemaElement : KnotenArt.SchemaAttribute,
                        QName(Weiter(), ""), null, false, null, null);
                    break;
                // With the callers' ArtWorte checks, document-node is the only word that can reach
                // this branch.
                default: // document-node
                    Arttest inhalt = null;
                    // Only element() or schema-element() may appear inside document-node(); it is
                    // read by a recursive call.
                    if (Aktuell.IstWort("element") || Aktuell.IstWort("schema-element"))
                    {
                        if (Vorschau().Art != TokenArt.KlammerAuf)
                            throw Fehler("„(“ erwartet", Vorschau());
                        inhalt = LiesArttest();
                    }
                    ergebnis = new Arttest(KnotenArt.DocumentNode, null, null, false, null, inhalt);
                    break;
            }

            // Every kind test ends with ")", including the nested one inside document-node.
            Erwarte(TokenArt.KlammerZu, "„)“");
            return ergebnis;
        }

        /// <summary>element() bzw. attribute() werden aufgerufen.</summary>
        private Arttest ElementOderAttributTest(KnotenArt art)
        {
            // An empty argument list gives a test with neither name nor type.
            if (Ist(TokenArt.KlammerZu))
                return new Arttest(art, null, null, false, null, null);

            XmlQualifiedName name = null;
            // "*" consumes the token and leaves the name null, i.e. any name.
            if (Ist(TokenArt.Stern))
                Weiter();
            else
                name = QName(Weiter(), "");

            if (!Ist(TokenArt.Komma))
                return new Arttest(art, name, null, false, null, null);

            Weiter();
            // After a comma, a type name is required.
            XmlQualifiedName typ = QName(Weiter(), "");

            bool nillbar = false;
            // A "?" after the type marks nillable and is accepted only for element tests.
            if (art == KnotenArt.Element && Ist(TokenArt.Frage))
            {
                Weiter();
                nillbar = true;
            }
            return new Arttest(art, name, typ, nillbar, null, null);
        }

        // ------------------------------------------------------ Primäraudruck

        private Ast Primaer()
        {
            // Literals keep the raw token text. Converting it to a value is left to whatever
            // consumes the Literal.
            Token t = Aktuell;
            switch (t.Art)
            {
                case TokenArt.Zeichenkette:
                    Weiter();
                    return new Literal(LiteralArt.Zeichenkette, t.Text);
                case TokenArt.Ganzzahl:
                    Weiter();
                    return new Literal(LiteralArt.Ganzzahl, t.Text);
                case TokenArt.Dezimal:
                    Weiter();
                    return new Literal(LiteralArt.Dezimal, t.Text);
                case TokenArt.Gleitkomma:
                    Weiter();
                    return new Literal(LiteralArt.Gleitkomma, t.Text);
                case TokenArt.Punkt:
                    Weiter();
                    return KontextElement.Instanz;
                case TokenArt.Dollar:
                    Weiter();
                    // Consumes the "$", then the name token. Variable names without a prefix get
                    // the empty namespace.
                    return new VariablenRef(QName(Weiter(), ""));
                case TokenArt.KlammerAuf:
                    Weiter();
                    if (Ist(TokenArt.KlammerZu))
                    {
                        Weiter();
                        // "()" is the empty sequence, built as a SequenzAusdruck with no items.
                        return new SequenzAusdruck(new Ast[0]);
                    }
                    // A parenthesised expression is returned without a wrapper node, so "(a)" and
                    // "a" give the same tree.
                    Ast inhalt = Ausdruck();
                    Erwarte(TokenArt.KlammerZu, "„)“");
                    return inhalt;
                case TokenArt.Name:
                    if (Vorschau().Art != TokenArt.KlammerAuf)
                        break;
                    return Funktionsaufruf();
            }
            throw Fehler("Ausdruck erwartet, gefunden " + Beschreibe(t));
        }

        private Ast Funktionsaufruf()
        {
            Token name = Weiter();
            // Unprefixed reserved words are rejected, e.g. "1 + if(…)" fails here, because only
            // EinzelAusdruck treats if as a keyword.
            if (name.Praefix == null && ReservierteFunktionsnamen.Contains(name.Lokal))
                throw Fehler("„" + name.Lokal + "“ ist kein Funktionsname", name);

            // Funktionen ohne Präfix liegen im Namensraum xpath-functions.
            XmlQualifiedName funktion = QName(name, "http://www.w3.org/2005/xpath-functions");

            Erwarte(TokenArt.KlammerAuf, "„(“");
            List<Ast> argumente = new List<Ast>();
            if (!Ist(TokenArt.KlammerZu))
            {
                // Arguments are EinzelAusdruck, so commas separate arguments. A sequence argument
                // needs its own parentheses, as in f((1, 2)).
                argumente.Add(EinzelAusdruck());
                while (Ist(TokenArt.Komma))
                {
                    Weiter();
                    argumente.Add(EinzelAusdruck());
                }
            }
            Erwarte(TokenArt.KlammerZu, "„)“ oder „,“");
            return new Funktionsaufruf(funktion, argumente);
        }

        /// <summary>Diese Namen sind Reservierte der Grammatik von XPath.</summary>
        private static readonly HashSet<string> ReservierteFunktionsnamen = new HashSet<string>
        {
            "attribute", "comment", "document-node", "element", "empty-sequence",
            "if", "item", "node", "processing-instruction", "schema-attribute",
            "schema-element", "text", "typeswitch",
        };

        // ------------------------------------------------------ SequenceType

        private Sequenztyp SequenzTyp()
        {
            // Reads one of empty-sequence(), item(), a kind test, or an atomic type name, followed
            // by an optional occurrence indicator.
            Token t = Aktuell;
            if (t.IstWort("empty-sequence") && Vorschau().Art == TokenArt.KlammerAuf)
            {
                // Skips "empty-sequence" and "(". empty-sequence takes no occurrence indicator and
                // is returned at once.
                index += 2;
                Erwarte(TokenArt.KlammerZu, "„)“");
                return new Sequenztyp(true, false, null, null, Haeufigkeit.GenauEins);
            }

            bool item = false;
            Arttest art = null;
            XmlQualifiedName atom = null;

            if (t.IstWort("item") && Vorschau().Art == TokenArt.KlammerAuf)
            {
                // Skips "item" and "(" before the closing parenthesis is checked.
                index += 2;
                Erwarte(TokenArt.KlammerZu, "„)“");
                item = true;
            }
            else if (t.Art == TokenArt.Name && t.Praefix == null
                     && ArtWorte.Contains(t.Lokal) && Vorschau().Art == TokenArt.KlammerAuf)
            {
                art = LiesArttest();
            }
            else
            {
                // Any other token must be a type name. QName throws if it is not a name.
                atom = QName(Weiter(), "");
            }

            Haeufigkeit haeuf = Haeufigkeit.GenauEins;
            // "?", "*" and "+" map to optional, any number and at least one. The indicator is
            // consumed only when one of them was found.
            if (Ist(TokenArt.Frage)) haeuf = Haeufigkeit.Optional;
            else if (Ist(TokenArt.Stern)) haeuf = Haeufigkeit.Beliebig;
            else if (Ist(TokenArt.Plus)) haeuf = Haeufigkeit.MindestensEins;
            if (haeuf != Haeufigkeit.GenauEins)
                Weiter();

            return new Sequenztyp(false, item, art, atom, haeuf);
        }

        /// <summary>SingleType: SimpleType, gegebenenfalls mit „?“.</summary>
        private Einzeltyp EinzelTyp()
        {
            // The type name is read without any check for a kind-test word, and an optional "?"
            // may follow.
            XmlQualifiedName name = QName(Weiter(), "");
            bool optional = Ist(TokenArt.Frage);
            if (optional)
                Weiter();
            return new Einzeltyp(name, optional);
        }
    }
}
