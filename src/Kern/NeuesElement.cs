using System.Collections.Generic;
using System.Xml;

namespace Talrolor.ERechnung.Kern
{
    /// <summary>Ein Element, das der <see cref="XmlEditor"/> einfügen soll, samt Attributen und Kindern.</summary>
    public sealed class NeuesElement
    {
        private readonly List<NeuesElement> kinder = new List<NeuesElement>();
        private readonly List<(XmlQualifiedName Name, string Wert)> attribute = new List<(XmlQualifiedName Name, string Wert)>();

        public XmlQualifiedName Name { get; }
        /// <summary>Der Textinhalt; null ergibt ohne Kinder ein leeres Element.</summary>
        public string Text { get; }
        public IReadOnlyList<NeuesElement> Kinder => kinder;
        public IReadOnlyList<(XmlQualifiedName Name, string Wert)> Attribute => attribute;

        public NeuesElement(XmlQualifiedName name, string text = null)
        {
            Name = name;
            Text = text;
        }

        /// <summary>Hängt ein Kind an und gibt dieses Element zurück.</summary>
        public NeuesElement MitKind(NeuesElement kind)
        {
            kinder.Add(kind);
            return this;
        }

        /// <summary>Fügt ein Attribut hinzu und gibt dieses Element zurück.</summary>
        public NeuesElement MitAttribut(XmlQualifiedName name, string wert)
        {
            attribute.Add((name, wert));
            return this;
        }
    }
}
