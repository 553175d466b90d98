/*
 * Turns a schema-validation finding into a Befundtext with a German heading, explanation and hint.
 * The message is split into quoted sections, element names are taken from those sections, and a
 * switch on the finding code fills a fixed sentence. When a known code's message lacks the
 * sections it needs, or the code is unknown, the result is a generic text with the raw message and
 * false as the last argument.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Talrolor.ERechnung.Kern;

namespace Talrolor.ERechnung.Texte
{
    /// <summary>
    /// Erklärt einen XML-Schema-Befund (z. B. cvc-complex-type.2.4.a) in
    /// Prosa: aus der Meldung werden die Feldnamen gelesen und in einen
    /// passenden deutschen Satz eingesetzt.
    /// </summary>
    internal static class SchemaErklaerung
    {
        private const RegexOptions Opt = RegexOptions.CultureInvariant;

        /// <summary>
        /// Captures the text after each single quote up to the next quote or the end of the
        /// message. Quotes are consumed, so "a 'X' b 'Y" yields ["X", "Y"], and an unclosed final
        /// quote still forms a section.
        /// </summary>
        private static readonly Regex RxAbschnitt = new Regex(@"'([^']*)(?:'|$)", Opt);
        /// <summary>
        /// Removes a double-quoted namespace followed by a colon, so "urn:x":A leaves A.
        /// </summary>
        private static readonly Regex RxNamensraum = new Regex(@"""[^""]*"":", Opt);
        /// <summary>
        /// Matches one leading prefix such as "cbc:"; Namen removes only the first occurrence.
        /// </summary>
        private static readonly Regex RxPraefix = new Regex(@"^[A-Za-z_][A-Za-z0-9_.-]*:", Opt);
        /// <summary>
        /// A candidate name must be made only of letters, digits, underscore, dot and hyphen;
        /// anything else is discarded.
        /// </summary>
        private static readonly Regex RxFeldname = new Regex(@"^[A-Za-z0-9_.-]+$", Opt);
        private static readonly Regex RxTypname = new Regex(@"^[A-Za-z]+$", Opt);
        /// <summary>
        /// Takes the value and the type from the whole message in either a German or an English
        /// wording. Singleline lets the value span line breaks.
        /// </summary>
        private static readonly Regex RxDatentyp = new Regex(@"^\s*'(.*)'\s+(?:ist kein gültiger Wert für|is not a valid value for)\s+'([^']*)'", RegexOptions.Singleline | Opt);

        private static readonly char[] TrimKlammer = { ' ', '\t', '{', '}' };
        /// <summary>
        /// Also strips quote characters, which TrimKlammer keeps.
        /// </summary>
        private static readonly char[] TrimTeil = { ' ', '\t', '{', '}', '"', '\'' };
        /// <summary>
        /// Closing sentence appended to the hints of every text built here.
        /// </summary>
        private const string Fix = "Das muss im Programm korrigiert werden, das die Rechnung erzeugt.";

        private static List<string> Abschnitte(string msg)
        {
            var r = new List<string>();
            foreach (Match m in RxAbschnitt.Matches(msg)) r.Add(m.Groups[1].Value);
            return r;
        }

        /// <summary>
        /// Example: {"urn:x":A, "urn:x":B} loses the namespaces, then the braces, and splits into
        /// ["A", "B"]. Duplicates are skipped while the original order is kept.
        /// </summary>
        private static List<string> Namen(string abschnitt)
        {
            // "{urn:x}:A, {urn:x}:B" -> ["A","B"]
            string a = RxNamensraum.Replace(abschnitt, "");
            a = a.Trim(TrimKlammer);
            var r = new List<string>();
            foreach (string t in a.Split(','))
            {
                string s = t.Trim(TrimTeil);
                s = RxPraefix.Replace(s, "", 1);
                if (s != "" && RxFeldname.IsMatch(s) && !r.Contains(s)) r.Add(s);
            }
            return r;
        }

        private static string Name(string abschnitt)
        {
            var n = Namen(abschnitt);
            // Falls back to the whole section, trimmed and shortened to width 60 with an ellipsis,
            // when no valid name can be found.
            return n.Count > 0 ? n[0] : PhpText.KuerzeAufBreite(abschnitt.Trim(PhpText.Leerraum), 60, "…");
        }

        private static bool HatNamen(List<string> sec, int i)
        {
            // True only if section i exists and yields at least one name, which guards the index
            // access in the cases below.
            return sec.Count > i && Namen(sec[i]).Count > 0;
        }

        public static Befundtext Erklaere(Talrolor.ERechnung.Kern.Befund f)
        {
            var a = Abschnitte(f.Meldung);

            switch (f.Code)
            {
                // Section 0 is the misplaced element; section 1, if present, lists the expected
                // elements.
                case "cvc-complex-type.2.4.a":
                    if (HatNamen(a, 0))
                    {
                        string x = Name(a[0]);
                        var erwartet = a.Count > 1 ? Namen(a[1]) : new List<string>();
                        return new Befundtext(
                            "Feld „" + x + "“ steht an der falschen Stelle",
                            "Das Feld „" + x + "“ ist an dieser Stelle nicht erlaubt." +
                                (erwartet.Count > 0 ? " Erwartet wird hier: " + string.Join(", ", erwartet) + "." : ""),
                            "Meist stimmt die Reihenfolge der Felder nicht, ein Pflichtfeld davor fehlt oder der Feldname ist falsch geschrieben. " + Fix, true);
                    }
                    break;

                case "cvc-complex-type.2.4.b":
                    // Requires names in section 1; section 0 then surely exists and names the
                    // enclosing element.
                    if (HatNamen(a, 1))
                    {
                        return new Befundtext(
                            "Pflichtfeld fehlt",
                            "Im Abschnitt „" + Name(a[0]) + "“ fehlt ein Feld. Erwartet wird: " + string.Join(", ", Namen(a[1])) + ".",
                            Fix, true);
                    }
                    break;

                case "cvc-complex-type.2.4.d":
                    if (HatNamen(a, 0))
                    {
                        string x = Name(a[0]);
                        return new Befundtext(
                            "Feld „" + x + "“ ist hier zu viel",
                            "Das Feld „" + x + "“ kommt an dieser Stelle zu oft vor oder steht nach dem Ende des Abschnitts.",
                            "Prüf, ob das Feld doppelt vorkommt. " + Fix, true);
                    }
                    break;

                case "cvc-complex-type.4":
                    // Section 0 is the attribute and section 1 the element; currencyID and
                    // unitCode get an extra hint.
                    if (HatNamen(a, 0))
                    {
                        string g = Name(a[0]);
                        string z = a.Count > 1 ? " im Feld „" + Name(a[1]) + "“" : "";
                        string hinweis = g == "currencyID"
                            ? " Bei Beträgen gehört die Währung dazu, zum Beispiel EUR."
                            : (g == "unitCode" ? " Bei Mengen gehört die Mengeneinheit dazu, zum Beispiel H87 für Stück." : "");
                        return new Befundtext(
                            "Attribut „" + g + "“ fehlt",
                            "Das Pflichtattribut „" + g + "“" + z + " fehlt." + hinweis,
                            Fix, true);
                    }
                    break;

                // The braces scope m to this case. The regex is tried first; otherwise the first
                // two quoted sections are used as value and type.
                case "cvc-datatype-valid.1.2.1":
                    {
                        var m = RxDatentyp.Match(f.Meldung);
                        if (m.Success) return Format(m.Groups[1].Value, m.Groups[2].Value, null);
                        if (a.Count > 0) return Format(a[0], a.Count > 1 ? a[1] : "", null);
                        break;
                    }

                case "cvc-type.3.1.3":
                    // For this code, section 1 is passed as the field rather than as the type, so
                    // no expected type is shown.
                    if (a.Count > 0) return Format(a[0], "", a.Count > 1 ? a[1] : null);
                    break;

                case "cvc-complex-type.2.2":
                    if (HatNamen(a, 0))
                    {
                        return new Befundtext(
                            "Wert hat das falsche Format",
                            "Der Wert im Feld „" + Name(a[0]) + "“ ist ungültig oder das Feld enthält untergeordnete Felder, obwohl es nur einen Wert haben darf.",
                            Fix, true);
                    }
                    break;

                case "cvc-elt.1.a":
                    if (HatNamen(a, 0))
                    {
                        return new Befundtext(
                            "Datei ist keine Rechnung im erwarteten Format",
                            "Das Element „" + Name(a[0]) + "“ gehört nicht zu einem bekannten Rechnungsformat. Meist stimmt der Namensraum nicht, oder die Datei ist keine E-Rechnung.",
                            "Prüf, ob du die richtige Datei hochgeladen hast. " + Fix, true);
                    }
                    break;
            }

            // Unbekannter Befund: allgemeine Überschrift mit der Originalmeldung.
            return new Befundtext(
                "Aufbau der XML-Datei fehlerhaft",
                f.Meldung,
                "Die Datei entspricht nicht dem vorgeschriebenen Schema. " + Fix, false);
        }

        /// <summary>
        /// Builds the wrong-format text. The value is shortened to width 60, and a type that is not
        /// purely letters is blanked. Example: "xs:date" fails RxTypname, so neither the
        /// "(erwartet: …)" part nor the date hint appears, while "Date" lowercases to "date" and
        /// gets both.
        /// </summary>
        private static Befundtext Format(string wert, string typ, string feld)
        {
            wert = PhpText.KuerzeAufBreite(wert, 60, "…");
            if (!RxTypname.IsMatch(typ)) typ = "";
            string tl = PhpText.KleinAscii(typ);
            string hinweis = tl == "date"
                ? " Datumsangaben müssen als JJJJ-MM-TT stehen, zum Beispiel 2026-11-10."
                : (tl == "decimal" ? " Beträge und Zahlen brauchen einen Punkt statt eines Kommas und keine Tausenderpunkte." : "");
            // The field goes through Name, so a section without a valid name is still shown in
            // shortened form.
            string z = feld != null ? " im Feld „" + Name(feld) + "“" : "";
            string erwartet = typ != "" ? " (erwartet: " + typ + ")" : "";
            return new Befundtext(
                "Wert hat das falsche Format",
                "Der Wert „" + wert + "“" + z + " hat nicht das vorgeschriebene Format" + erwartet + "." + hinweis,
                Fix, true);
        }
    }
}
