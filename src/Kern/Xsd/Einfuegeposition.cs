// Einfuegeposition.cs
//
// Antwortet auf die Frage, an welche Stelle in einer Kindfolge ein
// neues Element gehört, ausschließlich aus dem Inhaltsmodell des
// Schematyps des Elternelements.
//
// Zuerst wird jede Stelle zwischen verschiedenen Nachbarn von hinten
// her probiert, erst streng, dann ohne Mindestbelegung. Passt keine,
// folgt die Stelle aus dem Rang des Elements unter den Blättern des
// Inhaltsmodells.

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;

namespace Talrolor.ERechnung.Kern.Xsd {

/// <summary>
/// Answers placement and reordering questions for a parent's child elements using only the content
/// model of the parent's schema type; needs a compiled schema set so element and particle types are
/// resolved.
/// </summary>
public sealed class Einfuegeposition {

    private readonly XmlSchemaSet schemas;

    public Einfuegeposition( XmlSchemaSet schemas ) {
        this.schemas = schemas
            ?? throw new ArgumentNullException( nameof( schemas ) );
        // Element types and content particles are filled in only by compilation, so an uncompiled
        // set would make every type lookup come back null.
        if( !schemas.IsCompiled ) {
            throw new ArgumentException(
                "Das Schema ist nicht kompiliert.", nameof( schemas ) );
        }
    }

    public static Einfuegeposition AusXsd( string xsdPfad ) {
        return new Einfuegeposition( SchemaPruefung.Schemas( xsdPfad ) );
    }

    /// <summary>
    /// Die Stelle, an der ein Element name unter den Kindern von
    /// eltern eingefügt wird. null, wenn der Typ des Elters nicht
    /// bestimmt werden kann oder keine Stelle passt.
    /// </summary>
    public int? Index( KartenElement eltern, XmlQualifiedName name ) {
        XmlSchemaComplexType typ = this.Typ( eltern );
        return typ == null
            ? null
            : Index( typ, Namen( eltern ), name );
    }

    /// <summary>
    /// Die Kinder des Elters in einer Reihenfolge, die dem
    /// Inhaltsmodell seines Typs genügt, oder null, wenn der Typ
    /// unbekannt ist oder es keine solche Reihenfolge gibt.
    /// </summary>
    public IReadOnlyList<KartenElement> Reihenfolge( KartenElement eltern ) {
        XmlSchemaComplexType typ = this.Typ( eltern );
        if( typ == null ) {
            return null;
        }
        int[] reihe = Reihenfolge( typ, Namen( eltern ) );
        return reihe == null
            ? null
            : reihe.Select( i => eltern.Kinder[i] ).ToList();
    }

    /// <summary>
    /// Ob die Folge kinder dem Inhaltsmodell des Typs von eltern
    /// einschließlich der Mindestbelegungen genügt. null, wenn der
    /// Typ nicht bestimmt werden kann.
    /// </summary>
    public bool? Vollstaendig( KartenElement eltern,
                               IReadOnlyList<XmlQualifiedName> kinder ) {
        XmlSchemaComplexType typ = this.Typ( eltern );
        if( typ == null ) {
            return null;
        }
        return Inhaltsabgleich.Gueltig(
            Modell( typ ), kinder, locker: false );
    }

    private static List<XmlQualifiedName> Namen( KartenElement e ) {
        return e.Kinder
            .Select( k => new XmlQualifiedName( k.Lokal, k.Ns ) )
            .ToList();
    }

    /// <summary>
    /// Der komplexe Typ eines Elements aus der Namenskette von der
    /// Wurzel bis zu ihm. null, wenn ein Schritt nicht aufgelöst
    /// werden kann oder der Typ nicht komplex ist.
    /// </summary>
    public XmlSchemaComplexType Typ( KartenElement e ) {
        List<KartenElement> kette = new List<KartenElement>();
        // Walks up to the root and reverses, because a type can only be resolved top-down,
        // starting from a global element.
        for( KartenElement k = e; k != null; k = k.Eltern ) {
            kette.Add( k );
        }
        kette.Reverse();
        XmlSchemaType typ = null;
        for( int i = 0; i < kette.Count; i++ ) {
            // The first step passes null so the root name is looked up among the global elements
            // rather than inside a parent type.
            typ = Schritt(
                i == 0 ? null : typ,
                new XmlQualifiedName( kette[i].Lokal, kette[i].Ns ) );
            if( typ == null ) {
                return null;
            }
        }
        return typ as XmlSchemaComplexType;
    }

