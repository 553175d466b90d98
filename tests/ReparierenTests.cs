using System;
using System.IO;
using System.Linq;
using Talrolor.ERechnung.Programm;
using Xunit;

namespace Talrolor.ERechnung.Tests
{
    /// <summary>Reparieren aus dem Hauptfenster mit der echten Quelle, bis zum Lizenztor und dahinter.</summary>
    public class ReparierenTests
    {
        /// <summary>
        /// Nur für Tests: lässt jede Reparatur durch, außer eine Kontingentsperre ist gegeben. Kommt allein über
        /// den Testzugang Berechtigung ins Fenster.
        /// </summary>
        private sealed class Durchlass : IBerechtigung
        {
            private readonly Sperre _kontingent;
            public int Gezaehlt;
            public Durchlass(Sperre kontingent = null) { _kontingent = kontingent; }
            public bool Entwickler => false;
            public Sperre Grundsaetzlich() => null;
            public bool IstBestaetigt(string email) => true;
            public int? Rest() => _kontingent == null ? (int?)null : 0;
            public Sperre Kontingentsperre() => _kontingent;
            public void Zaehle() => Gezaehlt++;
            public Lizenzanzeige Anzeige() => new Lizenzanzeige("Testlizenz", null, _kontingent != null);
        }

        /// <summary>Hält einstellungen.json des Nutzers fest und stellt sie am Ende wieder her.</summary>
        private sealed class Einstellungssicherung : IDisposable
        {
            private readonly byte[] _vorher = File.Exists(Ablageorte.Einstellungen) ? File.ReadAllBytes(Ablageorte.Einstellungen) : null;

            public Einstellungssicherung() { new Einstellungen().Speichern(); }

            public void Dispose()
            {
                if (_vorher != null) File.WriteAllBytes(Ablageorte.Einstellungen, _vorher);
                else File.Delete(Ablageorte.Einstellungen);
            }
        }

        private static string Ordner() => ProgrammTests.Ordner();

        private static void Warten(Func<bool> fertig) => ProgrammTests.Warten(fertig);

        private static string Daten(string name) => File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Daten", name));

        /// <summary>Eine Rechnung als Datei im Ordner; ohne Text die gleichnamige aus tests/Daten.</summary>
        private static string Kopie(string ordner, string name, string text = null)
        {
            var pfad = Path.Combine(ordner, name);
            File.WriteAllText(pfad, text ?? Daten(name));
            return pfad;
        }

        /// <summary>Das Fenster wie in Main, mit den Regeln neben der EXE; gemerkte Angaben nur im Speicher.</summary>
        private static Hauptfenster Fenster(params string[] dateien)
        {
            var optionen = Startoptionen.Lesen(new string[0]);
            var quelle = Regelquelle.Erzeugen();
            ((KernPruefquelle)quelle).KernReparatur.Merkliste = new Talrolor.ERechnung.Reparatur.Nachtragen.Merkliste();
            var f = new Hauptfenster(optionen, quelle, 1f, null, Programm.Programm.Berechtigung(optionen));
            f.Show();
            f.Hinzufuegen(dateien);
            Warten(() => f.Liste.Eintraege.Count == dateien.Length && !f.PruefungLaeuft);
            return f;
        }

        /// <summary>Öffnet den Plan zur ersten Datei über „Reparieren“ im Urteilskopf.</summary>
        private static Reparaturansicht PlanOeffnen(Hauptfenster f)
        {
            f.Liste.Auswahl = 0;
            f.Urteilskopf.Reparieren.PerformClickIntern();
            var ansicht = f.Reparaturansicht;
            Warten(() => ansicht.Modus == Ansichtsmodus.Plan && !ansicht.Arbeitet);
            return ansicht;
        }

