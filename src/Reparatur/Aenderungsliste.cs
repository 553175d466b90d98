using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Reparatur.Nachtragen;

namespace Talrolor.ERechnung.Reparatur
{
    /// <summary>Woher eine Änderung kommt.</summary>
    public enum Aenderungsherkunft { Automatisch, Bestaetigt, BestaetigtNachgezeigt, Nachgetragen }

    /// <summary>Eine angewendete Änderung.</summary>
    public sealed class Aenderungseintrag
    {
        public Aenderungseintrag(Vorschlag vorschlag, Aenderungsherkunft herkunft, string alt, string neu,
            IReadOnlyList<string> beschreibungen, string feld = null)
        {
            Vorschlag = vorschlag;
            Herkunft = herkunft;
            Alt = alt;
            Neu = neu;
            Feld = feld;
            // Die Beschreibungen der wirksamen Eingriffe; ohne sie der Satz des Vorschlags.
            var teile = (beschreibungen ?? Array.Empty<string>()).Where(b => !string.IsNullOrEmpty(b)).Distinct().ToList();
            Beschreibung = teile.Count > 0 ? string.Join("; ", teile) : vorschlag.Beschreibung;
        }

        public Vorschlag Vorschlag { get; }
        public Aenderungsherkunft Herkunft { get; }
        public string Alt { get; }
        public string Neu { get; }
        public string Beschreibung { get; }
        /// <summary>Der Name des Feldes; das Feld selbst, wenn es keinen Namen hat.</summary>
        public string Bezeichnung => Feld == null ? null : BtNamen.Bekannt(Feld) ? BtNamen.Name(Feld) : Betragsname(Feld);

        // Die Namen der Beträge führt die Rechenstrategie, dort mit dem Feld in Klammern.
        private static string Betragsname(string feld)
        {
            string name = Rechnen.RechenStrategie.Name(feld);
            string klammer = " (" + feld + ")";
            return name.EndsWith(klammer, StringComparison.Ordinal) ? name.Substring(0, name.Length - klammer.Length) : name;
        }
        public string Feld { get; }
        public IReadOnlyList<Feldaenderung> Aenderungen { get; set; } = Array.Empty<Feldaenderung>();
    }

    /// <summary>Ein Befund, der nicht repariert wurde, mit dem Grund.</summary>
    public sealed class NichtRepariert
    {
        public NichtRepariert(Befund befund, string grund, List<string> neu)
        {
            Befund = befund;
            // Die neuen Fehler (neu) nennt der Grund schon.
            Grund = grund;
        }

        public Befund Befund { get; }
        public string Grund { get; }
    }

    /// <summary>Was eine Reparatur geändert hat und was nicht.</summary>
    public sealed class Aenderungsliste
    {
        private readonly List<Aenderungseintrag> eintraege = new List<Aenderungseintrag>();
        private readonly List<NichtRepariert> nicht = new List<NichtRepariert>();

        /// <summary>Die Zahl der Änderungen.</summary>
        public int Anzahl => eintraege.Count;
        public IReadOnlyList<Aenderungseintrag> Eintraege => eintraege;
        public IReadOnlyList<NichtRepariert> NichtRepariert => nicht;

        public void Dazu(Aenderungseintrag eintrag) => eintraege.Add(eintrag);

        public void Nicht(NichtRepariert n) => nicht.Add(n);

        /// <summary>Die Änderungen einer früheren Runde. Ihre nicht reparierten Befunde bringt der Plan selbst wieder mit.</summary>
        public void Uebernimm(Aenderungsliste andere) => eintraege.AddRange(andere.eintraege);

        /// <summary>Nur die nicht reparierten Befunde behalten, die die letzte Prüfung noch zeigt.</summary>
        public void NurNochOffene(Pruefergebnis pruefung) =>
            nicht.RemoveAll(n => !pruefung.Befunde.Any(b => b.Code == n.Befund.Code
                && (b.Knotenpfad == null || n.Befund.Knotenpfad == null || b.Knotenpfad == n.Befund.Knotenpfad)));

        /// <summary>Die Änderungen als Klartext, zum Speichern neben der reparierten Rechnung.</summary>
        public string AlsText(string name, DateTime zeit, Func<string, string> titel, bool gueltig)
        {
            var sb = new StringBuilder();
            sb.AppendLine("Änderungen an der Rechnung");
            sb.AppendLine("Datei: " + name);
            sb.AppendLine("Zeitpunkt: " + zeit.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture));
            sb.AppendLine(gueltig ? "Die reparierte Rechnung ist gültig." : "Die reparierte Rechnung ist noch nicht gültig.");
            sb.AppendLine();
            sb.AppendLine("Geändert (" + Anzahl + "):");
            foreach (var e in eintraege)
            {
                string was = e.Bezeichnung != null && e.Bezeichnung != e.Feld ? e.Bezeichnung + " (" + e.Feld + ")" : e.Beschreibung;
                // Mehrere Feldänderungen werden einzeln mit ihrem Namen genannt, sonst alter und neuer Wert.
                if (e.Aenderungen.Count > 1) was = string.Join("; ", e.Aenderungen.Select(f => f.Text));
                else if (e.Alt != null || e.Neu != null) was += ": " + (e.Alt ?? "–") + " → " + (e.Neu ?? "–");
                sb.AppendLine("- " + was + Herkunft(e.Herkunft));
            }
            if (nicht.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Nicht repariert (" + nicht.Count + "):");
                foreach (var n in nicht)
                    sb.AppendLine("- " + (titel(n.Befund.Code) ?? n.Befund.Meldung) + " [" + n.Befund.Code + "]: " + n.Grund);
            }
            return sb.ToString();
        }

        private static string Herkunft(Aenderungsherkunft h) => h switch
        {
            Aenderungsherkunft.Bestaetigt => " (von dir bestätigt)",
            Aenderungsherkunft.BestaetigtNachgezeigt => " (nach deiner Bestätigung neu berechnet)",
            Aenderungsherkunft.Nachgetragen => " (von dir nachgetragen)",
            _ => "",
        };
    }
}
