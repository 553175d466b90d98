using System.IO;
using System.Reflection;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>Was in der EXE steckt: Bilder, Texte und im Paket das Regelpaket.</summary>
    internal static class Einbettung
    {
        /// <summary>Name des Regelpakets in der EXE; nur der Paketbau bettet es ein.</summary>
        private const string RegelZipName = "regeln.zip";

        private static Assembly Exe => typeof(Einbettung).Assembly;

        /// <summary>Die ausgelieferte EXE: sie trägt die Prüfregeln in sich.</summary>
        public static bool IstPaket => Exe.GetManifestResourceInfo(RegelZipName) != null;

        /// <summary>Das Regelpaket; null, wenn die Regeln im Ordner neben der EXE liegen.</summary>
        public static byte[] RegelZip() => Bytes(RegelZipName);

        /// <summary>Eine eingebettete Datei; null, wenn sie fehlt.</summary>
        public static byte[] Bytes(string name)
        {
            using (var s = Exe.GetManifestResourceStream(name))
            {
                if (s == null) return null;
                var puffer = new MemoryStream();
                s.CopyTo(puffer);
                return puffer.ToArray();
            }
        }
    }
}
