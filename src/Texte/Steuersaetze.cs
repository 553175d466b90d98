/*
 * Answers tax-rate questions from a JSON table with the sections datenAb, laender, pruefen and
 * ausserhalb, read either from a string or once from an embedded resource. Country codes are
 * trimmed and ASCII-uppercased, with EL mapped to GR and MC to FR. Dates are yyyy-MM-dd strings
 * compared ordinally, which sorts them like calendar dates. SaetzeFuerZeitraeume is the core
 * query, with SaetzeFuer and GibtEsIrgendwo built on it; Vorbehalte and GebietAusserhalb read
 * their own sections.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Talrolor.ERechnung.Kern.Hilfen;

namespace Talrolor.ERechnung.Texte
{
    /**<summary>Tabelle der Steuersätze je Land und Zeitraum (steuersaetze.json), dazu Prüfhinweise
    und Gebiete außerhalb des Steuergebiets.</summary> */
    public sealed class Steuersaetze
    {
        public Steuersaetze(Dictionary<string, object> daten)
        { this.daten = daten; }

        readonly Dictionary<string, object> daten;
        /// <summary>
        /// Lazy loads the embedded table on the first read of Standard and reuses that instance
        /// afterwards.
        /// </summary>
        static readonly Lazy<Steuersaetze> StandardTabelle = new Lazy<Steuersaetze>(LadeEingebettet);

        /// <summary>Alle EU-Staaten mit USt.- oder Steuer-ID; Griechenland GR, Nordirland XI.</summary>
        public static readonly string[] EU = { "AT","BE","BG","CY","CZ","DE","DK","EE","ES","FI","FR","GR","HR","HU","IE","IT","LT","LU","LV","MT","NL","PL","PT","RO","SE","SI","SK","XI" };

        static readonly Regex RxTag = new Regex(@"^[0-9]{4}-[0-9]{2}-[0-9]{2}$", RegexOptions.CultureInvariant);
        /// <summary>Die eingebettete Standardtabelle.</summary>
        public static Steuersaetze Standard => StandardTabelle.Value;

        /// <summary>
        /// Throws FormatException when MiniJson.Lies does not yield a Dictionary&lt;string,
        /// object&gt;.
        /// </summary>
        public static Steuersaetze AusJson(string json)
        { return new Steuersaetze(MiniJson.Lies(json) as Dictionary<string, object>
            ?? throw new FormatException("steuersaetze.json: Objekt erwartet")); }

        static Steuersaetze LadeEingebettet()
        {
            using (Stream s = typeof(Steuersaetze).Assembly.GetManifestResourceStream(
                "Talrolor.ERechnung.Texte.steuersaetze.json"))
            {
                if (s == null) throw new InvalidOperationException("Ressource steuersaetze.json fehlt in der DLL.");
                using (StreamReader r = new StreamReader(s, new UTF8Encoding(false)))
                    return AusJson(r.ReadToEnd());
            }
        }

        /// <summary>Der Landesschlüssel der Tabelle: EL wird GR, MC wird FR.</summary>
        public static string LandSchluessel(string land)
        {
            string landCode = GrossAscii(Php.Trim(land ?? ""));
            // Example: " el " is trimmed and uppercased to EL and returned as GR; any other code,
            // including an empty one, passes through unchanged.
            switch (landCode) { case "EL": return "GR"; case "MC": return "FR"; default: return landCode; }
        }

        /// <summary>Der Datenstand, ab dem die Tabelle gilt; ohne Eintrag 9999-12-31.</summary>
        public string Start => Text(daten, "datenAb") ?? "9999-12-31";

        /// <summary>
        /// The regex fixes the shape with ASCII digits, and TryParseExact then rejects impossible
        /// days such as 2023-02-30.
        /// </summary>
        public static bool IstDatum(string d)
            => RxTag.IsMatch(d) && DateTime.TryParseExact(d, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                                            DateTimeStyles.None, out _);

        /// <summary>Die Sätze, die in einem der Zeiträume gelten. Null, wenn das Land nicht vollständig
        /// erfasst ist, keine Zeiträume vorliegen oder ein Zeitraum ungültig ist oder vor dem Datenstand beginnt.</summary>
        public List<string> SaetzeFuerZeitraeume(string land,
            IReadOnlyList<KeyValuePair<string, string>> zeitraeume)
        {
            Dictionary<string, object> tab = daten.TryGetValue("laender", out object a)
                ? a as Dictionary<string, object> : null;
            Dictionary<string, object> landEintrag = tab != null && tab.TryGetValue(LandSchluessel(land), out object e)
                ? e as Dictionary<string, object> : null;
            // Null, not an empty list, is returned when the country is absent or vollstaendig is
            // not the boolean true.
            if (landEintrag == null || !(landEintrag.TryGetValue("vollstaendig", out object v) && v is bool ja && ja)
                || zeitraeume.Count == 0) return null;
            string datenAb = Start;
            List<string> saetze = new List<string>();
            foreach (KeyValuePair<string, string> zeitraum in zeitraeume)
            {
                string von = zeitraum.Key, bis = zeitraum.Value;
                // Because Start defaults to 9999-12-31, a table without datenAb makes every valid
                // period fail this check, and the method returns null.
                if (!IstDatum(von) || !IstDatum(bis) || string.CompareOrdinal(von, bis) > 0
                    || string.CompareOrdinal(von, datenAb) < 0) return null;
                if (landEintrag.TryGetValue("saetze", out object saetzeRoh)
                    && saetzeRoh is List<object> liste)
                    foreach (object r in liste)
                {
                    if (!(r is Dictionary<string, object> sz)) continue;
                    // A rate applies when its range overlaps the period: it starts on or before
                    // bis, which a missing von ("") always does, and it does not end before von.
                    // Example: the period 2024-01-01 to 2024-06-30 skips a rate starting on
                    // 2024-07-01.
                    if (!(String.CompareOrdinal(Text(sz, "von") ?? "", bis) <= 0)) continue;
                    string ende = Text(sz, "bis");
                    if (ende != null && String.CompareOrdinal(ende, von) < 0) continue;
                    string satz = Plausibilitaet.Normalisiere(Text(sz, "satz"));
                    // Rates are collected across all periods without duplicates, in order of first
                    // appearance; a missing saetze list leaves the result empty rather than null.
                    if (satz != null && !saetze.Contains(satz)) saetze.Add(satz);
                }
            }
            return saetze;
        }

        /// <summary>Die Sätze, die an einem der Tage gelten.</summary>
        public List<string> SaetzeFuer(string land, IReadOnlyList<string> tage)
            => SaetzeFuerZeitraeume(land,
                tage.Select(t => new KeyValuePair<string, string>(t, t)).ToList());

        /// <summary>
        /// True as soon as one EU country either has the rate in the periods or cannot answer
        /// (null), so an empty period list also gives true; false only when every country answers
        /// without the rate.
        /// </summary>
        public bool GibtEsIrgendwo(string satz, IReadOnlyList<KeyValuePair<string, string>> zeitraeume)
        { foreach (string l in EU) { var s = SaetzeFuerZeitraeume(l, zeitraeume); if (s == null || s.Contains(satz)) return true; } return false; }

        /// <summary>Die Prüfhinweise zu einem Satz in den genannten Ländern, deren Zeitraum einen der
        /// Zeiträume berührt.</summary>
        public List<string> Vorbehalte(string satz, IReadOnlyList<string> laender,
            IReadOnlyList<KeyValuePair<string, string>> zeitraeume)
        {
            // Requested countries are normalised with LandSchluessel, but each entry's land is
            // compared as written, so EL in laender matches entries listed as GR.
            HashSet<string> gesucht = new HashSet<string>(laender.Select(LandSchluessel));
            List<string> hinweise = new List<string>();
            if (!(daten.TryGetValue("pruefen", out object a)
                && a is List<object> liste)) return hinweise;
            foreach (object r in liste)
            {
                if (!(r is Dictionary<string, object> eintrag)) continue;
                if (!(gesucht.Contains(Text(eintrag, "land") ?? ""))) continue;
                // satz matches only if it already has the form that Plausibilitaet.Normalisiere
                // produces for the entry's rate.
                if (!(Plausibilitaet.Normalisiere(Text(eintrag, "satz")) == satz)) continue;
                // A missing "von" is open at the start, a missing "bis" open at the end.
                string von = Text(eintrag, "von") ?? "", bis = Text(eintrag, "bis") ?? "9999-12-31";
                foreach (KeyValuePair<string, string> z in zeitraeume)
                    if (string.CompareOrdinal(von, z.Value) <= 0 && string.CompareOrdinal(bis, z.Key) >= 0)
                    { string hin = Text(eintrag, "hinweis") ?? ""; if (!hinweise.Contains(hin)) hinweise.Add(hin); break; }
            }
            return hinweise;
        }

        /// <summary>Das amtliche Gebiet außerhalb des Steuergebiets, zu dem Land und Postleitzahl
        /// gehören, oder null.</summary>
        public string GebietAusserhalb(string land, string plz)
        {
            string landCode = GrossAscii(Php.Trim(land ?? ""));
            StringBuilder roh = new StringBuilder();
            // Spaces, tabs, line breaks, form feeds, vertical tabs and hyphens are removed before
            // comparison, so "27 498" and "27-498" both become 27498.
            foreach (char z in plz ?? "") if (" \t\n\r\f\v-".IndexOf(z) == -1) roh.Append(z);
            string code = GrossAscii(roh.ToString());
            if (landCode == "") return null;
            if (!(daten.TryGetValue("ausserhalb", out object a)
                && a is List<object> liste)) return null;
            foreach (object r in liste) {
                // Only entries with status amtlich and the same ASCII-uppercased land count; land
                // is not mapped through LandSchluessel here, and the first matching entry in list
                // order wins.
                if (!(r is Dictionary<string, object> eintrag
                      && Text(eintrag, "status") == "amtlich"
                      && GrossAscii(Text(eintrag, "land") ?? "") == landCode)) continue;
                string nummer = (Text(eintrag, "plz") ?? "");
                // A plz of "*" covers the whole country, even when no postal code was given.
                if (nummer == "*") return Text(eintrag, "gebiet");
                if (code == "") continue;
                // A trailing * means a prefix match, so "20*" matches 20123; otherwise the cleaned
                // code must equal plz exactly.
                if (nummer.EndsWith("*", StringComparison.Ordinal)
                    ? code.StartsWith(nummer.Substring(0, nummer.Length - 1), StringComparison.Ordinal)
                    : code == nummer) return Text(eintrag, "gebiet");
            }
            return null;
        }

        static string Text(Dictionary<string, object> d, string schluessel)
            => d.TryGetValue(schluessel, out object v) ? v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture) : null;

        internal static string GrossAscii(string s)
        {
            char[] a = s.ToCharArray();
            // Subtracting 32 maps 'a' to 'A'; characters outside a to z are left unchanged.
            for (int i = 0; i < a.Length; i++) if (a[i] >= 'a' && a[i] <= 'z') a[i] -= (char)32;
            return new string(a);
        }
    }
}
