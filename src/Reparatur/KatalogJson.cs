/*
 * Reads the repair catalog with a recursive-descent parser over one string and one shared cursor
 * _p. Each method starts at _p and leaves it just past what it has read. Only objects, strings and
 * null are accepted; numbers, booleans and arrays raise a FormatException that reports the cursor
 * position. LiesObjekt requires an object as the root. Objekt and Wert call each other and carry a
 * depth counter, and Zeichenkette decodes the escapes.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Talrolor.ERechnung.Reparatur
{
    /// <summary>
    /// Der kleine JSON-Leser des Reparaturkatalogs: Objekte, Zeichenketten, <c>null</c>,
    /// nichts sonst.
    /// </summary>
    sealed class KatalogJson
    {
        /// <summary>
        /// Liest das Dokument <c>{ "BR-DE-15": {...}, ... }</c>; jede andere Wurzel
        /// ist ein Fehler (kein still leerer Katalog).
        /// </summary>
        public static Dictionary<string, object> LiesObjekt(string text)
        {
            var leser = new KatalogJson(text);
            // Eine vorangestellte 0xFEFF wird als BOM behandelt.
            if (text.Length > 0 && text[0] == '\uFEFF') leser._p = 1;
            leser.Leerraum();
            if (leser.Ende || leser._t[leser._p] != '{')
                throw leser.Fehler("Objekt erwartet");
            // The root object counts as depth 0.
            var objekt = leser.Objekt(0);
            leser.Leerraum();
            // Any content after the closing brace is rejected.
            if (!leser.Ende) throw leser.Fehler("Unerwartete Zeichen nach dem Wert");
            return objekt;
        }

        readonly string _t;
        int _p;

        KatalogJson(string t) => _t = t;

        bool Ende => _p >= _t.Length;

        FormatException Fehler(string was) => new FormatException("reparaturen.json: " + was + " an Position " + _p);

        void Leerraum()
        {
            // Only these four characters count as whitespace. A form feed or a non-breaking space
            // here raises an error.
            while (_p < _t.Length && (_t[_p] == ' ' || _t[_p] == '\t' || _t[_p] == '\n' || _t[_p] == '\r'))
                _p++;
        }

        object Wert(int tiefe)
        {
            if (Ende) throw Fehler("Unerwartetes Ende");
            char c = _t[_p];
            if (c == '{') return Objekt(tiefe + 1);
            if (c == '"') return Zeichenkette();
            // This is only a prefix check. For "nullx", the x is left for the caller, which then
            // requires ',' or '}'. If fewer than four characters remain, the comparison does not
            // match.
            if (string.CompareOrdinal(_t, _p, "null", 0, 4) == 0) { _p += 4; return null; }
            throw Fehler("Objekt, Zeichenkette oder null erwartet");
        }

        Dictionary<string, object> Objekt(int tiefe)
        {
            // Nested values call Objekt(tiefe + 1), so the levels from 0 to 8 are allowed. An
            // object at the tenth level, Objekt(9), throws.
            if (tiefe > 8) throw Fehler("Verschachtelung zu tief");
            var o = new Dictionary<string, object>(StringComparer.Ordinal);
            // This skips the '{' that the caller has already checked.
            _p++;
            Leerraum();
            // This handles only the empty object. A trailing comma before '}' fails at the key
            // check, because the loop demands a key after every comma.
            if (!Ende && _t[_p] == '}') { _p++; return o; }
            while (true)
            {
                Leerraum();
                if (Ende || _t[_p] != '"') throw Fehler("Schlüssel erwartet");
                string schluessel = Zeichenkette();
                Leerraum();
                if (Ende || _t[_p] != ':') throw Fehler("':' erwartet");
                _p++;
                Leerraum();
                // A duplicate key is an error rather than replacing the earlier value. It is found
                // before the value is read.
                if (o.ContainsKey(schluessel)) throw Fehler("Schlüssel \"" + schluessel + "\" doppelt");
                o[schluessel] = Wert(tiefe);
                Leerraum();
                if (Ende) throw Fehler("Unerwartetes Ende");
                if (_t[_p] == ',') { _p++; continue; }
                if (_t[_p] == '}') { _p++; return o; }
                throw Fehler("',' oder '}' erwartet");
            }
        }

        string Zeichenkette()
        {
            var ergebnis = new StringBuilder();
            // This skips the opening quote.
            _p++;
            while (true)
            {
                if (Ende) throw Fehler("Zeichenkette nicht beendet");
                char c = _t[_p++];
                if (c == '"') return ergebnis.ToString();
                // Raw characters below 0x20 are rejected. A line break must be written as \n.
                if (c < 0x20) throw Fehler("Steuerzeichen in Zeichenkette");
                if (c != '\\') { ergebnis.Append(c); continue; }
                if (Ende) throw Fehler("Unerwartetes Ende");
                switch (c = _t[_p++])
                {
                    case '"': ergebnis.Append('"'); break;
                    case '\\': ergebnis.Append('\\'); break;
                    case '/': ergebnis.Append('/'); break;
                    case 'n': ergebnis.Append('\n'); break;
                    case 'r': ergebnis.Append('\r'); break;
                    case 't': ergebnis.Append('\t'); break;
                    case 'u':
                        if (_p + 4 > _t.Length) throw Fehler("\\u unvollständig");
                        int zeichen = 0;
                        for (int i = 0; i < 4; i++)
                        {
                            char h = _t[_p + i];
                            int ziffer = h >= '0' && h <= '9' ? h - '0'
                                       : h >= 'a' && h <= 'f' ? h - 'a' + 10
                                       : h >= 'A' && h <= 'F' ? h - 'A' + 10 : -1;
                            if (ziffer < 0) throw Fehler("Unicode-Escape braucht vier Hexziffern");
                            zeichen = zeichen * 16 + ziffer;
                        }
                        // Each escape becomes one UTF-16 char. A surrogate pair written as two
                        // escapes becomes two chars in a row.
                        ergebnis.Append((char)zeichen);
                        _p += 4;
                        break;
                    // \b and \f are not among the cases above, so they end up here.
                    default: throw Fehler("Unbekannte Escape-Folge");
                }
            }
        }
    }
}
