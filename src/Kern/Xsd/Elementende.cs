// Elementende.cs
//
// Die Prüfung eines abgeschlossenen Elementes: Inhalt des Typs gegen
// Inhaltsmodell und Wertebereich, in den Meldungen, die Xerces zu
// denselben Fällen meldet.

using System.Collections.Generic;

namespace Talrolor.ERechnung.Kern.Xsd {
/// <summary>
/// Checks one finished element against its type and returns its messages in the order they are
/// found. An empty list means no finding, and no path here throws on a content mismatch.
/// </summary>
internal static class Elementende
{
    /// <summary>
    /// The attribute is given as namespace and local name joined by a comma. It is passed as the
    /// second argument of the nil message.
    /// </summary>
    private const string XsiNil =
        "http://www.w3.org/2001/XMLSchema-instance,nil";

    public static List<XercesMeldung> Pruefe(
        SchemaKnoten k,
        System.Xml.XmlNameTable namen,
        System.Xml.IXmlNamespaceResolver namensraeume )
    {
        var meldungen = new List<XercesMeldung>();
        string name = k.Rohname;
        string text = k.Text.ToString();

        // A nil element reports at most the single cvc-elt.3.2.1 message, for a child or for text.
        // It returns before any type check, so its empty text is never tested against a datatype.
        if( k.Info.IsNil )
        {
            if( k.HatKind || k.SahText )
            {
                meldungen.Add( XercesCodes.Meldung(
                    "cvc-elt.3.2.1", name, XsiNil ) );
            }
            return meldungen;
        }

        if( k.Typ is System.Xml.Schema.XmlSchemaSimpleType st )
        {
            if( k.KindOhneModell )
            {
                meldungen.Add( XercesCodes.Meldung(
                    "cvc-type.3.1.2", name ) );
            }
            // A failing value adds two messages: the one from Wertpruefung, then cvc-type.3.1.3
            // with the raw text. A child without a model adds a third before them.
            XercesMeldung wert = Wertpruefung.Pruefe(
                st.Datatype, st, text, namen, namensraeume );
            if( wert != null )
            {
                meldungen.Add( wert );
                meldungen.Add( XercesCodes.Meldung(
                    "cvc-type.3.1.3", name, text ) );
            }
        }
        else if( k.Typ is System.Xml.Schema.XmlSchemaComplexType ct )
        {
            if( ct.ContentType
                == System.Xml.Schema.XmlSchemaContentType.Empty )
            {
                // With empty content, a stray child or any text each lead to the same single
                // message.
                if( k.KindOhneModell || k.SahText )
                {
                    meldungen.Add( XercesCodes.Meldung(
                        "cvc-complex-type.2.1", name ) );
                }
            }
            else if( ct.ContentType
                     == System.Xml.Schema.XmlSchemaContentType.TextOnly )
            {
                if( k.KindOhneModell )
                {
                    meldungen.Add( XercesCodes.Meldung(
                        "cvc-complex-type.2.2", name ) );
                }
                // A text-only type without a datatype skips the value test. A child and a bad
                // value both add cvc-complex-type.2.2, so that code can appear twice.
                XercesMeldung w = ct.Datatype == null
                    ? null
                    : Wertpruefung.Pruefe(
                        ct.Datatype, ct, text, namen,
                        namensraeume );
                if( w != null )
                {
                    meldungen.Add( w );
                    meldungen.Add( XercesCodes.Meldung(
                        "cvc-complex-type.2.2", name ) );
                }
            }
            else if( ct.ContentType
                     == System.Xml.Schema.XmlSchemaContentType.ElementOnly
                     && k.SahZeichen )
            {
                // Only character data is checked for element-only content. Mixed content gets no
                // finding here, and the order of the children is not tested in this method.
                meldungen.Add( XercesCodes.Meldung(
                    "cvc-complex-type.2.3", name ) );
            }
        }

        return meldungen;
    }
}

}
