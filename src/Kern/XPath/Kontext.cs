using System.Collections.Generic;
using System.Xml;

namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>Der dynamische Kontext eines Ausdrucks (XPath 3.1 §2.1.2): Kontext-Item,
    /// Position und Größe, Variablenbelegung sowie Funktions- und Namensraumverzeichnis.
    /// Er ist unveränderlich; der Auswerter reicht bei jeder Verschachtelung einen neuen herunter.</summary>
    internal sealed class Kontext
    {
        public Item Element { get; }
        public int Position { get; }
        public int Groesse
        {
            // Bei einer aufgeschobenen Folge wird die Länge erst bestimmt, wenn jemand danach fragt.
            get { return folge != null ? folge.Count : groesse; }
        }
        public Item Aktuell { get; }

        private readonly Bindung variablen;
        private readonly IReadOnlyDictionary<XmlQualifiedName, Sequenz> globale;
        private readonly int groesse;
        private readonly Sequenz folge;

        public Umgebung Umgebung { get; }

        /// <summary>
        /// Either groesse or folge is used: a non-null folge overrides groesse when the size is
        /// read.
        /// </summary>
        private Kontext(Item element, int position, int groesse, Sequenz folge, Item aktuell,
            Bindung variablen, IReadOnlyDictionary<XmlQualifiedName, Sequenz> globale, Umgebung umgebung)
        {
            Element = element; Position = position; this.groesse = groesse; this.folge = folge;
            Aktuell = aktuell; this.variablen = variablen; this.globale = globale; Umgebung = umgebung;
        }

        /// <summary>
        /// A fresh context starts at position 1 of a one-item focus, with the item also as the
        /// current item and no variables.
        /// </summary>
        public static Kontext Neu(Item element, Umgebung umgebung)
            => new Kontext(element, 1, 1, null, element, null, null, umgebung);

        public IFunktionen Funktionen => Umgebung.Funktionen;

        public Kontext MitFokus(Item element, int position, int groesse)
            => new Kontext(element, position, groesse, null, Aktuell, variablen, globale, Umgebung);

        /// <summary>Mit aufgeschobener Größe: die Länge der Folge wird erst berechnet, wenn
        /// jemand sie verlangt – ein Muster, das nie nach der Größe fragt, liest die Folge
        /// nicht zu Ende (s. <see cref="Groesse"/>).</summary>
        public Kontext MitFokus(Item element, int position, Sequenz folge)
            => new Kontext(element, position, 0, folge, Aktuell, variablen, globale, Umgebung);

        /// <summary>
        /// Resets the focus to position 1 of 1 and makes the new item the current item as well.
        /// </summary>
        public Kontext MitElement(Item element)
            => new Kontext(element, 1, 1, null, element, variablen, globale, Umgebung);

        /// <summary>
        /// Only the current item changes; the deferred sequence, if any, is kept, so the size stays
        /// deferred.
        /// </summary>
        public Kontext MitAktuell(Item aktuell)
            => new Kontext(Element, Position, groesse, folge, aktuell, variablen, globale, Umgebung);

        public Kontext MitVariable(XmlQualifiedName name, Sequenz wert)
            => new Kontext(Element, Position, groesse, folge, Aktuell,
                new Bindung(name, wert, variablen), globale, Umgebung);

        public Kontext MitGlobalen(IReadOnlyDictionary<XmlQualifiedName, Sequenz> werte)
            => new Kontext(Element, Position, groesse, folge, Aktuell, variablen, werte, Umgebung);

        /// <summary>Der Kontext eines Funktionsrumpfs: kein Kontext-Item, keine Positionen,
        /// keine lokalen Variablen und kein Aktuell-Item; nur die globalen Variablen bleiben.</summary>
        public Kontext FuerFunktion() => new Kontext(null, 0, 0, null, null, null, globale, Umgebung);

        /// <summary>Sucht eine Variable; <c>false</c>, wenn sie unbekannt ist (XPST0008).</summary>
        public bool Finde(XmlQualifiedName name, out Sequenz wert)
        {
            // The chain is walked from the innermost binding outward, so a later MitVariable with
            // the same name shadows the earlier one without removing it.
            for (Bindung b = variablen; b != null; b = b.Aussen)
            {
                // Names are compared by local name and namespace only, so a different prefix for
                // the same namespace still finds the binding.
                if (b.Name.Name == name.Name && b.Name.Namespace == name.Namespace)
                {
                    wert = b.Wert;
                    return true;
                }
            }
            // Local bindings always win over globals of the same name.
            if (globale != null && globale.TryGetValue(name, out wert))
            {
                // Reading Count forces a deferred global sequence to be fully evaluated at lookup
                // time, so errors in it surface here rather than later.
                _ = wert.Count;
                return true;
            }
            // On failure the out value is the empty sequence, never null.
            wert = Sequenz.Leer;
            return false;
        }

        public Sequenz Variable(XmlQualifiedName name)
        {
            if (Finde(name, out Sequenz wert)) return wert;
            throw new DynamischerFehler("XPST0008",
                "Variable $" + XPathNamen.Text(name) + " ist nicht definiert");
        }

        public Item KontextItem()
        {
            // An absent focus, as in a function body, raises XPDY0002 here.
            return Element ?? throw new DynamischerFehler("XPDY0002", "Kein Kontext-Item definiert");
        }

        public Knoten KontextKnoten()
        {
            return KontextItem() is Knoten k ? k
                : throw new DynamischerFehler("XPTY0020", "Das Kontext-Item ist kein Knoten");
        }

        /// <summary>Ein Glied der Bindungskette der Variablen.</summary>
        private sealed class Bindung
        {
            public readonly XmlQualifiedName Name;
            public readonly Sequenz Wert;
            public readonly Bindung Aussen;
            public Bindung(XmlQualifiedName name, Sequenz wert, Bindung aussen)
            { Name = name; Wert = wert; Aussen = aussen; }
        }
    }
}
