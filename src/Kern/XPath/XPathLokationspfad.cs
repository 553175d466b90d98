/*
 * Maps the rule language's axis names to Axis values and back, marks the reverse axes, and defines
 * the location-path node whose steps are its children.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>Bekannte Achsen der Regelsprache.</summary>
    internal static class Achsen
    {
        private static readonly Dictionary<string,Axis> NachName=new Dictionary<string,Axis>
        {
            {"child",Axis.Child},
            {"descendant",Axis.Descendant},
            {"attribute",Axis.Attribute},
            {"self",Axis.Self},
            {"descendant-or-self",Axis.DescendantOrSelf},
            {"following-sibling",Axis.FollowingSibling},
            {"following",Axis.Following},
            {"namespace",Axis.Namespace},
            {"parent",Axis.Parent},
            {"ancestor",Axis.Ancestor},
            {"preceding-sibling",Axis.PrecedingSibling},
            {"preceding",Axis.Preceding},
            {"ancestor-or-self",Axis.AncestorOrSelf},
        };
        /// <summary>
        /// The reverse table inverts NachName, which works because every axis appears once; a
        /// repeated Axis value would make ToDictionary throw during type initialization.
        /// </summary>
        private static readonly Dictionary<Axis,string> NachAchse=NachName.ToDictionary(p=>p.Value,p=>p.Key);

        /// <summary>Bezeichnung der Achse im Ausdruck.</summary>
        public static string Name(Axis achse) {return NachAchse[achse];}

        /// <summary>Achse zur Bezeichnung (false, wenn keine passt).</summary>
        public static bool Finde(string name,out Axis achse) {return NachName.TryGetValue(name,out achse);}

        /// <summary>Rückwärtsachsen.</summary>
        public static bool IstRueckwaerts(Axis achse)
        {
            // Exactly five axes count as reverse: parent, preceding, preceding-sibling, ancestor
            // and ancestor-or-self; self, attribute, namespace and the forward axes return false.
            switch(achse)
            {
                case Axis.Parent:
                case Axis.Preceding:
                case Axis.PrecedingSibling:
                case Axis.Ancestor:
                case Axis.AncestorOrSelf:
                    return true;
                default:
                    return false;
            }
        }
    }

    /// <summary>Lokationspfad aus Achsenschritten.</summary>
    internal sealed class Pfad:Ast
    {
        public Pfad(bool absolut,IEnumerable<Ast> schritte)
        {
            Absolut=absolut;
            Schritte=Fest(schritte);
        }
        public bool Absolut {get;}
        public IReadOnlyList<Ast> Schritte {get;}
        public override IReadOnlyList<Ast> Kinder {get {return Schritte;}}
        /// <summary>
        /// Steps are joined by slashes, with a leading slash when absolute, so steps a and b print
        /// as /a/b and an absolute path with no steps prints as /.
        /// </summary>
        public override string ToString() {return (Absolut?"/":"")+string.Join("/",Schritte);}
    }
}
