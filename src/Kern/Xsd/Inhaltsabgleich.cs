// Inhaltsabgleich.cs
//
// Der Abgleich einer Folge von Kindnamen mit dem Inhaltsmodell eines
// Schematyps. Zu jedem Teilchen und jeder Startposition wird die
// Menge der Positionen berechnet, an denen die Folge nach dem Modell
// enden kann; die Folge ist gültig, wenn ihr Ende darunter ist.
// Im lockeren Abgleich werden Mindestbelegungen nicht verlangt.

using System;
using System.Collections.Generic;

namespace Talrolor.ERechnung.Kern.Xsd {

/// <summary>
/// Each instance serves exactly one check of one name sequence. Its cache holds results only for
/// that sequence and that strict or loose mode, so a new instance is made for every call of
/// Gueltig.
/// </summary>
internal sealed class Inhaltsabgleich
{
    private readonly IReadOnlyList<System.Xml.XmlQualifiedName> namen;
    private readonly bool locker;
    /// <summary>
    /// The cache is keyed by particle and start position. It stores each end set once, so shared
    /// subparticles and repeated positions are not recomputed.
    /// </summary>
    private readonly Dictionary<(System.Xml.Schema.XmlSchemaParticle, int),
                                HashSet<int>> merk
        = new Dictionary<(System.Xml.Schema.XmlSchemaParticle, int),
                         HashSet<int>>();

    private Inhaltsabgleich(
        IReadOnlyList<System.Xml.XmlQualifiedName> namen, bool locker )
    {
        this.namen = namen;
        this.locker = locker;
    }

    /// <summary>
    /// Ob die Folge dem Teilchen vollständig entspricht; mit locker
    /// werden Mindestbelegungen nicht verlangt.
    /// </summary>
    public static bool Gueltig(
        System.Xml.Schema.XmlSchemaParticle modell,
        IReadOnlyList<System.Xml.XmlQualifiedName> namen,
        bool locker )
    {
        if( modell == null )
        {
            // An element without a content model accepts only an empty child sequence.
            return namen.Count == 0;
        }
        // The sequence is valid only if one way through the model consumes every name, which means
        // an end equal to the count.
        return new Inhaltsabgleich( namen, locker )
            .Enden( modell, 0 ).Contains( namen.Count );
    }

    /// <summary>
    /// Die Element- und Platzhalterblätter eines Inhaltsmodells in
    /// der Reihenfolge, in der sie im Modell stehen.
    /// </summary>
    public static List<System.Xml.Schema.XmlSchemaParticle> Blaetter(
        System.Xml.Schema.XmlSchemaParticle p )
    {
        var liste = new List<System.Xml.Schema.XmlSchemaParticle>();
        Sammle( p, liste );
        return liste;
    }

    /// <summary>
    /// Walks the model depth first and follows group references through their resolved particle.
    /// Items that are not particles turn into null and are skipped. For example, sequence(a,
    /// choice(b, c)) yields a, b, c.
    /// </summary>
    private static void Sammle( System.Xml.Schema.XmlSchemaParticle p,
                                List<System.Xml.Schema.XmlSchemaParticle> liste )
    {
        switch( p )
        {
            case null:
                return;
            case System.Xml.Schema.XmlSchemaElement _:
            case System.Xml.Schema.XmlSchemaAny _:
                liste.Add( p );
                break;
            case System.Xml.Schema.XmlSchemaGroupBase g:
                foreach( System.Xml.Schema.XmlSchemaObject o in
                             g.Items )
                {
                    Sammle( o as System.Xml.Schema.XmlSchemaParticle, liste );
                }
                break;
            case System.Xml.Schema.XmlSchemaGroupRef r:
                Sammle( r.Particle, liste );
                break;
        }
    }

    /// <summary>
    /// Die Positionen, an denen eine Folge ab pos nach einer im
    /// Rahmen von MinOccurs und MaxOccurs zulässigen Zahl von
    /// Wiederholungen des Teilchens enden kann.
    /// </summary>
    private HashSet<int> Enden( System.Xml.Schema.XmlSchemaParticle p,
                                int pos )
    {
        if( this.merk.TryGetValue( (p, pos), out HashSet<int> b ) )
        {
            // The cached set is the very instance stored. Callers only read from it or union it
            // into their own sets.
            return b;
        }
        // In loose mode, zero repetitions always count, so an absent required particle still gives
        // pos as an end.
        decimal min = this.locker ? 0 : p.MinOccurs;
        decimal max = p.MaxOccurs;
        var enden = new HashSet<int>();
        if( min == 0 )
        {
            enden.Add( pos );
        }
        // This set holds the positions reached after n repetitions. Take element a with minOccurs
        // 1 and no upper bound, over the names a, a, b from 0. The first round gives {1}, the
        // second {2}, and the third nothing, so the ends are {1, 2}.
        var folge = new HashSet<int> { pos };
        for( decimal n = 1; n <= max && folge.Count > 0; n++ )
        {
            var naechste = new HashSet<int>();
            foreach( int q in folge )
            {
                naechste.UnionWith( Einmal( p, q ) );
            }
            folge = naechste;
            if( n >= min )
            {
                bool neu = false;
                foreach( int q in folge )
                {
                    neu |= enden.Add( q );
                }
                // The loop stops once a round adds no new end. This keeps an unbounded particle
                // that matches nothing from looping up to MaxOccurs.
                if( !neu ) break;
            }
        }
        this.merk[(p, pos)] = enden;
        return enden;
    }

