/*
 * Holds the result of planning a repair: the original check result and file, a base result with
 * its bytes, and proposals sorted into pre-steps, automatic, to-confirm, to-supplement and
 * unrepairable lists. The derived flags combine list counts, proposal kinds and earlier changes to
 * decide whether repair is possible, needs user input or can run on its own. Lookups match
 * proposals to findings by object identity. User answers are filtered per supplement, then checked
 * or collected for remembering, with duplicates across supplements dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Reparatur.Nachtragen;

namespace Talrolor.ERechnung.Reparatur
{
    public sealed class Reparaturplan
    {
        public Pruefergebnis Ausgang { get; }
        public byte[] Datei { get; }
        /// <summary>
        /// The ordinal comparison is case-sensitive, so a source of "PDF" counts as not a PDF.
        /// </summary>
        public bool IstPdf => string.Equals(Ausgang.Quelle, "pdf", StringComparison.Ordinal);
        public byte[] XmlBytes { get; }

        public Pruefergebnis Grundlage { get; }
        public byte[] GrundlageBytes { get; }
        public IReadOnlyList<Vorschlag> Vorstufen { get; }
        public IReadOnlyList<Vorschlag> Automatisch { get; }
        public IReadOnlyList<Vorschlag> Bestaetigen { get; }
        public IReadOnlyList<Vorschlag> Nachtragen { get; }
        public IReadOnlyList<Angabefeld> Angaben { get; }
        /// <summary>
        /// Changes from earlier rounds count toward IstReparierbar and NurAutomatisch, so a plan
        /// whose lists are all empty stays repairable while Vorher has entries.
        /// </summary>
        public Aenderungsliste Vorher { get; internal set; } = new Aenderungsliste();
        public int Runde { get; internal set; } = 1;

        // Was sich so nicht reparieren laesst.
        public IReadOnlyList<Vorschlag> NichtReparierbar { get; }

        // Gesetzt, wenn die Datei nicht repariert werden darf. Jede Aenderung ist dann
        // ausgeschlossen.
        public string Sperrgrund { get; }
        public IReadOnlyList<string> Hinweise { get; }
        public bool PdfSigniert { get; }

        internal Reparaturplan(Pruefergebnis ausgang, byte[] datei, byte[] xmlBytes,
            Pruefergebnis grundlage, byte[] grundlageBytes,
            IReadOnlyList<Vorschlag> vorstufen, IReadOnlyList<Vorschlag> automatisch,
            IReadOnlyList<Vorschlag> bestaetigen,
            IReadOnlyList<Vorschlag> nachtragen, IReadOnlyList<Angabefeld> angaben,
            IReadOnlyList<Vorschlag> nicht, string sperrgrund, IReadOnlyList<string> hinweise,
            bool pdfSigniert)
        {
            Ausgang = ausgang; Datei = datei; XmlBytes = xmlBytes;
            Grundlage = grundlage; GrundlageBytes = grundlageBytes;
            Vorstufen = vorstufen; Automatisch = automatisch; Bestaetigen = bestaetigen;
            Nachtragen = nachtragen; Angaben = angaben;
            NichtReparierbar = nicht; Sperrgrund = sperrgrund; Hinweise = hinweise; PdfSigniert = pdfSigniert;
        }

        // Eigen ist ein Vorschlag ohne Hauptvorschlag, also kein abgeleiteter.
        private static bool Eigen(Vorschlag v) => v.Hauptvorschlag == null;
        // Reparierbar, wenn es ueberhaupt etwas zu aendern gibt und nichts gesperrt ist.
        public bool IstReparierbar => Sperrgrund == null
            && Vorstufen.Count + Automatisch.Count + Bestaetigen.Count + Nachtragen.Count + Vorher.Anzahl > 0;

        /// <summary>
        /// Only own proposals count here, so derived ones never force input; a supplement of Info
        /// severity does not either, while a signed PDF always does.
        /// </summary>
        public bool BrauchtAngaben => IstReparierbar && (Bestaetigen.Any(Eigen)
            || Nachtragen.Any(v => Eigen(v) && v.Befund.Schwere != Schwere.Info) || PdfSigniert
            || Vorstufen.Any(v => v.Klasse != Reparaturklasse.Automatisch && Eigen(v)));
        /// <summary>
        /// Needs at least one automatic step, pre-step or earlier change, so a plan holding only
        /// derived or Info entries in the other lists is not reported as purely automatic.
        /// </summary>
        public bool NurAutomatisch => IstReparierbar && !BrauchtAngaben
            && (Automatisch.Count > 0 || Vorstufen.Count > 0 || Vorher.Anzahl > 0);
        /// <summary>
        /// An empty unrepairable list gives true; unrepairable findings below Fehler severity do
        /// not block it either.
        /// </summary>
        public bool AllesReparierbar => IstReparierbar && NichtReparierbar.All(v => v.Befund.Schwere != Schwere.Fehler);
        /// <summary>
        /// True only when the original file already passed as valid with no Fehler finding, so a
        /// repair would only address warnings or hints.
        /// </summary>
        public bool NurWarnungen => IstReparierbar && Ausgang.Pruefbar
            && (Ausgang.Ergebnis == "gueltig" || Ausgang.Ergebnis == "gueltig_hinweise")
            && !Ausgang.Befunde.Any(b => b.Schwere == Schwere.Fehler);

        public IEnumerable<Vorschlag> Alle => Vorstufen.Concat(Automatisch).Concat(Bestaetigen)
            .Concat(Nachtragen).Concat(NichtReparierbar);
        /// <summary>
        /// Lists are checked in a fixed order and the first hit wins; a pre-step reports its own
        /// class, and a finding not in any list gives null. Matching is by reference, so an equal
        /// but separate Befund object is not found.
        /// </summary>
        public Reparaturklasse? KlasseVon(Befund befund) =>
            Automatisch.Any(v => ReferenceEquals(v.Befund, befund)) ? Reparaturklasse.Automatisch :
            Bestaetigen.Any(v => ReferenceEquals(v.Befund, befund)) ? Reparaturklasse.Bestaetigen :
            Nachtragen.Any(v => ReferenceEquals(v.Befund, befund)) ? Reparaturklasse.Nachtragen :
            (Vorstufen.FirstOrDefault(v => ReferenceEquals(v.Befund, befund)) is Vorschlag vst ? vst.Klasse :
            NichtReparierbar.Any(v => ReferenceEquals(v.Befund, befund)) ? Reparaturklasse.Nicht : (Reparaturklasse?)null);

        /// <summary>
        /// Searches in the order of Alle, where pre-steps come first, unlike KlasseVon.
        /// </summary>
        public Vorschlag VorschlagZu(Befund befund) =>
            Alle.FirstOrDefault(v => ReferenceEquals(v.Befund, befund));

        // Nur, was ausgefuellt ist, und unter dem Wort, unter dem der Baustein es benannt hat.
        internal static Dictionary<string, string> AntwortenFuer(Nachtrag n, IReadOnlyDictionary<string, string> angaben)
        {
            var antworten = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var f in n.Felder)
                if (angaben.TryGetValue(Angabefeld.SchluesselVon(f), out var wert) && !string.IsNullOrWhiteSpace(wert))
                    antworten[f.Bt] = wert;
            return antworten;
        }

        /// <summary>
        /// The result is keyed by the short field key rather than Bt; when several supplements
        /// report on the same key, the first message is kept. Supplements without any filled answer
        /// are not checked.
        /// </summary>
        public IReadOnlyDictionary<string, string> PruefeAngaben(Reparaturantworten antworten)
        {
            var alle = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var nachtrag in Nachtragen.Select(v => v.Nachtrag).OfType<Nachtrag>())
            {
                var eigene = AntwortenFuer(nachtrag, antworten.Angaben);
                if (eigene.Count == 0) continue;
                foreach (var kv in nachtrag.Pruefe(eigene))
                {
                    var f = nachtrag.Felder.FirstOrDefault(x => x.Bt == kv.Key);
                    // A message whose key names no field of this supplement keeps its raw key.
                    var kurz = f == null ? kv.Key : Angabefeld.SchluesselVon(f);
                    if (!alle.ContainsKey(kurz)) alle[kurz] = kv.Value;
                }
            }
            return alle;
        }

        /// <summary>
        /// Evaluated lazily; the key joins Bt and value, so the same field with the same value from
        /// two supplements is returned once, while differing values are both returned.
        /// </summary>
        public IEnumerable<(Nachtragefeld Feld, string Wert)> Merkbar(Reparaturantworten antworten)
        {
            var gesehen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var nachtrag in Nachtragen.Select(v => v.Nachtrag).OfType<Nachtrag>())
                foreach (var (feld, wert) in nachtrag.Merkbar(AntwortenFuer(nachtrag, antworten.Angaben)))
                    if (gesehen.Add(feld.Bt + "\n" + wert)) yield return (feld, wert);
        }
    }
}
