using System;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using System.Xml.XPath;

namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>
    /// Ein Knoten als Item: eine Navigatorstellung in einem <see cref="KnotenDokument"/>. Der
    /// Navigator gehört dem Knoten und wird nie bewegt. Gleich sind zwei Knoten desselben
    /// Dokuments an derselben Stelle.
    /// </summary>
    internal sealed class Knoten : Item, IComparable<Knoten>, IEquatable<Knoten>
    {
        private readonly XPathNavigator navigator;
        private long ordnung = -1;

        private Knoten(XPathNavigator navigator, KnotenDokument dokument)
        {
            this.navigator = navigator;
            Dokument = dokument;
        }

        /// <summary>Ein Knoten in einem neuen Dokument; der Navigator geht in seinen Besitz über.</summary>
        public static Knoten Aus(XPathNavigator navigator)
            => new Knoten(navigator, new KnotenDokument(navigator));

        public XPathNodeType Art => navigator.NodeType;
        public XPathNavigator Navigator => navigator;
        public KnotenDokument Dokument { get; }

        public bool IstText => Art == XPathNodeType.Text || Art == XPathNodeType.Whitespace
                               || Art == XPathNodeType.SignificantWhitespace;

        /// <summary>Der Zeichenkettenwert.</summary>
        public string Wert => navigator.Value;

        /// <summary>Schlüssel der Dokumentreihenfolge, eindeutig im Dokument.</summary>
        public long Ordnung
        {
            get
            {
                // Knoten werden zwischen Threads geteilt; Interlocked hält den Wert auch ohne 64 Bit ganz.
                long o = Interlocked.Read(ref ordnung);
                if (o < 0) Interlocked.Exchange(ref ordnung, o = Dokument.Ordnung(navigator));
                return o;
            }
        }

        /// <summary>Der Elternknoten (bei Attributen das Element); null an der Wurzel.</summary>
        public Knoten Eltern()
        {
            var n = navigator.Clone();
            return n.MoveToParent() ? Nachbar(n) : null;
        }

        public Knoten Wurzel()
        {
            var n = navigator.Clone();
            n.MoveToRoot();
            return Nachbar(n);
        }

        /// <summary>Ein Navigator, den der Aufrufer bewegen darf.</summary>
        public XPathNavigator Kopie() => navigator.Clone();

        /// <summary>Ein Knoten desselben Dokuments; der Navigator geht in seinen Besitz über.</summary>
        public Knoten Nachbar(XPathNavigator navigator) => new Knoten(navigator, Dokument);

        /// <summary>Dokumentreihenfolge; Knoten verschiedener Dokumente nach der Ladefolge der Dokumente.</summary>
        public int CompareTo(Knoten anderer)
        {
            if (Dokument != anderer.Dokument) return Dokument.Nummer.CompareTo(anderer.Dokument.Nummer);
            return Ordnung.CompareTo(anderer.Ordnung);
        }

        public bool Equals(Knoten anderer)
            => anderer != null && Dokument == anderer.Dokument && navigator.IsSamePosition(anderer.navigator);

        public override bool Equals(object obj) => Equals(obj as Knoten);

        public override int GetHashCode() => Ordnung.GetHashCode() ^ Dokument.Nummer;
    }

    /// <summary>
    /// Das Dokument hinter den Knoten: seine URI (die Basis-URI, mit der es gelesen wurde; null beim
    /// geprüften Dokument, das ohne gelesen wird) und der Index, der jedem Knoten seine Stelle in
    /// Dokumentreihenfolge gibt.
    /// </summary>
    internal sealed class KnotenDokument
    {
        // Platz für die Namensraumknoten eines Elements zwischen ihm und dem nächsten Knoten.
        private const long Namensraumplatz = 1L << 24;
        private static int zaehler;

        private readonly XPathNavigator wurzel;
        private XPathNavigator[] index;

        public KnotenDokument(XPathNavigator navigator)
        {
            wurzel = navigator.Clone();
            wurzel.MoveToRoot();
            Uri = wurzel.BaseURI.Length > 0 ? wurzel.BaseURI : null;
            Nummer = Interlocked.Increment(ref zaehler);
        }

        public string Uri { get; }

        /// <summary>Laufende Nummer; ordnet Knoten verschiedener Dokumente stabil.</summary>
        public int Nummer { get; }

        /// <summary>
        /// Die Stelle eines Knotens: Index im Dokument mal <see cref="Namensraumplatz"/>;
        /// Namensraumknoten folgen ihrem Element mit 1, 2, …
        /// </summary>
        public long Ordnung(XPathNavigator n)
        {
            if (n.NodeType != XPathNodeType.Namespace) return Suche(n) * Namensraumplatz;
            var element = n.Clone();
            element.MoveToParent();
            var ns = element.Clone();
            long nr = 1;
            if (ns.MoveToFirstNamespace(XPathNamespaceScope.All))
                do
                {
                    if (ns.IsSamePosition(n)) break;
                    nr++;
                }
                while (ns.MoveToNextNamespace(XPathNamespaceScope.All));
            return Suche(element) * Namensraumplatz + nr;
        }

        private long Suche(XPathNavigator n)
        {
            var alle = Index();
            int a = 0, b = alle.Length - 1;
            while (a <= b)
            {
                int m = (a + b) >> 1;
                switch (alle[m].ComparePosition(n))
                {
                    case XmlNodeOrder.Same: return m;
                    case XmlNodeOrder.Before: a = m + 1; break;
                    case XmlNodeOrder.After: b = m - 1; break;
                    default: throw new InvalidOperationException("Knoten gehört nicht zum Dokument");
                }
            }
            throw new InvalidOperationException("Knoten nicht im Dokumentindex");
        }

        /// <summary>
        /// Alle Knoten außer den Namensraumknoten, einmal gesammelt und nach ComparePosition
        /// geordnet, damit die Binärsuche dieselbe Ordnung sieht.
        /// </summary>
        private XPathNavigator[] Index()
        {
            var alle = Volatile.Read(ref index);
            if (alle != null) return alle;
            lock (this)
            {
                if (index != null) return index;
                var liste = new List<XPathNavigator>();
                var n = wurzel.Clone();
                for (;;)
                {
                    liste.Add(n.Clone());
                    var a = n.Clone();
                    if (a.MoveToFirstAttribute())
                        do liste.Add(a.Clone()); while (a.MoveToNextAttribute());
                    if (n.MoveToFirstChild()) continue;
                    while (!n.MoveToNext())
                        if (!n.MoveToParent() || n.NodeType == XPathNodeType.Root) goto fertig;
                }
                fertig:
                liste.Sort((x, y) => x.ComparePosition(y) switch
                {
                    XmlNodeOrder.Before => -1,
                    XmlNodeOrder.After => 1,
                    _ => 0,
                });
                Volatile.Write(ref index, liste.ToArray());
                return index;
            }
        }
    }
}