    private HashSet<int> Einmal( System.Xml.Schema.XmlSchemaParticle p,
                                 int pos )
    {
        var halt = new HashSet<int>();
        switch( p )
        {
            // An element leaf consumes exactly one name, and only on an exact match of its
            // qualified name.
            case System.Xml.Schema.XmlSchemaElement e:
                if( pos < this.namen.Count
                    && this.namen[pos] == e.QualifiedName )
                {
                    halt.Add( pos + 1 );
                }
                break;

            // A wildcard consumes one name whose namespace it allows; the local name is not
            // checked.
            case System.Xml.Schema.XmlSchemaAny any:
                if( pos < this.namen.Count
                    && Inhaltsmodell.Erlaubt(
                           any, this.namen[pos].Namespace ) )
                {
                    halt.Add( pos + 1 );
                }
                break;

            case System.Xml.Schema.XmlSchemaSequence seq:
                // Each item of the sequence continues from every end of the previous one. An empty
                // set means no match, and the remaining items are skipped.
                halt.Add( pos );
                foreach( System.Xml.Schema.XmlSchemaObject o in
                             seq.Items )
                {
                    if( !( o is System.Xml.Schema.XmlSchemaParticle q ) )
                        continue;
                    var weiter = new HashSet<int>();
                    foreach( int r in halt )
                    {
                        weiter.UnionWith( this.Enden( q, r ) );
                    }
                    halt = weiter;
                    if( halt.Count == 0 ) break;
                }
                break;

            // A choice unites the ends of all alternatives started at the same position.
            case System.Xml.Schema.XmlSchemaChoice ch:
                foreach( System.Xml.Schema.XmlSchemaObject o in
                             ch.Items )
                {
                    if( o is System.Xml.Schema.XmlSchemaParticle q )
                        halt.UnionWith( this.Enden( q, pos ) );
                }
                break;

            case System.Xml.Schema.XmlSchemaAll all:
                this.Alle( all, pos, 0L, halt,
                           new HashSet<(int, long)>() );
                break;

            case System.Xml.Schema.XmlSchemaGroupRef gr:
                if( gr.Particle != null )
                {
                    halt.UnionWith( this.Enden( gr.Particle, pos ) );
                }
                else
                {
                    // A group reference without a resolved particle consumes nothing.
                    halt.Add( pos );
                }
                break;

            default:
                // Other particles consume nothing.
                halt.Add( pos );
                break;
        }
        return halt;
    }

    /// <summary>
    /// Explores an all group by recursion. The bit mask marks which items have been used, and the
    /// besucht set stops the same state at the same position from being explored twice. Only the
    /// first 62 items are looked at. Each item is taken once per pass, as one occurrence through
    /// Einmal. For example, all(a, b) with the names b, a reaches position 2 with both bits set.
    /// </summary>
    private void Alle( System.Xml.Schema.XmlSchemaAll all, int pos,
                       long benutzt, HashSet<int> r,
                       HashSet<(int, long)> besucht )
    {
        if( !besucht.Add( (pos, benutzt) ) ) return;
        int n = Math.Min( all.Items.Count, 62 );
        bool allesDa = true;
        for( int i = 0; i < n; i++ )
        {
            if( ( benutzt & ( 1L << i ) ) == 0
                && all.Items[i] is System.Xml.Schema.XmlSchemaParticle q
                && !this.locker && q.MinOccurs > 0 )
            {
                // A position is a valid end only when every unused item is optional, or when the
                // mode is loose.
                allesDa = false;
            }
        }
        if( allesDa )
        {
            r.Add( pos );
        }
        for( int i = 0; i < n; i++ )
        {
            if( ( benutzt & ( 1L << i ) ) != 0
                || !( all.Items[i]
                      is System.Xml.Schema.XmlSchemaParticle q ) )
                continue;
            foreach( int weiter in this.Einmal( q, pos ) )
            {
                // Only steps that consume names recurse. An item that matches empty is never
                // marked as used.
                if( weiter > pos )
                {
                    this.Alle( all, weiter, benutzt | ( 1L << i ),
                               r, besucht );
                }
            }
        }
    }
}

}