    /// <summary>
    /// Der komplexe Typ eines Elements aus der Namenskette von der
    /// Wurzel bis zu ihm.
    /// </summary>
    public XmlSchemaComplexType Typ( IReadOnlyList<XmlQualifiedName> pfad ) {
        XmlSchemaType typ = null;
        for( int i = 0; i < pfad.Count; i++ ) {
            typ = this.Schritt(
                i == 0 ? null : typ, pfad[i] );
            if( typ == null ) {
                return null;
            }
        }
        return typ as XmlSchemaComplexType;
    }

    /// <summary>
    /// Der Typ des Elements name unter dem Typ des bisherigen Pfades;
    /// für die Wurzel (eltern null) ist es der des benannten globalen
    /// Elements. null heißt: der Typ ist nicht bekannt.
    /// </summary>
    private XmlSchemaType Schritt( XmlSchemaType eltern,
                                   XmlQualifiedName name ) {
        // Only a global element can be the root; an unknown root name yields null and ends the
        // whole chain lookup.
        if( eltern == null ) {
            XmlSchemaElement wurzel =
                this.schemas.GlobalElements[name] as XmlSchemaElement;
            return wurzel?.ElementSchemaType;
        }
        // A simple type has no child elements, so no step below it can resolve.
        if( !( eltern is XmlSchemaComplexType e ) ) {
            return null;
        }
        foreach( XmlSchemaParticle p in Inhaltsabgleich
                     .Blaetter( e.ContentTypeParticle ) ) {
            // The first leaf with a matching name wins, even when the same name appears again
            // later in the model with another type.
            if( !( p is XmlSchemaElement anspruch )
                    || anspruch.QualifiedName != name ) {
                continue;
            }
            if( anspruch.ElementSchemaType != null ) {
                return anspruch.ElementSchemaType;
            }
            // A leaf without a compiled type is resolved through its reference name, or through
            // its own name when it is not a reference.
            XmlQualifiedName quelle = anspruch.RefName.IsEmpty
                ? name : anspruch.RefName;
            return this.schemas.GlobalElements[quelle]
                is XmlSchemaElement global
                    ? global.ElementSchemaType : null;
        }
        // Ein Platzhalter, der den Namensraum zulässt, übernimmt den
        // Typ des gleichnamigen globalen Elements.
        foreach( XmlSchemaParticle p in Inhaltsabgleich
                     .Blaetter( e.ContentTypeParticle ) ) {
            if( p is XmlSchemaAny any
                    && Inhaltsmodell.Erlaubt(
                           any, name.Namespace ) ) {
                return ( this.schemas.GlobalElements[name] as XmlSchemaElement )
                    ?.ElementSchemaType;
            }
        }
        return null;
    }

    /// <summary>
    /// Das Inhaltsteilchen eines Typs mit Element- oder gemischtem
    /// Inhalt; für andere Inhaltsarten null.
    /// </summary>
    private static XmlSchemaParticle Modell( XmlSchemaComplexType typ ) {
        // Empty and text-only content have no child particle, so they count as having no model.
        return typ.ContentType == XmlSchemaContentType.ElementOnly
            || typ.ContentType == XmlSchemaContentType.Mixed
            ? typ.ContentTypeParticle
            : null;
    }

