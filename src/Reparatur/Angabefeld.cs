using System.Collections.Generic;
using Talrolor.ERechnung.Reparatur.Nachtragen;

namespace Talrolor.ERechnung.Reparatur
{
    /// <summary>
    /// Ein Eingabefeld, das der Nutzer für einen oder mehrere Vorschläge ausfüllt.
    /// </summary>
    public sealed class Angabefeld
    {
        public string Schluessel { get; }

        public Nachtragefeld Feld { get; }

        /// <summary>Die Vorschläge, zu denen dieses Feld gehört; das Feld ist eine gemeinsame Eingabequelle für alle.</summary>
        public IReadOnlyList<Vorschlag> Vorschlaege => vorschlaege;
        private readonly List<Vorschlag> vorschlaege = new List<Vorschlag>();

        /// <summary>Die Nummer des BUSINESS TERM.</summary>
        public string Bt => Feld.Bt;
        /// <summary>Die Titelzeile des Feldes.</summary>
        public string Bezeichnung => Feld.Bezeichnung;

        /// <summary>
        /// Ob das Feld ausgefüllt werden muss; anfangs wie beim Nachtragefeld.
        /// </summary>
        public bool Pflicht { get; internal set; }

        internal Angabefeld(string schluessel, Nachtragefeld feld)
        {
            Schluessel = schluessel;
            Feld = feld;
            // Pflicht starts as a copy and can be changed later without touching the fill-in
            // field.
            Pflicht = feld.Pflicht;
        }

        internal void Dazu(Vorschlag v)
        {
            // Adding the same proposal twice has no effect.
            if (!vorschlaege.Contains(v)) vorschlaege.Add(v);
        }

        /// <summary>
        /// Der Schlüssel des Feldes: der BT, bei Pfaden mit '!' und bekanntem Knotenpfad
        /// ergänzt um den Knotenpfad.
        /// </summary>
        public static string SchluesselVon(Nachtragefeld f)
            => f.Pfad.IndexOf('!') >= 0 && f.Knotenpfad != null ? f.Bt + "@" + f.Knotenpfad : f.Bt;

        public override string ToString() => Schluessel + " " + Bezeichnung;
    }
}