        /// <summary>Öffnet den Plan und füllt ihn aus: Käuferreferenz (gemerkt), Summe an die Positionen anpassen.</summary>
        private static Reparaturansicht PlanAusfuellen(Hauptfenster f)
        {
            var ansicht = PlanOeffnen(f);
            var bt10 = ansicht.Vorlage.Felder.Single(p => p.Bt == "BT-10");
            ansicht.Setze(bt10.Schluessel, "04011000-1234512345-06");
            ansicht.Merken(bt10.Schluessel, true);
            ansicht.Bestaetige(ansicht.Vorlage.Bestaetigen.Single().Nummer, 0);
            return ansicht;
        }

        // Reparieren am Tor: der Plan zeigt, was repariert wird, und die Sperre; „Reparieren und speichern“
        // prüft erst die Angaben (hier die fehlende Adresse des Erstellers) und hält dann an der Sperre der
        // Standardfreischaltung. Es entsteht keine Datei.
        [Fact]
        public void PlanZeigtDieReparaturUndDasTorBleibtZu()
        {
            var ordner = Ordner();
            try
            {
                Assert.IsType<Platzhalterberechtigung>(Freischaltung.Standard());
                var ohneErsteller = Daten("ubl-regelfehler.xml")
                    .Replace("<cbc:EndpointID schemeID=\"EM\">rechnung@tischlerei-berger.de</cbc:EndpointID>", "")
                    .Replace("<cbc:ElectronicMail>jana.berger@tischlerei-berger.de</cbc:ElectronicMail>", "");
                using (var f = Fenster(Kopie(ordner, "ubl-regelfehler.xml", ohneErsteller)))
                {
                    Assert.Equal(Platzhalterberechtigung.Anzeigetext, f.Status.Reparaturtext);
                    var ansicht = PlanAusfuellen(f);
                    Assert.Contains(Platzhalterberechtigung.Titel, ansicht.Inhalt);
                    Assert.Contains("Käuferreferenz (Leitweg-ID)", ansicht.Inhalt);
                    Assert.Equal(new[] { Eingabeposten.Ersteller, "BT-10" }, ansicht.Feldschluessel);

                    ansicht.Setze(Eingabeposten.Ersteller, "keine-adresse");
                    Assert.True(ansicht.Druecke(Reparaturansicht.TextReparieren));
                    Assert.Equal(Hauptfenster.MeldungPruefen, ansicht.Fussmeldung);
                    Assert.NotNull(ansicht.Feldmeldung(Eingabeposten.Ersteller));

                    ansicht.Setze(Eingabeposten.Ersteller, "jana.berger@tischlerei-berger.de");
                    Assert.True(ansicht.Druecke(Reparaturansicht.TextReparieren));
                    Assert.Equal(Platzhalterberechtigung.Hinweis, ansicht.Fussmeldung);
                    Assert.Equal(Ansichtsmodus.Plan, ansicht.Modus);
                    Assert.False(f.ReparaturArbeitet);
                    Assert.Single(Directory.GetFiles(ordner));
                }
            }
            finally { Directory.Delete(ordner, true); }
        }

