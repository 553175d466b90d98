/*
 * Parses a PDF held in memory into a table of numbered objects and resolves those objects on
 * demand, caching each result. Loading cuts the bytes before the header, follows the chain of
 * cross-reference tables and streams from startxref through XRefStm and Prev links, and merges
 * their trailers. If that chain fails, its Root does not resolve to a dictionary, or a later
 * direct read fails, Scanne throws the table away and rebuilds it by walking every byte for object
 * headers and trailers. Stream content is decoded only with Flate and a predictor, under byte,
 * work and search budgets. Fakten, DictsMitEf and Signiert then read summary facts from the
 * resolved objects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Talrolor.ERechnung.Kern.Pdf
{
    /// <summary>Xref-Block-PDF; ohne gültige Xref wird der Datei nachgesucht.</summary>
    internal sealed class PdfDatei
    {
        /// <summary>
        /// Passed to every Flate.Entpacke call in StreamDaten as the output limit for one decode
        /// step.
        /// </summary>
        public const int StreamGrenze = 8 * 1024 * 1024;
        /// <summary>
        /// Caps entpacktGesamt, the sum of decoded bytes over all streams of this file, and is also
        /// part of the read limit in Bezahle.
        /// </summary>
        public const long GesamtGrenze = 64L * 1024 * 1024;
        /// <summary>
        /// Starting value of ArbeitGrenze, which StreamDaten compares against the work counter that
        /// Flate.Entpacke accumulates.
        /// </summary>
        public const long StandardArbeitGrenze = 2147483648L;
        /// <summary>
        /// Number of stack pops Signiert allows while walking form fields; when it runs out the
        /// result is false.
        /// </summary>
        private const int MaxFelder = 100000;
        /// <summary>
        /// File bytes beginning at "%PDF-": every offset from a cross-reference section or from
        /// scanning counts from here, not from the caller's array.
        /// </summary>
        private readonly byte[] d;
        private readonly PdfZaehler zaehler = new PdfZaehler();
        /// <summary>
        /// Object number to entry, where Art 0 is free, Art 1 holds a file offset in A and Art 2
        /// holds an object stream number in A; Scanne replaces the whole dictionary.
        /// </summary>
        private Dictionary<int, Eintrag> xref = new Dictionary<int, Eintrag>();
        /// <summary>
        /// Resolved objects by number; NummerVon also searches it by reference identity, and Scanne
        /// fills it directly with every object it parses.
        /// </summary>
        private readonly Dictionary<int, PdfObjekt> cache = new Dictionary<int, PdfObjekt>();
        /// <summary>
        /// Numbers whose resolution is in progress in Hole; meeting one again before it finishes
        /// means a reference cycle.
        /// </summary>
        private readonly HashSet<int> inArbeit = new HashSet<int>();
        /// <summary>
        /// Parsed object-stream headers by stream number, so each object stream is decoded once;
        /// Scanne clears it.
        /// </summary>
        private readonly Dictionary<int, ObjStmDaten> objStm = new Dictionary<int, ObjStmDaten>();
        /// <summary>
        /// Merged trailer; null after a failed chain read until Scanne rebuilds it, and still null
        /// after Scanne when no Root was found.
        /// </summary>
        private PdfDict trailer;
        private long startxref = -1;
        /// <summary>
        /// Set once Scanne has run; Hole then rethrows read failures instead of starting a second
        /// rescan.
        /// </summary>
        private bool gescannt;
        /// <summary>
        /// True while the cross-reference chain is read, so a failing object read there (for
        /// example an indirect xref-stream Length) throws instead of triggering Scanne mid-chain.
        /// </summary>
        private bool imAufbau;
        /// <summary>
        /// True during the byte walk of Scanne: reads skip Bezahle because Verbuche charges them,
        /// and LeseStream may try header-derived length candidates.
        /// </summary>
        private bool imSuchlauf;
        /// <summary>
        /// Per search word, the start position and result of its last full search in IndexOf.
        /// </summary>
        private readonly Dictionary<string, int[]> suchMerker = new Dictionary<string, int[]>();
        /// <summary>
        /// Bytes charged by Verbuche during Scanne; reset at each scan.
        /// </summary>
        private long suchKosten;
        /// <summary>
        /// Bytes charged by Bezahle for object reads outside scanning, over the whole life of this
        /// instance.
        /// </summary>
        private long leseKosten;
        private int suchFehlschlaege;
        /// <summary>
        /// Lexer position where the last LeseIndirektAb stopped, set even when it failed, so Scanne
        /// can charge the bytes a failed parse touched.
        /// </summary>
        private int letztePos;
        private List<int> nummernCache;
        /// <summary>
        /// Built once by LaengenKandidaten and kept for later scans.
        /// </summary>
        private Dictionary<int, List<long>> laengenKandidaten;
        /// <summary>
        /// Number of bytes that preceded the header in the input, reported by Fakten.
        /// </summary>
        private int kopfOffset;
        /// <summary>
        /// Unmerged trailer of the section startxref points at, the newest one; Fakten prefers its
        /// Size.
        /// </summary>
        private PdfDict letzterTrailer;
        /// <summary>
        /// Non-null only while a classic table is read; Trage collects there the numbers that table
        /// first marks free.
        /// </summary>
        private HashSet<int> freiInTabelle;
        /// <summary>
        /// Non-null only while an XRefStm stream reached from a table is read: the numbers that
        /// table left free, each of which the stream may overwrite once.
        /// </summary>
        private HashSet<int> ueberschreibbar;

        private PdfDatei(byte[] daten) => d = daten;

        /// <summary>
        /// The header must start within the first 1024 bytes; with it at offset 3, a copy of
        /// roh.Length - 3 bytes is used and kopfOffset becomes 3. A chain failure other than
        /// PdfLaengenFehler or cancellation drops the trailer so that Scanne runs instead.
        /// </summary>
        public static PdfDatei Lade(byte[] roh)
        {
            int kopf = -1;
            int suchEnde = Math.Min(roh.Length, 1024);
            // The bound i + 5 <= suchEnde keeps all five compared bytes inside the window.
            for (int i = 0; i + 5 <= suchEnde; i++)
                if (roh[i] == '%' && roh[i + 1] == 'P' && roh[i + 2] == 'D' && roh[i + 3] == 'F' && roh[i + 4] == '-') { kopf = i; break; }
            if (kopf < 0) throw new PdfFehler("kein PDF-Kopf");
            byte[] daten = roh;
            if (kopf > 0)
            {
                daten = new byte[roh.Length - kopf];
                Buffer.BlockCopy(roh, kopf, daten, 0, daten.Length);
            }
            var p = new PdfDatei(daten) { kopfOffset = kopf };
            try { p.LeseXrefKette(); }
            catch (PdfLaengenFehler) { throw; }   // über dem Budget: abweisen, NICHT nachsuchen
            catch (Exception ex) when (ex is not OperationCanceledException) { p.trailer = null; }

            // A trailer whose Root does not resolve to a dictionary counts as unusable, so
            // scanning also catches a chain that points at the wrong block.
            if (p.trailer == null || !p.WurzelLesbar()) p.Scanne();
            if (p.trailer == null) throw new PdfFehler("kein Trailer");
            // Checked after any rescan, so an Encrypt key from scanned trailers is rejected as
            // well.
            if (p.trailer.Felder.ContainsKey("Encrypt")) throw new PdfFehler("verschluesselt");
            return p;
        }

        /// <summary>Die Xref kann ein falscher Block mit Schein-Objekten oder
        /// ein Nicht-Katalog sein; die Wurzel ist die Probe.</summary>
        private bool WurzelLesbar()
        {
            // Ordinary read errors mean "not readable"; budget errors propagate so an oversized
            // file is rejected rather than rescanned.
            try { return Aufloesen(trailer.Hole("Root")) is PdfDict; }
            catch (PdfGrenzFehler) { throw; }
            catch (PdfFehler) { return false; }
        }

        public PdfObjekt Wurzel() => Aufloesen(trailer.Hole("Root"));
        /// <summary>
        /// Sorted numbers of all non-free entries, computed on the first call and kept until Scanne
        /// clears the cache.
        /// </summary>
        public List<int> Nummern() =>
            nummernCache ?? (nummernCache = xref.Where(kv => kv.Value.Art != 0).Select(kv => kv.Key).OrderBy(n => n).ToList());

        /// <summary>
        /// Follows at most 32 reference hops; a longer chain, a null input or a null result all
        /// yield PdfNull.
        /// </summary>
        public PdfObjekt Aufloesen(PdfObjekt o)
        {
            for (int e = 0; e < 32 && o != null; e++)
            {
                if (o is not PdfRef r) return o;
                o = Hole(r.Nr);
            }
            return PdfNull.Instanz;
        }

        /// <summary>
        /// Cached objects return at once, unknown or free numbers give PdfNull, and otherwise the
        /// object is read from its file offset or its object stream. A failed offset read outside
        /// the chain build and before any scan triggers Scanne and one retry; after Scanne gescannt
        /// is set, so the retry rethrows instead of looping.
        /// </summary>
        public PdfObjekt Hole(int nr)
        {
            if (cache.TryGetValue(nr, out var c)) return c;
            if (!xref.TryGetValue(nr, out var e) || e.Art == 0) return PdfNull.Instanz;
            // Add fails only when the same number is already being resolved further up the call
            // stack.
            if (!inArbeit.Add(nr)) throw new PdfFehler("Verweiszyklus");
            PdfObjekt o;
            bool nachsuchen = false;
            try
            {
                if (e.Art == 1)
                {
                    try { o = LeseIndirekt(e.A, nr); }
                    catch (PdfGrenzFehler) { throw; }
                    catch (PdfFehler)
                    {
                        if (gescannt || imAufbau) throw;
                        nachsuchen = true;
                        o = null;
                    }
                }
                else o = AusObjStm((int)e.A, nr);
            }
            finally { inArbeit.Remove(nr); }
            // Runs after the finally block has removed nr from inArbeit, so the retry is not
            // mistaken for a cycle.
            if (nachsuchen)
            {
                Scanne();
                return Hole(nr);
            }
            // Failures never reach this line, so only successfully read objects are cached.
            cache[nr] = o;
            return o!;
        }

        /// <summary>Indirektes Objekt ab Offset; die Objektnummer muss zur Xref passen.</summary>
        private PdfObjekt LeseIndirekt(long offset, int erwartetNr)
        {
            PdfObjekt o = LeseIndirektAb(offset, out int nr, out _);
            // The number at the offset must match the number the cross-reference entry was looked
            // up under; a negative expectation skips the check.
            if (erwartetNr >= 0 && nr != erwartetNr) throw new PdfFehler("Objektnummer passt nicht zur Xref");
            return o!;
        }

        /// <summary>ende zeigt hinter "endobj" bzw. hinter den Stream;
        /// der Suchlauf sucht von dort weiter.</summary>
        private PdfObjekt? LeseIndirektAb(long offset, out int nr, out int ende)
        {
            // The finally block records where the lexer stopped and, outside scanning, charges the
            // touched bytes even when parsing throws.
            if (offset < 0 || offset >= d.Length) throw new PdfFehler("Offset ausserhalb der Datei");
            var lx = new PdfLexer(d, (int)offset, zaehler);
            try { return LeseIndirektMitLexer(lx, out nr, out ende); }
            finally
            {
                letztePos = lx.Pos;
                if (!imSuchlauf) Bezahle((int)offset, lx.Pos);
            }
        }

        /// <summary>
        /// Reads "nr gen obj", then one object; a dictionary followed by "stream" becomes a stream.
        /// A missing "endobj" is tolerated and ende then points just after the object; the
        /// generation is read and discarded here.
        /// </summary>
        private PdfObjekt? LeseIndirektMitLexer(PdfLexer lx, out int nr, out int ende)
        {
            long nrWert = lx.LeseGanzzahl();
            if (nrWert > int.MaxValue) throw new PdfFehler("Objektnummer zu gross");
            nr = (int)nrWert;
            lx.LeseGanzzahl(); // Generation
            lx.UeberspringeLeerraum();
            if (!lx.FolgtSchluesselwort("obj")) throw new PdfFehler("'obj' erwartet");
            lx.Pos += 3;
            PdfObjekt? o = lx.LeseObjekt();
            if (o is PdfDict dict)
            {
                lx.UeberspringeLeerraum();
                if (lx.FolgtSchluesselwort("stream"))
                {
                    o = LeseStream(lx, dict);
                    ende = lx.Pos;
                    return o;
                }
            }
            lx.UeberspringeLeerraum();
            if (lx.FolgtSchluesselwort("endobj")) lx.Pos += 6;
            ende = lx.Pos;
            return o;
        }

        /// <summary>
        /// After the keyword, one end-of-line is skipped: "\r\n", "\n" or a lone "\r". The declared
        /// Length is used only when "endstream" follows it after whitespace; otherwise the end is
        /// searched for.
        /// </summary>
        private PdfObjekt LeseStream(PdfLexer lx, PdfDict dict)
        {
            lx.Pos += 6; // stream
            if (lx.Pos < d.Length && d[lx.Pos] == '\r') lx.Pos++;
            if (lx.Pos < d.Length && d[lx.Pos] == '\n') lx.Pos++;
            int inhaltPos = lx.Pos;
            // Length wird immer erwogen; passt sie nicht zu einem Endstream, wird das gefundene Ende genommen.
            long laenge = LaengeAusDict(dict);

            int inhaltEnde, nach;
            // While scanning, the object holding an indirect Length may not be known yet, so
            // integers found in "n g obj <int> endobj" headers for that number are tried in order
            // and the first one landing on "endstream" wins.
            if (imSuchlauf)
            {
                // Length fehlt oder ist falsch deklariert: Kandidaten aus dem Objektkopf prüfen.
                if (dict.Hole("Length") is PdfRef lr)
                {
                    if (laenge < 0 || inhaltPos + laenge > d.Length || !EndstreamBei((int)(inhaltPos + laenge), out _))
                        if (LaengenKandidaten().TryGetValue(lr.Nr, out var kands))
                            foreach (long k in kands)
                                if (inhaltPos + k <= d.Length && EndstreamBei((int)(inhaltPos + k), out nach)) { laenge = k; break; }
                }
            }

            if (laenge >= 0 && inhaltPos + laenge <= d.Length && EndstreamBei((int)(inhaltPos + laenge), out nach))
            {
                inhaltEnde = (int)(inhaltPos + laenge);
            }
            else
            {
                // Fallback: the first "endstream" after the content, else the first "endobj", else
                // end of file; one trailing end-of-line is removed from the content. Example:
                // content "abc\r\nendstream" at position 0 gives es 5, the "\n" and "\r" are
                // dropped, and the length is 3.
                var es = IndexOf("endstream", inhaltPos);
                if (es < 0) es = IndexOf("endobj", inhaltPos);
                if (es < 0) es = d.Length;
                nach = es;
                // Steps past the keyword only when the found position really holds "endstream",
                // not when the "endobj" or end-of-file fallback was taken.
                if (es + 9 <= d.Length && IndexOf("endstream", es) == es) nach = es + 9;
                inhaltEnde = es;
                if (inhaltEnde > inhaltPos && d[inhaltEnde - 1] == '\n')
                {
                    inhaltEnde--;
                    if (inhaltEnde > inhaltPos && d[inhaltEnde - 1] == '\r') inhaltEnde--;
                }
                else if (inhaltEnde > inhaltPos && d[inhaltEnde - 1] == '\r') inhaltEnde--;
            }
            lx.Pos = nach;
            return new PdfStream(dict, d, inhaltPos, inhaltEnde - inhaltPos);
        }

        /// <summary>
        /// Skips whitespace from pos; on a match nach points past "endstream", otherwise at the
        /// first non-whitespace byte.
        /// </summary>
        private bool EndstreamBei(int pos, out int nach)
        {
            int p = pos;
            while (p < d.Length && PdfLexer.IstLeer(d[p])) p++;
            nach = p;
            var lx = new PdfLexer(d, p, zaehler);
            if (!lx.Folgt("endstream")) return false;
            nach = p + 9;
            return true;
        }

        /// <summary>
        /// Example: a search for "endstream" from 100 that hits 500 stores {100, 500}; a later
        /// start at 300 returns 500 without scanning, while a start at 600 scans again. A miss
        /// stored as {100, -1} answers -1 for every later start.
        /// </summary>
        private int IndexOf(string wort, int von)
        {
            // Eine frühere vollständige Suche nach demselben Wort gilt für jeden späteren Start dieser
            // Objektsuche: einmal ohne Treffer heißt ohne Treffer; einmal mit Treffer ist nur ein späterer
            // Treffer neu zu suchen. Sonst wird jede Probe gegen eine Normalisierung zur Wiederholung der
            // gesamten restlichen Datei.
            if (suchMerker.TryGetValue(wort, out var merk) && von >= merk[0] && (merk[1] < 0 || von <= merk[1]))
                return merk[1];
            byte erstes = (byte)wort[0];
            // The last start position at which the whole word still fits, so d[p + i] stays in
            // range.
            int grenze = d.Length - wort.Length;
            int treffer = -1;
            for (int p = von; p <= grenze; p++)
                if (d[p] == erstes)
                {
                    int i = 1;
                    while (i < wort.Length && d[p + i] == wort[i]) i++;
                    if (i == wort.Length) { treffer = p; break; }
                }
            suchMerker[wort] = new[] { von, treffer };
            return treffer;
        }

        /// <summary>
        /// A direct integer, or an indirect one read through Hole; a missing, fractional or
        /// unreadable value gives -1, and budget errors propagate.
        /// </summary>
        private long LaengeAusDict(PdfDict dict)
        {
            var v = dict.Hole("Length");
            if (v is PdfZahl z) return z.IstGanz ? (long)z.Wert : -1;
            if (v is PdfRef r)
            {
                try { if (Hole(r.Nr) is PdfZahl rz && rz.IstGanz) return (long)rz.Wert; }
                catch (PdfGrenzFehler) { throw; }
                catch (PdfFehler) { }
            }
            return -1;
        }

        // ---- Lesebudget -------------------------------------------------
        /// <summary>Bytes, die die Leser anfassen: ein langes Ergebnis darf nicht am Gebiet vorbeilaufen.</summary>
        private void Bezahle(int von, int bis)
        {
            // Each read costs at least 1 so empty reads also count; for a 1 MiB file the limit is
            // 4 MiB plus GesamtGrenze plus 64 KiB.
            leseKosten += Math.Max(1, bis - von);
            if (leseKosten > 4L * d.Length + GesamtGrenze + (64L << 10)) throw new PdfGrenzFehler("Lesen zu aufwendig");
        }

        // ---- Objekt-Streams ------------------------------------------
        private PdfObjekt AusObjStm(int stmNr, int nr)
        {
            ObjStmDaten m = ObjStmLaden(stmNr);
            if (!m.Offsets.TryGetValue(nr, out int off)) throw new PdfFehler("Objekt nicht im Objekt-Stream");
            // Example: /First 40 and a header offset of 12 give position 52 in the decoded data.
            int abs = m.Erster + off;
            if (abs < 0 || abs >= m.Daten.Length) throw new PdfFehler("Offset im Objekt-Stream");
            var lx = new PdfLexer(m.Daten, abs, zaehler);
            try { return lx.LeseObjekt()!; }
            finally { Bezahle(abs, lx.Pos); }
        }

        /// <summary>
        /// Decodes the stream once and reads up to N pairs of object number and offset from its
        /// start, stopping early at the end of the data. N must lie between 0 and 1000000, and
        /// pairs whose values exceed int are skipped.
        /// </summary>
        private ObjStmDaten ObjStmLaden(int stmNr)
        {
            if (objStm.TryGetValue(stmNr, out var m)) return m;
            if (Hole(stmNr) is not PdfStream s) throw new PdfFehler("Objekt-Stream fehlt");
            long n = Ganzzahl(s.Dict.Hole("N"), -1), erster = Ganzzahl(s.Dict.Hole("First"), -1);
            if (n < 0 || erster < 0 || n > 1000000) throw new PdfFehler("Objekt-Stream ohne N/First");
            m = new ObjStmDaten { Daten = StreamDaten(s), Erster = (int)Math.Min(erster, int.MaxValue) };
            var lx = new PdfLexer(m.Daten, 0, zaehler);
            for (long i = 0; i < n; i++)
            {
                lx.UeberspringeLeerraum();   // ein fremdes Nicht-Leer-Byte ist sonst ein Dauerlauf
                if (lx.Pos >= lx.Laenge) break;
                long onr = lx.LeseGanzzahl(), o = lx.LeseGanzzahl();
                if (onr > int.MaxValue || o > int.MaxValue) continue;
                // For a number listed twice, the first offset is kept.
                if (!m.Offsets.ContainsKey((int)onr)) m.Offsets[(int)onr] = (int)o;
            }
            objStm[stmNr] = m;
            return m;
        }

        /// <summary>
        /// Resolves references and truncates the number to long; anything that is not a number
        /// gives the default.
        /// </summary>
        private long Ganzzahl(PdfObjekt? o, long standard) =>
            Aufloesen(o) is PdfZahl z ? (long)z.Wert : standard;

        // ---- Fakten -------------------------------------------------
        public PdfFakten Fakten(PdfDict filespec, PdfRef eingebettet)
        {
            List<int> nummern = Nummern();
            var f = new PdfFakten
            {
                Version = KopfVersion(),
                KopfOffset = kopfOffset,
                EmbeddedFile = new PdfVerweis(eingebettet.Nr, eingebettet.Gen),
                Startxref = startxref,
                XrefArt = XrefArtBei(startxref),
                XrefNeuAufgebaut = gescannt,
                HoechsteNummer = nummern.Count > 0 ? nummern[nummern.Count - 1] : 0,
                FilespecFelder = PdfSchreiber.Felder(filespec),
            };
            int? fsNr = NummerVon(filespec);
            if (fsNr != null)
            {
                // NummerVon returns only numbers present in xref, so these lookups find an entry.
                f.Filespec = new PdfVerweis(fsNr.Value, xref[fsNr.Value].Gen);
                f.FilespecInObjektStream = xref[fsNr.Value].Art == 2;
            }
            PdfDict aktueller = gescannt || letzterTrailer == null ? trailer : letzterTrailer;
            f.Size = aktueller.Hole("Size") is PdfZahl sz && sz.IstGanz && sz.Wert is >= 0 and <= int.MaxValue ? (int)sz.Wert : 0;
            if (trailer.Hole("Root") is PdfRef rt) f.Root = new PdfVerweis(rt.Nr, rt.Gen);
            if (trailer.Hole("Info") is PdfRef info) f.Info = new PdfVerweis(info.Nr, info.Gen);
            if (trailer.Hole("ID") is PdfArray id && id.Elemente.Count >= 2
                && id.Elemente[0] is PdfString i1 && id.Elemente[1] is PdfString i2)
            {
                f.IdErstes = i1.Bytes;
                f.IdZweites = i2.Bytes;
            }
            f.Signiert = Signiert();
            return f;
        }

        public bool NeuAufgebaut => gescannt;
        public long StartxrefGelesen => startxref;
        public PdfDict? LetzterTrailer => gescannt ? null : letzterTrailer;

        /// <summary>Dicts, deren /EF auf den angegebenen Stream verweist.</summary>
        public List<(int Nr, int Gen, PdfDict Dict)> DictsMitEf(int stromNr)
        {
            var res = new List<(int, int, PdfDict)>();
            // Iterates over a copy, because resolving an object may run Scanne and replace the
            // number list.
            foreach (int nr in Nummern().ToArray())
            {
                Wache.Takt();
                // Every number is probed as generation 0; Aufloesen follows only the number.
                if (Sicher(new PdfRef(nr, 0)) is not PdfDict dict) continue;
                if (Sicher(dict.Hole("EF")) is not PdfDict ef) continue;
                if (!xref.TryGetValue(nr, out var e)) continue;
                foreach (PdfObjekt w in ef.Felder.Values)
                    if (w is PdfRef r && r.Nr == stromNr) { res.Add((nr, e.Art == 2 ? 0 : e.Gen, dict)); break; }
            }
            return res;
        }

        private string KopfVersion()
        {
            // Collects digits and dots after "%PDF-" up to byte 16, so "%PDF-1.7\n" yields "1.7".
            int p = 5;  // "%PDF-"
            while (p < d.Length && p < 16 && (d[p] is >= (byte)'0' and <= (byte)'9' or (byte)'.')) p++;
            return Encoding.ASCII.GetString(d, 5, p - 5);
        }

        /// <summary>Stromart am Startxref-Offset.</summary>
        private XrefArt XrefArtBei(long offset)
        {
            // A missing or out-of-range startxref counts as a table, as does the "xref" keyword;
            // anything else at that offset is taken as a stream.
            if (offset < 0 || offset >= d.Length) return XrefArt.Tabelle;
            var lx = new PdfLexer(d, (int)offset, zaehler);
            lx.UeberspringeLeerraum();
            return lx.FolgtSchluesselwort("xref") ? XrefArt.Tabelle : XrefArt.Stream;
        }

        /// <summary>Objektnummer eines Dicts aus dem Bestand.</summary>
        private int? NummerVon(PdfObjekt o)
        {
            // Matches by reference identity, so only the exact object instance stored in the cache
            // is found.
            foreach (KeyValuePair<int, PdfObjekt> kv in cache)
                if (ReferenceEquals(kv.Value, o) && xref.TryGetValue(kv.Key, out Eintrag eintrag) && eintrag.Art != 0)
                    return kv.Key;
            return null;
        }

        /// <summary>Signatur? /Perms oder ein Sig-Feld des AcroForm, bis zur
        /// Tiefe und zur Knotengrenze.</summary>
        private bool Signiert()
        {
            // A non-empty /Perms dictionary counts as signed; otherwise the AcroForm field tree is
            // walked depth-first, with FT inherited from parents, and a Sig field whose V
            // dictionary has ByteRange counts as signed.
            if (Sicher(trailer.Hole("Root")) is not PdfDict wurzel) return false;
            if (Sicher(wurzel.Hole("Perms")) is PdfDict perms && perms.Felder.Count > 0) return true;
            if (Sicher(wurzel.Hole("AcroForm")) is not PdfDict af
                || Sicher(af.Hole("Fields")) is not PdfArray felder) return false;

            var zu = new Stack<(PdfObjekt, string?, int)>();
            // Pushed in reverse so fields are popped in array order.
            for (int i = felder.Elemente.Count - 1; i >= 0; i--) zu.Push((felder.Elemente[i], null, 0));
            var gesehen = new HashSet<PdfDict>();
            int budget = MaxFelder;
            while (zu.Count > 0 && budget-- > 0)
            {
                (PdfObjekt ko, string? vererbt, int ktiefe) = zu.Pop();
                // Dictionaries already visited are skipped, so shared or cyclic Kids do not repeat
                // work.
                if (Sicher(ko) is not PdfDict k || !gesehen.Add(k)) continue;
                string? ft = (Sicher(k.Hole("FT")) as PdfName)?.Name ?? vererbt;
                if (ft == "Sig" && Sicher(k.Hole("V")) is PdfDict v && v.Hole("ByteRange") != null) return true;
                // Fields at depth 32 are still checked, but their Kids are not expanded.
                if (ktiefe >= 32) continue;
                if (Sicher(k.Hole("Kids")) is PdfArray kids)
                    foreach (PdfObjekt ki in kids.Elemente) zu.Push((ki, ft, ktiefe + 1));
            }
            return false;
        }

        /// <summary>Auflösen, bei einem Lesefehler PdfNull; Grenzfehler laufen durch.</summary>
        private PdfObjekt Sicher(PdfObjekt o)
        {
            try { return Aufloesen(o); }
            catch (PdfGrenzFehler) { throw; }
            catch (PdfFehler) { return PdfNull.Instanz; }
        }

        // ---- Streams ------------------------------------------------
        internal static long ArbeitGrenze = StandardArbeitGrenze;
        /// <summary>
        /// Work reported by Flate.Entpacke, summed over all streams of this file.
        /// </summary>
        private long entpackArbeit;
        /// <summary>
        /// Decoded bytes summed over all streams of this file, checked against GesamtGrenze.
        /// </summary>
        private long entpacktGesamt;

        /// <summary>
        /// The result is cached in s.Entpackt; with no filters the raw bytes are returned. Filters
        /// apply in order, each only FlateDecode or Fl, with the DecodeParms (or DP) entry at the
        /// same index driving an optional predictor.
        /// </summary>
        public byte[] StreamDaten(PdfStream s)
        {
            if (s.Entpackt != null) return s.Entpackt;
            List<string> filter = FilterNamen(s.Dict.Hole("Filter"));
            List<PdfDict> parameter = FilterParameter(s.Dict.Hole("DecodeParms") ?? s.Dict.Hole("DP"));
            byte[] daten = s.Roh();
            for (int i = 0; i < filter.Count; i++)
            {
                if (filter[i] != "FlateDecode" && filter[i] != "Fl") throw new PdfFehler("Filter " + filter[i] + " nicht unterstuetzt");
                byte[] entpackt = Flate.Entpacke(daten, StreamGrenze, ref entpackArbeit);
                if (entpackArbeit > ArbeitGrenze) throw new PdfArbeitFehler();
                // A null result from Entpacke caches and returns empty data.
                if (entpackt == null)
                {
                    s.Entpackt = new byte[0];
                    return s.Entpackt;
                }
                // An empty step stops the chain; later filters and the predictor are skipped.
                if (entpackt.Length == 0) { daten = entpackt; break; }
                entpacktGesamt += entpackt.Length;
                // PdfLaengenFehler thrown while the chain is read is rethrown by Lade, so the file
                // is rejected instead of rescanned.
                if (entpacktGesamt > GesamtGrenze) throw new PdfLaengenFehler("Entpackte Daten über dem Budget");
                // The parameter list may be shorter than the filter list or hold nulls for
                // non-dictionary entries; either means no predictor.
                PdfDict parm = i < parameter.Count ? parameter[i] : null;
                if (parm != null)
                    entpackt = Flate.Praediktor(entpackt,
                        (int)Ganzzahl(parm.Hole("Predictor"), 1),
                        (int)Ganzzahl(parm.Hole("Columns"), 1),
                        (int)Ganzzahl(parm.Hole("Colors"), 1),
                        (int)Ganzzahl(parm.Hole("BitsPerComponent"), 8));
                daten = entpackt;
            }
            s.Entpackt = daten;
            return daten;
        }

        /// <summary>
        /// Accepts a single name or an array; array elements that do not resolve to names are
        /// dropped.
        /// </summary>
        private List<string> FilterNamen(PdfObjekt o)
        {
            var namen = new List<string>();
            o = Aufloesen(o);
            if (o is PdfName n) namen.Add(n.Name);
            if (o is PdfArray a)
                foreach (PdfObjekt e in a.Elemente)
                    if (Aufloesen(e) is PdfName en) namen.Add(en.Name);
            return namen;
        }

        /// <summary>
        /// Array positions are kept: a non-dictionary element becomes null so index i still matches
        /// filter i.
        /// </summary>
        private List<PdfDict> FilterParameter(PdfObjekt o)
        {
            var parameter = new List<PdfDict>();
            o = Aufloesen(o);
            if (o is PdfDict dict) parameter.Add(dict);
            if (o is PdfArray a)
                foreach (PdfObjekt e in a.Elemente)
                    parameter.Add(Aufloesen(e) as PdfDict);
            return parameter;
        }

        /// <summary>Streams entpacken und lesen; Fehler werden verschluckt (Datenpfad toleriert).</summary>
        public void DekodiereAlle() => Durchlaufe(entpacken: true);
        /// <summary>
        /// Resolves only filter names and parameters without decoding, so indirect references are
        /// still read.
        /// </summary>
        public void LiesAlle() => Durchlaufe(entpacken: false);

        /// <summary>
        /// Read errors of single objects are swallowed, but budget errors abort the pass; a Scanne
        /// triggered meanwhile does not disturb the loop because it replaces the number list
        /// instead of changing it.
        /// </summary>
        private void Durchlaufe(bool entpacken)
        {
            foreach (int nr in Nummern())
            {
                Wache.Takt();
                try
                {
                    if (Hole(nr) is not PdfStream s) continue;       // auch im Objektstrom
                    if (entpacken) StreamDaten(s);
                    else { FilterNamen(s.Dict.Hole("Filter")); FilterParameter(s.Dict.Hole("DecodeParms") ?? s.Dict.Hole("DP")); }
                }
                catch (PdfGrenzFehler) { throw; }
                catch (PdfFehler) { }
            }
        }

        /// <summary>
        /// The chain passes false and reads the newest section first, so newer keys win; Scanne
        /// passes true with trailers in file order, so the last one in the file wins.
        /// </summary>
        private void MischeTrailer(PdfDict t, bool ueberschreiben)
        {
            trailer ??= new PdfDict();
            foreach (var kv in t.Felder)
                if (ueberschreiben || !trailer.Felder.ContainsKey(kv.Key)) trailer.Felder[kv.Key] = kv.Value;
        }

        /// <summary>
        /// Negative numbers are ignored. Numbers new to the table and marked free are collected in
        /// freiInTabelle while a table is read. Example: the newest table marks 5 free, so 5 enters
        /// that set; its XRefStm then lists 5 as type 1, 5 is in ueberschreibbar, the entry is
        /// replaced and 5 removed, so a second listing is ignored.
        /// </summary>
        private void Trage(int nr, int art, long a, long gen = 0)
        {
            if (nr < 0) return;
            if (xref.ContainsKey(nr))
            {
                // "f" überschreibt nie: jüngster Abschnitt zuerst, ein älterer Belegungseintrag ist die Lage selbst.
                if (art == 0 || ueberschreibbar == null || !ueberschreibbar.Remove(nr)) return;
            }
            else if (art == 0) freiInTabelle?.Add(nr);
            // A generation outside 0..65535 is stored as 0.
            xref[nr] = new Eintrag { Art = art, A = a, Gen = gen is >= 0 and <= 65535 ? (int)gen : 0 };
        }

        // "startxref" wird wörtlich in den letzten 4096 Bytes gesucht.
        private long StartxrefWert()
        {
            // Scans backwards, so the last occurrence in the final 4096 bytes is the one whose
            // number is read.
            for (int p = d.Length - "startxref".Length; p >= 0 && p >= d.Length - 4096; p--)
            {
                int i = 0;
                while (i < "startxref".Length && d[p + i] == "startxref"[i]) i++;
                if (i == "startxref".Length) { var lx = new PdfLexer(d, p + "startxref".Length, zaehler); return lx.LeseGanzzahl(); }
            }
            throw new PdfFehler("startxref fehlt");
        }

        // ---- Xref -------------------------------------------------------
        private void LeseXrefKette()
        {
            // Offsets form a queue starting at startxref, with each section adding its XRefStm and
            // then its Prev; offsets already seen are skipped, so loops end. imAufbau keeps Hole
            // from starting Scanne meanwhile.
            imAufbau = true;
            try
            {
            startxref = StartxrefWert();
            var offsets = new List<long>(); offsets.Add(startxref);
            var gesehen = new HashSet<long>();
            var hybrid = new Dictionary<long, HashSet<int>>();   // XRefStm-Ziel -> freie Nummern der Tabelle
            for (int i = 0; i < offsets.Count; i++)
            {
                // More than 5000 queued offsets aborts the chain.
                if (offsets.Count > 5000) throw new PdfFehler("Xref-Kette zu lang");
                long o = offsets[i];
                if (!gesehen.Add(o)) continue;
                if (o < 0 || o >= d.Length) throw new PdfFehler("Xref-Offset ausserhalb der Datei");
                var lx = new PdfLexer(d, (int)o, zaehler);
                lx.UeberspringeLeerraum();
                PdfDict t;
                HashSet<int>? belegt = null;
                if (lx.FolgtSchluesselwort("xref"))
                {
                    lx.Pos += 4;
                    // Both names refer to one set, which Trage fills with numbers this table first
                    // marks free.
                    freiInTabelle = belegt = new HashSet<int>();
                    try { t = LeseTabelle(lx); } finally { freiInTabelle = null; }
                }
                else
                {
                    hybrid.TryGetValue(o, out ueberschreibbar);   // dieser bezieht nur, was die Tabelle dahinter frei ließ
                    try { t = LeseXrefStrom(o); } finally { ueberschreibbar = null; }
                }
                // Index 0 is the section at startxref, the newest.
                if (i == 0) letzterTrailer = t;
                MischeTrailer(t, ueberschreiben: false);
                if (t.Hole("XRefStm") is PdfZahl xs && xs.IstGanz)
                {
                    offsets.Add((long)xs.Wert);
                    // Registered only if the table left numbers free, and only for the first table
                    // that names this stream.
                    if (belegt != null && belegt.Count > 0 && !hybrid.ContainsKey((long)xs.Wert)) hybrid[(long)xs.Wert] = belegt;
                }
                if (t.Hole("Prev") is PdfZahl p && p.IstGanz) offsets.Add((long)p.Wert);
            }
            }
            finally { imAufbau = false; }
        }

        /// <summary>
        /// Reads subsections of "start count" followed by count entries "offset gen n|f" until
        /// "trailer", then returns the trailer dictionary.
        /// </summary>
        private PdfDict LeseTabelle(PdfLexer lx)
        {
            while (true)
            {
                lx.UeberspringeLeerraum();
                if (lx.FolgtSchluesselwort("trailer"))
                {
                    lx.Pos += 7;
                    if (lx.LeseObjekt() is not PdfDict t) throw new PdfFehler("Trailer ist kein Dictionary");
                    return t;
                }
                long start = lx.LeseGanzzahl(), anzahl = lx.LeseGanzzahl();
                // Each entry needs at least 6 bytes, so a count of 1000 requires 6000 remaining
                // bytes.
                if ((anzahl * 6) > d.Length - lx.Pos || start + anzahl > int.MaxValue) throw new PdfFehler("Xref-Abschnitt zu gross");
                for (long i = 0; i < anzahl; i++)
                {
                    long off = lx.LeseGanzzahl();
                    long gen = lx.LeseGanzzahl();
                    lx.UeberspringeLeerraum();   // vor dem Eintragsbyte: "\nn" liest sonst als freier Eintrag
                    if (lx.Pos >= lx.Laenge) throw new PdfFehler("Xref-Eintrag abgeschnitten");
                    byte typ = d[lx.Pos++];
                    if (typ != (byte)'n' && typ != (byte)'f') throw new PdfFehler("Xref-Eintrag: n oder f erwartet");
                    int nr = (int)(start + i);
                    // An "n" entry with offset 0 or less is stored as free.
                    Trage(nr, typ == (byte)'n' && off > 0 ? 1 : 0, off, gen);
                }
            }
        }

        /// <summary>
        /// /W gives three field widths of 0 to 8 bytes; /Index holds start and count pairs, or
        /// defaults to 0 and /Size, and a trailing odd element is ignored. Example with W [1 2 1]:
        /// bytes 01 00 1A 00 give type 1, offset 26, generation 0.
        /// </summary>
        private PdfDict LeseXrefStrom(long off)
        {
            PdfStream? s = LeseIndirektAb(off, out _, out _) as PdfStream;
            if (s == null) throw new PdfFehler("Xref-Stream erwartet");
            if (s.Dict.Hole("W") is not PdfArray wv || wv.Elemente.Count < 3) throw new PdfFehler("Xref-Stream ohne /W");
            var w = new int[3];
            for (int i = 0; i < 3; i++)
                if (wv.Elemente[i] is not PdfZahl wz || wz.Wert < 0 || wz.Wert > 8) throw new PdfFehler("Xref-Stream: ungueltige /W");
                else w[i] = (int)wz.Wert;
            int breit = w[0] + w[1] + w[2];
            if (breit == 0) throw new PdfFehler("Xref-Stream: leere /W");
            var index = new List<long>();
            if (s.Dict.Hole("Index") is PdfArray iv)
                foreach (PdfObjekt e in iv.Elemente)
                    { if (e is not PdfZahl ez) throw new PdfFehler("Xref-Stream: ungueltiger /Index"); index.Add((long)ez.Wert); }
            else { index.Add(0); index.Add(Ganzzahl(s.Dict.Hole("Size"), 0)); }
            // Decoding this stream goes through StreamDaten, so the decode budgets apply here as
            // well.
            byte[] roh = StreamDaten(s);
            int p = 0;
            for (int k = 0; k + 1 < index.Count; k += 2)
            {
                long start = index[k], anzahl = index[k + 1];
                for (long i = 0; i < anzahl; i++)
                {
                    // Truncated data ends this subsection; later subsections stop the same way.
                    if (p + breit > roh.Length) break;
                    // A type width of 0 means every entry is type 1.
                    long typ = w[0] == 0 ? 1 : Wert(roh, p, w[0]);
                    long a = Wert(roh, p + w[0], w[1]);
                    long gen = Wert(roh, p + w[0] + w[1], w[2]);
                    p += breit;
                    long nr = start + i;
                    if (nr > int.MaxValue) continue;
                    if (typ == 1) Trage((int)nr, 1, a, gen);
                    else if (typ == 2) Trage((int)nr, 2, a);
                    else Trage((int)nr, 0, 0);
                }
            }
            return s.Dict;
        }

        /// <summary>
        /// Big-endian unsigned value of breite bytes; width 0 gives 0.
        /// </summary>
        private static long Wert(byte[] daten, int pos, int breite)
        {
            long v = 0;
            for (int i = 0; i < breite; i++) v = (v << 8) | daten[pos + i];
            return v;
        }

        private static bool IstZiffer(byte b) => b is >= (byte)'0' and <= (byte)'9';

        // ---- Xref-Block auch hinter einem verschlungenen Anfang -------
        private void Scanne()
        {
            gescannt = true;
            imSuchlauf = true;
            xref = new Dictionary<int, Eintrag>();
            cache.Clear();
            objStm.Clear();
            nummernCache = null;
            suchKosten = 0;
            suchFehlschlaege = 0;
            var trailers = new List<PdfDict>();   // alle, in Dateireihenfolge: der jüngste gewinnt
            var objStmNrs = new List<int>();
            int i = 0;
            while (i < d.Length)
            {
                Wache.Takt();
                byte b = d[i];
                if (b == (byte)'t')
                {
                    var lx = new PdfLexer(d, i, zaehler);
                    if (lx.FolgtSchluesselwort("trailer"))
                    {
                        lx.Pos += 7;
                        try
                        {
                            if (lx.LeseObjekt() is PdfDict td) trailers.Add(td);
                            Verbuche(i, lx.Pos);
                            // Advances at least past the keyword, even when the dictionary was
                            // empty or short.
                            i = Math.Max(lx.Pos, i + 7);
                        }
                        catch (PdfGrenzFehler) { throw; }
                        catch (PdfFehler) { Verbuche(i, lx.Pos, fehlgeschlagen: true); i += 7; }
                        continue;
                    }
                }
                // The digit must follow whitespace, a delimiter or the file start, so "112 0 obj"
                // is not also read as object 12 from its second byte.
                if (IstZiffer(b) && (i == 0 || PdfLexer.IstLeer(d[i - 1]) || PdfLexer.IstTrenner(d[i - 1])))
                {
                    if (HatObjektKopf(i))
                    {
                        PdfObjekt? o;
                        int nr, objEnde;
                        try
                        {
                            o = LeseIndirektAb(i, out nr, out objEnde);
                            Verbuche(i, letztePos);
                        }
                        catch (PdfGrenzFehler) { throw; }
                        catch (PdfFehler)
                        {
                            o = null;
                            nr = 0;
                            objEnde = i;
                            Verbuche(i, letztePos, fehlgeschlagen: true);
                        }
                        if (o != null)
                        {
                            // The generation is taken from the header text, because LeseIndirektAb
                            // discards it.
                            xref[nr] = new Eintrag { Art = 1, A = i, Gen = KopfGeneration(i) };
                            cache[nr] = o;
                            if (o is PdfStream s)
                            {
                                // Cross-reference stream dictionaries take part in trailer merging
                                // like ordinary trailers.
                                if (s.Dict.Hole("Type") is PdfName tn && tn.Name == "XRef") trailers.Add(s.Dict);
                                else if (s.Dict.Hole("Type") is PdfName tn2 && tn2.Name == "ObjStm") objStmNrs.Add(nr);
                            }
                            // Continues after the object's end, so bytes inside a parsed object or
                            // stream are not scanned again.
                            i = Math.Max(objEnde, i + 1);
                            continue;
                        }
                    }
                }
                i++;
            }
            imSuchlauf = false;

            foreach (var td in trailers) MischeTrailer(td, ueberschreiben: true);
            // Objektstrom-Inhalt: nur Nummern, die der Suchlauf nicht schon direkt gefunden hat.
            foreach (int oss in objStmNrs)
            {
                // An object stream that cannot be decoded is skipped; the others are still used.
                ObjStmDaten m; try { m = ObjStmLaden(oss); } catch (PdfGrenzFehler) { throw; } catch (PdfFehler) { continue; }
                foreach (var kv in m.Offsets)
                    if (!xref.ContainsKey(kv.Key)) xref[kv.Key] = new Eintrag { Art = 2, A = oss };
            }
            trailer ??= new PdfDict();
            // Fehlt Root oder ist sie unlesbar, wird irgendein Katalog gesucht.
            if (!trailer.Felder.ContainsKey("Root") || !WurzelLesbar())
                foreach (int nr in Nummern())
                {
                    // Candidates are tried in ascending number order and are assumed to have
                    // generation 0.
                    try { if (Hole(nr) is PdfDict ok && ok.Hole("Type") is PdfName tn && tn.Name == "Catalog") { trailer.Felder["Root"] = new PdfRef(nr, 0); break; } }
                    catch (PdfGrenzFehler) { throw; }
                    catch (PdfFehler) { continue; }
                }
            // A null trailer makes Lade reject the file.
            if (!trailer.Felder.ContainsKey("Root")) trailer = null;
        }

        private void Verbuche(int von, int bis, bool fehlgeschlagen = false)
        {
            // Limit is four times the file size plus 64 KiB of touched bytes, or more than 20000
            // failed parses.
            suchKosten += Math.Max(1, bis - von);
            if (fehlgeschlagen) suchFehlschlaege++;
            if (suchKosten > 4L * d.Length + (64L << 10) || suchFehlschlaege > 20000)
                throw new PdfGrenzFehler("Suchlauf zu aufwendig");
        }

        /// <summary>
        /// Accepts 1 to 10 digits up to int.MaxValue, whitespace, a 1 to 5 digit generation,
        /// whitespace, then "obj". Example: "12 0 obj" at i gives nr 12 and nachObj i + 8.
        /// </summary>
        private bool LeseKopf(int i, out int nr, out int nachObj)
        {
            nr = 0; nachObj = 0;
            int p = i, ziffern = 0;
            long wert = 0;
            while (p < d.Length && IstZiffer(d[p]) && ziffern < 11) { wert = wert * 10 + (d[p] - (byte)'0'); p++; ziffern++; }
            if (ziffern == 0 || ziffern >= 11 || wert > int.MaxValue || p >= d.Length || !PdfLexer.IstLeer(d[p])) return false;
            while (p < d.Length && PdfLexer.IstLeer(d[p])) p++;
            int gz = 0;
            while (p < d.Length && IstZiffer(d[p]) && gz < 6) { p++; gz++; }
            if (gz == 0 || gz >= 6 || p >= d.Length || !PdfLexer.IstLeer(d[p])) return false;
            while (p < d.Length && PdfLexer.IstLeer(d[p])) p++;
            if (p + 3 > d.Length || d[p] != (byte)'o' || d[p + 1] != (byte)'b' || d[p + 2] != (byte)'j') return false;
            nr = (int)wert;
            nachObj = p + 3;   // hinter "obj"
            return true;
        }

        /// <summary>
        /// Art 0 free, 1 at file offset A, 2 inside the object stream numbered A.
        /// </summary>
        private struct Eintrag { public int Art; public long A; public int Gen; }

        /// <summary>Generationsnummer aus einem Objektkopf an Position i.</summary>
        private int KopfGeneration(int i)
        {
            int p = i;
            while (p < d.Length && IstZiffer(d[p])) p++;                 // die Objektnummer
            while (p < d.Length && PdfLexer.IstLeer(d[p])) p++;          // der Abstand zur Generation
            int gen = 0;
            for (int g = 0; p < d.Length && IstZiffer(d[p]) && g < 5; p++, g++) gen = gen * 10 + (d[p] - '0');
            return gen;
        }

        // ---- tolerante Provesuche ----------------------------------
        private bool HatObjektKopf(int i) => LeseKopf(i, out _, out _);

        /// <summary>Längenkandidaten je Objekt aus den Köpfen aller Nummern.</summary>
        private Dictionary<int, List<long>> LaengenKandidaten()
        {
            // One full pass over the file records, for each "nr gen obj <int> endobj", the integer
            // under nr, keeping at most 16 per number; the result is kept for the life of the
            // instance.
            if (laengenKandidaten != null) return laengenKandidaten;
            var kand = new Dictionary<int, List<long>>();
            for (int r = 0; r < d.Length; r++)
            {
                if (!IstZiffer(d[r])) continue;
                if (r > 0 && !PdfLexer.IstLeer(d[r - 1]) && !PdfLexer.IstTrenner(d[r - 1])) continue;
                if (!LeseKopf(r, out int onr, out int q)) continue;   // der geteilte Kopfleser
                while (q < d.Length && PdfLexer.IstLeer(d[q])) q++;
                long zaehl = 0; int ziffern = 0;
                while (q < d.Length && IstZiffer(d[q]) && ziffern < 12) { zaehl = zaehl * 10 + (d[q] - '0'); q++; ziffern++; }
                if (ziffern == 0) continue;
                while (q < d.Length && PdfLexer.IstLeer(d[q])) q++;
                var lx = new PdfLexer(d, q, zaehler);
                if (!lx.Folgt("endobj")) continue;
                if (!kand.TryGetValue(onr, out var liste)) kand[onr] = liste = new List<long>();
                if (liste.Count < 16) liste.Add(zaehl);
            }
            laengenKandidaten = kand;
            return kand;
        }

        /// <summary>
        /// Decoded object-stream data, /First as Erster, and each object's offset relative to
        /// Erster.
        /// </summary>
        private sealed class ObjStmDaten
        {
            public byte[] Daten = Array.Empty<byte>();
            public int Erster;
            public readonly Dictionary<int, int> Offsets = new Dictionary<int, int>();
        }
    }
}
