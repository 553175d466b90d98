/*
 * Unpacks a rules ZIP into a folder under wurzel\regeln named after the first 16 hex digits of the
 * ZIP's SHA-256. It checks every file against the hash list HERKUNFT.md inside the ZIP.
 * Bereitstellen takes a lock file first and reads the list through Erwartet. It then reuses an
 * existing folder that Abweichung finds unchanged, or else unpacks into a private work folder via
 * Entpacken and Sicher and renames it into place. The lock stream in _sperre stays open until
 * Dispose. While any instance holds it, StandLoeschen in other instances fails, so Aufraeumen only
 * removes states that nobody has locked.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>Prüfregeln aus dem eingebetteten ZIP als Ordner unter <c>regeln</c>.</summary>
    internal sealed class Regelablage : System.IDisposable
    {
        /// <summary>Stellen des kurzen Stand-Namens, SHA-256 beschnitten.</summary>
        public const int Kurzwertlaenge = 16;
        /// <summary>Nachsetzung der Sperrdatei für den Ordner mit dem Stand.</summary>
        public const string Sperrendung = ".sperre";
        /// <summary>Vorsatz des eigenen Arbeitsordners beim Entpacken.</summary>
        public const string Arbeitsvorsatz = ".neu-";
        /// <summary>Höchstlänge der Hashliste.</summary>
        public const int MaxListe = 1024 * 1024;

        /// <summary>Höchstlänge einer einzelnen Datei im ZIP.</summary>
        public long MaxDatei { get; set; } = 64L * 1024 * 1024;
        /// <summary>Höchstsumme der unkomprimierten Dateien im ZIP.</summary>
        public long MaxGesamt { get; set; } = 256L * 1024 * 1024;
        /// <summary>Älteste Arbeitsordner, die das Aufräumen noch nicht löscht.</summary>
        public static readonly System.TimeSpan ArbeitsordnerAlter = System.TimeSpan.FromMinutes(30);

        /// <summary>
        /// Opened with read, write and delete sharing, so several instances can lock the same state
        /// at once. Only an exclusive open, as in StandLoeschen, is refused while this handle
        /// exists.
        /// </summary>
        private FileStream _sperre;

        public Regelablage(string wurzel)
        {
            Ordner = Path.Combine(wurzel, "regeln");
        }

        /// <summary>Ordner <c>…\regeln\</c>.</summary>
        public string Ordner { get; }

        /// <summary>Name des zuletzt bereitgestellten Standes.</summary>
        public string Stand { get; private set; }

        /// <summary>Der bereitgestellte Ordner.</summary>
        public string Zielordner => Stand == null ? null : Path.Combine(Ordner, Stand);

        /// <summary>Kurzwert aus den Bytes des ZIP.</summary>
        public static string Kurzwert(byte[] zip)
        {
            // Sha256 returns 64 lowercase hex characters, of which the first 16 are kept.
            return Regelmanifest.Sha256(zip).Substring(0, Kurzwertlaenge);
        }

        /// <summary>Entpackt das ZIP falls nötig und gibt den Ordner zurück.</summary>
        public string Bereitstellen(byte[] zip)
        {
            var kurz = Kurzwert(zip);
            // The lock file lives directly in Ordner, so the folder must exist before Sperren.
            Directory.CreateDirectory(Ordner);
            // The lock is taken before the folder is checked or filled, so another instance's
            // cleanup cannot delete it between the check and its use.
            Sperren(kurz);
            var ziel = Path.Combine(Ordner, kurz);
            using (var archiv = new ZipArchive(new MemoryStream(zip, false), ZipArchiveMode.Read))
            {
                var erwartet = Erwartet(archiv);
                // An existing folder is trusted only after every file in it has been rehashed
                // against the list.
                if (Directory.Exists(ziel))
                {
                    var grund = Abweichung(ziel, erwartet);
                    if (grund == null)
                    {
                        Stand = kurz;
                        return ziel;
                    }
                    Protokoll.Info("Entpackte Prüfregeln weichen ab (" + grund + "), werden neu entpackt");
                    // Our own handle must be closed first, because StandLoeschen opens the lock
                    // file exclusively and would otherwise fail on it.
                    _sperre?.Dispose();
                    _sperre = null;
                    // Die Sperre der fremden Instanz hält den Ordner fest: ein anderer Satz bekommt einen
                    // eigenen Namen, statt den fremden Ordner zu löschen.
                    if (!StandLoeschen(kurz))
                    {
                        // If a foreign lock keeps the old folder alive, the new state gets a
                        // random suffix instead, e.g. the short value followed by a dash and 8
                        // GUID digits.
                        kurz = kurz + "-" + System.Guid.NewGuid().ToString("N").Substring(0, 8);
                    }
                    Sperren(kurz);
                    ziel = Path.Combine(Ordner, kurz);
                }

                // The random suffix keeps parallel instances apart. The prefix marks the folder so
                // Aufraeumen treats it as a work folder rather than a state.
                var arbeit = Path.Combine(Ordner,
                    Arbeitsvorsatz + kurz + "-" + System.Guid.NewGuid().ToString("N").Substring(0, 8));
                try
                {
                    Entpacken(archiv, arbeit, erwartet);
                    try
                    {
                        // The complete folder appears under its final name in one rename, so a
                        // concurrent reader never sees a partly filled ziel.
                        Directory.Move(arbeit, ziel);
                    }
                    catch (IOException) when (Directory.Exists(ziel))
                    {
                        // Eine andere Instanz hat den Ordner gerade angelegt und prüft den gleichen Satz.
                        var grund = Abweichung(ziel, erwartet);
                        // Losing the race is accepted only if the winner's folder matches the same
                        // list.
                        if (grund != null)
                        {
                            throw new RegelpaketFehler("Ordner der anderen Instanz weicht ab: " + grund);
                        }
                    }
                }
                finally
                {
                    // After a successful move the work folder no longer exists. It remains only
                    // after a failure or a lost race, and is removed here.
                    if (Directory.Exists(arbeit))
                    {
                        LoeschenVersuchen(arbeit);
                    }
                }
                Protokoll.Info("Prüfregeln entpackt, Stand " + kurz);
                // Stand is set only on success. Aufraeumen uses it to skip the folder in use.
                Stand = kurz;
                return ziel;
            }
        }

        /// <summary>Hashliste im ZIP lesen, ergänzt um den Hash der Liste selbst.</summary>
        private static Dictionary<string, string> Erwartet(ZipArchive archiv)
        {
            ZipArchiveEntry eintrag = null;
            // The loop does not stop at the first match, so with several matching entries the last
            // one wins. The comparison ignores case and leading ./ segments.
            foreach (var e in archiv.Entries)
            {
                if (string.Equals(Regelmanifest.Normalisieren(e.FullName),
                    Regelmanifest.Dateiname, System.StringComparison.OrdinalIgnoreCase))
                {
                    eintrag = e;
                }
            }
            if (eintrag == null)
            {
                throw new RegelpaketFehler("Hashliste fehlt im ZIP");
            }
            // The declared length is checked first. The read loop checks again because the actual
            // stream may be longer than declared.
            if (eintrag.Length > MaxListe)
            {
                throw new RegelpaketFehler("Hashliste zu groß");
            }
            byte[] bytes;
            using (var s = eintrag.Open())
            using (var m = new MemoryStream())
            {
                var puffer = new byte[16 * 1024];
                int n;
                while ((n = s.Read(puffer, 0, puffer.Length)) > 0)
                {
                    if (m.Length + n > MaxListe)
                    {
                        // Throwing before Write keeps the buffer at or below MaxListe bytes.
                        throw new RegelpaketFehler("Hashliste zu groß");
                    }
                    m.Write(puffer, 0, n);
                }
                bytes = m.ToArray();
            }
            Dictionary<string, string> erwartet;
            try
            {
                // The decoder is built to throw on invalid UTF-8, and that
                // DecoderFallbackException is mapped to RegelpaketFehler below.
                erwartet = Regelmanifest.Lesen(new UTF8Encoding(false, true).GetString(bytes));
            }
            catch (System.Exception ex) when (ex is InvalidDataException || ex is DecoderFallbackException)
            {
                throw new RegelpaketFehler("Hashliste unlesbar: " + ex.Message);
            }
            // The list does not hash itself, so its own hash is added here. This lets Entpacken
            // accept the entry and lets Abweichung count it. An entry for HERKUNFT.md inside the
            // list is overwritten by this value.
            erwartet[Regelmanifest.Dateiname] = Regelmanifest.Sha256(bytes);
            return erwartet;
        }

        /// <summary>Entpackt nach Pfadprüfung, Hashprüfung und mit Größenobergrenzen.</summary>
        internal void Entpacken(ZipArchive archiv, string ziel, Dictionary<string, string> erwartet)
        {
            // Exactly one trailing separator lets Sicher's prefix test reject sibling folders
            // whose names merely start the same way.
            var basis = Path.GetFullPath(ziel).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(basis);
            var gesehen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            long gesamt = 0;
            var puffer = new byte[64 * 1024];
            foreach (var eintrag in archiv.Entries)
            {
                var name = Regelmanifest.Normalisieren(eintrag.FullName);
                var pfad = Sicher(basis, name);
                // Directory entries are created but neither hashed nor counted, so empty folders
                // are not part of the comparison.
                if (name.EndsWith("/", System.StringComparison.Ordinal))
                {
                    Directory.CreateDirectory(pfad);
                    continue;
                }
                string sollHash;
                if (!erwartet.TryGetValue(name, out sollHash))
                {
                    throw new RegelpaketFehler("Datei nicht in der Hashliste: " + name);
                }
                // The set ignores case, so two names that differ only in case count as the same
                // file, matching the dictionary from Lesen.
                if (!gesehen.Add(name))
                {
                    throw new RegelpaketFehler("Datei doppelt im ZIP: " + name);
                }
                // This rejects by declared size before anything is written. The loop below also
                // counts real bytes, since the declared size need not match the data.
                if (eintrag.Length > MaxDatei)
                {
                    throw new RegelpaketFehler("Datei zu groß: " + name);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(pfad));
                long datei = 0;
                using (var sha = SHA256.Create())
                using (var ein = eintrag.Open())
                using (var aus = new FileStream(pfad, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    int n;
                    while ((n = ein.Read(puffer, 0, puffer.Length)) > 0)
                    {
                        datei += n;
                        gesamt += n;
                        // gesamt accumulates across all files. For example, with the defaults,
                        // five files of 60 MiB pass the per-file limit but fail on the fifth at
                        // 300 MiB total.
                        if (datei > MaxDatei || gesamt > MaxGesamt)
                        {
                            throw new RegelpaketFehler("Regeln zu groß beim Entpacken: " + name);
                        }
                        sha.TransformBlock(puffer, 0, n, null, 0);
                        aus.Write(puffer, 0, n);
                    }
                    // An empty final block completes the hash after the streamed blocks.
                    sha.TransformFinalBlock(puffer, 0, 0);
                    if (!string.Equals(Regelmanifest.Hex(sha.Hash), sollHash,
                        System.StringComparison.OrdinalIgnoreCase))
                    {
                        // A file that fails here is already written. Bereitstellen's finally
                        // removes the whole work folder.
                        throw new RegelpaketFehler("Hash passt nicht: " + name);
                    }
                }
            }
            // Every listed name, including HERKUNFT.md, must have been unpacked.
            foreach (var name in erwartet.Keys)
            {
                if (!gesehen.Contains(name))
                {
                    throw new RegelpaketFehler("Datei fehlt im ZIP: " + name);
                }
            }
        }

        /// <summary>Vollständiger Pfad, der unter der Grenze bleibt.</summary>
        internal static string Sicher(string basis, string name)
        {
            // Rejects empty names, absolute names, any colon (drive letters and alternate streams)
            // and NUL before the path is built.
            if (name.Length == 0 || name.StartsWith("/", System.StringComparison.Ordinal) ||
                name.IndexOf(':') >= 0 || name.IndexOf('\0') >= 0)
            {
                throw new RegelpaketFehler("Unzulässiger Pfad im ZIP: " + name);
            }
            foreach (var teil in name.Split('/'))
            {
                // Any .. segment is refused outright, even if it would stay inside basis.
                if (teil == "..")
                {
                    throw new RegelpaketFehler("Pfad außerhalb des Zielordners: " + name);
                }
            }
            string pfad;
            try
            {
                pfad = Path.GetFullPath(Path.Combine(basis, name.Replace('/', Path.DirectorySeparatorChar)));
            }
            catch (System.Exception ex) when (ex is System.ArgumentException ||
                ex is System.NotSupportedException || ex is System.IO.PathTooLongException)
            {
                throw new RegelpaketFehler("Unzulässiger Pfad im ZIP: " + name);
            }
            // The prefix test ignores case. For example, basis C:\r\x\ with name a/b.xml gives
            // C:\r\x\a\b.xml and passes.
            if (!pfad.StartsWith(basis, System.StringComparison.OrdinalIgnoreCase))
            {
                // Nur der Zielordner selbst ohne abschließenden Trenner ist noch zulässig.
                if (pfad + Path.DirectorySeparatorChar != basis)
                {
                    throw new RegelpaketFehler("Pfad außerhalb des Zielordners: " + name);
                }
            }
            return pfad;
        }

        /// <summary>Grund für die Neuaufsetzung, null wenn der Ordner dem ZIP entspricht.</summary>
        internal static string Abweichung(string ordner, Dictionary<string, string> erwartet)
        {
            // The same trailing-separator form as in Entpacken, so Substring yields the relative
            // path without a leading separator.
            var basis = Path.GetFullPath(ordner).TrimEnd(Path.DirectorySeparatorChar) +
                Path.DirectorySeparatorChar;
            int gelesen = 0;
            foreach (var datei in Directory.EnumerateFiles(basis, "*", SearchOption.AllDirectories))
            {
                var name = Regelmanifest.Normalisieren(datei.Substring(basis.Length));
                string hash;
                if (!erwartet.TryGetValue(name, out hash))
                {
                    // Any file not in the list makes the folder differ, even if all listed files
                    // are correct.
                    return "zusätzliche Datei " + name;
                }
                if (!string.Equals(Regelmanifest.Sha256Datei(datei), hash,
                    System.StringComparison.OrdinalIgnoreCase))
                {
                    return "geänderte Datei " + name;
                }
                gelesen++;
            }
            // Extra files already return above, so a lower count means listed files are missing
            // from disk.
            if (gelesen != erwartet.Count)
            {
                return "fehlende Dateien";
            }
            return null;
        }

        /// <summary>Sperrt den gewählten Ordner für alle Instanzen.</summary>
        private void Sperren(string stand)
        {
            // Only one lock is held at a time; switching to another state releases the previous
            // one.
            _sperre?.Dispose();
            var pfad = Path.Combine(Ordner, stand + Sperrendung);
            for (int n = 0; ; n++)
            {
                try
                {
                    _sperre = new FileStream(pfad, FileMode.OpenOrCreate,
                        FileAccess.ReadWrite, FileShare.Read | FileShare.Write | FileShare.Delete);
                    return;
                }
                catch (IOException) when (n < 50)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        /// <summary>Entfernt alte Ordner ohne Sperre, versucht fremde Arbeitsordner nach 30 Minuten.</summary>
        public int Aufraeumen()
        {
            // Counts only removed state folders, not work folders or stray lock files.
            int geloescht = 0;
            try
            {
                if (!Directory.Exists(Ordner))
                {
                    return 0;
                }
                foreach (var ordner in Directory.GetDirectories(Ordner))
                {
                    var name = Path.GetFileName(ordner);
                    if (string.Equals(name, Stand, System.StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    if (name.StartsWith(Arbeitsvorsatz, System.StringComparison.Ordinal))
                    {
                        // Arbeitsordner haben keine Sperre. Ein länger bestehender fremder Ordner wird versucht.
                        if (System.DateTime.UtcNow - Directory.GetCreationTimeUtc(ordner) <= ArbeitsordnerAlter)
                        {
                            continue;
                        }
                        LoeschenVersuchen(ordner);
                    }
                    else if (StandLoeschen(name))
                    {
                        geloescht++;
                    }
                }
                foreach (var sperre in Directory.GetFiles(Ordner, "*" + Sperrendung))
                {
                    // Sperrdatei ohne Ordner: löschen.
                    var name = Path.GetFileNameWithoutExtension(sperre);
                    // The name without .sperre is the state name. A lock file whose folder is gone
                    // is removed through the same exclusive open.
                    if (!string.Equals(name, Stand, System.StringComparison.OrdinalIgnoreCase) &&
                        !Directory.Exists(Path.Combine(Ordner, name)))
                    {
                        StandLoeschen(name);
                    }
                }
            }
            catch (System.Exception ex) when (ex is IOException || ex is System.UnauthorizedAccessException)
            {
                Protokoll.Info("Aufräumen alter Prüfregeln unvollständig: " + Protokoll.Bereinige(ex.Message));
            }
            if (geloescht > 0)
            {
                Protokoll.Info("Alte Prüfregeln aufgeräumt: " + geloescht + " Stand/Stände");
            }
            return geloescht;
        }

        /// <summary>Löscht Ordner und Sperrdatei, wenn kein anderer Prozess ihn hält.</summary>
        private bool StandLoeschen(string name)
        {
            var sperre = Path.Combine(Ordner, name + Sperrendung);
            try
            {
                // OpenOrCreate with no sharing succeeds only when no other handle is open on the
                // lock file. Holding it keeps new lockers out while the folder is deleted.
                using (var s = new FileStream(sperre, FileMode.OpenOrCreate,
                    FileAccess.ReadWrite, FileShare.None))
                {
                    var pfad = Path.Combine(Ordner, name);
                    if (Directory.Exists(pfad))
                    {
                        Directory.Delete(pfad, true);
                    }
                }
                // The lock file is deleted after its handle is closed, because deleting it while
                // open without delete sharing would fail.
                File.Delete(sperre);
                return true;
            }
            catch (System.Exception ex) when (ex is IOException || ex is System.UnauthorizedAccessException)
            {
                // The result is also true when the folder did not exist at all.
                return false; // Ein anderer Prozess benutzt den Ordner.
            }
        }

        /// <summary>Löscht einen Ordner samt Inhalt und übergeht Fehler dabei.</summary>
        private static void LoeschenVersuchen(string dir)
        {
            try
            {
                // A partly deleted folder may remain after an error, and later cleanup passes try
                // it again.
                Directory.Delete(dir, true);
            }
            catch (System.Exception ex) when (ex is IOException || ex is System.UnauthorizedAccessException)
            {
            }
        }

        public void Dispose()
        {
            // After this, other instances may delete the folder that was in use.
            _sperre?.Dispose();
            _sperre = null;
        }
    }

    /// <summary>Hashliste <c>HERKUNFT.md</c> in der Form, die der Kern liest.</summary>
    internal static class Regelmanifest
    {
        /// <summary>Name der Hashliste im ZIP und im fertigen Ordner.</summary>
        public const string Dateiname = "HERKUNFT.md";

        /// <summary>
        /// Matches lines of the form - `path` followed by 64 hex digits, allowing trailing blanks
        /// and a CR. Multiline anchors each line, so every other line of the Markdown is ignored.
        /// </summary>
        private static readonly Regex RxZeile = new Regex(
            @"^- `([^`\r\n]+)` ([0-9a-fA-F]{64})[ \t]*\r?$", RegexOptions.Multiline | RegexOptions.CultureInvariant);

        /// <summary>Liest Pfad und Kleinschrift-Hash je Datei.</summary>
        public static Dictionary<string, string> Lesen(string text)
        {
            // The case-insensitive keys make a.xml and A.XML the same entry, so such a pair counts
            // as a duplicate.
            var werte = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (Match m in RxZeile.Matches(text))
            {
                var pfad = Normalisieren(m.Groups[1].Value);
                if (werte.ContainsKey(pfad))
                {
                    // Erwartet turns this and the empty-list case into RegelpaketFehler.
                    throw new InvalidDataException("Doppelt in der Hashliste: " + pfad);
                }
                // Hashes are stored in lowercase. The comparisons against them also ignore case.
                werte[pfad] = m.Groups[2].Value.ToLowerInvariant();
            }
            if (werte.Count == 0)
            {
                throw new InvalidDataException("Die Hashliste ist leer.");
            }
            return werte;
        }

        /// <summary>
        /// Turns backslashes into slashes and strips leading ./ segments only, e.g. .\.\a\b becomes
        /// a/b. Inner ./ or .. segments are kept for Sicher to judge.
        /// </summary>
        public static string Normalisieren(string pfad)
        {
            var n = pfad.Replace('\\', '/');
            while (n.StartsWith("./", System.StringComparison.Ordinal))
            {
                n = n.Substring(2);
            }
            return n;
        }

        /// <summary>SHA-256 in Kleinschrift ohne Striche.</summary>
        public static string Hex(byte[] hash)
        {
            // Two lowercase digits per byte, e.g. 0x0A becomes 0a, so a 32-byte SHA-256 gives 64
            // characters.
            var sb = new StringBuilder(hash.Length * 2);
            foreach (var b in hash)
            {
                sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        public static string Sha256(byte[] daten)
        {
            using (var sha = SHA256.Create())
            {
                return Hex(sha.ComputeHash(daten));
            }
        }

        public static string Sha256(Stream s)
        {
            using (var sha = SHA256.Create())
            {
                return Hex(sha.ComputeHash(s));
            }
        }

        public static string Sha256Datei(string datei)
        {
            // Read sharing lets other instances hash the same file at the same time.
            // SequentialScan hints a single front-to-back read.
            using (var s = new FileStream(datei, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024,
                FileOptions.SequentialScan))
            {
                return Sha256(s);
            }
        }
    }
}
