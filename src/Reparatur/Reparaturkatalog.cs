/*
 * Builds a read-only map from code to entry out of the embedded reparaturen.json, once, for all
 * callers. LadeJson parses the text with KatalogJson and then checks each entry: it must be an
 * object and may only use the known field names. Its klasse must be one of four words, its
 * strategie must be a name from Reparaturstrategien.Alle, and every parameter value must be a
 * string. The first rule broken throws a FormatException that names the code. Katalogeintrag keeps
 * the checked values. Finde and Parameterwert give null for anything missing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Talrolor.ERechnung.Reparatur
{
    /// <summary>
    /// Der eingebettete Reparaturkatalog (<c>reparaturen.json</c>), datengetrieben ausgewertet.
    /// </summary>
    public sealed class Reparaturkatalog
    {
        /// <summary>Der eingebettete Katalog.</summary>
        public static Reparaturkatalog Lade() => Eingebettet.Value;

        /// <summary>
        /// ExecutionAndPublication runs the loader at most once, even when threads race on the
        /// first call. If the loader throws, Lazy keeps that exception and every later Lade throws
        /// it again.
        /// </summary>
        static readonly Lazy<Reparaturkatalog> Eingebettet = new Lazy<Reparaturkatalog>(
            () => LadeJson(EingebettetesJson()), System.Threading.LazyThreadSafetyMode.ExecutionAndPublication);

        /// <summary>Der vollstaendige Katalog aus der Datei <paramref name="json"/>, streng gegen die Felder geprueft.</summary>
        public static Reparaturkatalog LadeJson(string json)
        {
            var dokument = KatalogJson.LiesObjekt(json);
            var eintraege = new Dictionary<string, Katalogeintrag>(StringComparer.Ordinal);
            foreach (var roh in dokument)
            {
                if (!(roh.Value is Dictionary<string, object> objekt))
                    throw new FormatException("reparaturen.json: " + roh.Key + " ist kein Objekt");

                // An unknown field, such as a misspelled "strategy", rejects the whole catalog.
                foreach (string schluessel in objekt.Keys)
                    if (Array.IndexOf(Schluessel, schluessel) < 0)
                        throw new FormatException("reparaturen.json: " + roh.Key + " hat unbekannten Schlüssel \"" + schluessel + "\"");

                // A missing klasse and "klasse": null both end up here, because Text returns null
                // for both.
                var klasse = KlasseVon(Text(objekt, "klasse") ?? throw new FormatException("reparaturen.json: " + roh.Key + " ohne klasse"), roh.Key);
                var strategie = Text(objekt, "strategie") ?? throw new FormatException("reparaturen.json: " + roh.Key + " ohne strategie");
                // The comparison is ordinal and case-sensitive, so "umsortieren" is rejected.
                if (!Reparaturstrategien.Alle.Contains(strategie))
                    throw new FormatException("reparaturen.json: " + roh.Key + " hat unbekannte Strategie \"" + strategie + "\"");

                var parameter = new Dictionary<string, string>(StringComparer.Ordinal);
                // "parameter": null is treated like a missing parameter object and gives an empty
                // dictionary.
                if (objekt.TryGetValue("parameter", out object p) && p != null)
                {
                    if (!(p is Dictionary<string, object> pObjekt))
                        throw new FormatException("reparaturen.json: " + roh.Key + ": parameter ist kein Objekt");
                    // A null value also fails this check, because as string gives null for it.
                    foreach (var param in pObjekt)
                        parameter[param.Key] = param.Value as string
                            ?? throw new FormatException("reparaturen.json: " + roh.Key + ": Parameter " + param.Key + " ist keine Zeichenkette");
                }
                // feld and begruendung are optional and stay null when they are missing.
                eintraege[roh.Key] = new Katalogeintrag(roh.Key, klasse, strategie, parameter,
                    Text(objekt, "feld"), Text(objekt, "begruendung"));
            }
            return new Reparaturkatalog(eintraege);
        }

        /// <summary>Der Katalog nach Code.</summary>
        public IReadOnlyDictionary<string, Katalogeintrag> Eintraege { get; }

        /// <summary>
        /// The constructor is private, so only LadeJson creates catalogs, and every one of them has
        /// been checked.
        /// </summary>
        Reparaturkatalog(IReadOnlyDictionary<string, Katalogeintrag> eintraege) => Eintraege = eintraege;

        /// <summary>Ist der Eintrag als Vorstufe markiert (Parameter <c>vorstufe</c> gleich <c>"true"</c>)?</summary>
        public static bool IstVorstufe(Katalogeintrag e) => e.Parameterwert("vorstufe") == "true";

        /// <summary>Der Katalog eines Codes; <c>null</c> bei einem Code ohne Eintrag.</summary>
        public Katalogeintrag Finde(string code)
        {
            // A null code makes TryGetValue throw an ArgumentNullException rather than return
            // null.
            return Eintraege.TryGetValue(code, out var e) ? e : null;
        }

        /// <summary>Das unveränderte eingebettete JSON.</summary>
        public static string EingebettetesJson()
        {
            // Unlike the public key, a missing catalog resource throws here instead of giving
            // null. Through the Lazy, it makes every Lade fail.
            using (var strom = typeof(Reparaturkatalog).Assembly.GetManifestResourceStream(Ressource)
                ?? throw new InvalidOperationException("Ressource reparaturen.json fehlt in der DLL."))
            using (var leser = new StreamReader(strom, new System.Text.UTF8Encoding(false)))
                return leser.ReadToEnd();
        }

        public const string Ressource = "Talrolor.ERechnung.Reparatur.reparaturen.json";

        /// <summary>
        /// A new field in the JSON has to be added to this list as well, or LadeJson rejects the
        /// whole catalog.
        /// </summary>
        static readonly string[] Schluessel = { "klasse", "strategie", "parameter", "feld", "begruendung" };

        static string Text(Dictionary<string, object> o, string name)
        {
            if (!o.TryGetValue(name, out object w) || w == null) return null;
            // The parser yields only strings, dictionaries or null, so a nested object is the only
            // thing that reaches this exception.
            return w as string ?? throw new FormatException("reparaturen.json: " + name + " ist keine Zeichenkette");
        }

        /// <summary>Die Klasse aus dem JSON-Wort.</summary>
        public static Reparaturklasse KlasseVon(string text, string code) => text switch
        {
            "nachtragen" => Reparaturklasse.Nachtragen,
            "bestaetigen" => Reparaturklasse.Bestaetigen,
            "automatisch" => Reparaturklasse.Automatisch,
            "nicht" => Reparaturklasse.Nicht,
            _ => throw new FormatException("reparaturen.json: " + code + " hat unbekannte Klasse \"" + text + "\""),
        };

        /// <summary>Das JSON-Wort einer Klasse.</summary>
        public static string KlasseText(Reparaturklasse k) => k switch
        {
            Reparaturklasse.Nachtragen => "nachtragen",
            Reparaturklasse.Bestaetigen => "bestaetigen",
            Reparaturklasse.Automatisch => "automatisch",
            _ => "nicht",
        };
    }

    /// <summary>
    /// Ein einzelner Reparaturkatalog-Eintrag.
    /// </summary>
    public sealed class Katalogeintrag
    {
        /// <summary>Der Regelcode.</summary>
        public string Code { get; }

        /// <summary>Die Reparaturklasse.</summary>
        public Reparaturklasse Klasse { get; }

        /// <summary>Strategie-Name aus dem Repertoire <see cref="Reparaturstrategien.Alle"/>.</summary>
        public string Strategie { get; }

        /// <summary>Parameter der Maßnahme (Bedeutung je Strategie).</summary>
        public IReadOnlyDictionary<string, string> Parameter { get; }

        /// <summary>Fachlicher Feldname.</summary>
        public string Feld { get; }

        /// <summary>Begruendung des Eintrags.</summary>
        public string Begruendung { get; }

        /// <summary>
        /// The constructor checks nothing and keeps the given dictionary itself. The checks happen
        /// in LadeJson.
        /// </summary>
        public Katalogeintrag(string code, Reparaturklasse klasse, string strategie, IReadOnlyDictionary<string, string> parameter, string feld, string begruendung)
        {
            Code = code;
            Klasse = klasse;
            Strategie = strategie;
            Parameter = parameter;
            Feld = feld;
            Begruendung = begruendung;
        }

        /// <summary>Ein Parameterwert; <c>null</c>, wenn die Maßnahme ihn nicht braucht.</summary>
        public string Parameterwert(string name)
            => Parameter.TryGetValue(name, out string w) ? w : null;

        /// <summary>
        /// Example: "BR-DE-15: Nachtragen/Nachtragen", with the enum name first and the strategy
        /// after it.
        /// </summary>
        public override string ToString() => Code + ": " + Klasse + "/" + Strategie;
    }
}
