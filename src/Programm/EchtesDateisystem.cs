/*
 * Reads the real file system through System.IO for IDateisystem. It tests whether a path is a
 * folder, lists files lazily and lists subfolders after dropping every folder marked as a reparse
 * point, so a folder walk does not follow junctions or symbolic links.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// Das Dateisystem der Maschine. Verknüpfte Ordner (Reparse Points) werden
    /// nicht betreten.
    /// </summary>
    internal sealed class EchtesDateisystem : IDateisystem
    {
        public static readonly EchtesDateisystem Instanz = new();

        public bool IstOrdner(string pfad) => Directory.Exists(pfad);

        public IEnumerable<string> Dateien(string ordner) => Directory.EnumerateFiles(ordner);

        public IEnumerable<string> Unterordner(string ordner) =>
            new DirectoryInfo(ordner).EnumerateDirectories()
                .Where(d => (d.Attributes & FileAttributes.ReparsePoint) == 0)
                .Select(d => d.FullName);
    }
}
