/*
 * Renders the invoice data as an HTML aside for the report: parties, line tables, amount due,
 * payment rows, remarks and a note. Anhaengen appends directly to the report's StringBuilder and
 * delegates escaping and the two-column rows to Pruefbericht. Each invoice value therefore passes
 * through Pruefbericht.E, and a missing value shows as the "fehlt" marker.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>Die Rechnung wie sie dasteht, als Karte im Bericht: Absender, Empfänger, Lieferung, Zeilen, Zahlung, Bemerkungen.</summary>
    internal static class Berichtskarte
    {
        public static void Anhaengen(StringBuilder h, Rechnungsangaben a)
        {
            h.Append("<aside class=\"karte\"><h2>Die Rechnung</h2>");
            Partei(h, "Von", a.Absender);
            Partei(h, "An", a.Empfaenger);
            // The delivery address appears only when it is set, while sender and recipient are
            // always rendered.
            if (a.Lieferung != null) Partei(h, "Lieferung an", a.Lieferung);
            Tabelle(h, a.Zeilen);
            if (a.ZuZahlen != null)
                h.Append("<div class=\"zuzahlen\"><span>Zu zahlen</span><strong>").Append(Pruefbericht.E(a.ZuZahlen)).Append("</strong></div>");
            if (a.Zahlung.Count > 0) { h.Append("<h4>Zahlung</h4>"); Tabelle(h, a.Zahlung); }
            if (a.Bemerkungen.Count > 0)
            {
                h.Append("<h4>Bemerkungen</h4><ul class=\"bemerkungen\">");
                foreach (var b in a.Bemerkungen) h.Append("<li>").Append(Mehrzeilig(b)).Append("</li>");
                h.Append("</ul>");
            }
            if (a.Hinweis != null) h.Append("<p class=\"kartenhinweis\">").Append(Pruefbericht.E(a.Hinweis)).Append("</p>");
            h.Append("</aside>\n");
        }

        private static void Partei(StringBuilder h, string etikett, Parteiangaben p)
        {
            // The label is appended unescaped; the callers here pass only fixed strings.
            h.Append("<div class=\"partei\"><div class=\"etikett\">").Append(etikett).Append("</div><div class=\"name\">")
                .Append(p.Name == null ? Fehlt : Pruefbericht.E(p.Name)).Append("</div>");
            foreach (var zeile in p.Zeilen)
            {
                var eingaben = new List<string>();
                foreach (var z in zeile) eingaben.Add(z == null ? Fehlt : Pruefbericht.E(z));
                // An address line with no parts is skipped. Parts are joined by a space, and
                // missing parts are marked.
                if (eingaben.Count > 0) h.Append("<div class=\"anschrift\">").Append(string.Join(" ", eingaben)).Append("</div>");
            }
            h.Append("</div>");
        }

        private static void Tabelle(StringBuilder h, IReadOnlyList<Kartenzeile> zeilen)
        {
            if (zeilen.Count == 0) return;
            h.Append("<table class=\"kartenzeilen\">");
            // Absatz rows get a full-width heading and a multi-line paragraph; all other rows use
            // the shared label/value row.
            foreach (var z in zeilen)
                if (z.Absatz)
                    h.Append("<tr><th colspan=\"2\">").Append(Pruefbericht.E(z.Bezeichnung)).Append("</th></tr><tr><td colspan=\"2\" class=\"absatz\">").Append(z.Wert == null ? Fehlt : Mehrzeilig(z.Wert)).Append("</td></tr>");
                else
                    Pruefbericht.Zeile(h, z.Bezeichnung, z.Wert);
            h.Append("</table>");
        }

        private static string Fehlt => "<span class=\"fehlt\">fehlt</span>";
        /// <summary>
        /// Escapes each line before joining, so the &lt;br /&gt; tags survive: "A\nB&lt;" becomes
        /// "A&lt;br /&gt;B&amp;lt;".
        /// </summary>
        private static string Mehrzeilig(string text) => string.Join("<br />", text.Split('\n').Select(t => Pruefbericht.E(t)));
    }
}
