/*
 * Imitates the German Apache Xerces messages for schema-validation errors that .NET reports.
 * Abbilden classifies the English text of an XmlSchemaException by trying an ordered list of
 * regular expressions, and returns the matching NetArt together with the name captured from the
 * message. Meldung is a separate step and neither method calls the other. It looks up a German
 * template by key, fills its numbered placeholders with the given arguments, and derives the
 * Xerces code from the key. Unbekannt covers messages no template fits by keeping the .NET text
 * under a fixed code. Templates and patterns are static and built once, when the type is first
 * used.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml.Schema;

namespace Talrolor.ERechnung.Kern.Xsd
{
    /// <summary>
    /// Nachstellung der Fehlermeldungen von Apache Xerces (deutsche Fassung) für die Fehlermeldungen
    /// der .NET-Prüfung. Platzhalter in den Vorlagen werden mit <c>{0}</c>, <c>{1}</c>, … markiert.
    /// </summary>
    internal static class XercesCodes
    {
        // Vorlagen der Meldungen (Xerces, deutsche Fassung), geschlüsselt nach dem Xerces-Code bzw. einem nahen
        // Unterschlüssel.
        private static readonly System.Collections.Generic.Dictionary<string,string> Vorlagen =
            new System.Collections.Generic.Dictionary<string,string>
            {
                ["cvc-attribute.3"]="Wert '{2}' des Attributs '{1}' bei Element '{0}' hat keinen gültigen Typ '{3}'.",
                ["cvc-complex-type.2.1"]="Element '{0}' darf kein Zeichen- oder Elementinformationselement [untergeordnete Elemente] haben, da der Contenttyp des Typs leer ist.",
                ["cvc-complex-type.2.2"]="Element '{0}' darf kein Element [untergeordnete Elemente] haben, und der Wert muss gültig sein.",
                ["cvc-complex-type.2.3"]="Element '{0}' darf keine Zeichen [untergeordnete Elemente] haben, da der Contenttyp des Typs 'element-only' ist.",
                ["cvc-complex-type.2.4.a"]="Ungültiger Content wurde beginnend mit Element '{0}' gefunden. '{1}' wird erwartet.",
                ["cvc-complex-type.2.4.b"]="Content des Elements '{0}' ist nicht vollständig. '{1}' wird erwartet.",
                ["cvc-complex-type.2.4.c"]="Übereinstimmungsplatzhalter ist streng, aber es kann keine Deklaration für Element '{0}' gefunden werden.",
                ["cvc-complex-type.2.4.d"]="Ungültiger Content wurde beginnend mit Element '{0}' gefunden. An dieser Stelle wird kein untergeordnetes Element erwartet.",
                ["cvc-complex-type.2.4.e"]="\"{0}\" darf maximal \"{2}\"-mal in der aktuellen Abfolge auftreten. Dieser Grenzwert wurde überschritten. An dieser Stelle wird eines von \"{1}\" erwartet.",
                ["cvc-complex-type.2.4.e_f"]="\"{0}\" darf maximal \"{1}\"-mal in der aktuellen Abfolge auftreten. Dieser Grenzwert wurde überschritten. An dieser Stelle wird kein untergeordnetes Element erwartet.",
                ["cvc-complex-type.3.1"]="Wert '{2}' des Attributs '{1}' des Elements '{0}' ist ungültig in Bezug auf die entsprechende Attributverwendung. Attribut '{1}' hat den festen Wert '{3}'.",
                ["cvc-complex-type.3.2.2"]="Attribut '{1}' darf nicht in Element '{0}' vorkommen.",
                ["cvc-complex-type.4"]="Attribut '{1}' muss in Element '{0}' vorkommen.",
                ["cvc-complex-type.4_ns"]="Attribut \"{1}\" von Namespace \"{2}\" muss in Element \"{0}\" vorkommen.",
                ["cvc-datatype-valid.1.2.1"]="'{0}' ist kein gültiger Wert für '{1}'.",
                ["cvc-datatype-valid.1.2.2"]="'{0}' ist kein gültiger Wert des Listentyps '{1}'.",
                ["cvc-datatype-valid.1.2.3"]="'{0}' ist kein gültiger Wert des Vereinigungsmengentyps '{1}'.",
                ["generic-error_UndeclaredPrefix"]="UndeclaredPrefix: '{0}' kann nicht als QName aufgelöst werden: Präfix '{1}' ist nicht deklariert.",
                ["cvc-elt.1.a"]="Deklaration des Elements \"{0}\" kann nicht gefunden werden.",
                ["cvc-elt.3.1"]="Attribut '{1}' darf nicht in Element '{0}' vorkommen, da die die Eigenschaft {nillable} von '{0}' 'false' ist.",
                ["cvc-elt.3.2.1"]="Element '{0}' darf keine Zeichen- oder Elementinformationen [untergeordnete Elemente] haben, da '{1}' angegeben wurde.",
                ["cvc-elt.3.2.2"]="Es darf kein fester {value constraint} für Element '{0}' vorhanden sein, da '{1}' angegeben wurde.",
                ["cvc-elt.4.1"]="Wert '{2}' des Attributs '{1}' von Element '{0}' ist kein gültiger QName.",
                ["cvc-elt.4.2"]="'{1}' kann nicht als Typdefinition für Element '{0}' aufgelöst werden.",
                ["cvc-elt.4.3"]="Typ '{1}' wurde nicht auf gültige Weise von der Typdefinition '{2}' des Elements '{0}' abgeleitet.",
                ["cvc-elt.5.2.2.2.2"]="Wert '{1}' des Elements '{0}' stimmt nicht mit dem {value constraint}-Wert '{2}' überein.",
                ["cvc-enumeration-valid"]="Wert '{0}' ist nicht Facet-gültig in Bezug auf Enumeration '{1}'. Er muss ein Wert aus der Enumeration sein.",
                ["cvc-fractionDigits-valid"]="Wert '{0}' enthält {1} Bruchziffern, die Anzahl an Bruchziffern wurde aber auf {2} beschränkt.",
                ["cvc-length-valid"]="Wert '{0}' mit Länge = '{1}' ist nicht Facet-gültig in Bezug auf die Länge '{2}' für Typ '{3}'.",
                ["cvc-maxExclusive-valid"]="Wert '{0}' ist nicht Facet-gültig in Bezug auf maxExclusive '{1}' für Typ '{2}'.",
                ["cvc-maxInclusive-valid"]="Wert '{0}' ist nicht Facet-gültig in Bezug auf maxInclusive '{1}' für Typ '{2}'.",
                ["cvc-maxLength-valid"]="Wert '{0}' mit Länge = '{1}' ist nicht Facet-gültig in Bezug auf maxLength '{2}' für Typ '{3}'.",
                ["cvc-minExclusive-valid"]="Wert '{0}' ist nicht Facet-gültig in Bezug auf minExclusive '{1}' für Typ '{2}'.",
                ["cvc-minInclusive-valid"]="Wert '{0}' ist nicht Facet-gültig in Bezug auf minInclusive '{1}' für Typ '{2}'.",
                ["cvc-minLength-valid"]="Wert '{0}' mit Länge = '{1}' ist nicht Facet-gültig in Bezug auf minLength '{2}' für Typ '{3}'.",
                ["cvc-pattern-valid"]="Wert '{0}' ist nicht Facet-gültig in Bezug auf Muster '{1}' für Typ '{2}'.",
                ["cvc-totalDigits-valid"]="Wert '{0}' enthält {1} Gesamtziffern, die Anzahl an Gesamtziffern wurde aber auf {2} beschränkt.",
                ["cvc-type.2"]="Typdefinition kann nicht abstrakt für Element {0} sein.",
                ["cvc-type.3.1.1"]="Element '{0}' ist Simple Type und kann daher keine Attribute haben, mit Ausnahme der Attribute, deren Namespace-Name mit 'http://www.w3.org/2001/XMLSchema-instance' identisch ist und deren [lokaler Name] 'type', 'nil', 'schemaLocation' oder 'noNamespaceSchemaLocation' lautet. Es wurde allerdings das Attribut '{1}' gefunden.",
                ["cvc-type.3.1.2"]="Element '{0}' ist Simple Type und darf daher keine Elementinformationselemente [untergeordnete Elemente] haben.",
                ["cvc-type.3.1.3"]="Wert '{1}' des Elements '{0}' ist ungültig.",
            };

        // Muster der .NET-Meldungen (englisch); die erste Gruppe, falls vorhanden, liefert den genannten Namen.
        private static System.Text.RegularExpressions.Regex R(string muster)
        {
            // Singleline lets . match line breaks, so a message spanning several lines can still
            // match a pattern anchored with ^ and $. CultureInvariant keeps matching independent
            // of the current culture. Each pattern is built once, because R is only called while
            // the static Muster array is initialized.
            return new System.Text.RegularExpressions.Regex(muster,System.Text.RegularExpressions.RegexOptions.Singleline|System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        }

        // Die Reihenfolge ist belangvoll: das erste passende Muster gilt.
        private static readonly (Regex Muster,NetArt Art)[] Muster=
        {
            (R("^The element .* has invalid child element .*$"),NetArt.UngueltigesKind),
            (R("^The element .* has incomplete content.*$"),NetArt.Unvollstaendig),
            (R("^The '(.*)' element is not declared\\.$"),NetArt.ElementNichtDeklariert),
            (R("^The '(.*)' attribute is not declared\\.$"),NetArt.AttributNichtDeklariert),
            (R("^The required attribute '(.*)' is missing\\.$"),NetArt.AttributFehlt),
            (R("^The '(.*)' attribute is invalid - .*$"),NetArt.AttributWert),
            (R("^The '(.*)' attribute has an invalid value according to its data type\\.$"),NetArt.AttributWert),
            (R("^The value of the '(.*)' attribute does not equal its fixed value\\.$"),NetArt.AttributFesterWert),
            (R("^The '(.*)' element is invalid - .*$"),NetArt.ElementWert),
            (R("^The '(.*)' element has an invalid value according to its data type\\.$"),NetArt.ElementWert),
            (R("^The value of the '(.*)' element does not equal its fixed value\\.$"),NetArt.ElementFesterWert),
            (R("^The element .* cannot contain text.*$"),NetArt.TextNichtErlaubt),
            (R("^The element cannot contain text\\. Content model is empty\\.$"),NetArt.TextNichtErlaubt),
            (R("^The element .*cannot contain (a )?child element.*$"),NetArt.KindNichtErlaubt),
            (R("^If the 'nillable' attribute is false in the schema, the 'xsi:nil' attribute must not be present in the instance\\.$"),NetArt.NilNichtErlaubt),
            (R("^Element '(.*)' must have no character or element children\\.$"),NetArt.InhaltTrotzNil),
            (R("^There must be no fixed value when an attribute is 'xsi:nil' and has a value of 'true'\\.$"),NetArt.NilMitFestemWert),
            (R("^This is an invalid xsi:type '(.*)'\\.$"),NetArt.XsiTypUnbekannt),
            (R("^The xsi:type attribute value '(.*)' is not valid for the element .*$"),NetArt.XsiTypNichtAbgeleitet),
            (R("^The element '(.*)' has xsi:type derivation blocked\\.$"),NetArt.XsiTypNichtAbgeleitet),
            (R("^The attribute 'type' has an invalid value '(.*)' according to its schema type 'QName' - .* is an undeclared prefix\\.$"),NetArt.XsiTypKeinQName),
            (R("^The xsi:type '(.*)' cannot be abstract\\.$"),NetArt.XsiTypAbstrakt),
        };

        /// <summary>
        /// Art der .NET-Meldung samt dem darin genannten Namen; <c>Unbekannt</c>, wenn kein Muster passt.
        /// </summary>
        public static NetMeldung Abbilden(XmlSchemaException e)
        {
            // Only the exception's Message text is matched; its line and position play no part in
            // the classification.
            var m=e.Message;
            // Patterns are tried in array order and the first success wins. Group 1 is taken when
            // the pattern has a capture group: "The 'Foo' element is not declared." yields
            // ElementNichtDeklariert with the name Foo. Patterns without a group, such as the
            // invalid-child one, yield an empty name.
            foreach(var eintrag in Muster) {var passung=eintrag.Muster.Match(m); if(passung.Success) return new NetMeldung(eintrag.Art,passung.Groups.Count>1?passung.Groups[1].Value:"");}
            // No match gives NetArt.Unbekannt with an empty name rather than null.
            return new NetMeldung(NetArt.Unbekannt,"");
        }

        /// <summary>Meldung nach Vorlage und Argumenten; der Code ist der Schlüssel bis zum ersten '_'.</summary>
        public static XercesMeldung Meldung(string schluessel, params string[] argumente)
        {
            // The indexer throws KeyNotFoundException for a key not in Vorlagen. Variants that
            // share a code number their placeholders differently: cvc-complex-type.2.4.e takes the
            // count as {2}, while the _f variant takes it as {1}. Arguments must therefore be
            // ordered for the exact key chosen.
            var vorlage=Vorlagen[schluessel];
            // The output is collected as pieces of literal text and arguments, then joined once at
            // the end.
            var text=new System.Collections.Generic.List<string>();
            int i=0;
            while(i<vorlage.Length)
            {
                // Only a single digit in braces, {0} to {9}, counts as a placeholder. Template
                // text such as {nillable} or {value constraint} fails the digit check and is
                // copied literally.
                if(vorlage[i]=='{'&&i+2<vorlage.Length&&char.IsDigit(vorlage[i+1])&&vorlage[i+2]=='}')
                {
                    // Fehlende Argumente werden als "null" eingesetzt.
                    int n=vorlage[i+1]-'0';
                    // With key cvc-elt.1.a and argument Foo, {0} becomes Foo and the text reads:
                    // Deklaration des Elements "Foo" kann nicht gefunden werden.
                    text.Add(n<argumente.Length?argumente[n]:"null");
                    i+=3;
                }
                else
                {
                    // Literal text runs up to the next '{' after position i. Searching from i+1
                    // guarantees progress: a '{' that did not start a placeholder is copied as
                    // part of this piece instead of being examined again in an endless loop.
                    int naechster=vorlage.IndexOf('{',i+1); if(naechster<0) naechster=vorlage.Length;
                    text.Add(vorlage.Substring(i,naechster-i)); i=naechster;
                }
            }
            // The code is the key up to its first underscore: cvc-complex-type.4_ns gives
            // cvc-complex-type.4 and generic-error_UndeclaredPrefix gives generic-error. A key
            // without an underscore is used as the code unchanged.
            int q=schluessel.IndexOf('_');
            return new XercesMeldung(q>=0?schluessel.Substring(0,q):schluessel,string.Concat(text));
        }

        /// <summary>Unbekannte Meldung: Code <c>cvc-unbekannt</c> und die .NET-Meldung.</summary>
        public static XercesMeldung Unbekannt(XmlSchemaException e)
        {
            // The code cvc-unbekannt is not among the template keys, and the text is the English
            // .NET message unchanged, so no placeholders are filled.
            return new XercesMeldung("cvc-unbekannt",e.Message);
        }
    }
}
