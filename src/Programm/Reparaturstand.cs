/*
 * Init-only repair flags and an Ersteller text, fixed once the object is created.
 */
namespace Talrolor.ERechnung.Programm
{
    internal sealed class Reparaturstand
    {
        public bool Reparierbar { get; init; }

        public bool NurAutomatisch { get; init; }

        public bool NurWarnungen { get; init; }
        public bool NurInfo { get; init; }

        public string Ersteller { get; init; }
    }
}
