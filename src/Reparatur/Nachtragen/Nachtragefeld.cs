using System;
using System.Collections.Generic;
using System.Linq;

namespace Talrolor.ERechnung.Reparatur.Nachtragen
{
    /// <summary>Ein einzutragendes Feld: zu welchem BT, wie es heißt, was hingehört — und wie die Eingabe geprüft wird.</summary>
    public sealed class Nachtragefeld
    {
        public string Code { get; }
        public string Bt { get; }
        public string Bezeichnung { get; }
        public string Erklaerung { get; }
        public Feldtyp Typ { get; }
        /// <summary>Wie die Eingabe zu prüfen ist — nicht zwingend <see cref="Typ"/>. Ein Element hat selbst keine Form; geprüft wird es als Text.</summary>
        public Feldtyp Pruefart { get; }
        public bool Pflicht { get; }
        public string Vorbelegung { get; }
        public Merkebene MerkenEbene { get; }
        public bool MerkenNurOhneDatumUndBetrag { get; }
        /// <summary>Name einer in der Codeliste gepflegten Liste, aus der die angebotene Auswahl stammt.</summary>
        public string Codeliste { get; }
        /// <summary>Die zulässigen Codes (leer heißt: die Form genügt).</summary>
        public IReadOnlyCollection<string> Codes { get; }
        /// <summary>Fester Auswahlbereich (aus dem „Liste:“-Eintrag): diese Werte angeboten, vor der Prüfung der Form.</summary>
        public IReadOnlyList<Auswahl> Auswahl { get; }
        public string Gruppe { get; }
        public string Pfad { get; }
        public string Knotenpfad { get; }

        public Nachtragefeld(string code, string bt, string bezeichnung, string erklaerung, Feldtyp typ, bool pflicht, string vorbelegung,
            Merkebene merkenEbene, string codeliste, IReadOnlyCollection<string> codes, string gruppe, string pfad, string knotenpfad,
            IReadOnlyList<Auswahl> auswahl = null, bool merkenNurOhneDatumUndBetrag = false, Feldtyp? pruefart = null)
        {
            Code = code; Bt = bt; Bezeichnung = bezeichnung; Erklaerung = erklaerung; Typ = typ; Pflicht = pflicht;
            Vorbelegung = vorbelegung;
            // An Element has no form of its own, so without an explicit check kind it is checked
            // as Text; any other type is checked as itself.
            Pruefart = pruefart ?? (typ == Feldtyp.Element ? Feldtyp.Text : typ);
            // Daten und Zahlen kommen nicht in die Merkliste.
            MerkenEbene = typ == Feldtyp.Datum || typ == Feldtyp.Zahl || Pruefart == Feldtyp.Datum || Pruefart == Feldtyp.Zahl ? Merkebene.Keine : merkenEbene;
            Codeliste = codeliste; Codes = codes; Gruppe = gruppe; Pfad = pfad; Knotenpfad = knotenpfad;
            // A missing choice becomes an empty array, so Pruefe and callers can test Count
            // without a null check.
            Auswahl = auswahl ?? Array.Empty<Auswahl>();
            MerkenNurOhneDatumUndBetrag = merkenNurOhneDatumUndBetrag;
        }

        /// <summary>Prüft die Eingabe — gegen die Auswahl aus dem „Liste:“-Eintrag, sonst nach der Prüfart und den Codes.</summary>
        public Eingabeergebnis Pruefe(string eingabe)
        {
            // A fixed choice from the "Liste:" entry takes precedence: the form check and the
            // codes are then not consulted at all.
            if (Auswahl.Count > 0)
            {
                string eingabeText = (eingabe ?? "").Trim();
                // Matching ignores case, but the stored value of the match is returned, so "eur"
                // entered against a choice "EUR" yields "EUR".
                var treffer = Auswahl.FirstOrDefault(x => string.Equals(x.Wert, eingabeText, StringComparison.OrdinalIgnoreCase));
                return treffer == null ? Eingabeergebnis.Falsch("Bitte wähle eine der angebotenen Möglichkeiten.") : Eingabeergebnis.Ok(treffer.Wert);
            }
            // The phone rule below runs only after this check has accepted the input, and counts
            // digits in its cleaned value.
            var r = Eingabepruefung.Pruefe(Pruefart, eingabe, Codes);
            // Die Telefonnummer (BT-42) braucht mindestens drei Ziffern.
            if (r.Gueltig && Bt == "BT-42" && r.Wert.Count(char.IsDigit) < 3)
                return Eingabeergebnis.Falsch("Eine Telefonnummer hat mindestens drei Ziffern.");
            return r;
        }

        /// <summary>Ob dieser Wert in die Merkliste darf.</summary>
        public bool DarfMerken(string wert) => MerkenEbene != Merkebene.Keine && (!MerkenNurOhneDatumUndBetrag || !Merkliste.EnthaeltDatumOderBetrag(wert));

        /// <summary>Dieselbe Zeile mit der Vorbelegung, die sich aus der Rechnung ergibt — für das ausfüllbare Blatt.</summary>
        public Nachtragefeld MitVorbelegung(string wert) =>
            new Nachtragefeld(Code, Bt, Bezeichnung, Erklaerung, Typ, Pflicht, wert, MerkenEbene, Codeliste, Codes, Gruppe, Pfad, Knotenpfad, Auswahl, MerkenNurOhneDatumUndBetrag, Pruefart);

        public override string ToString() => $"{Bt} {Bezeichnung} ({Typ}{(Pflicht ? ", Pflicht" : "")})";
    }
}
