/*
 * Produces the stand-alone HTML check report and picks its file name. Erzeugen writes the page top
 * to bottom: a head with CSP, generator tag and inlined stylesheet, then a header with logo,
 * verdict banner and key-data table. After that come the findings next to the invoice card, an
 * optional list of repairs and a footer. Dateiname uses IstEigenerBericht to decide whether an
 * existing file may be replaced, relying on the generator tag that Erzeugen writes near the top. E
 * cleans and escapes the texts that reach the page, and Zeile, TonKlasse and Farbe are shared with
 * Berichtskarte and Berichtstil.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>Der Prüfbericht als eigenständiger HTML-Bericht.</summary>
    internal static class Pruefbericht
    {
        public const string Endung = " Prüfbericht";
        /// <summary>Kennung der eigenen Berichte; an ihr erkennt das Programm eine Datei von unserer Hand.</summary>
        public const string Kennung = "talrolor E-Rechnung";
        /// <summary>Der Bericht nimmt nichts aus dem Netz entgegen.</summary>
        public const string Csp = "default-src 'none'; img-src data:; style-src 'unsafe-inline'";

        /// <summary>Der Bericht bekommt den Namen der Rechnung, mit dem Zusatz <c> Prüfbericht</c> (<c>Rechnung.xml</c> wird <c>Rechnung Prüfbericht.html</c>); besteht er schon, nummeriert sich der neue mit <c> (2)</c> statt ihn zu überschreiben.</summary>
        public static string Dateiname(string ordner, string rechnung)
        {
            var stamm = Path.GetFileNameWithoutExtension(rechnung) + Endung;
            // Counts up without limit until a name is free or ours. With a foreign "Rechnung
            // Prüfbericht.html" present, the first candidate is skipped and "Rechnung Prüfbericht
            // (2).html" is returned.
            for (var n = 1; ; n++)
            {
                var kandidat = Path.Combine(ordner, stamm + (n == 1 ? "" : " (" + n + ")") + ".html");
                // Besteht er, darf er erneuert werden, wenn er einer der unseren ist; einen fremden Bericht lässt der neue mit Nummer daneben.
                if (!File.Exists(kandidat) || IstEigenerBericht(kandidat)) return kandidat;
            }
        }

        /// <summary>Trägt die Datei die Kennung unserer Berichte? Nur der Kopf wird gelesen.</summary>
        internal static bool IstEigenerBericht(string datei)
        {
            // Unreadable or locked files count as foreign, so Dateiname moves on to a numbered
            // name instead of overwriting them.
            try
            {
                using (var leser = new StreamReader(datei, Encoding.UTF8))
                {
                    // Only the first 2048 characters are searched. Erzeugen places the generator
                    // tag after a few short head lines, well inside that window.
                    var kopf = new char[2048];
                    var gelesen = leser.ReadBlock(kopf, 0, kopf.Length);
                    return new string(kopf, 0, gelesen).Contains("<meta name=\"generator\" content=\"" + Kennung);
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { return false; }
        }

        public static string Erzeugen(Ansichtsergebnis e, string regelstand, DateTime zeitpunkt, IReadOnlyList<string> aenderungen = null)
        {
            var h = new StringBuilder(16 * 1024);
            var version = Programm.Version;
            h.Append("<!DOCTYPE html>\n<html lang=\"de\">\n<head>\n<meta charset=\"utf-8\" />\n");
            h.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\" />\n");
            // The policy blocks every network load and allows only data: images and inline styles.
            // This is why the logo is embedded as base64 and the CSS is inlined.
            h.Append("<meta http-equiv=\"Content-Security-Policy\" content=\"").Append(Csp).Append("\" />\n");
            // Dateiname recognises earlier reports by this tag, so changing Kennung or this markup
            // stops that recognition.
            h.Append("<meta name=\"generator\" content=\"").Append(Kennung).Append(' ').Append(E(version)).Append("\" />\n");
            h.Append("<title>Prüfbericht ").Append(E(e.Name)).Append("</title>\n<style>\n").Append(Berichtstil.Css).Append("</style>\n</head>\n<body>\n<main class=\"seite\">\n");

            // Kopf: das eingebettete Logo, sonst der Schriftzug.
            h.Append("<header class=\"kopf\">");
            var logo = Einbettung.Bytes("logo.png");
            // Without an embedded logo, the header falls back to a text logo.
            if (logo != null)
                h.Append("<img class=\"logo\" alt=\"talrolor-systems\" src=\"data:image/png;base64,").Append(Convert.ToBase64String(logo)).Append("\" />");
            else
                h.Append("<div class=\"logo-text\">talrolor-systems</div>");
            h.Append("<div class=\"kopftext\">");
            h.Append("<div class=\"titel\">Prüfbericht</div>");
            // Date and time use dd.MM.yyyy and HH:mm in Darstellung.Kultur.
            h.Append("<div class=\"datum\">erstellt am ").Append(zeitpunkt.ToString("dd.MM.yyyy", Darstellung.Kultur)).Append(" um ").Append(zeitpunkt.ToString("HH:mm", Darstellung.Kultur)).Append(" Uhr</div>");
            h.Append("</div></header>\n<div class=\"linie\"></div>\n");

            var urteilKlasse = TonKlasse(Darstellung.TonFuer(e.Urteil));
            h.Append("<section class=\"urteil ").Append(urteilKlasse).Append("\"><div class=\"ampel\">")
                .Append(Symbol(Darstellung.ZeichenFuer(e.Urteil))).Append("</div><div><h1>").Append(E(Darstellung.Titel(e.Urteil)));
            h.Append("</h1><p class=\"zusammenfassung\">").Append(E(Darstellung.Zusammenfassung(e))).Append("</p></div></section>\n");

            h.Append("<table class=\"eckdaten\">");
            Zeile(h, "Datei", e.Name);
            Zeile(h, "Urteil", Darstellung.Titel(e.Urteil));
            Zeile(h, "Profil", e.Profil ?? "nicht erkannt");
            if (e.Grundlage != null) Zeile(h, "Geprüft nach", e.Grundlage);
            // Strips the 12-character prefix "Prüfregeln: ", so "Prüfregeln: X" is shown as "X";
            // any other text passes unchanged.
            Zeile(h, "Prüfregeln", regelstand.StartsWith("Prüfregeln: ", StringComparison.Ordinal) ? regelstand.Substring(12) : regelstand);
            h.Append("</table>\n");

            h.Append("<div class=\"spalten\">\n");
            Befunde(h, e);
            // Findings and card share the .spalten grid, with the card taking the 300px column
            // when invoice data exists.
            if (e.Rechnung != null) Berichtskarte.Anhaengen(h, e.Rechnung);
            h.Append("</div>\n");

            // The repairs section appears only for a non-empty list; null and empty are treated
            // alike.
            if (aenderungen != null && aenderungen.Count > 0)
            {
                h.Append("<section class=\"aenderungen\"><h2>Was repariert wurde</h2><ul>");
                foreach (var a in aenderungen) h.Append("<li>").Append(E(a)).Append("</li>");
                h.Append("</ul></section>\n");
            }

            h.Append("<footer>Erstellt mit talrolor E-Rechnung ").Append(E(version)).Append(". Geprüft auf deinem Rechner, die Rechnung hat ihn nicht verlassen.</footer>\n</main>\n</body>\n</html>\n");
            return h.ToString();
        }

        private static void Befunde(StringBuilder h, Ansichtsergebnis e)
        {
            h.Append("<section class=\"befunde\">");
            var ueberschrift = Darstellung.Ueberschrift(e);
            if (ueberschrift.Length > 0) h.Append("<h2>").Append(E(ueberschrift)).Append("</h2>");

            // A valid verdict with no findings still gets one card in the good tone, so the column
            // is not empty in that case.
            if (e.Befunde.Count == 0 && e.Urteil == Urteil.Gueltig)
            {
                var grundlage = e.Grundlage != null ? " Geprüft nach " + e.Grundlage + "." : "";
                Karte(h, new Befundansicht(Schwere.Info, "Keine Fehler, keine Hinweise", "Die Rechnung erfüllt alle Regeln, nach denen wir prüfen." + grundlage),
                    "ton-gut", "✓", "Gültig");
            }
            // Cards are ordered by the numeric value of Schwere. OrderBy is stable, so equal
            // severities keep their original order.
            foreach (var b in e.Befunde.OrderBy(b => (int)b.Schwere))
                Karte(h, b, TonKlasse(Darstellung.TonFuer(b.Schwere)), Symbol(Darstellung.ZeichenFuer(b.Schwere)), Schweretext(b.Schwere));
            h.Append("</section>\n");
        }

        private static void Karte(StringBuilder h, Befundansicht b, string ton, string symbol, string schwere)
        {
            // Symbol and severity text are appended raw; they come from the fixed strings of
            // Symbol and Schweretext.
            h.Append("<article class=\"befund ").Append(ton).Append("\"><div class=\"befundkopf\"><span class=\"symbol\">").Append(symbol)
                .Append("</span><span class=\"schwere\">").Append(schwere).Append("</span>");
            if (b.Code != null) h.Append("<span class=\"code\">").Append(E(b.Code)).Append("</span>");
            h.Append("</div><h3>").Append(E(b.Titel)).Append("</h3><p>").Append(E(b.Erklaerung)).Append("</p>");
            if (b.Loesung != null) h.Append("<p class=\"loesung\"><strong>").Append(E("So behebst du es:")).Append("</strong> ").Append(E(b.Loesung)).Append("</p>");
            if (b.Fundstelle != null) h.Append("<div class=\"fundstelle\"><b>Fundstelle:</b> ").Append(E(b.Fundstelle)).Append("</div>");
            h.Append("</article>\n");
        }

        /// <summary>
        /// Any severity other than Fehler or Hinweis reads as Info.
        /// </summary>
        private static string Schweretext(Schwere s) => s == Schwere.Fehler ? "Fehler" : s == Schwere.Hinweis ? "Hinweis" : "Info";

        /// <summary>
        /// Shared with Berichtskarte. A null value prints the "fehlt" marker instead of an empty
        /// cell.
        /// </summary>
        internal static void Zeile(StringBuilder h, string bezeichnung, string wert)
        {
            h.Append("<tr><th>").Append(E(bezeichnung)).Append("</th><td>");
            h.Append(wert == null ? "<span class=\"fehlt\">fehlt</span>" : E(wert));
            h.Append("</td></tr>");
        }

        /// <summary>
        /// The class names match the rules that Berichtstil.Ton generates; unknown tones fall back
        /// to ton-grau.
        /// </summary>
        internal static string TonKlasse(Ton t) => t == Ton.Gut ? "ton-gut" : t == Ton.Warn ? "ton-warn" : t == Ton.Schlecht ? "ton-schlecht" : t == Ton.Info ? "ton-info" : "ton-grau";
        /// <summary>
        /// Unlisted signs become a dash.
        /// </summary>
        internal static string Symbol(Zeichen z) => z == Zeichen.Haken ? "✓" : z == Zeichen.Ausrufe ? "!" : z == Zeichen.Kreuz ? "✕" : z == Zeichen.Info ? "i" : "–";

        /// <summary>Text für den Bericht: ohne Steuerzeichen, einzelne Surrogat-Hälften und Nichtzeichen, für HTML kodiert.</summary>
        public static string E(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var b = new StringBuilder(text.Length);
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                // A high surrogate followed by a low one is copied as a pair, and the index skips
                // the partner.
                if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1])) { b.Append(c).Append(text[++i]); continue; }
                if (char.IsSurrogate(c)) continue; // Hälfte ohne Partner
                if (c >= 0x20 || c == '\t' || c == '\n' || c == '\r')
                { if (c != '\uFFFE' && c != '\uFFFF') b.Append(c); }
            }
            return WebUtility.HtmlEncode(b.ToString());
        }

        /// <summary>
        /// Writes two lower-case hex digits per channel and ignores alpha: R 255, G 128, B 0 gives
        /// "#ff8000".
        /// </summary>
        internal static string Farbe(System.Drawing.Color c) => "#" + c.R.ToString("x2") + c.G.ToString("x2") + c.B.ToString("x2");
    }
}
