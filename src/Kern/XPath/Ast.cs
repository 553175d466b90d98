using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>
    /// Basis der Baumknoten der Regelsprache.
    /// </summary>
    internal abstract class Ast
    {
        // Leere Kindliste, wieder verwendet.
        private static readonly ReadOnlyCollection<Ast> Keine=new ReadOnlyCollection<Ast>(new Ast[0]);
        /// <summary>Kindknoten; leer mit Ausnahme der zusammengesetzten Knoten.</summary>
        public virtual IReadOnlyList<Ast> Kinder {get {return Keine;}}

        /// <summary>Unveränderliche Kopie der Teile in ihrer Reihenfolge.</summary>
        internal static ReadOnlyCollection<T> Fest<T>(IEnumerable<T> teile)
        {
            // ToArray takes a snapshot, so later changes to the source collection do not affect
            // the node.
            return new ReadOnlyCollection<T>(System.Linq.Enumerable.ToArray(teile));
        }

        /// <summary>Dieser Knoten und alle Nachfahren (in Vorordnung).</summary>
        public IEnumerable<Ast> Nachfahren()
        {
            // An explicit stack instead of recursion keeps deep expression trees from exhausting
            // the call stack.
            var stapel=new Stack<Ast>();
            stapel.Push(this);
            while(stapel.Count>0)
            {
                var knoten=stapel.Pop();
                yield return knoten;
                // Children are pushed in reverse so the first child is popped first, giving
                // document-order preorder.
                for(int i=knoten.Kinder.Count-1;i>=0;i--) stapel.Push(knoten.Kinder[i]);
            }
        }

        /// <summary>Schreibung als Ausdruck.</summary>
        public abstract override string ToString();
    }
}
