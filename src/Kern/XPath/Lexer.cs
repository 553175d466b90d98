/*
 * Turns an expression string into a flat token list in one left-to-right pass. Zerlege creates a
 * lexer and runs Lies, which skips whitespace and comments, looks at the current character and
 * hands off to helpers that append a token and move pos past it. Every token records its start
 * offset, and the list always ends with an Ende token. Any character sequence that cannot start a
 * token throws Ladefehler with the offset of the problem.
 */
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>Zerlegt einen XPath-3.1-Ausdruck in Token. Ein Operatorwort wie „div“ ist hier
    /// ein Namens-Token wie ein Funktionsname; die Entscheidung trifft erst der Parser an der
    /// jeweiligen Stelle.</summary>
    internal sealed class Lexer
    {
        private readonly string text;
        /// <summary>
        /// Read cursor into text; each helper leaves it just past what it consumed.
        /// </summary>
        private int pos;
        private readonly List<Token> token = new List<Token>();

        private Lexer(string text) { this.text = text; }

        public static IReadOnlyList<Token> Zerlege(string ausdruck)
        {
            var lexer = new Lexer(ausdruck);
            lexer.Lies();
            return lexer.token;
        }

        /// <summary>
        /// Builds rather than throws, so call sites write "throw Fehler(...)" and the branch
        /// visibly ends.
        /// </summary>
        private Ladefehler Fehler(string grund, int stelle) => new Ladefehler(grund, text, stelle);

        /// <summary>
        /// Returns '\0' past the end, so lookahead checks such as c2 == '=' need no bounds test;
        /// the name predicates reject '\0', so the end never reads as a name character.
        /// </summary>
        private char Zeichen(int versatz = 0) => pos + versatz < text.Length ? text[pos + versatz] : '\0';

        /// <summary>
        /// The colon is excluded because NCNames cannot contain it; LiesName assembles a QName from
        /// two NCNames around the colon.
        /// </summary>
        private static bool IstNameStart(char c) => c != '\0' && c != ':' && XmlConvert.IsStartNCNameChar(c);
        private static bool IstNameZeichen(char c) => c != '\0' && c != ':' && XmlConvert.IsNCNameChar(c);
        private static bool IstZiffer(char c) => c >= '0' && c <= '9';

        /// <summary>
        /// The token text is the raw slice; prefix and local name stay null.
        /// </summary>
        private void Neu(TokenArt art, int start, int laenge)
        {
            token.Add(new Token(art, text.Substring(start, laenge), start, null, null));
            pos = start + laenge;
        }

        private void Lies()
        {
            while (true)
            {
                UeberspringeLeerraum();
                if (pos >= text.Length)
                {
                    // The terminating token has empty text at offset text.Length, so the list is
                    // never empty, even for empty or blank input.
                    token.Add(new Token(TokenArt.Ende, "", text.Length, null, null));
                    return;
                }
                int start = pos;
                char c = text[pos];
                // At the last character c2 is '\0', so a trailing "<" becomes Kleiner and a
                // trailing "/" becomes Schraeg.
                char c2 = Zeichen(1);

                // Two-character operators win by peeking at c2: "<=" gives KleinerGleich, "<<"
                // gives Vor, and "<" followed by anything else gives Kleiner.
                switch (c)
                {
                    case '"':
                    case '\'':
                        LiesZeichenkette(c);
                        continue;
                    case '$': Neu(TokenArt.Dollar, start, 1); continue;
                    case '(': Neu(TokenArt.KlammerAuf, start, 1); continue;
                    case ')': Neu(TokenArt.KlammerZu, start, 1); continue;
                    case '[': Neu(TokenArt.EckigAuf, start, 1); continue;
                    case ']': Neu(TokenArt.EckigZu, start, 1); continue;
                    case ',': Neu(TokenArt.Komma, start, 1); continue;
                    case '@': Neu(TokenArt.At, start, 1); continue;
                    case '+': Neu(TokenArt.Plus, start, 1); continue;
                    case '-': Neu(TokenArt.Minus, start, 1); continue;
                    case '|': Neu(TokenArt.Strich, start, 1); continue;
                    case '?': Neu(TokenArt.Frage, start, 1); continue;
                    case '=': Neu(TokenArt.Gleich, start, 1); continue;
                    case '/':
                        if (c2 == '/') Neu(TokenArt.DoppelSchraeg, start, 2);
                        else Neu(TokenArt.Schraeg, start, 1);
                        continue;
                    // A lone colon is only valid inside a QName or "prefix:*", which LiesName
                    // consumes, so reaching it here is an error.
                    case ':':
                        if (c2 == ':') Neu(TokenArt.Achsentrenner, start, 2);
                        else throw Fehler("Unerwarteter Doppelpunkt", start);
                        continue;
                    case '!':
                        if (c2 == '=') Neu(TokenArt.Ungleich, start, 2);
                        else throw Fehler("Unerwartetes Zeichen „!“", start);
                        continue;
                    case '<':
                        if (c2 == '=') Neu(TokenArt.KleinerGleich, start, 2);
                        else if (c2 == '<') Neu(TokenArt.Vor, start, 2);
                        else Neu(TokenArt.Kleiner, start, 1);
                        continue;
                    case '>':
                        if (c2 == '=') Neu(TokenArt.GroesserGleich, start, 2);
                        else if (c2 == '>') Neu(TokenArt.Nach, start, 2);
                        else Neu(TokenArt.Groesser, start, 1);
                        continue;
                    // For "*:Betrag", pos moves past "*:", LiesNcName reads "Betrag", and the
                    // token keeps "Betrag" as its local name. For "*:" followed by a non-name
                    // character, only "*" is taken, and the ':' then fails on the next pass.
                    case '*':
                        if (c2 == ':' && IstNameStart(Zeichen(2)))
                        {
                            pos += 2;
                            string lokal = LiesNcName();
                            token.Add(new Token(TokenArt.SternLokal, text.Substring(start, pos - start), start, null, lokal));
                        }
                        else Neu(TokenArt.Stern, start, 1);
                        continue;
                    // ".5" is read as a number because a digit follows; ".." is checked first.
                    case '.':
                        if (c2 == '.') Neu(TokenArt.ZweiPunkte, start, 2);
                        else if (IstZiffer(c2)) LiesZahl();
                        else Neu(TokenArt.Punkt, start, 1);
                        continue;
                }

                if (IstZiffer(c)) { LiesZahl(); continue; }
                if (IstNameStart(c)) { LiesName(); continue; }
                throw Fehler($"Unerwartetes Zeichen „{c}“", start);
            }
        }

        private void UeberspringeLeerraum()
        {
            while (pos < text.Length)
            {
                char c = text[pos];
                if (c == ' ' || c == '\t' || c == '\r' || c == '\n') { pos++; continue; }
                // "(:" is caught here before the switch, so it never reaches the KlammerAuf case.
                if (c == '(' && Zeichen(1) == ':') { UeberspringeKommentar(); continue; }
                break;
            }
        }

        /// <summary>Kommentar (: … :), auch verschachtelt.</summary>
        private void UeberspringeKommentar()
        {
            int start = pos;
            // Nesting depth: for "(: a (: b :) c :)" it goes 1, 2, 1, 0 and returns after the
            // final ":)". The first pass always sees "(:", so depth starts at 1.
            int tiefe = 0;
            while (pos < text.Length)
            {
                if (text[pos] == '(' && Zeichen(1) == ':') { tiefe++; pos += 2; }
                else if (text[pos] == ':' && Zeichen(1) == ')') { tiefe--; pos += 2; if (tiefe == 0) return; }
                else pos++;
            }
            // The error points at the comment's opening "(:", not at the end of the text.
            throw Fehler("Kommentar ohne Ende", start);
        }

        /// <summary>
        /// Token text is the unescaped content without quotes, while its offset points at the
        /// opening quote.
        /// </summary>
        private void LiesZeichenkette(char quote)
        {
            int start = pos;
            pos++;
            var sb = new StringBuilder();
            while (true)
            {
                if (pos >= text.Length) throw Fehler("Zeichenkette ohne Ende", start);
                char c = text[pos];
                // For 'it''s' the doubled quote appends one quote and reading continues, giving
                // it's.
                if (c == quote)
                {
                    // verdoppeltes Anführungszeichen steht für sich
                    if (Zeichen(1) == quote) { sb.Append(quote); pos += 2; continue; }
                    pos++;
                    break;
                }
                sb.Append(c);
                pos++;
            }
            token.Add(new Token(TokenArt.Zeichenkette, sb.ToString(), start, null, null));
        }

        /// <summary>
        /// Called with pos at a digit or at a '.' followed by a digit. The kind escalates: "12" is
        /// Ganzzahl, "12." or ".5" is Dezimal, and "1.5e-3" is Gleitkomma.
        /// </summary>
        private void LiesZahl()
        {
            int start = pos;
            TokenArt art = TokenArt.Ganzzahl;
            while (IstZiffer(Zeichen())) pos++;
            if (Zeichen() == '.')
            {
                art = TokenArt.Dezimal;
                pos++;
                while (IstZiffer(Zeichen())) pos++;
            }
            if (Zeichen() == 'e' || Zeichen() == 'E')
            {
                // An exponent error is reported at the 'e', not at the missing digit.
                int vorher = pos;
                pos++;
                if (Zeichen() == '+' || Zeichen() == '-') pos++;
                if (!IstZiffer(Zeichen())) throw Fehler("Exponent ohne Ziffern", vorher);
                while (IstZiffer(Zeichen())) pos++;
                art = TokenArt.Gleitkomma;
            }
            // Rejects "12abc" and "1.2.3"; for "1.2.3" the error offset is the second '.'.
            if (IstNameStart(Zeichen()) || Zeichen() == '.')
                throw Fehler("Zahl ohne Trennung vom folgenden Namen", pos);
            token.Add(new Token(art, text.Substring(start, pos - start), start, null, null));
        }

        /// <summary>
        /// Can return an empty string, but every caller first checks that a name start character is
        /// at pos.
        /// </summary>
        private string LiesNcName()
        {
            int start = pos;
            while (IstNameZeichen(Zeichen())) pos++;
            return text.Substring(start, pos - start);
        }

        /// <summary>
        /// Three shapes: "rsm:Betrag" becomes Name with prefix "rsm" and local "Betrag"; "rsm:*"
        /// becomes PraefixStern; "child::x" stops after "child" because ':' is followed by ':',
        /// leaving "::" for the Achsentrenner case.
        /// </summary>
        private void LiesName()
        {
            int start = pos;
            string nc = LiesNcName();
            // QName (Prefix:Lokalname), aber kein :: (Achsentrenner) und nicht :*.
            if (Zeichen() == ':' && IstNameStart(Zeichen(1)))
            {
                pos++;
                string lokal = LiesNcName();
                token.Add(new Token(TokenArt.Name, text.Substring(start, pos - start), start, nc, lokal));
            }
            else if (Zeichen() == ':' && Zeichen(1) == '*')
            {
                pos += 2;
                token.Add(new Token(TokenArt.PraefixStern, text.Substring(start, pos - start), start, nc, null));
            }
            else
                token.Add(new Token(TokenArt.Name, nc, start, null, nc));
        }
    }
}
