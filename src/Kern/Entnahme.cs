/*
 * Reads an uploaded invoice file, classifies it by its leading bytes as PDF, XML or neither, and
 * passes XML through unchanged. For a PDF it gathers file specifications from indirect objects,
 * the EmbeddedFiles name tree and the catalog's AF entry, through one shared set so each is listed
 * once. It then splits the attachments into XML ones and non-XML ones with a standard name. One
 * XML attachment is chosen, preferring a standard name, and findings are added for a missing XML,
 * an unexpected name, several candidates or a missing or unusual AFRelationship. Parser exceptions
 * become UngueltigeDatei with a user message, and the underlying exception is kept per thread in
 * LetzterInternerFehler.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Windows.Forms;
using Talrolor.ERechnung.Kern.Pdf;

namespace Talrolor.ERechnung.Kern
{
    // Einlesen der Datei: PDF mit eingebettetem XML, reines XML oder nichts von beidem.
    public static class Entnahme
    {
        /// <summary>
        /// Cleared at the start of each PDF read and set to the underlying exception when parsing
        /// fails or facts cannot be gathered; ThreadStatic keeps reads on different threads apart.
        /// </summary>
        [ThreadStatic] internal static Exception LetzterInternerFehler;

        /// <summary>
        /// 10 * 1024 * 1024 = 10485760 bytes; Lies rejects only lengths above this, so a file of
        /// exactly that size is accepted.
        /// </summary>
        public const int MaxDateiBytes = 10 * 1024 * 1024;

        /// <summary>
        /// Matched ordinally and case-sensitively, so a name such as "Factur-X.xml" counts as
        /// non-standard and draws the IC-PDF-NAME warning.
        /// </summary>
        private static readonly string[] StandardNamen =
        {
            "ZUGFeRD-invoice.xml", "zugferd-invoice.xml", "factur-x.xml", "xrechnung.xml",
        };

        /// <summary>
        /// AFRelationship values that raise no IC-PDF-REL warning; the stored value is compared
        /// exactly after Latin-1 decoding.
        /// </summary>
        private static readonly string[] Beziehungen = { "Alternative", "Data", "Source" };

        private const string MeldungNichtLesbar = "Die PDF-Datei lässt sich nicht lesen. Ist sie beschädigt oder mit einem Passwort geschützt?";
        private const string MeldungZuGross = "Die PDF-Datei enthält zu große komprimierte Daten und kann nicht geprüft werden.";

        /// <summary>
        /// Spec and Strom are kept so that Fakten can later inspect the chosen attachment;
        /// Beziehung stays null when the entry is missing or empty.
        /// </summary>
        private sealed class Anhang
        {
            public string Name = "";
            public byte[] Inhalt = new byte[0];
            public string Beziehung;
            public PdfDict Spec;
            public PdfRef Strom;
        }

        public static Entnahmeergebnis Lies(byte[] inhalt)
        {
            if (inhalt.Length == 0)
                throw new UngueltigeDatei("Die Datei ist leer.");
            if (inhalt.Length > MaxDateiBytes)
                throw new UngueltigeDatei("Die Datei ist größer als 10 MB.");
            // PDF input is parsed, XML input is returned as is with no findings, and anything else
            // is rejected.
            switch (Erkenne(inhalt))
            {
                case "pdf": return AusPdf(inhalt);
                case "xml": return new Entnahmeergebnis("xml", inhalt, null, null, new Befund[0], null);
                default: throw new UngueltigeDatei("Bitte eine PDF- oder XML-Datei hochladen.");
            }
        }

        // Erkennt das Format nach Kennung und Kopf.
        public static string Erkenne(byte[] daten)
        {
            // Only the first 1024 bytes are inspected, and the %PDF- marker may start anywhere in
            // that window, so a file with leading bytes before it is still taken as PDF.
            int portion = Math.Min(daten.Length, 1024);
            // i + 5 <= portion keeps all five compared bytes inside the window; with portion 7 the
            // last start tested is 2.
            for (int i = 0; i + 5 <= portion; i++)
            {
                if (daten[i] == '%' && daten[i + 1] == 'P' && daten[i + 2] == 'D' && daten[i + 3] == 'F' && daten[i + 4] == '-')
                    return "pdf";
            }
            // PDF detection wins: a file that starts with '<' but contains %PDF- within its first
            // 1024 bytes is treated as PDF.
            return SiehtAusWieXml(daten, portion) ? "xml" : null;
        }

        private static bool SiehtAusWieXml(byte[] k, int n)
        {
            if (n >= 2)
            {
                // UTF-16 mit oder ohne BOM gilt als XML.
                if ((k[0] == 0xFF && k[1] == 0xFE) || (k[0] == 0xFE && k[1] == 0xFF) || (k[0] == 0x3C && k[1] == 0x00) || (k[0] == 0x00 && k[1] == 0x3C))
                    return true;
            }
            // A UTF-8 BOM is skipped, then every byte found in PhpText.Leerraum; the first byte
            // left within n must be '<', and if BOM and whitespace use up all n bytes the result
            // is false.
            int i = n >= 3 && k[0] == 0xEF && k[1] == 0xBB && k[2] == 0xBF ? 3 : 0;
            while (i < n && Array.IndexOf(PhpText.Leerraum, (char)k[i]) >= 0)
                i++;
            return i < n && k[i] == '<';
        }

        // Dateiname aus PDF-Text: BOM beachten, Steuerzeichen entfernen, auf 120 Zeichen kürzen.
        public static string DekodiereName(byte[] roh)
        {
            string name;
            // (roh.Length - 2) & ~1 drops a trailing odd byte so only whole UTF-16 code units are
            // decoded; 7 raw bytes leave 5, rounded down to 4.
            if (roh.Length >= 2 && roh[0] == 0xFE && roh[1] == 0xFF)
                name = Encoding.BigEndianUnicode.GetString(roh, 2, (roh.Length - 2) & ~1);
            else if (roh.Length >= 2 && roh[0] == 0xFF && roh[1] == 0xFE)
                name = Encoding.Unicode.GetString(roh, 2, (roh.Length - 2) & ~1);
            else
            {
                int kopf = roh.Length >= 3 && roh[0] == 0xEF && roh[1] == 0xBB && roh[2] == 0xBF ? 3 : 0;
                // With no UTF-16 BOM, strict UTF-8 is tried first because the second flag makes
                // invalid sequences throw; on that exception the bytes are read as code page 1252
                // instead.
                try { name = new UTF8Encoding(false, true).GetString(roh, kopf, roh.Length - kopf); }
                catch (DecoderFallbackException)
                {
                    var z = new StringBuilder();
                    foreach (char c in Encoding.GetEncoding(1252).GetString(roh, kopf, roh.Length - kopf))
                        z.Append(c == 0x81 || c == 0x8D || c == 0x8F || c == 0x90 || c == 0x9D ? '?' : c);
                    name = z.ToString();
                }
            }
            // Control characters below 32 and DEL are removed before trimming, so none of them
            // survive inside the name or at its edges.
            var sauber = new StringBuilder();
            foreach (char c in name)
                if (c >= 32 && c != 127) sauber.Append(c);
            name = PhpText.Trim(sauber.ToString());
            // n counts characters with a surrogate pair counted once; the cut falls before the
            // 121st, so a 130-letter name keeps 120 and a pair is never split.
            int n = 0;
            for (int i = 0; i < name.Length; i++)
            {
                if (n == 120) return name.Substring(0, i);
                if (char.IsHighSurrogate(name[i]) && i + 1 < name.Length) i++;
                n++;
            }
            return name;
        }

        private static Entnahmeergebnis AusPdf(byte[] inhalt)
        {
            // Reset so that a value left on this thread by an earlier call is not read as a
            // failure of this one.
            LetzterInternerFehler = null;
            var xmls = new List<Anhang>();
            var keinXml = new List<string>();

            PdfDatei pdf;
            try
            {
                pdf = PdfDatei.Lade(inhalt);
                pdf.LiesAlle();
                // An exception from collecting attachments is held until DekodiereAlle has run; a
                // PdfArbeitFehler from DekodiereAlle itself is ignored.
                ExceptionDispatchInfo erworben = null;
                try { Anhaenge(pdf, xmls, keinXml); }
                catch (Exception e) when (!(e is OperationCanceledException)) { erworben = ExceptionDispatchInfo.Capture(e); }
                try { pdf.DekodiereAlle(); }
                catch (PdfArbeitFehler) { }
                // Rethrowing keeps the original stack trace and routes the held exception through
                // the catch clauses below, so a size error from Anhaenge still yields
                // MeldungZuGross; cancellation passes through unwrapped.
                erworben?.Throw();
            }
            catch (PdfArbeitFehler e) { LetzterInternerFehler = e; throw new UngueltigeDatei(MeldungZuGross); }
            catch (PdfLaengenFehler e) { LetzterInternerFehler = e; throw new UngueltigeDatei(MeldungZuGross); }
            catch (Exception e) when (!(e is OperationCanceledException))
            { LetzterInternerFehler = e; throw new UngueltigeDatei(MeldungNichtLesbar); }

            var befunde = new List<Befund>();
            // These warnings are added even when a usable XML attachment is also present.
            foreach (string n in keinXml)
                befunde.Add(new Befund("IC-PDF-NOTXML", Schwere.Warnung, "Der Anhang \"" + n + "\" enthält kein XML."));

            // With no XML attachment, a result without content but with an error finding is
            // returned rather than thrown.
            if (xmls.Count == 0)
            {
                befunde.Add(new Befund("IC-PDF-NONE", Schwere.Fehler, "Die PDF-Datei enthält keine eingebettete XML-Rechnung."));
                return new Entnahmeergebnis("pdf", null, null, null, befunde, null);
            }

            // Collection order decides the choice: the first standard-named XML attachment,
            // otherwise the first XML one; [a.xml, factur-x.xml] selects factur-x.xml.
            Anhang wahl = xmls.FirstOrDefault(x => StandardNamen.Contains(x.Name)) ?? xmls[0];
            if (Array.IndexOf(StandardNamen, wahl.Name) < 0)
            {
                string text = "Der XML-Anhang heißt \"" + wahl.Name + "\". Erwartet wird \"factur-x.xml\" (ZUGFeRD ab 2.1), \"zugferd-invoice.xml\" (2.0) oder \"xrechnung.xml\".";
                // A name like "docs/factur-x.xml" has the standard base name, so the warning also
                // says that only the file name may stand in the attachment.
                string basis = Basisname(wahl.Name);
                if (basis != wahl.Name && Array.IndexOf(StandardNamen, basis) >= 0)
                    text += " Der Name enthält eine Pfadangabe; im Anhang darf nur der Dateiname stehen.";
                befunde.Add(new Befund("IC-PDF-NAME", Schwere.Warnung, text));
            }
            if (xmls.Count > 1)
                befunde.Add(new Befund("IC-PDF-MULTI", Schwere.Info, "Die PDF-Datei enthält " + xmls.Count + " XML-Anhänge. Geprüft wird \"" + wahl.Name + "\"."));

            if (wahl.Beziehung == null || Array.IndexOf(Beziehungen, wahl.Beziehung) < 0)
                befunde.Add(new Befund("IC-PDF-REL", Schwere.Warnung,
                    wahl.Beziehung == null ? "Beim XML-Anhang fehlt die Angabe AFRelationship."
                    : "AFRelationship hat den Wert \"" + wahl.Beziehung + "\". Erlaubt sind Alternative, Data und Source."));

            return new Entnahmeergebnis("pdf", wahl.Inhalt, wahl.Name, wahl.Beziehung, befunde, Fakten(pdf, wahl));
        }

        /// <summary>
        /// A failure here does not fail the read: the result gets null facts and the exception is
        /// recorded.
        /// </summary>
        private static PdfFakten Fakten(PdfDatei pdf, Anhang wahl)
        {
            try { return pdf.Fakten(wahl.Spec, wahl.Strom); }
            catch (Exception e) when (!(e is OperationCanceledException))
            { LetzterInternerFehler = e; return null; }
        }

        private static void Anhaenge(PdfDatei pdf, List<Anhang> xmls, List<string> keinXml)
        {
            // Specifications whose EF does not resolve to a dictionary or whose F entry is not a
            // reference are skipped without a finding; a reference that is not a stream gives
            // empty data.
            foreach (PdfDict spec in Filespecs(pdf))
            {
                Wache.Takt();
                var ef = pdf.Aufloesen(spec.Hole("EF")) as PdfDict;
                if (ef == null) continue;
                var stromVerweis = ef.Hole("F") as PdfRef;
                if (stromVerweis == null) continue;
                var strom = pdf.Aufloesen(stromVerweis) as PdfStream;
                byte[] daten = strom != null ? pdf.StreamDaten(strom) : new byte[0];
                // UF is preferred over F; with neither present, DekodiereName receives an empty
                // array and the name is empty.
                string name = DekodiereName(Skalar(spec, "UF") ?? Skalar(spec, "F") ?? new byte[0]);
                // Only the first 200 bytes decide whether the content is XML; non-XML content is
                // reported only under a standard name and is otherwise dropped.
                if (!SiehtAusWieXml(daten, Math.Min(daten.Length, 200)))
                {
                    if (StandardNamen.Contains(name))
                        keinXml.Add(name);
                    continue;
                }
                byte[] bez = Skalar(spec, "AFRelationship");
                xmls.Add(new Anhang { Name = name, Inhalt = daten, Spec = spec, Strom = stromVerweis, Beziehung = bez == null ? null : Latin1Text(bez) });
            }
        }

        private static string Latin1Text(byte[] b) => Encoding.GetEncoding(28591).GetString(b);

        private static string Basisname(string name)
        {
            // Backslash and slash count alike and trailing separators are ignored, so
            // "a\b/factur-x.xml/" gives "factur-x.xml".
            string n = name.Replace('\\', '/').TrimEnd('/');
            int s = n.LastIndexOf('/');
            return s < 0 ? n : n.Substring(s + 1);
        }

        // Textwert aus Zeichenkette, Name oder Zahl; ein leerer Wert gilt als fehlend.
        private static byte[] Skalar(PdfDict d, string schluessel)
        {
            PdfObjekt o = d.Hole(schluessel);
            byte[] roh = null;
            if (o is PdfString s) roh = s.Bytes;
            if (o is PdfName n) roh = Encoding.GetEncoding(28591).GetBytes(n.Name);
            if (o is PdfZahl z) roh = Encoding.ASCII.GetBytes(z.Text);
            // An empty value counts as absent so callers fall back; an empty UF makes the name
            // come from F.
            if (roh == null || roh.Length == 0) return null;
            return roh;
        }

        /// <summary>
        /// A dictionary without a Type entry does not count here, so such specifications are found
        /// only through the name tree or AF.
        /// </summary>
        private static bool IstFilespec(PdfDict d)
        {
            PdfObjekt t = d.Hole("Type");
            if (t is PdfName tn) return tn.Name == "Filespec";
            return t is PdfString ts && Latin1Text(ts.Bytes) == "Filespec";
        }

        // Alle Dateianbindungen der Datei; verwaiste Indirektobjekte kommen dazu.
        private static IEnumerable<PdfDict> Filespecs(PdfDatei pdf)
        {
            // gesehen is shared by all three sources, so a dictionary reachable several ways
            // appears once, in order of first discovery: indirect objects, name tree, then AF.
            var liste = new List<PdfDict>();
            var gesehen = new HashSet<PdfDict>();
            foreach (int num in pdf.Nummern())
            {
                Wache.Takt();
                PdfDict d;
                // Objects that fail to parse are skipped, while PdfGrenzFehler is rethrown and
                // aborts the whole read.
                try { d = pdf.Hole(num) as PdfDict; }
                catch (PdfGrenzFehler) { throw; }
                catch (PdfFehler) { continue; }
                if (d != null && IstFilespec(d) && gesehen.Add(d))
                    liste.Add(d);
            }
            var wurzel = pdf.Wurzel() as PdfDict;
            if (wurzel == null) return liste;
            var namen = Sicher(pdf, wurzel.Hole("Names")) as PdfDict;
            PdfDict baum = null;
            if (namen != null)
            {
                baum = Sicher(pdf, namen.Hole("EmbeddedFiles")) as PdfDict;
            }
            if (baum != null)
            {
                // Shared budget of 100000 leaf values and child visits for the whole tree, passed
                // by ref so recursion spends one common count.
                var rest = 100000;
                Namensbaum(pdf, baum, 0, new HashSet<PdfDict>(), gesehen, liste, ref rest);
            }
            PdfObjekt af0 = Sicher(pdf, wurzel.Hole("AF"));
            var af = af0 as PdfArray;
            if (af != null)
            {
                // AF may be an array, of which at most 100000 entries are read, or a single
                // dictionary.
                foreach (var e in af.Elemente.Take(100000))
                    if (Sicher(pdf, e) is PdfDict d && gesehen.Add(d)) liste.Add(d);
            }
            else if (af0 is PdfDict ad && gesehen.Add(ad)) liste.Add(ad);
            return liste;
        }

        private static void Namensbaum(PdfDatei pdf, PdfDict knoten, int tiefe, HashSet<PdfDict> besucht,
            HashSet<PdfDict> gesehen, List<PdfDict> liste, ref int rest)
        {
            // Stops beyond depth 64, when the budget is spent, or at a node already visited, which
            // ends cycles through Kids.
            if (tiefe > 64 || rest <= 0 || !besucht.Add(knoten)) return;
            if (Sicher(pdf, knoten.Hole("Names")) is PdfArray blatt)
            {
                // Names arrays alternate key and value, so only odd indices are read; each pair
                // costs one unit of budget.
                for (int i = 1; i < blatt.Elemente.Count && rest > 0; i += 2, rest--)
                    if (Sicher(pdf, blatt.Elemente[i]) is PdfDict d && gesehen.Add(d))
                        liste.Add(d);
            }
            if (Sicher(pdf, knoten.Hole("Kids")) is PdfArray kids)
                foreach (var e in kids.Elemente)
                {
                    if (rest <= 0) return;
                    rest--;
                    if (Sicher(pdf, e) is PdfDict k)
                        Namensbaum(pdf, k, tiefe + 1, besucht, gesehen, liste, ref rest);
                }
        }

        /// <summary>
        /// Ordinary PDF errors turn into PdfNull so traversal goes on past broken objects;
        /// PdfGrenzFehler still propagates and aborts.
        /// </summary>
        private static PdfObjekt Sicher(PdfDatei pdf, PdfObjekt o)
        {
            try { return pdf.Aufloesen(o); }
            catch (PdfGrenzFehler) { throw; }
            catch (PdfFehler) { return PdfNull.Instanz; }
        }
    }
}
