using System;
using System.Numerics;

namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>
    /// Ein Element einer XPath-Sequenz: ein Atom oder ein Knoten.
    /// </summary>
    internal abstract class Item
    {
        protected Item() { }
    }

    /// <summary>
    /// Ein atomarer XPath-Wert: Typ und Wert sind unveränderlich.
    /// </summary>
    internal sealed class Atom : Item
    {
        public AtomTyp Typ { get; }

        /// <summary>
        /// Only one of these fields is meaningful, chosen by Typ; the others keep their default
        /// values.
        /// </summary>
        private readonly string   text;
        private readonly Dezimal dezimal;                 // trägt Ganzzahl und Dezimalzahl
        /// <summary>
        /// Booleans reuse this field, with 0 for false and 1 for true, so BoolWert and Zeichenkette
        /// read it for both kinds.
        /// </summary>
        private readonly double  gleitkomma;              // Wahrheitswert (0/1) und Gleitkommazahl
        private readonly Datum      datum;                 // alle Zeitwerte, typeigen je Art

        private Atom(AtomTyp typ, string text = null, Dezimal dezimal = default, double gleitkomma = 0, Datum datum = default)
        {
            Typ = typ;
            this.text = text;
            this.dezimal = dezimal;
            this.gleitkomma = gleitkomma;
            this.datum = datum;
        }

        public static Atom Zeichenkette(string s)  => new Atom(AtomTyp.String, text: s);
        public static Atom Untypisiert(string s)   => new Atom(AtomTyp.UntypedAtomic, text: s);
        public static Atom AnyUri(string s)        => new Atom(AtomTyp.AnyUri, text: s);
        /// <summary>
        /// Returns the shared instances, so every boolean atom is either Wahr or Falsch.
        /// </summary>
        public static Atom Wahrheitswert(bool b)   => b ? Wahr : Falsch;
        public static Atom Ganzzahl(BigInteger n)  => new Atom(AtomTyp.Integer, dezimal: Dezimal.Ganz(n));
        public static Atom Ganzzahl(long n)        => new Atom(AtomTyp.Integer, dezimal: Dezimal.Ganz(n));
        /// <summary>
        /// Decimals are normalised when they are created, so equal values also have equal text
        /// form.
        /// </summary>
        public static Atom Dezimalzahl(Dezimal d)  => new Atom(AtomTyp.Decimal, dezimal: d.Normalisiert());
        public static Atom Double(double d)        => new Atom(AtomTyp.Double, gleitkomma: d);
        public static Atom Datumswert(Datum d)     => new Atom(AtomTyp.Date, datum: d);

        public static readonly Atom Wahr    = new Atom(AtomTyp.Boolean, dezimal: default, gleitkomma: 1);
        public static readonly Atom Falsch  = new Atom(AtomTyp.Boolean);

        /// <summary>Die drei Zahltypen.</summary>
        public bool IstZahl => Typ == AtomTyp.Integer || Typ == AtomTyp.Decimal || Typ == AtomTyp.Double;

        /// <summary>Der zeichenkettene Wert (zusätzlich für anyURI und den untypisierten Atomwert).</summary>
        public string Text => text;

        public bool BoolWert => gleitkomma != 0;

        /// <summary>Mantisse und Maßstab der Dezimal-/Ganzzahl.</summary>
        public Dezimal DezimalWert => dezimal;
        /// <summary>
        /// Only meaningful for Integer atoms; for a Decimal this is the unscaled mantissa.
        /// </summary>
        public BigInteger GanzzahlWert => dezimal.Mantisse;
        public double DoubleWert => gleitkomma;

        public Datum DatumWert => datum;

        /// <summary>Der Gleitkommawert eines Atoms (Ganz- und Dezimalzahlen umgerechnet).</summary>
        public double AlsDouble()
            => Typ == AtomTyp.Double ? gleitkomma : dezimal.ZuDouble();

        /// <summary>Die Zeichenkettenform des Werts.</summary>
        public string Zeichenkette() => Typ switch
        {
            AtomTyp.String or AtomTyp.UntypedAtomic or AtomTyp.AnyUri => text,
            AtomTyp.Boolean => gleitkomma == 0 ? "false" : "true",
            AtomTyp.Integer or AtomTyp.Decimal => dezimal.ToString(),
            AtomTyp.Double  => Gleitkomma.Text(gleitkomma),
            _               => datum.ToString(),
        };

        public override string ToString() => Zeichenkette();
    }
}
