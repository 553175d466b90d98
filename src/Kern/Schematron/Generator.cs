namespace Talrolor.ERechnung.Kern.Schematron
{
    /// <summary>Das Werkzeug, das das Schematron in XSLT übersetzt hat.</summary>
    internal enum Generator { SchXslt, Skeleton }

    /// <summary>Welche Knoten ein Muster besucht: SchXslt alle, Skeleton nur Elemente und Attribute.</summary>
    internal enum Durchlauf { AlleKnoten, ElementeUndAttribute }

    /// <summary>Form der Fundstelle einer Meldung: schxslt:location oder schematron-select-full-path.</summary>
    internal enum Fundstellenart { SchXslt, Skeleton }
}