    /// <summary>
    /// Die Stelle, an der neu unter den Kindern eingefügt wird, oder
    /// null, wenn der Typ keine Elemente enthält oder das Element an
    /// keine Stelle passt.
    /// </summary>
    public static int? Index( XmlSchemaComplexType typ,
                              IReadOnlyList<XmlQualifiedName> kinder,
                              XmlQualifiedName neu ) {
        XmlSchemaParticle modell = Modell( typ );
        if( modell == null ) {
            return null;
        }
        int anzahl = kinder.Count;
        List<int> stellen = new List<int>();
        // Positions are collected from the back, and positions inside a run of equal names are
        // skipped. For children A,A,B the candidates are 3, 2, 0, so inserting A tries after the
        // run, not between two copies.
        for( int i = anzahl; i >= 0; i-- ) {
            if( i == 0 || i == anzahl || kinder[i - 1] != kinder[i] ) {
                stellen.Add( i );
            }
        }
        // Zuerst streng, dann ohne Mindestbelegung: die hinterste
        // Stelle, an der die Folge mit dem Element gültig ist.
        foreach( bool locker in new bool[] { false, true } ) {
            foreach( int stelle in stellen ) {
                List<XmlQualifiedName> probe =
                    kinder.ToList();
                probe.Insert( stelle, neu );
                if( Inhaltsabgleich.Gueltig(
                        modell, probe, locker ) ) {
                    return stelle;
                }
            }
        }
        // Genügt die Folge ohne das Element schon dem Modell, passt es
        // an keine Stelle. Sonst steht es hinter dem letzten Kind,
        // dessen Rang im Modell nicht größer ist als der eigene.
        if( Inhaltsabgleich.Gueltig( modell, kinder, true ) ) {
            return null;
        }
        List<XmlSchemaParticle> folge = Inhaltsabgleich.Blaetter( modell );
        int? rang = Rang( folge, neu );
        if( rang == null ) {
            return null;
        }
        // Fallback: insert after the last child whose leaf rank is at most the new element's rank.
        // With ranks A=0, B=1, C=2 and children C,A, inserting B gives 2, because A at index 1 has
        // rank 0 <= 1.
        int stelle2 = 0;
        for( int i = 0; i < anzahl; i++ ) {
            int? r = Rang( folge, kinder[i] );
            // Children with no rank are ignored here and do not move the position.
            if( r != null && r <= rang ) {
                stelle2 = i + 1;
            }
        }
        return stelle2;
    }

    /// <summary>
    /// Eine Reihenfolge der Kinder als Indizes, die dem Inhaltsmodell
    /// genügt, oder null, wenn es keine gibt. Eine schon gültige Folge
    /// bleibt unverändert; sonst werden die Kinder stabil nach ihrem
    /// Rang im Modell sortiert.
    /// </summary>
    public static int[] Reihenfolge( XmlSchemaComplexType typ,
                                     IReadOnlyList<XmlQualifiedName> kinder ) {
        XmlSchemaParticle modell = Modell( typ );
        int[] stelle = Enumerable.Range( 0, kinder.Count ).ToArray();
        if( modell == null ) {
            // Without an element model, only an empty child list can satisfy the type.
            return kinder.Count == 0 ? stelle : null;
        }
        // A sequence that already passes the lax check keeps its order, so valid documents are
        // never reordered.
        if( Inhaltsabgleich.Gueltig( modell, kinder, true ) ) {
            return stelle;
        }
        List<XmlSchemaParticle> blaetter = Inhaltsabgleich.Blaetter( modell );
        List<int?> raenge = kinder
            .Select( k => Rang( blaetter, k ) )
            .ToList();
        // A child that matches no leaf has no place in any ordering, so there is no answer.
        if( raenge.Any( r => r == null ) ) {
            return null;
        }
        int[] reihe = stelle
            .OrderBy( i => raenge[i].Value )
            .ThenBy( i => i )
            .ToArray();
        // Sorting by rank is only a heuristic, so the result is checked again and discarded if it
        // still does not fit the model.
        return Inhaltsabgleich.Gueltig(
                   modell,
                   reihe.Select( i => kinder[i] ).ToList(),
                   true )
            ? reihe
            : null;
    }

    /// <summary>
    /// Die Stelle des ersten Blattes, das den Namen als Element führt,
    /// sonst des ersten passenden Platzhalters; null, wenn keines passt.
    /// </summary>
    private static int? Rang( List<XmlSchemaParticle> blaetter,
                              XmlQualifiedName name ) {
        for( int i = 0; i < blaetter.Count; i++ ) {
            if( blaetter[i] is XmlSchemaElement anspruch
                    && anspruch.QualifiedName == name ) {
                return i;
            }
        }
        for( int i = 0; i < blaetter.Count; i++ ) {
            if( blaetter[i] is XmlSchemaAny any
                    && Inhaltsmodell.Erlaubt(
                           any, name.Namespace ) ) {
                return i;
            }
        }
        return null;
    }

}

}
