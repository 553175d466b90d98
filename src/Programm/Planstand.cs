using System.Collections.Generic;
using System.Linq;
using Talrolor.ERechnung.Reparatur;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// Ergebnis der Planung: der fertige Plan, die aufgelöste Erstelleradresse
    /// und die aus der Rechnung erfasste Kundenkennung. Zusammen mit der
    /// Vorlage das Bezugsobjekt der Oberfläche.
    /// </summary>
    internal sealed class Planstand
    {
        public Planstand(Reparaturplan plan, string ersteller, Kundenkennung kunde, bool nurWarnungen)
        {
            Plan = plan;
            Ersteller = ersteller;
            Kunde = kunde;
            NurWarnungen = nurWarnungen;
            // Geschützte Vorschläge und Untervorschläge bleiben außen vor.
            Vorstufen = plan.Vorstufen.Where(v => v.Klasse != Reparaturklasse.Automatisch && v.Hauptvorschlag == null).ToList();
            Bestaetigen = plan.Bestaetigen.Where(v => v.Hauptvorschlag == null).ToList();
        }

        public Reparaturplan Plan { get; }
        public string Ersteller { get; }
        public Kundenkennung Kunde { get; }
        public bool NurWarnungen { get; }
        public List<Vorschlag> Vorstufen { get; }
        public List<Vorschlag> Bestaetigen { get; }
    }
}
