/*
 * Evaluates the rule language's arithmetic operators, its sign operators and fn:round on atomic
 * values. Rechne and Vorzeichen first reduce each operand sequence to one atom. An untyped value
 * becomes xs:double, and a non-number raises XPTY0004. An empty operand yields null instead of a
 * value. The atom overload of Rechne then picks how to compute: any double operand sends the pair
 * through IEEE double arithmetic in Doppelt, otherwise Dezimal arithmetic is used and an integer
 * result is kept when both operands are xs:integer.
 */
using System;
using System.Numerics;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Kern.Xsd;

namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>
    /// Arithmetik der Regelsprache auf atomaren Werten.
    /// </summary>
    internal static class Arithmetik
    {
        /// <summary>
        /// Operand als Einzelwert: untypisierter Wert wird zu xs:double, sonst muss er eine Zahl sein
        /// (XPTY0004).
        /// </summary>
        public static Atom Operand(Sequenz s,BinaerOp op)
        {
            var a=Umwandlung.Einzeln(s,"Operand von "+Binaer.Symbol(op));
            // Null from Einzeln is handed back at once, so an empty operand never reaches the
            // numeric check below.
            if(a==null) return null;
            // Untyped input is cast to xs:double before the number check, so it is never rejected
            // here as a non-number.
            if(a.Typ==AtomTyp.UntypedAtomic) return Umwandlung.Caste(a,AtomTyp.Double);
            if(!a.IstZahl) throw new DynamischerFehler("XPTY0004","Operand von "+Binaer.Symbol(op)+" ist keine Zahl (xs:"+Umwandlung.Name(a.Typ)+")");
            return a;
        }

        /// <summary>Arithmetik zweier Operanden, Betragstyp nach den Arithmetikregeln.</summary>
        public static Atom Rechne(BinaerOp op,Sequenz links,Sequenz rechts)
        {
            var x=Operand(links,op);
            // The left operand is converted first; if it is empty, the right operand is never
            // converted, so an error the right side would raise does not appear.
            if(x==null) return null;
            var y=Operand(rechts,op);
            if(y==null) return null;
            return Rechne(op,x,y);
        }

        /// <summary>Arithmetik nach numeric-op; mit einem double-Operanden nach IEEE 754, sonst dezimal.</summary>
        public static Atom Rechne(BinaerOp op,Atom a,Atom b)
        {
            // One double operand is enough to compute both as double: an xs:decimal 1.5 plus an
            // xs:double 2 goes through Doppelt and yields xs:double 3.5.
            if(a.Typ==AtomTyp.Double||b.Typ==AtomTyp.Double)
                return Doppelt(op,a.AlsDouble(),b.AlsDouble());
            // ganz holds only when both are xs:integer, so mixing a decimal with an integer gives
            // a decimal result from Ergebnis.
            bool ganz=a.Typ==AtomTyp.Integer&&b.Typ==AtomTyp.Integer;
            var x=a.DezimalWert;
            var y=b.DezimalWert;
            switch(op)
            {
                case BinaerOp.Plus: return Ergebnis(x+y,ganz);
                case BinaerOp.Minus: return Ergebnis(x-y,ganz);
                case BinaerOp.Mal: return Ergebnis(x*y,ganz);
                case BinaerOp.Div:
                    if(y.IstNull) throw DurchNull();
                    // Ganze Zahlen, deren Division aufgeht, ergeben eine Ganzzahl.
                    if(ganz&&GanzzahligAufgehend(a.GanzzahlWert,b.GanzzahlWert,out var q)) return Atom.Ganzzahl(q);
                    // Every other division yields xs:decimal: 6 div 3 gives the integer 2 through
                    // the branch above, while 7 div 2 goes to Dezimal.Teile.
                    return Atom.Dezimalzahl(Dezimal.Teile(x,y));
                case BinaerOp.Idiv:
                    if(y.IstNull) throw DurchNull();
                    // idiv always yields xs:integer, whatever the decimal or integer operand
                    // types.
                    return Atom.Ganzzahl(Dezimal.GanzzahligTeilen(x,y));
                case BinaerOp.Mod:
                    if(y.IstNull) throw DurchNull();
                    return Ergebnis(Dezimal.Rest(x,y),ganz);
                default: throw new ArgumentOutOfRangeException(nameof(op));
            }
        }

        /// <summary>Ganzer Quotient, falls die Division nichtnegativer Werte bis 2147483647 aufgeht.</summary>
        private static bool GanzzahligAufgehend(BigInteger x,BigInteger y,out BigInteger quotient)
        {
            quotient=BigInteger.Zero;
            // Only a non-negative dividend and a positive divisor, both at most int.MaxValue,
            // qualify; -6 div 3 returns false here and falls back to the decimal quotient.
            if(x.Sign<0||y.Sign<=0||x>int.MaxValue||y>int.MaxValue) return false;
            quotient=BigInteger.DivRem(x,y,out var rest);
            return rest.IsZero;
        }

        /// <summary>
        /// Turns a Dezimal sum, difference, product or remainder back into an integer atom by
        /// taking its mantissa when both operands were integers.
        /// </summary>
        private static Atom Ergebnis(Dezimal d,bool ganz)
        {
            if(!ganz) return Atom.Dezimalzahl(d);
            return Atom.Ganzzahl(d.Mantisse);
        }

        private static DynamischerFehler DurchNull()
        {
            return new DynamischerFehler("FOAR0001","Division durch null");
        }

        /// <summary>
        /// Plus, minus, times, div and mod follow IEEE 754, so a zero divisor gives an infinity or
        /// NaN instead of an error; only idiv checks its operands.
        /// </summary>
        private static Atom Doppelt(BinaerOp op,double x,double y)
        {
            switch(op)
            {
                case BinaerOp.Plus: return Atom.Double(x+y);
                case BinaerOp.Minus: return Atom.Double(x-y);
                case BinaerOp.Mal: return Atom.Double(x*y);
                case BinaerOp.Div: return Atom.Double(x/y);
                case BinaerOp.Mod: return Atom.Double(x%y);
                case BinaerOp.Idiv:
                    if(y==0.0) throw DurchNull();
                    // An infinite x or a NaN on either side has no integer quotient; an infinite
                    // divisor with a finite x passes and gives a quotient of zero.
                    if(double.IsNaN(x)||double.IsNaN(y)||double.IsInfinity(x)) throw new DynamischerFehler("FOAR0002","idiv mit NaN oder unendlich");
                    double quotient=x/y;
                    if(double.IsInfinity(quotient)) throw new DynamischerFehler("FOAR0002","idiv: Ergebnis zu groß");
                    // For 7.5 idiv 2.0, the quotient 3.75 goes to Gleitkomma.Ganzzahl for the
                    // integer result.
                    return Atom.Ganzzahl(Gleitkomma.Ganzzahl(quotient));
                default: throw new ArgumentOutOfRangeException(nameof(op));
            }
        }

        /// <summary>Vorzeichenausdruck (typerhaltend); Operand untypisiert als double, sonst Pflicht-Zahl.</summary>
        public static Atom Vorzeichen(bool minus,Sequenz operand)
        {
            // Same operand rule as Operand: an empty operand returns null, an untyped value
            // becomes double, and a non-number raises XPTY0004.
            var a=Umwandlung.Einzeln(operand,minus?"Operand von -":"Operand von +");
            if(a==null) return null;
            if(a.Typ==AtomTyp.UntypedAtomic) a=Umwandlung.Caste(a,AtomTyp.Double);
            if(!a.IstZahl) throw new DynamischerFehler("XPTY0004","Vorzeichen vor einem Wert vom Typ xs:"+Umwandlung.Name(a.Typ));
            // Unary plus only checks the type and returns the atom itself.
            if(!minus) return a;
            switch(a.Typ)
            {
                case AtomTyp.Integer: return Atom.Ganzzahl(-a.GanzzahlWert);
                case AtomTyp.Double: return Atom.Double(-a.DoubleWert);
                // Decimal and any other numeric type are negated through DezimalWert and come back
                // as xs:decimal.
                default: return Atom.Dezimalzahl(-a.DezimalWert);
            }
        }

        /// <summary>
        /// Runden wie fn:round: NaN, Unendlich und ±0 unverändert, sonst zur nächsten ganzen Zahl, Halbe
        /// zur größeren; Ganzzahlen unverändert, decimal am Dezimalbild, alles andere als double.
        /// </summary>
        public static Atom Runde(Atom a)
        {
            switch(a.Typ)
            {
                case AtomTyp.Integer:
                    return a;
                case AtomTyp.Decimal:
                    // Decimal rounding stays in Dezimal arithmetic and yields xs:decimal, so no
                    // conversion to double touches the digits.
                    return Atom.Dezimalzahl(Dezimal.Ganz((a.DezimalWert+new Dezimal(BigInteger.Parse("5"),1)).Abgerundet()));
                default:
                    double d=a.DoubleWert;
                    // NaN, both infinities, both zeros and magnitudes at or above the given limit
                    // are returned as the same atom.
                    if(double.IsNaN(d)||double.IsInfinity(d)||d==0.0||Math.Abs(d)>=4503599627370496.0) return a;
                    // Covers every value from -0.5 up to, but not including, zero, so -0.3 and
                    // -0.5 both become negative zero.
                    if(d<0.0&&d>=-0.5) return Atom.Double(-0.0); // round(-0.5) = -0
                    double flaeche=Math.Floor(d);
                    // Halves go up: 2.5 has floor 2 and remainder 0.5, giving 3; -2.5 has floor -3
                    // and remainder 0.5, giving -2.
                    double gerundet=d-flaeche>=0.5?flaeche+1.0:flaeche;
                    return Atom.Double(gerundet==0.0&&d<0.0?-0.0:gerundet);
            }
        }
    }
}
