/*
 * Builds the location string of a message: either the path from EigeneFunktionen, or the Skeleton
 * form. In the Skeleton form elements become /name[n] steps, written as *:name with a
 * namespace-uri() test when namespaced, and attributes and text yield their value.
 */
using System.Text;
using System.Xml.XPath;
using Talrolor.ERechnung.Kern.XPath;

namespace Talrolor.ERechnung.Kern.Schematron;

/// <summary>
/// Fundstelle einer Meldung. Die Vorgaben stammen aus
/// <c>schematron-select-full-path</c> (Skeleton) bzw. <c>schxslt:location</c>.
/// </summary>
internal static class Fundstelle
{
  /// <summary>
  /// SchXSLT-Fundstelle, sonst Skeleton-Fundstelle.
  /// </summary>
  public static string Von(Fundstellenart art, Knoten knoten) =>
    art == Fundstellenart.SchXslt
      ? EigeneFunktionen.SchXsltFundstelle(knoten)
      : Skeleton(knoten);

  public static string Skeleton(Knoten knoten)
  {
    XPathNavigator n = knoten.Navigator;
    switch (n.NodeType)
    {
      case XPathNodeType.Element:
        return Elementpfad(n);
      case XPathNodeType.Attribute:
      case XPathNodeType.Text:
      case XPathNodeType.SignificantWhitespace:
      case XPathNodeType.Whitespace:
        return n.Value;
      // For the document node, element children add their path, and other children except comments
      // and processing instructions add their text, all concatenated.
      case XPathNodeType.Root:
        var sb = new StringBuilder();
        XPathNavigator c = n.Clone();
        if (c.MoveToFirstChild())
        {
          do
          {
            if (c.NodeType == XPathNodeType.Element) sb.Append(Elementpfad(c));
            else if (c.NodeType != XPathNodeType.Comment &&
                     c.NodeType != XPathNodeType.ProcessingInstruction)
              sb.Append(c.Value);
          } while (c.MoveToNext());
        }
        return sb.ToString();
      default:
        // Comments, processing instructions and any other node kinds give an empty string.
        return "";
    }
  }

  private static string Elementpfad(XPathNavigator element)
  {
    var teile = new System.Collections.Generic.List<string>();
    XPathNavigator n = element.Clone();
    do
    {
      // Climbing stops at the first non-element, so the document node adds nothing: the second
      // element b under root element a gives /a[1]/b[2].
      if (n.NodeType != XPathNodeType.Element) break;
      string uri = n.NamespaceURI;
      string name = uri.Length == 0 ? n.LocalName : "*:" + n.LocalName +
                    "[namespace-uri()='" + uri + "']";
      teile.Add("/" + name + "[" + Nummer(n) + "]");
    }
    while (n.MoveToParent());
    teile.Reverse();
    return string.Concat(teile);
  }

  private static int Nummer(XPathNavigator element)
  {
    // Only preceding elements with the same local name and namespace are counted.
    int i = 1;
    XPathNavigator c = element.Clone();
    while (c.MoveToPrevious())
    {
      if (c.NodeType == XPathNodeType.Element && c.LocalName == element.LocalName
          && c.NamespaceURI == element.NamespaceURI)
        i++;
    }
    return i;
  }
}
