/*
 * Encodes flat license receipts as canonical JSON, reads them back under strict rules, checks
 * signed receipts and stores license data for the current user. Beleg.Pruefe splits the text at
 * its single dot and decodes both halves with Base64url. It checks the signature over the raw data
 * bytes before any parsing, then lets KanonischesJson.AlsText and Lies turn those bytes into a
 * dictionary. The string and long fields of that dictionary become a Bestaetigung, Testlizenz or
 * Jahreslizenz, returned inside a Belegpruefung. LizenzAblage reads and writes receipt texts, a
 * counter, a timestamp and a DPAPI-protected value through an ISchluesselSpeicher;
 * RegistrySpeicher is the registry-backed implementation. The writer and the reader share MaxTiefe
 * and both refuse empty objects and lone surrogates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Talrolor.ERechnung.Lizenz;

namespace Talrolor.ERechnung.Lizenz
{
    /// <summary>
    /// Der kanonische JSON-Kodierer für Lizenzbelege. Er schreibt und liest
    /// Objekte aus Strings, Ganzzahlen und Objekten, mit nach ihren UTF-8-Bytes
    /// sortierten Schlüsseln, ohne Whitespace, mit Escapes nur wo nötig und
    /// ohne doppelte Schlüssel beim Lesen.
    /// </summary>
    public static class KanonischesJson
    {
        /// <summary>
        /// With throwOnInvalidBytes set, GetBytes throws on a lone surrogate and GetString throws
        /// DecoderFallbackException on malformed bytes, which AlsText turns into a FormatException.
        /// No byte order mark is part of the identifier.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(
            encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

        // Ein Beleg ist nicht verschachtelt. Die Grenze schützt davor, dass ein
        // vorgelegter Text den Stapel sprengt.
        private const int MaxTiefe = 32;

        // --------------------------------------------------------------
        //  Schreiben
        // --------------------------------------------------------------

        public static string Schreibe(IDictionary<string, object> objekt)
        {
            // Writing starts at depth 0; every nested object raises the depth by one, so objects
            // at depths 0 through 32 are accepted.
            if (objekt == null) throw new ArgumentNullException(nameof(objekt));
            var sb = new StringBuilder();
            SchreibeObjekt(sb, objekt, 0);
            return sb.ToString();
        }

        /// <summary>
        /// These UTF-8 bytes of the canonical text have the same form that Pruefe passes to the
        /// signature check and that AlsText decodes.
        /// </summary>
        public static byte[] Bytes(IDictionary<string, object> objekt) =>
            Utf8.GetBytes(Schreibe(objekt));

        private static void SchreibeObjekt(StringBuilder sb, IDictionary<string, object> objekt, int tiefe)
        {
            // The check is "greater than", so depth 32 still passes and the 34th nesting level
            // throws.
            if (tiefe > MaxTiefe)
                throw new ArgumentException("zu tief verschachtelt");
            // Empty objects are refused on both sides: Objekt in the reader also rejects "{}".
            if (objekt.Count == 0)
                throw new ArgumentException("leeres Objekt ist nicht kanonisch darstellbar");

            // Die Schlüssel in der Sortierung ihrer UTF-8-Bytes, nicht der .NET-
            // Stringsortierung: die sortiert kulturabhängig, die Bytefolge ist die,
            // auf die der Verifizierer prüft.
            var schluessel = objekt.Keys
                .Select(k => { if (k == null) throw new ArgumentException("Schlüssel null"); PruefeUnicode(k); return new KeyValuePair<string, byte[]>(k, Utf8.GetBytes(k)); })
                .ToList();
            // Ordinal byte order, for example: "Z" (0x5A) sorts before "a" (0x61), and "ä" (C3 A4)
            // sorts after "z" (0x7A) because its first byte is larger.
            schluessel.Sort((a, b) => VergleicheBytes(a.Value, b.Value));

            sb.Append('{');
            bool erster = true;
            foreach (var einer in schluessel)
            {
                // A comma goes before every entry except the first, so no trailing comma is
                // written.
                if (!erster) sb.Append(',');
                erster = false;
                SchreibeString(sb, einer.Key);
                sb.Append(':');
                // The value is written at the parent's depth; SchreibeWert adds one only when the
                // value is itself an object.
                SchreibeWert(sb, objekt[einer.Key], tiefe);
            }
            sb.Append('}');
        }

        private static void SchreibeWert(StringBuilder sb, object wert, int tiefe)
        {
            // Only string, int, long and string-keyed dictionaries are accepted; null, bool,
            // double or short throw. The reader returns every number as long, so a written int
            // reads back as a long.
            switch (wert)
            {
                case string s: SchreibeString(sb, s); break;
                case int i: sb.Append(i.ToString(CultureInfo.InvariantCulture)); break;
                case long l: sb.Append(l.ToString(CultureInfo.InvariantCulture)); break;
                case IDictionary<string, object> o: SchreibeObjekt(sb, o, tiefe + 1); break;
                default: throw new ArgumentException("nur Strings, Ganzzahlen und Objekte erlaubt, nicht "
                    + (wert == null ? "null" : wert.GetType().Name));
            }
        }

        private static void SchreibeString(StringBuilder sb, string s)
        {
            // Lone surrogates are refused before anything is appended, because the UTF-8 encoder
            // could not turn them into bytes later.
            PruefeUnicode(s);
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\b': sb.Append("\\b"); break;
                    case '\f': sb.Append("\\f"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    // JSON kennt \v nicht, es wird als \u000b geschrieben.
                    default:
                        if (c < 0x20 || c == 0x2028 || c == 0x2029)
                            sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else
                            sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        /// <summary>
        /// A valid pair is skipped as a unit. Any surrogate left over, whether a high surrogate at
        /// the end or a low surrogate without a high one before it, throws with its index. For
        /// example, "a" followed by U+D800 fails at position 1.
        /// </summary>
        private static void PruefeUnicode(string s)
        {
            for (int i = 0; i < s.Length; i++)
            {
                if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1]))
                {
                    i++;
                    continue;
                }
                if (char.IsSurrogate(s[i]))
                    throw new ArgumentException("einzelnes Ersatzzeichen an Stelle " + i);
            }
        }

        // --------------------------------------------------------------
        //  Lesen
        // --------------------------------------------------------------

        public static Dictionary<string, object> Lies(string json)
        {
            // The reader does not demand the canonical form: whitespace between tokens and any key
            // order are accepted. Only the grammar, duplicate keys, empty objects and non-integer
            // values are refused, and the top level must be an object.
            if (json == null) throw new ArgumentNullException(nameof(json));
            var leser = new Leser(json);
            leser.Leerraum();
            var objekt = leser.Objekt(0);
            leser.Leerraum();
            // After the object and trailing whitespace, anything left, such as a second object, is
            // an error.
            if (!leser.Ende) throw leser.Fehler("Zeichen nach dem Objekt");
            return objekt;
        }

        public static Dictionary<string, object> Lies(byte[] utf8)
        {
            if (utf8 == null) throw new ArgumentNullException(nameof(utf8));
            // Malformed UTF-8 surfaces as the same FormatException type as a JSON error, so
            // callers need to catch only one type.
            return Lies(AlsText(utf8));
        }

        /// <summary>
        /// Die Bytes als UTF-8-Text. Bytes, die kein gültiges UTF-8 sind, ergeben
        /// eine FormatException.
        /// </summary>
        internal static string AlsText(byte[] utf8)
        {
            // Converts DecoderFallbackException into FormatException, which is the one failure
            // type Pruefe catches.
            try
            {
                return Utf8.GetString(utf8);
            }
            catch (DecoderFallbackException)
            {
                throw new FormatException("kein gültiges UTF-8");
            }
        }

        private static int VergleicheBytes(byte[] a, byte[] b)
        {
            // Bytes are compared unsigned. When one array is a prefix of the other, the shorter
            // one sorts first, so "ab" comes before "abc".
            int n = Math.Min(a.Length, b.Length);
            for (int i = 0; i < n; i++)
                if (a[i] != b[i]) return a[i] >= b[i] ? 1 : -1;
            return a.Length.CompareTo(b.Length);
        }

        /// <summary>
        /// Der eigene Leser: er lässt nur Objekte, Strings und Ganzzahlen zu und
        /// meldet jeden Verstoß als FormatException.
        /// </summary>
        private sealed class Leser
        {
            /// <summary>
            /// _s is the whole input and _i the read position; every method advances _i past what
            /// it consumed.
            /// </summary>
            private readonly string _s;
            private int _i;

            public Leser(string s) { _s = s; }

            public bool Ende => _i >= _s.Length;
            /// <summary>
            /// The position in the message is _i at the moment of the error, usually just after the
            /// offending character.
            /// </summary>
            public FormatException Fehler(string was) =>
                new FormatException("JSON: " + was + " an Stelle " + _i);

            public void Leerraum()
            {
                // Only the four JSON whitespace characters are skipped; other spaces such as
                // U+00A0 end the whitespace run.
                while (_i < _s.Length && (_s[_i] == ' ' || _s[_i] == '\t' || _s[_i] == '\n' || _s[_i] == '\r'))
                    _i++;
            }

            /// <summary>
            /// At the end of input this returns '\0', so the comparisons below fail without
            /// separate bounds checks.
            /// </summary>
            private char Zeichen => _i < _s.Length ? _s[_i] : '\0';

            private void Erwarte(char c)
            {
                // Fails both at the end of input and on a different character, then consumes the
                // expected one.
                if (Ende || _s[_i] != c) throw Fehler("'" + c + "' erwartet");
                _i++;
            }

            public Dictionary<string, object> Objekt(int tiefe)
            {
                if (tiefe > MaxTiefe) throw Fehler("zu tief verschachtelt");
                Erwarte('{');
                // Ordinal comparison, so keys differing only in case or culture rules are distinct
                // keys.
                var d = new Dictionary<string, object>(StringComparer.Ordinal);
                Leerraum();
                // The whitespace was skipped first, so "{ }" is also refused as empty.
                if (Zeichen == '}') throw Fehler("leeres Objekt");
                for (; ; )
                {
                    Leerraum();
                    // A trailing comma such as {"a":1,} ends up here, because after the comma the
                    // next character is '}' and not '"'.
                    if (Zeichen != '"') throw Fehler("Schlüssel erwartet");
                    string schluessel = Text();
                    Leerraum();
                    Erwarte(':');
                    Leerraum();
                    object wert = Wert(tiefe);
                    // The value is parsed before the duplicate check, so an error inside the value
                    // is reported before the duplicate.
                    if (d.ContainsKey(schluessel)) throw Fehler("doppelter Schlüssel " + schluessel);
                    d.Add(schluessel, wert);
                    Leerraum();
                    // Without a comma the loop ends and the object must close; a missing comma
                    // before a further key fails in Erwarte('}').
                    if (Zeichen != ',') break;
                    _i++;
                }
                Erwarte('}');
                return d;
            }

            private object Wert(int tiefe)
            {
                // The first character decides the type; true, false, null, arrays and numbers
                // starting with '+' or '.' all land in the error.
                char c = Zeichen;
                if (c == '"') return Text();
                if (c == '{') return Objekt(tiefe + 1);
                if (c == '-' || (c >= '0' && c <= '9')) return Zahl();
                throw Fehler("nur Strings, Ganzzahlen und Objekte erlaubt");
            }

            /// <summary>
            /// Accepts an optional minus, then either a single 0 or a nonzero digit followed by
            /// more digits; "-0" is accepted and returns 0.
            /// </summary>
            private long Zahl()
            {
                int start = _i;
                if (Zeichen == '-') _i++;
                if (Zeichen == '0') _i++;
                else if (Zeichen >= '1' && Zeichen <= '9') { while (Zeichen >= '0' && Zeichen <= '9') _i++; }
                else throw Fehler("Ziffer erwartet");
                // Kein '.', kein 'e': das sind keine Ganzzahlen, und Fließkomma gibt es im Beleg nicht.
                if (Zeichen == '.' || Zeichen == 'e' || Zeichen == 'E') throw Fehler("nur Ganzzahlen erlaubt");
                // After a lone 0 another digit means input like "012", which is refused as a
                // leading zero.
                if (Zeichen >= '0' && Zeichen <= '9') throw Fehler("führende Null");
                // The digits are already validated, so TryParse fails only on overflow. For
                // example, 9223372036854775808 exceeds long.MaxValue and is rejected.
                return long.TryParse(_s.Substring(start, _i - start),
                        NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long z)
                    ? z : throw Fehler("Zahl außerhalb von 64 Bit");
            }

            private string Text()
            {
                // Raw characters below 0x20 must be escaped. Raw surrogate pairs are copied as
                // they are, and a lone raw surrogate is refused.
                Erwarte('"');
                var sb = new StringBuilder();
                for (; ; )
                {
                    if (Ende) throw Fehler("String nicht beendet");
                    char c = _s[_i++];
                    if (c == '"') break;
                    if (c < 0x20) throw Fehler("Steuerzeichen im String");
                    if (c != '\\')
                    {
                        // A high surrogate is taken only together with a directly following low
                        // surrogate; both chars are consumed in one step.
                        if (char.IsHighSurrogate(c) && !Ende && char.IsLowSurrogate(_s[_i]))
                            sb.Append(c).Append(_s[_i++]);
                        else if (char.IsSurrogate(c))
                            throw Fehler("einzelnes Ersatzzeichen");
                        else
                            sb.Append(c);
                        continue;
                    }
                    // A backslash at the end of the input cannot start a valid escape.
                    if (Ende) throw Fehler("Escape nicht beendet");
                    char e = _s[_i++];
                    switch (e)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        // "\/" is accepted when reading, although the writer never produces it.
                        case '/': sb.Append('/'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            char u = Hex4();
                            if (char.IsHighSurrogate(u))
                            {
                                if (_i + 1 >= _s.Length || _s[_i] != '\\' || _s[_i + 1] != 'u')
                                    throw Fehler("einzelnes Ersatzzeichen");
                                _i += 2;
                                char u2 = Hex4();
                                if (!char.IsLowSurrogate(u2)) throw Fehler("einzelnes Ersatzzeichen");
                                sb.Append(u).Append(u2);
                            }
                            else if (char.IsSurrogate(u))
                                throw Fehler("einzelnes Ersatzzeichen");
                            else
                                sb.Append(u);
                            break;
                        default:
                            throw Fehler("unbekanntes Escape \\" + e);
                    }
                }
                return sb.ToString();
            }

            private char Hex4()
            {
                // Exactly four characters are taken; with AllowHexSpecifier and no sign allowed,
                // only hex digits of either case parse, so the result is 0 to 0xFFFF.
                if (_i + 4 > _s.Length) throw Fehler("\\u mit vier Hexziffern erwartet");
                string hex = _s.Substring(_i, 4);
                if (!int.TryParse(hex, NumberStyles.AllowHexSpecifier,
                        CultureInfo.InvariantCulture, out int z))
                    throw Fehler("\\u mit vier Hexziffern erwartet");
                _i += 4;
                return (char)z;
            }
        }
    }

    /// <summary>
    /// Ein Schlüsselspeicher unter einem Pfad in HKEY_CURRENT_USER.
    /// </summary>
    public sealed class RegistrySpeicher : ISchluesselSpeicher
    {
        /// <summary>
        /// The subkey path below HKEY_CURRENT_USER; each call opens it anew and disposes it.
        /// </summary>
        private readonly string _pfad;
        public RegistrySpeicher(string pfad) { _pfad = pfad ?? throw new ArgumentNullException(nameof(pfad)); }

        private object Lies(string name)
        {
            // Opened read-only; a missing subkey gives null and thus null for every value.
            // Expandable strings are returned unexpanded.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(_pfad, false))
                return k?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        }

        private void Schreibe(string name, object wert, RegistryValueKind art)
        {
            // CreateSubKey opens the subkey for writing or creates it, so the first write also
            // creates the path.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(_pfad))
                k.SetValue(name, wert, art);
        }

        public string LiesText(string name) => Lies(name) as string;
        public string[] LiesListe(string name) => Lies(name) as string[];
        /// <summary>
        /// Only a value stored as an int, such as a DWORD, yields a number; a missing value or any
        /// other type gives null.
        /// </summary>
        public int? LiesZahl(string name) => Lies(name) is int i ? i : (int?)null;
        public void SchreibeText(string name, string wert) => Schreibe(name, wert, RegistryValueKind.String);
        public void SchreibeListe(string name, string[] werte) => Schreibe(name, werte, RegistryValueKind.MultiString);
        public void SchreibeZahl(string name, int wert) => Schreibe(name, wert, RegistryValueKind.DWord);

        public void Loesche(string name)
        {
            // With throwOnMissingValue false, deleting a missing value or a value under a missing
            // subkey does not throw.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(_pfad, true))
                k?.DeleteValue(name, false);
        }
    }

    /// <summary>
    /// Die Lizenzdaten des Nutzers unter Software\talrolor\E-Rechnung im HKEY_CURRENT_USER:
    ///
    ///   Lizenz               der Lizenzbeleg als Text
    ///   Test                 der Testbeleg als Text
    ///   Bestaetigungen       REG_MULTI_SZ, die Bestätigungen
    ///   ReparaturenGenutzt   DWORD, genutzte Reparaturen
    ///   ZuletztGesehen       UTC-Zeit der letzten Nutzung
    ///   Schluessel           ein Schlüsselwert, DPAPI-verschlüsselt
    /// </summary>
    public sealed class LizenzAblage
    {
        /// <summary>
        /// Registry value names under Pfad; the Schluessel value holds Base64 of DPAPI output, not
        /// the plain text.
        /// </summary>
        public const string Pfad = @"Software\talrolor\E-Rechnung";
        public const string NameLizenz = "Lizenz";
        public const string NameTest = "Test";
        public const string NameBestaetigungen = "Bestaetigungen";
        public const string NameReparaturenGenutzt = "ReparaturenGenutzt";
        public const string NameZuletztGesehen = "ZuletztGesehen";
       public const string NameSchluessel = "Schluessel";

        // Ein fester Wert, kein Gerätemerkmal: verschlüsselt wird für den Nutzer
        // (DataProtectionScope.CurrentUser), die Entropie soll nur verhindern,
        // dass ein anderes Programm desselben Nutzers diese Felder einfach liest.
        private static readonly byte[] Entropie = Encoding.UTF8.GetBytes("talrolor E-Rechnung Lizenzschluessel 1");

        /// <summary>
        /// Whole seconds in UTC with a literal Z, the same pattern Beleg.Zeit parses; sub-second
        /// parts are lost when writing.
        /// </summary>
        private const string Zeitformat = "yyyy-MM-dd'T'HH:mm:ss'Z'";

        private readonly ISchluesselSpeicher _speicher;
        public LizenzAblage(ISchluesselSpeicher speicher)
        { _speicher = speicher ?? throw new ArgumentNullException(nameof(speicher)); }

        /// <summary>
        /// Binds the store to the registry path in Pfad for the current Windows user.
        /// </summary>
        public static LizenzAblage Benutzer() => new LizenzAblage(new RegistrySpeicher(Pfad));
        // Die Lizenz und der Test sind die Belege als Text, so wie sie kamen.
        public string Lizenz { get => _speicher.LiesText(NameLizenz); set => SetzeText(NameLizenz, value); }
        public string Test { get => _speicher.LiesText(NameTest); set => SetzeText(NameTest, value); }
        public IReadOnlyList<string> Bestaetigungen
        {
            // A missing value reads as an empty list. Setting null or an empty list deletes the
            // value instead of writing an empty multi-string.
            get => _speicher.LiesListe(NameBestaetigungen) ?? new string[0];
            set
            {
                var liste = new List<string>(value ?? new string[0]);
                if (liste.Count == 0) { _speicher.Loesche(NameBestaetigungen); return; }
                _speicher.SchreibeListe(NameBestaetigungen, liste.ToArray());
            }
        }

        public int ReparaturenGenutzt
        {
            // Reading and writing both clamp at zero, so a stored negative number or an assigned
            // -3 yields 0.
            get => Math.Max(0, _speicher.LiesZahl(NameReparaturenGenutzt) ?? 0);
            set => _speicher.SchreibeZahl(NameReparaturenGenutzt, Math.Max(0, value));
        }

        public DateTime? ZuletztGesehen
        {
            get
            {
                string text = _speicher.LiesText(NameZuletztGesehen);
                // A missing or unparsable text reads as null; a parsed value always carries Kind
                // Utc.
                return text != null && DateTime.TryParseExact(text, Zeitformat, CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime z)
                    ? DateTime.SpecifyKind(z, DateTimeKind.Utc)
                    : (DateTime?)null;
            }
            set
            {
                if (value == null) { _speicher.Loesche(NameZuletztGesehen); return; }
                // A Local time is converted by the machine's offset. An Unspecified time keeps its
                // clock digits and is only labelled UTC.
                DateTime z = value.Value.Kind == DateTimeKind.Local
                    ? value.Value.ToUniversalTime()
                    : DateTime.SpecifyKind(value.Value, DateTimeKind.Utc);
                _speicher.SchreibeText(NameZuletztGesehen, z.ToString(Zeitformat, CultureInfo.InvariantCulture));
            }
        }

        public string Schluessel
        {
            get
            {
                string ct = _speicher.LiesText(NameSchluessel);
                // An empty or missing stored text means no value is set.
                if (string.IsNullOrEmpty(ct)) return null;
                try
                {
                    // Base64 decoding can throw FormatException and DPAPI decryption can throw
                    // CryptographicException, for example when another user or another machine
                    // wrote the value; both are caught below.
                    byte[] klar = ProtectedData.Unprotect(Convert.FromBase64String(ct), Entropie, DataProtectionScope.CurrentUser);
                    string s = Encoding.UTF8.GetString(klar);
                    // A decrypted empty string is reported as null, matching the setter, which
                    // never stores an empty value.
                    return s.Length == 0 ? null : s;
                }
                catch (Exception e) when (e is FormatException || e is CryptographicException)
                {
                    // Unlesbar: als ob nichts gesetzt wäre.
                    return null;
                }
            }
            set
            {
                if (string.IsNullOrEmpty(value)) { _speicher.Loesche(NameSchluessel); return; }
                // DPAPI, Bereich Benutzer: nur derselbe Nutzer kann entschlüsseln.
                byte[] klar = Encoding.UTF8.GetBytes(value);
                // The entropy has to be the same on Unprotect; changing Entropie makes every
                // stored value unreadable and read as null.
                byte[] ct = ProtectedData.Protect(klar, Entropie, DataProtectionScope.CurrentUser);
                _speicher.SchreibeText(NameSchluessel, Convert.ToBase64String(ct));
            }
        }

        /// <summary>
        /// Löscht die Bestätigungen und den Schlüsselwert; alles andere bleibt.
        /// </summary>
        public void DatenDesNutzersLoeschen()
        {
            // Lizenz, Test, ReparaturenGenutzt and ZuletztGesehen are not touched; Loesche does
            // not throw for absent values, so a repeated call is fine.
            _speicher.Loesche(NameBestaetigungen);
            _speicher.Loesche(NameSchluessel);
        }

        /// <summary>Ein leerer Text ist wie kein Text: der Wert wird gelöscht.</summary>
        private void SetzeText(string name, string wert)
        {
            if (string.IsNullOrEmpty(wert)) { _speicher.Loesche(name); return; }
            _speicher.SchreibeText(name, wert);
        }
    }

    


    /// <summary>
    /// Ein Beleg: Base64url der UTF-8-Daten, ".", Base64url der Signatur.
    /// </summary>
    public abstract class Beleg
    {
        /// <summary>
        /// private protected: only subclasses in this assembly can construct a receipt, and in this
        /// code only Pruefe creates them.
        /// </summary>
        private protected Beleg(Belegtyp typ, string text, string datenJson,
            Dictionary<string, object> daten, string rechner, DateTime ausgestellt)
        {
            Typ = typ;
            Text = text;
            DatenJson = datenJson;
            Daten = daten;
            Rechner = rechner;
            Ausgestellt = ausgestellt;
        }

        public Belegtyp Typ { get; }
        public string Text { get; }
        public string DatenJson { get; }
        public IReadOnlyDictionary<string, object> Daten { get; }
        public string Rechner { get; }
        public DateTime Ausgestellt { get; }

        /// <summary>
        /// A limit in UTF-16 characters of the whole text, checked before any decoding work.
        /// </summary>
        public const int MaxLaenge = 8192;

        /// <summary>
        /// These names are compared ordinally with the "typ" field. An unknown enum value throws
        /// here, so Pruefe throws before its switch for such values.
        /// </summary>
        public static string TypName(Belegtyp typ)
        {
            switch (typ)
            {
                case Belegtyp.Bestaetigung: return "bestaetigung";
                case Belegtyp.Test: return "test";
                case Belegtyp.Jahr: return "jahr";
                default: throw new ArgumentOutOfRangeException(nameof(typ));
            }
        }

        /// <summary>
        /// Prüft einen eingegebenen Beleg gegen den hinterlegten Schlüssel, in
        /// dieser Reihenfolge: Länge, Form, Base64url, Signatur, Typ, Rechner,
        /// Ausstellungszeit und erst dann der typabhängige Inhalt. Die Signatur
        /// wird vor allem Inhalt geprüft.
        /// </summary>
        public static Belegpruefung Pruefe(string text, Pruefschluessel schluessel, Belegtyp erwartet, string rechner)
        {
            // Missing arguments throw; every problem with the text itself comes back as a
            // Belegpruefung.
            if (schluessel == null) throw new ArgumentNullException(nameof(schluessel));
            if (rechner == null) throw new ArgumentNullException(nameof(rechner));

            if (string.IsNullOrEmpty(text)) return Belegpruefung.Mit(Belegfehler.Format, "Beleg ist leer");
            if (text.Length > MaxLaenge) return Belegpruefung.Mit(Belegfehler.Format, "Beleg ist zu lang");
            int zeichen = text.IndexOf('.');
            // Exactly one dot is required: "abc" and "a.b.c" both fail here.
            if (zeichen < 0 || text.IndexOf('.', zeichen + 1) >= 0)
                return Belegpruefung.Mit(Belegfehler.Format, "Beleg hat nicht die Form <daten>.<signatur>");
            byte[] daten = Base64url.Lies(text.Substring(0, zeichen));
            byte[] sig = Base64url.Lies(text.Substring(zeichen + 1));
            // A null from Base64url.Lies for either half counts as not Base64url.
            if (daten == null || sig == null)
                return Belegpruefung.Mit(Belegfehler.Format, "Beleg ist kein Base64url");

            // The signature covers the exact decoded data bytes, so the parser below only ever
            // sees bytes that passed this check.
            if (!schluessel.Pruefe(daten, sig))
                return Belegpruefung.Mit(Belegfehler.Signatur, "Signatur passt nicht zu den Daten");

            string json;
            Dictionary<string, object> felder;
            try
            {
                // Both invalid UTF-8 and invalid JSON arrive as FormatException and are reported
                // as a format error.
                json = KanonischesJson.AlsText(daten);
                felder = KanonischesJson.Lies(json);
            }
            catch (FormatException e)
            {
                return Belegpruefung.Mit(Belegfehler.Format, "Daten unlesbar: " + e.Message);
            }

            // Feld returns null for a non-string value, so "typ":1 is reported as missing.
            string typ = Feld(felder, "typ");
            if (typ == null) return Belegpruefung.Mit(Belegfehler.Format, "Feld typ fehlt");
            if (typ != TypName(erwartet))
                return Belegpruefung.Mit(Belegfehler.Typ, "Beleg vom Typ " + typ + ", erwartet " + TypName(erwartet));

            string rechnerFeld = Feld(felder, "rechner");
            if (rechnerFeld == null) return Belegpruefung.Mit(Belegfehler.Format, "Feld rechner fehlt");
            // Ordinal comparison: the machine identifier must match character for character,
            // including case.
            if (!string.Equals(rechnerFeld, rechner, StringComparison.Ordinal))
                return Belegpruefung.Mit(Belegfehler.Rechner, "Beleg gilt für einen anderen Rechner");

            // Feld gives null for a missing or non-string value, and Zeit gives null for that or
            // for a wrong format.
            DateTime? ausgestellt = Zeit(Feld(felder, "ausgestellt"));
            if (ausgestellt == null) return Belegpruefung.Mit(Belegfehler.Format, "Feld ausgestellt fehlt oder ist kein Zeitpunkt");

            // The type field already equals TypName(erwartet) here, and TypName has thrown for
            // unknown values, so default handles only Jahr.
            switch (erwartet)
            {
                case Belegtyp.Bestaetigung:
                    string email = Feld(felder, "email");
                    if (string.IsNullOrEmpty(email)) return Belegpruefung.Mit(Belegfehler.Format, "Feld email fehlt");
                    return Belegpruefung.Gut(new Bestaetigung(text, json, felder, rechnerFeld, ausgestellt.Value, email));

                case Belegtyp.Test:
                    object r;
                    // The reader produces numbers as long, so this test covers every numeric
                    // value. The count must be 1 to int.MaxValue; 0, -1 or "5" written as a string
                    // fail.
                    if (!felder.TryGetValue("reparaturen", out r) || !(r is long n) || n < 1 || n > int.MaxValue)
                        return Belegpruefung.Mit(Belegfehler.Format, "Feld reparaturen fehlt oder ist keine positive Ganzzahl");
                    return Belegpruefung.Gut(new Testlizenz(text, json, felder, rechnerFeld, ausgestellt.Value, (int)n));

                default:
                    // Jahreslizenz: schlüsselgebunden, mit Ablaufdatum.
                    string schluesselFeld = Feld(felder, "schluessel");
                    if (string.IsNullOrEmpty(schluesselFeld)) return Belegpruefung.Mit(Belegfehler.Format, "Feld schluessel fehlt");
                    // Feld gives null for a missing field, and TryParseExact returns false for
                    // null, so a missing field and a malformed date share one message.
                    if (!DateTime.TryParseExact(Feld(felder, "gueltig_bis"), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out DateTime gueltigBis))
                        return Belegpruefung.Mit(Belegfehler.Format, "Feld gueltig_bis fehlt oder ist kein Datum");
           // The expiry is a pure date with Kind Unspecified and no time part.
           return Belegpruefung.Gut(new Jahreslizenz(text, json, felder, rechnerFeld, ausgestellt.Value, schluesselFeld, gueltigBis.Date));
            }
        }

        /// <summary>
        /// Returns null both for a missing key and for a value that is not a string.
        /// </summary>
        private static string Feld(Dictionary<string, object> felder, string name)
        {
            if (!felder.TryGetValue(name, out object wert)) return null;
            return wert as string;
        }

        private static DateTime? Zeit(string text)
        {
            // Only the exact pattern with a literal Z is accepted, and the result is marked UTC.
            if (text == null || !DateTime.TryParseExact(text, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out DateTime z))
                return null;
            return DateTime.SpecifyKind(z, DateTimeKind.Utc);
        }
    }

    /// <summary>
    /// Ein bestätigter Kauf.
    /// </summary>
    public sealed class Bestaetigung : Beleg
    {
        internal Bestaetigung(string text, string json, Dictionary<string, object> daten,
            string rechner, DateTime ausgestellt, string email)
            : base(Belegtyp.Bestaetigung, text, json, daten, rechner, ausgestellt)
       {
            Email = email;
        }

        public string Email { get; }
    }

    /// <summary>
    /// Die Testlizenz: eine Anzahl freier Reparaturen, ohne Datum.
    /// </summary>
    public sealed class Testlizenz : Beleg
    {
        internal Testlizenz(string text, string json, Dictionary<string, object> daten,
            string rechner, DateTime ausgestellt, int reparaturen)
            : base(Belegtyp.Test, text, json, daten, rechner, ausgestellt)
        {
            Reparaturen = reparaturen;
        }

        public int Reparaturen { get; }
    }

    /// <summary>
    /// Die Jahreslizenz: schlüsselgebunden, mit Ablaufdatum.
    /// </summary>
    public sealed class Jahreslizenz : Beleg
    {
        internal Jahreslizenz(string text, string json, Dictionary<string, object> daten,
            string rechner, DateTime ausgestellt, string schluessel, DateTime gueltigBis)
            : base(Belegtyp.Jahr, text, json, daten, rechner, ausgestellt)
        {
            Schluessel = schluessel;
            GueltigBis = gueltigBis;
        }

        public string Schluessel { get; }
        public DateTime GueltigBis { get; }
    }

    /// <summary>
    /// Der Ausgang einer Prüfung: gültig mit dem Beleg, oder nicht mit dem Grund.
    /// Der Grund ist nur zur Anzeige da.
    /// </summary>
    public sealed class Belegpruefung
    {
        /// <summary>
        /// Mit always leaves Beleg null; Gut always uses Keiner and an empty reason.
        /// </summary>
        private Belegpruefung(Belegfehler fehler, string grund, Beleg beleg)
        {
            Fehler = fehler;
            Grund = grund;
           Beleg = beleg;
        }

        internal static Belegpruefung Mit(Belegfehler fehler, string grund) =>
            new Belegpruefung(fehler, grund, null);

        internal static Belegpruefung Gut(Beleg beleg) =>
            new Belegpruefung(Belegfehler.Keiner, "", beleg);

        public Belegfehler Fehler { get; }
        public string Grund { get; }
        public Beleg Beleg { get; }
        /// <summary>
        /// Derived from the error kind alone, so a result is valid exactly when it was created by
        /// Gut.
        /// </summary>
        public bool Gueltig => Fehler == Belegfehler.Keiner;

        /// <summary>
        /// Der Beleg als der erwartete Typ, null sonst.
        /// </summary>
        public T Als<T>() where T : Beleg => Beleg as T;
    }

    /// <summary>
    /// Der ermittelte Lizenzstand.
    /// </summary>
    public sealed class LizenzstandErgebnis
    {
        /// <summary>
        /// Setters are internal, so only code in this assembly fills in the state; callers only
        /// read it.
        /// </summary>
        public Lizenzzustand Zustand { get; internal set; }
        public int ReparaturenFrei { get; internal set; }
        public int ReparaturenGenutzt { get; internal set; }
        public int ReparaturenUebrig { get; internal set; }
        public DateTime? GueltigBis { get; internal set; }
        public bool DarfReparieren { get; internal set; }
        public Jahreslizenz Lizenz { get; internal set; }
        public Testlizenz Testlizenz { get; internal set; }
        public Belegfehler LizenzFehler { get; internal set; }
        public Belegfehler TestFehler { get; internal set; }
    }
}
