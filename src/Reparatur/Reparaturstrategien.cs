/*
 * Names the strategies that reparaturen.json may choose. Each constant has its own identifier as
 * its value, so the word in the JSON has to match exactly, case included. Alle is the list that
 * Reparaturkatalog.LadeJson checks against. A new constant that is left out of Alle causes every
 * entry that names it to be rejected.
 */
using System.Collections.Generic;

namespace Talrolor.ERechnung.Reparatur
{
    /// <summary>
    /// Die Namen aller über <c>reparaturen.json</c> wählbaren Strategien.
    /// </summary>
    public static class Reparaturstrategien
    {
        /// <summary>
        /// Because of nameof, renaming a constant also changes the word the JSON has to use.
        /// </summary>
        public const string KennungKorrigieren  = nameof(KennungKorrigieren);
        public const string CodeNormalisieren  = nameof(CodeNormalisieren);
        public const string DatumUmformatieren = nameof(DatumUmformatieren);
        public const string DezimalNormalisieren = nameof(DezimalNormalisieren);
        public const string ElementEntfernen   = nameof(ElementEntfernen);
        public const string AttributEntfernen  = nameof(AttributEntfernen);
        public const string AttributSetzen     = nameof(AttributSetzen);
        public const string Umsortieren        = nameof(Umsortieren);
        public const string SchemaFolgen       = nameof(SchemaFolgen);
        public const string WertAbleiten       = nameof(WertAbleiten);
        public const string SkontoNormalisieren = nameof(SkontoNormalisieren);
        public const string KodierungKorrigieren = nameof(KodierungKorrigieren);
        public const string SummeNeuBerechnen  = nameof(SummeNeuBerechnen);
        public const string SteuerNeuBerechnen = nameof(SteuerNeuBerechnen);
        public const string Nachtragen         = nameof(Nachtragen);
        public const string Keine              = nameof(Keine);

        /// <summary>
        /// The order here has no effect. LadeJson only checks whether a name is in the list.
        /// </summary>
        public static readonly IReadOnlyList<string> Alle = new[]
        {
            KennungKorrigieren, CodeNormalisieren, DatumUmformatieren, DezimalNormalisieren,
            ElementEntfernen, AttributEntfernen, AttributSetzen, Umsortieren,
            SchemaFolgen, WertAbleiten, SkontoNormalisieren, KodierungKorrigieren, SummeNeuBerechnen,
            SteuerNeuBerechnen, Nachtragen, Keine,
        };
    }
}
