using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using KartenAttribut = Talrolor.ERechnung.Kern.KartenAttribut;
using KartenElement = Talrolor.ERechnung.Kern.KartenElement;

namespace Talrolor.ERechnung.Reparatur.Strategien
{
    /// <summary>Die mitgelieferten Abbildungstabellen. Das ist Nachschlagen, kein Raten: eine Tabelle, keine
    ///   Heuristik im Code.</summary>
    public static class Abbildungen
    {
        public const string Laender = "laender.txt";
        public const string Einheiten = "einheiten.txt";
        public const string Waehrungen = "waehrungen.txt";
        public const string Mime = "mime.txt";

        /// <summary>Der Schlüssel, unter dem nachgeschlagen wird: ohne Groß-/Kleinschreibung, ohne Punkt am
        ///   Ende, ohne Leerraum ("Germany." trifft "germany").</summary>
        public static string Schluessel(string name)
        {
            StringBuilder werk = new();
            // Only a trailing dot is removed, and only after trimming, so "U.S.A." keys as "u.s.a"
            // and whitespace inside the name is removed below.
            string roh = name.Trim().TrimEnd('.').ToLowerInvariant();
            foreach (char c in roh) if (!char.IsWhiteSpace(c)) werk.Append(c);
            return werk.ToString();
        }

        /// <summary>Alle Codes zu einem Namen, leer wenn die Tabelle ihn nicht kennt.</summary>
        public static IReadOnlyList<string> Codes(string tabelle, string name) =>
            Tabellen[tabelle].Value.TryGetValue(Schluessel(name), out string[]? codes) ? codes : Array.Empty<string>();

        /// <summary>Eine Tabelle ganz, für die Einrichtung der Anzeige — nicht für die Strategie selbst.</summary>
        public static IReadOnlyDictionary<string, string[]> Alle(string tabelle) => Tabellen[tabelle].Value;

        /// <summary>Eine Tabelle aus den Ressourcen der Assembly: je Zeile Name TAB Codes, durch Komma getrennt;
        ///   Leerzeilen und Zeilen mit # bleiben außen vor.</summary>
        private static Dictionary<string, string[]> Lies(string datei)
        {
            string ressource = "Talrolor.ERechnung.Reparatur." + datei;
            using Stream strom = typeof(Abbildungen).Assembly.GetManifestResourceStream(ressource)
                ?? throw new InvalidOperationException("Ressource " + datei + " fehlt in der DLL.");
            using StreamReader leser = new(strom, new UTF8Encoding(false));
            Dictionary<string, string[]> werk = new(StringComparer.Ordinal);
            string? zeile;
            int nummer = 0;
            while ((zeile = leser.ReadLine()) != null)
            {
                nummer++;
                if (zeile.Trim().Length == 0 || zeile.TrimStart().StartsWith("#", StringComparison.Ordinal)) continue;
                string[] teile = zeile.Split('\t');
                // A tab inside the name or the codes gives more than two parts and is rejected
                // rather than cut off.
                if (teile.Length != 2) throw new FormatException(datei + " Zeile " + nummer + ": erwartet Name TAB Code");
                string schluessel = Schluessel(teile[0]);
                // Codes are comma separated and trimmed; empty entries from doubled or trailing
                // commas are dropped.
                string[] codes = teile[1].Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();
                if (schluessel.Length == 0 || codes.Length == 0) throw new FormatException(datei + " Zeile " + nummer + ": leer");
                // A name may repeat if it maps to the same codes in the same order; different
                // codes for the same key stop the load.
                if (werk.TryGetValue(schluessel, out string[]? vorher) && !vorher.SequenceEqual(codes))
                    throw new FormatException(datei + " Zeile " + nummer + ": " + teile[0] + " ist schon " + string.Join(",", vorher));
                werk[schluessel] = codes;
            }
            return werk;
        }

        /// <summary>Erst beim ersten Nachschlagen geladen: eine Tabelle, die nie gebraucht wird, kostet nichts.
        ///   Die Schlüssel werden beim Laden einmal gerechnet.</summary>
        private static readonly Dictionary<string, Lazy<Dictionary<string, string[]>>> Tabellen =
            new[] { Laender, Einheiten, Waehrungen, Mime }.ToDictionary(
                n => n, n => new Lazy<Dictionary<string, string[]>>(() => Lies(n)), StringComparer.Ordinal);
    }

    // ---------------------------------------------------------------------------------------------
    // 1 Felder und Attribute

