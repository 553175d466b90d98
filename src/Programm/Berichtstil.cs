/*
 * Builds the report's stylesheet once from the UI palette in Farben and exposes it as Css, which
 * Pruefbericht inlines into every report. Colours go through Pruefbericht.Farbe as #rrggbb. Most
 * are published as CSS custom properties at :root, while the page background and the missing-value
 * colour are inserted directly. Ton adds one set of rules per tone, named to match the classes
 * that Pruefbericht.TonKlasse hands out.
 */
using Talrolor.ERechnung.Programm;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>Das Stylesheet des Prüfberichts, aus der Palette der Oberfläche erzeugt.</summary>
    internal static class Berichtstil
    {
        /// <summary>
        /// .spalten is a grid of findings plus a 300px card column. It collapses to one column
        /// below 820px and becomes plain blocks in print. Findings and the card avoid page breaks
        /// inside them, and print-color-adjust keeps backgrounds and tone colours when printing.
        /// .fehlt styles the marker that Berichtskarte and Pruefbericht.Zeile write for absent
        /// values.
        /// </summary>
        private static string Bauen() =>
":root{--blau:" + Pruefbericht.Farbe(Farben.IcBlau) + ";--orange:" + Pruefbericht.Farbe(Farben.IcOrange) + ";--grau:" + Pruefbericht.Farbe(Farben.IcGrau)
+ ";--text:" + Pruefbericht.Farbe(Farben.Text) + ";--text2:" + Pruefbericht.Farbe(Farben.Text2) + ";--linie:" + Pruefbericht.Farbe(Farben.Linie)
+ ";--leise:" + Pruefbericht.Farbe(Farben.Leise) + ";--profil:" + Pruefbericht.Farbe(Farben.Profil) + "}\n"
+ @"*{box-sizing:border-box}
html{-webkit-print-color-adjust:exact;print-color-adjust:exact}
body{margin:0;background:" + Pruefbericht.Farbe(Farben.Grund) + @";color:var(--text);font:14px/1.5 'Segoe UI Variable Text','Segoe UI',system-ui,sans-serif}
.seite{max-width:1080px;margin:24px auto;background:#fff;border:1px solid var(--linie);border-radius:10px;overflow:hidden}
.kopf{display:flex;align-items:center;justify-content:space-between;padding:10px 24px}
.logo{height:56px;width:auto}.logo-text{font-size:22px;font-weight:700;color:var(--blau)}
.kopftext{text-align:right}.titel{font-size:20px;color:var(--blau)}.datum{font-size:12px;color:var(--grau)}
.linie{height:3px;background:var(--orange)}
.urteil{display:flex;align-items:center;gap:18px;padding:20px 24px;border-bottom:1px solid var(--linie)}
.urteil h1{margin:0;font-size:24px;font-weight:600;line-height:1.25}.zusammenfassung{margin:4px 0 0;color:var(--text2)}
.ampel{flex:none;width:52px;height:52px;border-radius:50%;display:flex;align-items:center;justify-content:center;color:#fff;font-size:26px;font-weight:700}
" + Ton("gut", Farben.Gut, Farben.GutFlaeche) + Ton("warn", Farben.Warn, Farben.WarnFlaeche)
+ Ton("schlecht", Farben.Schlecht, Farben.SchlechtFlaeche) + Ton("info", Farben.Info, Farben.InfoFlaeche) + Ton("grau", Farben.Grau, Farben.GrauFlaeche)
+ @".eckdaten{margin:16px 24px 0;border-collapse:collapse;font-size:13px}
.eckdaten th{text-align:left;font-weight:600;color:var(--text2);padding:2px 18px 2px 0;vertical-align:top;white-space:nowrap}
.eckdaten td{padding:2px 0}
.spalten{display:grid;grid-template-columns:minmax(0,1fr) 300px;gap:24px;padding:16px 24px 24px}
h2{margin:8px 0 12px;font-size:12px;font-weight:600;letter-spacing:.08em;text-transform:uppercase;color:var(--grau)}
.befund{border:1px solid var(--linie);border-radius:8px;padding:12px 14px;margin:0 0 12px;break-inside:avoid;page-break-inside:avoid}
.befundkopf{display:flex;align-items:center;gap:8px;flex-wrap:wrap}
.symbol{width:22px;height:22px;border-radius:6px;display:inline-flex;align-items:center;justify-content:center;font-weight:700;font-size:13px}
.schwere{font-size:12px;font-weight:600}
.code{font:12px 'Cascadia Mono',Consolas,monospace;color:var(--blau);background:var(--profil);border-radius:4px;padding:1px 6px}
.befund h3{margin:6px 0 4px;font-size:15px;font-weight:600}.befund p{margin:4px 0}
.loesung strong{font-weight:600}
.fundstelle{margin-top:6px;font:12px 'Cascadia Mono',Consolas,monospace;color:var(--text2);overflow-wrap:anywhere}
.fundstelle b{font:600 12px 'Segoe UI',system-ui,sans-serif}
.karte{background:var(--leise);border:1px solid var(--linie);border-radius:8px;padding:12px 16px;align-self:start;break-inside:avoid;page-break-inside:avoid}
.karte h2{margin-top:0}.karte h4{margin:14px 0 4px;font-size:11px;letter-spacing:.08em;text-transform:uppercase;color:var(--grau)}
.partei{margin:0 0 10px}.etikett{font-size:11px;letter-spacing:.08em;text-transform:uppercase;color:var(--grau)}
.name{font-weight:600}.anschrift{color:var(--text2);font-size:13px}
.kartenzeilen{width:100%;border-collapse:collapse;font-size:13px}
.kartenzeilen th{text-align:left;font-weight:400;color:var(--text2);padding:2px 10px 2px 0;vertical-align:top}
.kartenzeilen td{text-align:right;padding:2px 0;overflow-wrap:break-word}.kartenzeilen td.absatz{text-align:left}
.zuzahlen{display:flex;justify-content:space-between;align-items:baseline;border-top:1px solid var(--linie);margin-top:8px;padding-top:8px}
.zuzahlen strong{font-size:18px;color:var(--blau)}
.bemerkungen{margin:0;padding-left:18px;font-size:13px;color:var(--text2)}
.kartenhinweis{font-size:12px;color:var(--text2);margin:12px 0 0}
.fehlt{color:" + Pruefbericht.Farbe(Farben.Schlecht) + @";font-weight:600}
.aenderungen{margin:0 24px 24px;border:1px solid var(--linie);border-radius:8px;padding:12px 16px}
footer{padding:12px 24px;border-top:1px solid var(--linie);background:var(--leise);font-size:12px;color:var(--grau)}
@media (max-width:820px){.spalten{grid-template-columns:1fr}}
@media print{body{background:#fff}.seite{margin:0;border:0;border-radius:0;max-width:none}.spalten{display:block}.karte{margin-top:12px}@page{margin:14mm}}
";

        /// <summary>
        /// For each tone, the verdict banner fades from the light colour to white at 60%. The
        /// traffic-light disc is filled with the strong colour inside a 6px ring of the light one,
        /// the badge is light with strong text, and the severity label uses the strong colour.
        /// ".ton-x.urteil" matches the verdict section itself; the other rules match elements
        /// inside any element carrying the class, such as a finding article.
        /// </summary>
        private static string Ton(string name, System.Drawing.Color kraeftig, System.Drawing.Color hell) =>
            ".ton-" + name + ".urteil{background:linear-gradient(90deg," + Pruefbericht.Farbe(hell) + ",#fff 60%)}.ton-" + name
            + " .ampel{background:" + Pruefbericht.Farbe(kraeftig) + ";box-shadow:0 0 0 6px " + Pruefbericht.Farbe(hell)
            + "}.ton-" + name + " .symbol{background:" + Pruefbericht.Farbe(hell) + ";color:" + Pruefbericht.Farbe(kraeftig)
            + "}.ton-" + name + " .schwere{color:" + Pruefbericht.Farbe(kraeftig) + "}\n";

        /// <summary>
        /// Initialised once when the class is first used, so every report gets the same string.
        /// </summary>
        public static readonly string Css = Bauen();
    }
}