        // Reparieren hinter dem Tor (nur mit der Test-Berechtigung): KernReparatur repariert, Reparaturablage legt
        // „<name> (repariert).xml“ im Ausgabeordner ab, die Kopie wird neu geprüft, Änderungsliste und Bericht
        // lassen sich speichern, die Angaben sind gemerkt.
        [Fact]
        public void HinterDemTorWirdRepariertUndGespeichert()
        {
            var ordner = Ordner();
            var ausgabe = Ordner();
            try
            {
                using (new Einstellungssicherung())
                using (var f = Fenster(Kopie(ordner, "ubl-regelfehler.xml")))
                {
                    var durchlass = new Durchlass();
                    f.Berechtigung = durchlass;
                    f.Ausgabeordner = () => ausgabe;
                    var ansicht = PlanAusfuellen(f);
                    Assert.True(ansicht.Druecke(Reparaturansicht.TextReparieren));
                    Warten(() => !f.ReparaturArbeitet && ansicht.Modus != Ansichtsmodus.Plan);

                    var kopie = Path.Combine(ausgabe, "ubl-regelfehler (repariert).xml");
                    Assert.Equal(Ansichtsmodus.Ergebnis, ansicht.Modus);
                    Assert.Equal(kopie, ansicht.Datei);
                    Assert.True(ansicht.Ausgang.Gueltig);
                    Assert.Contains("<cbc:BuyerReference>04011000-1234512345-06</cbc:BuyerReference>", File.ReadAllText(kopie));
                    Assert.Equal(1, durchlass.Gezaehlt);

                    Assert.True(ansicht.Druecke(Reparaturansicht.TextAlsText));
                    var text = File.ReadAllLines(Path.ChangeExtension(kopie, ".txt"));
                    Assert.Equal(Reparaturablage.Textkennung, text[0]);
                    Assert.Contains(text, z => z.Contains("04011000-1234512345-06"));

                    Warten(() => ansicht.BerichtBereit);
                    Assert.Equal(Urteil.Gueltig, f.Liste.Eintraege[f.Liste.IndexVon(kopie)].Urteil);
                    Assert.True(ansicht.Druecke(Reparaturansicht.TextBericht));
                    // Ohne eingestellten Ordner kommt der Bericht neben die reparierte Kopie.
                    Assert.Contains("Was repariert wurde", File.ReadAllText(Path.Combine(ausgabe, "ubl-regelfehler (repariert) Prüfbericht.html")));

                    // Die gemerkte Käuferreferenz belegt den nächsten Plan für denselben Kunden vor.
                    f.MerkenFertig.Wait();
                    var feld = PlanOeffnen(f).Vorlage.Felder.Single(p => p.Bt == "BT-10");
                    Assert.Equal(Merkart.Kunde, feld.Merken);
                    Assert.True(feld.Gemerkt);
                    Assert.Equal("04011000-1234512345-06", feld.Vorbelegung);
                }
            }
            finally { Directory.Delete(ordner, true); Directory.Delete(ausgabe, true); }
        }

        // „Alle reparieren“ ab zwei Fällen; mit der Standardfreischaltung bleibt der Start gesperrt, hinter
        // dem Tor repariert der Lauf beide rein automatischen Rechnungen und speichert sie neben den Originalen.
        [Fact]
        public void AlleReparierenHinterDemselbenTor()
        {
            var ordner = Ordner();
            try
            {
                // Das Land des Käufers ausgeschrieben (BR-CL-14) wird ohne Rückfrage zum Code DE.
                var text = System.Text.Encoding.UTF8.GetString(Einbettung.Bytes(Selbsttest.Beispiel));
                var land = text.LastIndexOf(">DE<", StringComparison.Ordinal);
                text = text.Substring(0, land) + ">Deutschland<" + text.Substring(land + 4);
                using (var f = Fenster(Kopie(ordner, "a.xml", text), Kopie(ordner, "b.xml", text)))
                {
                    Assert.True(f.Sammelleiste.Sichtbar);
                    Assert.Equal(2, f.Sammelleiste.Anzahl);
                    var ansicht = f.Reparaturansicht;
                    f.Sammelleiste.Knopf.PerformClickIntern();
                    Assert.Equal(Ansichtsmodus.Sammel, ansicht.Modus);
                    Assert.Contains(Platzhalterberechtigung.Titel, ansicht.Inhalt);
                    Assert.False(ansicht.Druecke(Reparaturansicht.SammelKnopf(2)));

                    var durchlass = new Durchlass();
                    f.Berechtigung = durchlass;
                    f.Ausgabeordner = () => null;
                    f.Sammelleiste.Knopf.PerformClickIntern();
                    Assert.True(ansicht.Druecke(Reparaturansicht.SammelKnopf(2)));
                    Warten(() => !f.SammelLaeuft && ansicht.Modus == Ansichtsmodus.SammelFertig);
                    Assert.Equal((2, 0, 0), f.SammelErgebnis);
                    Assert.Equal(2, durchlass.Gezaehlt);
                    Assert.True(File.Exists(Path.Combine(ordner, "a (repariert).xml")));
                    Assert.DoesNotContain("Deutschland", File.ReadAllText(Path.Combine(ordner, "b (repariert).xml")));
                    Assert.Equal("alle repariert", f.Sammelleiste.Zaehlertext);
                }
            }
            finally { Directory.Delete(ordner, true); }
        }

