using System.Xml;

namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>Bekannte Namensräume und Schreibung qualifizierter Namen im Ausdruck.</summary>
    internal static class XPathNamen
    {
        public const string Fn="http://www.w3.org/2005/xpath-functions";
        public const string Xs="http://www.w3.org/2001/XMLSchema";
        public const string Xml="http://www.w3.org/XML/1998/namespace";

        /// <summary>Name ohne Präfix (kein oder fn-Namensraum), mit <c>xs:</c> oder als <c>Q{…}name</c>.</summary>
        public static string Text(XmlQualifiedName name)
        {
            // Names in no namespace and in the fn namespace are written without prefix, so
            // "fn:count" and "count" read the same.
            if(name.Namespace.Length==0||name.Namespace==Fn) return name.Name;
            if(name.Namespace==Xs) return "xs:"+name.Name;
            // Other namespaces use the braced URI form, so the text does not depend on which
            // prefixes are declared.
            return "Q{"+name.Namespace+"}"+name.Name;
        }
    }
}
