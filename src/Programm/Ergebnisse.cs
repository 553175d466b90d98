using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// Die Meldungen, die jede Oberfläche gleich zu berichten hat.
    /// </summary>
    internal static class Ergebnisse
    {
        public const string HinweisNichtPruefbar = "Die Datei ließ sich nicht prüfen";
        public const string HinweisAbgebrochen = "Prüfung abgebrochen";

        public static Ansichtsergebnis Wartend(string pfad) => new Ansichtsergebnis(pfad, Urteil.Wartet);

        public static Ansichtsergebnis Laufend(string pfad) => new Ansichtsergebnis(pfad, Urteil.Laeuft);

        /// <summary>
        /// The finding only says the file could not be read; no repair is attached to it.
        /// </summary>
        public static Ansichtsergebnis NichtPruefbar(string pfad) => new Ansichtsergebnis(pfad, Urteil.NichtPruefbar)
        {
            Hinweis = HinweisNichtPruefbar,
            Befunde = new[]
            {
                new Befundansicht(Schwere.Info, "Datei ließ sich nicht prüfen",
                    "Beim Lesen der Datei ist etwas schiefgegangen. Vielleicht ist sie gerade in einem anderen Programm geöffnet oder beschädigt."){
                    Loesung = "Schließ die Datei in anderen Programmen und zieh sie noch einmal herein."},
            },
        };

        /// <summary>
        /// A cancelled check is given the not-checked verdict with a hint and no findings.
        /// </summary>
        public static Ansichtsergebnis Abgebrochen(string pfad) => new Ansichtsergebnis(pfad, Urteil.NichtGeprueft)
        {
            Hinweis = HinweisAbgebrochen,
        };
    }

    /// <summary>
    /// Ein Befund, so wie die Oberfläche ihn zeigt.
    ///
    /// <para>
    /// Code, Lösung, Fundstelle und Reparatur sind optional.
    /// </para>
    /// </summary>
    internal sealed class Befundansicht
    {
        public Befundansicht(Schwere schwere, string titel, string erklaerung)
        {
            Schwere = schwere;
            Titel = titel;
            Erklaerung = erklaerung;
        }

        public Schwere Schwere { get; }
        public string Titel { get; }
        public string Erklaerung { get; }

        public string? Code { get; init; }
        public string? Loesung { get; init; }
        public string? Fundstelle { get; init; }
        public Reparatur? Reparatur { get; init; }
    }

    /// <summary>Eine Zeile der Rechnungskarte.</summary>
    internal sealed class Kartenzeile
    {
        public Kartenzeile(string bezeichnung, string wert, bool absatz = false)
        {
            Bezeichnung = bezeichnung;
            Wert = wert;
            Absatz = absatz;
        }
        public string Bezeichnung { get; }
        public string Wert { get; }
        public bool Absatz { get; }
    }

    /// <summary>
    /// Ein Name mit eigener Anschrift, also Absender, Empfänger oder die Lieferung je für sich.
    /// </summary>
    internal sealed class Parteiangaben
    {
        public Parteiangaben(string name, IReadOnlyList<IReadOnlyList<string>> zeilen)
        {
            Name = name;
            Zeilen = zeilen;
        }

        public string Name { get; }

        public IReadOnlyList<IReadOnlyList<string>> Zeilen { get; }

        /// <summary>Der häufige Fall: ein Block mit einer einzigen Anschrift.</summary>
        public static Parteiangaben Einfach(string? name, string? anschrift) => new Parteiangaben(name, new[] { new[] { anschrift } });

        /// <summary>
        /// Die Anschrift als Satz: Blöcke getrennt durch |, fehlende Angaben als fehlt.
        /// </summary>
        public string Text
        {
            // For example two blocks, [A, null] and [B], give "A fehlt | B".
            get
            {
                var blocks = new List<string>();
                foreach (IReadOnlyList<string> zeile in Zeilen)
                {
                    var abschnitte = new List<string>();
                    foreach (string stueck in zeile)
                    {
                        abschnitte.Add(stueck ?? "fehlt");
                    }
                    blocks.Add(string.Join(" ", abschnitte));
                }
                return string.Join(" | ", blocks);
            }
        }
    }

    /// <summary>
    /// Die Rechnungsangaben als Karte und als Satz.
    /// </summary>
    internal sealed class Rechnungsangaben
    {
        public IReadOnlyList<Kartenzeile> Zeilen { get; init; } = Array.Empty<Kartenzeile>();

        public IReadOnlyList<Kartenzeile> Zahlung { get; init; } = Array.Empty<Kartenzeile>();

        /// <summary>
        /// The defaults are one block with a single missing part, so Text shows fehlt instead of
        /// failing on an empty list.
        /// </summary>
        public Parteiangaben Absender { get; init; } = Parteiangaben.Einfach(null, null);
        public Parteiangaben Empfaenger { get; init; } = Parteiangaben.Einfach(null, null);

        public Parteiangaben? Lieferung { get; init; }

        public string? ZuZahlen { get; init; }
        public string? Hinweis { get; init; }
        public IReadOnlyList<string> Bemerkungen { get; init; } = Array.Empty<string>();

        /// <summary>Die Zeile zur Bezeichnung, in Karte und Zahlung.</summary>
        public Kartenzeile? Zeile(string bezeichnung)
        {
            // The card lines are searched before the payment lines, so if a label appears in both,
            // the card line is returned.
            foreach (Kartenzeile eine in Zeilen)
            {
                if (eine.Bezeichnung == bezeichnung) return eine;
            }
            foreach (Kartenzeile eine in Zahlung)
            {
                if (eine.Bezeichnung == bezeichnung) return eine;
            }
            return null;
        }
    }

    /// <summary>
    /// Was die Oberfläche zu einer Datei zeigt.
    /// </summary>
    internal sealed class Ansichtsergebnis
    {
        public Ansichtsergebnis(string pfad, Urteil urteil)
        {
            Pfad = pfad;
            Urteil = urteil;
        }

        public string Pfad { get; }
        /// <summary>
        /// Name is only the file name taken from Pfad, so two files with the same name in different
        /// folders show the same Name.
        /// </summary>
        public string Name => Path.GetFileName(Pfad);

        public Urteil Urteil { get; }

        public string? Profil { get; init; }

        public string? Partner { get; init; }

        /// <summary>Worauf sich das Urteil stützt.</summary>
        public string? Grundlage { get; init; }

        /// <summary>
        /// Ein Hinweis zum Urteil, etwa bei Nicht prüfbar oder Abgebrochen.
        /// </summary>
        public string? Hinweis { get; init; }

        #region Nachweis

        public IReadOnlyList<Befundansicht> Befunde { get; init; } = Array.Empty<Befundansicht>();

        #endregion

        #region Rechnung

        public Rechnungsangaben? Rechnung { get; init; }

        #endregion

        #region Reparatur

        public Reparaturstand? Reparaturstand { get; init; }

        #endregion
    }
}
