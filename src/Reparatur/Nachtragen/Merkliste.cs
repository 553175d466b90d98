/*
 * Remembers values a creator entered before, so later forms can be pre-filled. Lade merges sender
 * and customer values into one BT-to-value map, Vorbelegen puts them into fields, and Merke stores
 * a new value for a remembered field. Every Lade and Merke reads the whole store through Lies, and
 * Merke writes it back through Schreibe, both under one lock per instance. Without a path the
 * store is an in-memory dictionary; with a path it is the JSON file, written by the class's own
 * small serialiser. Only fields in the fixed Merkbar set are stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Talrolor.ERechnung.Reparatur.Nachtragen
{
    /// <summary>
    /// Gemerkte Angaben je Ersteller: für ihn selbst (Absender) und je Kunde, als BT → Wert.
    /// Ohne Pfad nur im Speicher; mit Pfad in einer JSON-Datei
    /// <c>{ "ersteller": { "absender": { BT: Wert }, "kunden": { Kundenschlüssel: { BT: Wert } } } }</c>.
    /// </summary>
    public sealed class Merkliste
    {
        private readonly string pfad;
        /// <summary>
        /// Guards the read-modify-write of Merke and the reads of Lade within this one instance
        /// only.
        /// </summary>
        private readonly object sperre = new object();
        /// <summary>
        /// Used as the store only when no path is given. Lies then returns this very dictionary, so
        /// Merke changes it in place.
        /// </summary>
        private Dictionary<string, object> speicher = Neu();

        public Merkliste() { }

        public Merkliste(string pfad)
        {
            this.pfad = pfad;
        }

        /// <summary>Die Angaben des Erstellers, darüber die des Kunden (der stärkste Schlüssel zuletzt, er gilt).</summary>
        public IReadOnlyDictionary<string, string> Lade(string ersteller, Kundenkennung kunde)
        {
            var ergebnis = new Dictionary<string, string>(StringComparer.Ordinal);
            // A blank creator yields an empty map, whereas Merke throws.
            if (string.IsNullOrWhiteSpace(ersteller)) return ergebnis;
            lock (sperre)
            {
                // A missing entry at any level gives null, which Objekt and Uebernimm pass
                // through, so an unknown creator or customer simply adds nothing.
                var eintrag = Objekt(Lies(), Schluessel(ersteller));
                Uebernimm(ergebnis, Objekt(eintrag, "absender"));
                // Reversing makes the first key of kunde.Schluessel the last one copied, so its
                // values overwrite those of later keys and, before them, the sender values.
                if (kunde != null)
                    foreach (var k in kunde.Schluessel.Reverse())
                        Uebernimm(ergebnis, Objekt(Objekt(eintrag, "kunden"), k));
            }
            return ergebnis;
        }

        /// <summary>Merkt den Wert auf der Ebene des Feldes; beim Kunden unter jedem seiner Schlüssel.</summary>
        public void Merke(string ersteller, Kundenkennung kunde, Nachtragefeld feld, string wert)
        {
            if (string.IsNullOrWhiteSpace(ersteller)) throw new ArgumentException("Ohne Ersteller lässt sich nichts merken.", nameof(ersteller));
            // A null value, a field with level Keine, or a BT outside Merkbar is ignored without
            // error. An empty string is stored, though Vorbelegen will not use it.
            if (wert == null || feld.MerkenEbene == Merkebene.Keine || !IstMerkbaresFeld(feld.Bt)) return;
            // A customer-level field needs a recognised customer and throws without one;
            // sender-level fields do not.
            if (feld.MerkenEbene == Merkebene.Kunde && kunde == null)
                throw new InvalidOperationException("Ohne erkannten Kunden lässt sich " + feld.Bt + " nicht kundenbezogen merken.");
            lock (sperre)
            {
                var daten = Lies();
                // Kind creates missing levels on the way down, so the first value for a creator
                // builds its whole branch.
                var eintrag = Kind(daten, Schluessel(ersteller));
                // Sender values go under "absender". Customer values are written under every key
                // of the customer, so a later Lade finds them whichever key is recognised then.
                if (feld.MerkenEbene == Merkebene.Absender)
                    Kind(eintrag, "absender")[feld.Bt] = wert;
                else
                    foreach (var k in kunde.Schluessel)
                        Kind(Kind(eintrag, "kunden"), k)[feld.Bt] = wert;
                // The whole store is written back on every call, even when the value did not
                // change.
                Schreibe(daten);
            }
        }

        /// <summary>Die Felder, wo etwas gemerkt ist, mit dem gemerkten Wert vorbelegt.</summary>
        public static IReadOnlyList<Nachtragefeld> Vorbelegen(IReadOnlyList<Nachtragefeld> felder, IReadOnlyDictionary<string, string> gemerkt) =>
            felder.Select(f => gemerkt != null && gemerkt.TryGetValue(f.Bt, out var w) && !string.IsNullOrEmpty(w) ? f.MitVorbelegung(w) : f).ToList();

        /// <summary>Felder, die von Rechnung zu Rechnung gleich bleiben: Angaben zum Verkäufer, zum Kunden, zur Zahlung.</summary>
        private static readonly HashSet<string> Merkbar = new HashSet<string>(StringComparer.Ordinal)
        {
            "BT-10", "BT-12", "BT-20",
            "BT-27", "BT-28", "BT-29", "BT-30", "BT-31", "BT-32", "BT-33", "BT-34", "BT-34-1", "BT-35", "BT-36", "BT-37",
            "BT-38", "BT-39", "BT-40", "BT-41", "BT-42", "BT-43", "BT-162",
            "BT-44", "BT-45", "BT-46", "BT-47", "BT-48", "BT-49", "BT-49-1", "BT-50", "BT-51", "BT-52", "BT-53", "BT-54",
            "BT-55", "BT-56", "BT-57", "BT-58", "BT-163",
            "BT-59", "BT-60", "BT-61",
            "BT-62", "BT-63", "BT-64", "BT-65", "BT-66", "BT-67", "BT-68", "BT-69", "BT-164",
            "BT-70", "BT-71", "BT-75", "BT-76", "BT-77", "BT-78", "BT-79", "BT-80", "BT-165",
            "BT-81", "BT-82", "BT-84", "BT-85", "BT-86", "BT-89", "BT-90", "BT-91",
            "BT-120", "BT-121",
        };

        /// <summary>
        /// Exact, case-sensitive lookup: "bt-10" or " BT-10" is not merkbar.
        /// </summary>
        public static bool IstMerkbaresFeld(string bt) => bt != null && Merkbar.Contains(bt);

        /// <summary>
        /// Alternatives: dotted, ISO and slashed dates; a day with a German month name; an amount
        /// with exactly two decimals such as 1.234,50 or 12.50, unless it follows "PROZENT=", a
        /// digit or a separator, or precedes a percent sign; and a digit next to € or EUR. So
        /// "12,50 €" matches, but "19,00 %" and "1,5" do not.
        /// </summary>
        private static readonly Regex RxDatumOderBetrag = new Regex(
            @"\b[0-9]{1,2}\.[0-9]{1,2}\.([0-9]{4}|[0-9]{2})\b"
            + @"|\b[0-9]{4}-[0-9]{2}-[0-9]{2}\b"
            + @"|\b[0-9]{1,2}/[0-9]{1,2}/[0-9]{2,4}\b"
            + @"|\b[0-9]{1,2}\.\s*(Januar|Februar|März|Maerz|April|Mai|Juni|Juli|August|September|Oktober|November|Dezember)\b"
            + @"|(?<!PROZENT=)(?<![0-9.,])[0-9]+([.,][0-9]{3})*[.,][0-9]{2}(?![0-9])(?!\s*%)"
            + @"|(€|\bEUR\b)\s*[0-9]|[0-9]\s*(€|EUR\b)",
            RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>Ob der Text ein Datum oder einen Betrag enthält, etwa „zahlbar bis 15.03.2024“ oder „abzüglich 12,50 €“.</summary>
        public static bool EnthaeltDatumOderBetrag(string wert) => wert != null && RxDatumOderBetrag.IsMatch(wert);

        // ------------------------------------------------------------------ Ablage

        private static Dictionary<string, object> Neu() => new Dictionary<string, object>(StringComparer.Ordinal);

        /// <summary>
        /// Creator keys are trimmed and lowercased, so " Abc " and "abc" share one entry.
        /// </summary>
        private static string Schluessel(string ersteller) => ersteller.Trim().ToLowerInvariant();

        /// <summary>
        /// Null when the parent is null, the key is missing, or the value is not an object, for
        /// example a string.
        /// </summary>
        private static Dictionary<string, object> Objekt(Dictionary<string, object> o, string schluessel) =>
            o != null && o.TryGetValue(schluessel, out var w) ? w as Dictionary<string, object> : null;

        private static Dictionary<string, object> Kind(Dictionary<string, object> o, string schluessel)
        {
            var k = Objekt(o, schluessel);
            // A missing entry, and also a non-object value under that key, is replaced by a new
            // empty object; the parent must not be null.
            if (k == null) o[schluessel] = k = Neu();
            return k;
        }

        private static void Uebernimm(Dictionary<string, string> ziel, Dictionary<string, object> werte)
        {
            if (werte == null) return;
            // Only string values are copied; nested objects and other values are skipped. A later
            // call overwrites keys set by an earlier one.
            foreach (var kv in werte)
                if (kv.Value is string s) ziel[kv.Key] = s;
        }

        /// <summary>Der Stand der Datei; eine unlesbare wird beiseitegelegt (<c>.unlesbar</c>), es geht leer weiter.</summary>
        private Dictionary<string, object> Lies()
        {
            if (pfad == null) return speicher;
            // A missing file gives an empty store; no file is created until Schreibe.
            if (!File.Exists(pfad)) return Neu();
            try
            {
                return KatalogJson.LiesObjekt(File.ReadAllText(pfad, Encoding.UTF8));
            }
            catch (FormatException)
            {
                // On a FormatException the file is moved aside to .unlesbar, first deleting any
                // earlier one because File.Move does not overwrite. The next Merke then writes a
                // file holding only its new value.
                string beiseite = pfad + ".unlesbar";
                if (File.Exists(beiseite)) File.Delete(beiseite);
                File.Move(pfad, beiseite);
                return Neu();
            }
        }

        /// <summary>Schreibt über eine Zwischendatei (<c>.neu</c>), die dann die alte ersetzt.</summary>
        private void Schreibe(Dictionary<string, object> daten)
        {
            // Without a path, the new state simply becomes the in-memory store.
            if (pfad == null) { speicher = daten; return; }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(pfad)));
            var text = new StringBuilder();
            Json(text, daten, 0);
            text.Append('\n');
            string neu = pfad + ".neu";
            // UTF-8 without byte order mark. Because the full text goes to .neu first, the target
            // file is touched only by the final replace or move.
            File.WriteAllText(neu, text.ToString(), new UTF8Encoding(false));
            // File.Replace needs an existing target, hence the move on the first write; the null
            // backup name keeps no copy of the old file.
            if (File.Exists(pfad)) File.Replace(neu, pfad, null);
            else File.Move(neu, pfad);
        }

        private static void Json(StringBuilder sb, Dictionary<string, object> o, int tiefe)
        {
            sb.Append('{');
            bool erstes = true;
            // Keys are written in ordinal order, so the same content always produces the same file
            // text.
            foreach (var kv in o.OrderBy(x => x.Key, StringComparer.Ordinal))
            {
                sb.Append(erstes ? "\n" : ",\n").Append(' ', 2 * (tiefe + 1));
                erstes = false;
                Zeichenkette(sb, kv.Key);
                sb.Append(": ");
                // Nested objects are written one level deeper. Any value that is neither object
                // nor string, null included, is written as null.
                if (kv.Value is Dictionary<string, object> kind) Json(sb, kind, tiefe + 1);
                else if (kv.Value is string s) Zeichenkette(sb, s);
                else sb.Append("null");
            }
            // An object without keys stays "{}" on one line. Otherwise the closing brace goes on
            // its own line at the parent's indentation, two spaces per level.
            if (!erstes) sb.Append('\n').Append(' ', 2 * tiefe);
            sb.Append('}');
        }

        private static void Zeichenkette(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