    /// <summary>Ein nicht vorgesehenes Attribut fällt weg. <c>attribut=Meldung</c> meint das in der Meldung
    ///   genannte Attribut; <c>pfad=</c> nennt die Zielelemente und, wo angegeben, das Attribut.</summary>
    [Strategiefamilie("AttributEntfernen")]
    public sealed class AttributEntfernen : IStrategie
    {
        public Vorschlag Plane(Kontext kx, Talrolor.ERechnung.Kern.Befund befund, Katalogeintrag eintrag)
        {
            var k = kx.Karte; if (k is null) return null;
            // The root path "/" has no element target, so without pfad= nothing is found and no
            // proposal is made.
            KartenElement ort = befund.Knotenpfad == "/" ? null : kx.ElementVon(befund);
            string attribut = eintrag.Parameterwert("attribut");
            KartenElement[] ziele;
            if (eintrag.Parameterwert("pfad") is { } pfad)
            {
                var (weg, an) = Pfade.Trenne(pfad);
                // An attribute named inside pfad= overrides the attribut parameter.
                attribut = an ?? attribut;
                ziele = Pfade.Elemente(k, ort, weg).ToArray();
            }
            else ziele = ort is null ? Array.Empty<KartenElement>() : new[] { ort };

            // "Meldung" takes the name from the library message; if that cannot be parsed, the
            // strategy gives up.
            if (attribut == "Meldung") attribut = AusMeldung(befund);
            if (attribut == null) return null;
            var alle = new List<KartenAttribut>();
            foreach (KartenElement ziel in ziele)
            {
                // Bei UBL-DT-18 bleibt das Attribut an PaymentMeansCode stehen.
                if (eintrag.Code == "UBL-DT-18" && ziel.Lokal == "PaymentMeansCode") continue;
                KartenAttribut a = Finde(ziel, attribut);
                if (a != null) alle.Add(a);
            }
            // Findet sich das genannte Attribut nicht, fallen bei cvc-type.3.1.1 alle Attribute des Elements
            // außer Deklarationen und xsi-Attributen.
            if (eintrag.Code == "cvc-type.3.1.1" && alle.Count == 0 && ort is not null)
                alle.AddRange(ort.Attribute.Where(a => !a.IstDeklaration && a.Ns != "http://www.w3.org/2001/XMLSchema-instance"));
            // Null tells the register that no unambiguous repair exists.
            if (alle.Count == 0) return null;
            // Doppelte Angaben fallen nur, wenn sie alle denselben Wert tragen.
            if (eintrag.Parameterwert("art") == "doppelt" && alle.Select(a => Hilfe.Wert(k, a)).Distinct().Count() > 1) return null;
            List<Eingriff> eingriffe = alle.Select(a => Eingriff.AttributEntfernen(a.Element.Knotenpfad, a.Ns, a.Lokal, a.QName + " entfernen")).ToList();
            // The first attribute's value stands for all of them as the old value.
            string alt = Hilfe.Wert(k, alle[0]);
            string beschreibung = alle.Count == 1 ? "Nicht vorgesehenes Attribut " + alle[0].QName + " entfernt."
                                    : alle.Count + " nicht vorgesehene Attribute entfernt.";
            // Weicht die Währung von der Rechnungswährung ab, wird die Angabe nicht stillschweigend entfernt,
            // sondern zur Bestätigung vorgelegt.
            if (eintrag.Parameterwert("nur_wenn") == "Waehrung-gleich-BT-5" && alle.Any(a => Hilfe.Wert(k, a).Trim() != Hilfe.Waehrung(k)))
                return new Vorschlag(befund, eintrag.Code, Reparaturklasse.Bestaetigen, eintrag.Strategie,
                    "Die Währung weicht von der Rechnungswährung ab; die Angabe entfällt.",
                    eingriffe, alt, null, alle[0].Element.Knotenpfad, eintrag.Feld);
            return Vorschlag.Aus(befund, eintrag, beschreibung, eingriffe, alt, null, alle[0].Element.Knotenpfad);
        }

        /// <summary>Das Attribut am Element, nach Name und Namensraum — ein Name ohne Präfix meint ersatzweise
        ///   das Attribut ohne Namensraum.</summary>
        internal static KartenAttribut Finde(KartenElement e, string name)
        {
            // An "xsi:" prefix is matched by namespace rather than by the prefix written in the
            // document.
            if (name.StartsWith("xsi:", StringComparison.Ordinal))
                return e.Attribut(name.Substring(4), "http://www.w3.org/2001/XMLSchema-instance");
            var wert = e.Attribute.FirstOrDefault(a => !a.IstDeklaration && a.QName == name);
            // A prefixed name that does not match exactly is not tried without its namespace.
            return wert ?? (name.IndexOf(':') >= 0 ? null : e.Attribut(name, ""));
        }

        /// <summary>Der Attributname aus der Meldung der Bibliothek.</summary>
        internal static string AusMeldung(Talrolor.ERechnung.Kern.Befund b)
        {
            // Expects the attribute name in single or double quotes after the word "Attribut".
            var name = Hilfe.Meldung(b.Meldung, "Attribut ['\"]([^'\"]+)['\"]");
            return name.Success ? name.Groups[1].Value : null;
        }
    }
}