        // Der Ordner aus der Speicherortkarte geht über Einstellungen und JsonDaten in einstellungen.json und
        // gilt fürs Speichern; ist er verschwunden, setzt das nächste Öffnen auf „neben der Rechnung“ zurück.
        [Fact]
        public void AusgabeordnerBleibtGemerktUndFaelltZurueck()
        {
            var ordner = Ordner();
            var gewaehlt = Ordner();
            try
            {
                using (new Einstellungssicherung())
                using (var f = Fenster(Kopie(ordner, "ubl-regelfehler.xml")))
                {
                    f.OrdnerDialog = vorher => gewaehlt;
                    var ansicht = PlanOeffnen(f);
                    ansicht.SpeicherortWaehlen(true);
                    Assert.Equal(gewaehlt, ansicht.SpeicherOrdner);
                    Assert.Equal(gewaehlt, JsonDaten.Lesen<Einstellungen>(File.ReadAllText(Ablageorte.Einstellungen)).Ausgabeordner);
                    Assert.Equal(gewaehlt, f.Ausgabeordner());

                    Directory.Delete(gewaehlt);
                    Assert.True(ansicht.Druecke(Reparaturansicht.TextAbbrechen));
                    PlanOeffnen(f);
                    Assert.Null(ansicht.SpeicherOrdner);
                    Assert.Equal(Hauptfenster.HinweisOrdnerFehlt(gewaehlt), ansicht.SpeicherortHinweis);
                    Assert.Null(Einstellungen.Laden().Ausgabeordner);
                }
            }
            finally { Directory.Delete(ordner, true); if (Directory.Exists(gewaehlt)) Directory.Delete(gewaehlt); }
        }

        // Eine Kontingentsperre hält „Reparieren und speichern“ an und zeigt die Kaufwege; der Kauflink der
        // Statuszeile und der Sperrkarte öffnet die Kaufseite, nach der Lizenzeingabe ist die Sperre fort.
        [Fact]
        public void KontingentsperreHaeltAnUndKaufenOeffnetDieKaufseite()
        {
            var ordner = Ordner();
            try
            {
                using (var f = Fenster(Kopie(ordner, "ubl-regelfehler.xml")))
                {
                    var sperre = new Sperre(Freischaltung.TitelAufgebraucht, "Alle kostenlosen Reparaturen sind genutzt.", kaufen: true);
                    f.Berechtigung = new Durchlass(sperre);
                    var geoeffnet = new System.Collections.Generic.List<string>();
                    f.Browser = geoeffnet.Add;
                    var ansicht = PlanAusfuellen(f);
                    Assert.Contains(Freischaltung.TitelAufgebraucht, ansicht.Inhalt);

                    Assert.True(ansicht.Druecke(Reparaturansicht.TextReparieren));
                    Assert.Equal(sperre.Text, ansicht.Fussmeldung);
                    Assert.Single(Directory.GetFiles(ordner));

                    Assert.True(ansicht.Druecke(Reparaturansicht.TextKaufen));
                    f.Status.KaufenKlicken();
                    Assert.Equal(new[] { Freischaltung.Kaufseite, Freischaltung.Kaufseite }, geoeffnet);

                    f.LizenzdialogErsatz = () => f.Berechtigung = new Durchlass();
                    Assert.True(ansicht.Druecke(Reparaturansicht.TextLizenzEingeben));
                    Assert.DoesNotContain(Freischaltung.TitelAufgebraucht, ansicht.Inhalt);
                    Assert.Equal("04011000-1234512345-06", ansicht.Wert(ansicht.Vorlage.Felder.Single(p => p.Bt == "BT-10").Schluessel));
                }
            }
            finally { Directory.Delete(ordner, true); }
        }
    }
}
