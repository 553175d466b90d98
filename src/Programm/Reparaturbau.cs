/*
 * Turns a repair plan into the template the workshop shows, and turns the workshop's inputs back
 * into answers for the repair. Vorlage builds its cards from the plan lists: single proposals go
 * through Posten and are merged by Zusammen, and input fields come from Felder, Gruppiert and
 * Gruppenhinweis. Antworten reads the indices the template handed out and maps them back to the
 * same Planstand lists, so both sides rely on the order of s.Vorstufen, s.Bestaetigen and their
 * alternatives. Titel gives every finding the same heading in every list. Zeile and Berichtszeilen
 * turn change lists into display rows and report text. The class is static and keeps no state
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Reparatur;
using Talrolor.ERechnung.Reparatur.Nachtragen;
using Talrolor.ERechnung.Texte;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>
    /// Baut aus einem Reparaturplan die Vorlage für die Werkstatt und aus den Eingaben
    /// des Benutzers die Antworten an die Reparatur.
    /// </summary>
    internal static class Reparaturbau
    {
        /// <summary>
        /// Vorlage uses this title and its explanation for a prerequisite step whose description
        /// mentions XRechnung 3.0, and the Kennung pair for every other step.
        /// </summary>
        public const string HebenTitel = "Auf XRechnung 3.0 heben";
        public const string HebenErklaerung = "Die Rechnung nutzt die Kennung einer älteren Fassung. Wir setzen die Kennung von XRechnung 3.0 und prüfen die Rechnung danach neu. Dann siehst du, was noch zu tun ist.";
        public const string KennungTitel = "Kennung korrigieren";
        public const string KennungErklaerung = "Die Kennung des Profils ist anders geschrieben als vorgesehen. Wir korrigieren sie und prüfen die Rechnung danach neu.";
        /// <summary>
        /// Gruppenhinweis uses this prefix when exactly one other way to satisfy the field exists.
        /// </summary>
        public const string TextGruppe = "Statt dieser Angabe genügt auch: ";

        /// <summary>Der Titel eines Befunds nach der gesammelten Erklärung.</summary>
        public static string Titel(Befund b)
        {
            // This code gets a fixed heading and never reaches the explanation catalogue.
            if (b.Code == "IC-ERSTELLER-EMAIL")
                return "Die E-Mail-Adresse des Erstellers fehlt in der Rechnung.";
            var text = Erklaerungen.Erklaere(b);
            // When the catalogue does not know the finding, its raw message becomes the title;
            // either text is cleaned the same way.
            return Kartenformat.Sauber(text.Bekannt ? text.Titel : b.Meldung);
        }

        /// <summary>
        /// Ordnet jedem Befundcode der Pläne seinen Titel zu, damit derselbe Text
        /// an allen Stellen erscheint.
        /// </summary>
        public static Func<string, string> Titelfunktion(
            params Reparaturplan[] plaene)
        {
            // The first title found for a code is kept, so later plans never replace a title
            // already stored.
            var merken = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var plan in plaene)
            {
                // Null plans are skipped, so callers may pass optional plans straight through.
                if (plan == null) continue;
                // Proposals behind entries already handled are included, so codes from earlier
                // rounds still resolve to a title.
                foreach (var vorschlag in plan.Alle.Concat(
                    plan.Vorher.Eintraege.Select(e => e.Vorschlag)))
                {
                    if (!merken.ContainsKey(vorschlag.Befund.Code))
                        merken[vorschlag.Befund.Code] = Titel(vorschlag.Befund);
                }
            }
            // The dictionary is filled once and captured by the returned function; codes not seen
            // in any plan yield null.
            return c => merken.TryGetValue(c, out var t) ? t : null;
        }

        /// <summary>Wie ein Befund im Plan repariert wird.</summary>
        public static Reparatur Klasse(Reparaturplan plan, Befund b)
        {
            // Nachtragen maps to Selbst, and any class not listed here falls through to Keine.
            switch (plan.KlasseVon(b))
            {
                case Reparaturklasse.Automatisch:
                    return Reparatur.Automatisch;
                case Reparaturklasse.Bestaetigen:
                    return Reparatur.Bestaetigen;
                case Reparaturklasse.Nachtragen:
                    return Reparatur.Selbst;
                default:
                    return Reparatur.Keine;
            }
        }

        /// <summary>
        /// A proposal that has no Hauptvorschlag stands on its own; dependent proposals are left
        /// out of the lists and checks that use this test.
        /// </summary>
        private static bool Eigen(Vorschlag v) => v.Hauptvorschlag == null;

        /// <summary>Lässt sich die Rechnung ohne Rückfrage reparieren?</summary>
        public static bool NurAutomatisch(Reparaturplan plan, string ersteller)
        {
            // The silent path needs a repairable plan in its first round, a known creator and a
            // PDF without a signature.
            if (!plan.IstReparierbar || plan.Runde != 1 || ersteller == null || plan.PdfSigniert)
                return false;
            if (plan.Bestaetigen.Any(Eigen))
                return false;
            // Any own prerequisite step that is not automatic needs the user, so the silent path
            // is off.
            if (plan.Vorstufen.Any(v => v.Klasse != Reparaturklasse.Automatisch && Eigen(v)))
                return false;
            // Every requested input must be either a creator address field, which is filled from
            // the creator, or backed only by info-level findings.
            if (!plan.Angaben.All(a => Erstelleradresse.IstAdressfeld(a.Bt) || NurInfo(a.Vorschlaege)))
                return false;
            // At least one real change must remain. For example, no automatic steps, no
            // prerequisite steps and two info-only Nachtragen proposals sum to zero, so the result
            // is false.
            return plan.Automatisch.Count + plan.Vorstufen.Count
                + plan.Nachtragen.Count(v => !NurInfo(new[] { v })) > 0;
        }

        /// <summary>
        /// All on an empty sequence is true, so a field without proposals counts as info-only.
        /// </summary>
        private static bool NurInfo(IEnumerable<Vorschlag> v) =>
            v.All(x => x.Befund.Schwere == Kern.Schwere.Info);

        public static Reparaturstand Stand(Reparaturplan plan, string ersteller)
        {
            // NurInfo is also true when the plan has no findings at all.
            return new Reparaturstand
            {
                Reparierbar = plan.IstReparierbar,
                NurAutomatisch = NurAutomatisch(plan, ersteller),
                NurWarnungen = plan.NurWarnungen,
                NurInfo = !plan.Grundlage.Befunde.Any(b => b.Schwere != Kern.Schwere.Info),
                Ersteller = ersteller
            };
        }

        /// <summary>Die Vorlage der Werkstatt für einen Planstand.</summary>
        public static Reparaturvorlage Vorlage(string pfad, Planstand s, IReadOnlyDictionary<string, string> gemerkt, string meldung = null, string zwischenstand = null)
        {
            var plan = s.Plan;
            // Automatic prerequisite steps and automatic proposals share one card list; only own
            // proposals are included, and duplicates are merged and counted.
            var automatisch = Zusammen(plan.Vorstufen.Where(v => v.Klasse == Reparaturklasse.Automatisch && Eigen(v)).Concat(plan.Automatisch.Where(Eigen)).Select(Posten));
            // The index i is the position in s.Vorstufen; Antworten uses the same number to find
            // the step again.
            var vorstufen = s.Vorstufen.Select((v, i) =>
            {
                // The title is chosen by a text match on the step description.
                var heben = v.Beschreibung.Contains("XRechnung 3.0");
                return new Vorstufenposten(i, heben ? HebenTitel : KennungTitel,
                    heben ? HebenErklaerung : KennungErklaerung)
                { Alt = Wert(v.Alt), Neu = Wert(v.Neu) };
            }).ToList();
            // The card index, and each alternative's position in the card, are what Antworten
            // later reads back as key and value.
            var bestaetigen = s.Bestaetigen.Select((v, i) =>
            {
                var zeilen = v.Aenderungen.Select(Feldzeile).ToList();
                return new Bestaetigungsposten(i, Titel(v.Befund),
                    Kartenformat.Sauber(v.Beschreibung))
                { Code = v.Befund.Code,
                  Alt = zeilen.Count > 0 ? null : Wert(v.Alt),
                  Neu = zeilen.Count > 0 ? null : Wert(v.Neu),
                  Einzelheiten = zeilen,
                  Alternativen = v.Alternativen.Select(a => new Wahlmoeglichkeit(
                      Kartenformat.Sauber(a.Beschreibung), Wert(a.Neu), a.Repariert, null)
                  { Einzelheiten = a.Aenderungen.Select(Feldzeile).ToList() }).ToList(),
                };
            }).ToList();
            // Findings that cannot be repaired carry no values; identical ones are merged like the
            // automatic cards.
            var nicht = Zusammen(plan.NichtReparierbar.Where(Eigen).Select(v =>
                new Reparaturposten(Kartenformat.Sauber(v.Beschreibung), null, null)
                { Titel = Titel(v.Befund), Code = v.Befund.Code }));
            // Entries already done in earlier rounds are shown through Zeile, keeping only title,
            // values and raw text.
            var schonErledigt = plan.Vorher.Eintraege.Select(e =>
            {
                var z = Zeile(e);
                return new Reparaturposten(z.Titel, z.Alt, z.Neu) { Roh = z.Roh };
            }).ToList();
            return new Reparaturvorlage(pfad)
            {
                Runde = plan.Runde, Meldung = meldung, Zwischenstand = zwischenstand,
                SchonErledigt = schonErledigt, Sperrgrund = plan.Sperrgrund,
                Vorstufen = vorstufen, Automatisch = automatisch, Bestaetigen = bestaetigen,
                Felder = Felder(s, gemerkt), Nicht = nicht,
                Hinweise = plan.Hinweise.Select(Kartenformat.Sauber).ToList(),
                IstPdf = plan.IstPdf, PdfSigniert = plan.PdfSigniert, NurWarnungen = s.NurWarnungen,
                NurAutomatisch = NurAutomatisch(plan, s.Ersteller),
                Ersteller = s.Ersteller, Bezug = s
            };
        }

        /// <summary>Fasst gleiche Posten zusammen und zählt sie.</summary>
        private static List<Reparaturposten> Zusammen(IEnumerable<Reparaturposten> posten)
        {
            var liste = new List<Reparaturposten>();
            // The NUL separators keep different splits, such as "ab"+"c" and "a"+"bc", from
            // building the same key. A null part joins as empty, so null and "" values fall into
            // one group. Code and Roh are not part of the key, so the first item's values are
            // used. Three identical posten become one with Anzahl 3.
            foreach (var gruppe in posten.GroupBy(x => x.Text + "\0" + x.Alt + "\0" + x.Neu + "\0" + x.Titel))
            {
                var erster = gruppe.First();
                liste.Add(new Reparaturposten(erster.Text, erster.Alt, erster.Neu)
                { Titel = erster.Titel, Code = erster.Code, Anzahl = gruppe.Count(), Roh = erster.Roh });
            }
            return liste;
        }

        /// <summary>Die Feldliste: Ersteller zuerst, dann die Angabefelder, nach Gruppen geordnet.</summary>
        private static List<Eingabeposten> Felder(Planstand s, IReadOnlyDictionary<string, string> gemerkt)
        {
            var plan = s.Plan;
            var liste = new List<Eingabeposten>();
            // The creator field only appears when the creator is unknown and the plan can be
            // repaired at all; it is mandatory and always comes first.
            if (s.Ersteller == null && plan.IstReparierbar)
            {
                // Vorbelegt wird die erste gültige E-Mail-Adresse aus den Adressfeldern des Erstellers.
                var vorbelegung = plan.Angaben
                    .Where(a => Erstelleradresse.IstAdressfeld(a.Bt) && a.Bt != "BT-34-1")
                    .Select(a => a.Feld.Vorbelegung)
                    .FirstOrDefault(w => w != null && Eingabepruefung.Email(w).Gueltig);
                liste.Add(new Eingabeposten(Eingabeposten.Ersteller,
                    "Deine E-Mail-Adresse als Ersteller", "Mit dieser Adresse bestätigst du, dass die Rechnung von dir stammt. Sie fehlt in der Rechnung und wird als E-Mail-Adresse des Verkäufers eingetragen.")
                { Pflicht = true, Vorbelegung = vorbelegung, Muster = "name@firma.de" });
            }
            foreach (var a in plan.Angaben)
            {
                // Address fields of the creator are shown locked when the creator is known and
                // left out otherwise. Either way they skip the normal field handling below.
                if (Erstelleradresse.IstAdressfeld(a.Bt))
                {
                    if (s.Ersteller != null)
                    {
                        liste.Add(new Eingabeposten(a.Schluessel, Kartenformat.Sauber(a.Bezeichnung),
                            "Die Adresse des Erstellers steht in der Rechnung und lässt sich hier nicht ändern.")
                        {
                            Bt = a.Bt,
                            Vorbelegung = Erstelleradresse.WertFuer(a.Bt, s.Ersteller),
                            Gesperrt = true,
                            Wegen = Wegen(a)
                        });
                    }
                    continue;
                }
                var f = a.Feld;
                // The remembered values are applied to a one-element array, and only that
                // element's pre-fill is read.
                var vor = Merkliste.Vorbelegen(new[] { f }, gemerkt)[0].Vorbelegung;
                // Customer memory needs a known customer, and both kinds of memory need a field
                // that Merkliste allows; otherwise the value is not remembered.
                var merken = f.MerkenEbene == Talrolor.ERechnung.Reparatur.Merkebene.Absender
                    && Merkliste.IstMerkbaresFeld(f.Bt)
                    ? Merkart.Absender
                    : f.MerkenEbene == Talrolor.ERechnung.Reparatur.Merkebene.Kunde
                      && s.Kunde != null
                      && Merkliste.IstMerkbaresFeld(f.Bt)
                      ? Merkart.Kunde
                      : Merkart.Keine;
                liste.Add(new Eingabeposten(a.Schluessel, Kartenformat.Sauber(a.Bezeichnung), Kartenformat.Sauber(f.Erklaerung))
                {
                    Bt = a.Bt.StartsWith("BT-", StringComparison.Ordinal) ? a.Bt : null,
                    Pflicht = a.Pflicht,
                    Vorbelegung = f.Pruefart == Feldtyp.Datum ? DatumDeutsch(vor) : vor,
                    Gemerkt = vor != null && vor != f.Vorbelegung,
                    Merken = merken,
                    Auswahl = f.Auswahl.Select(x => new Wahlmoeglichkeit(Kartenformat.Sauber(x.Beschreibung), null, true, x.Wert)).ToList(),
                    Gruppe = plan.Angaben.Count(x => x.Feld.Gruppe == f.Gruppe) > 1 ? f.Gruppe : null,
                    Gruppenhinweis = a.Pflicht ? null : Gruppenhinweis(a),
                    Wegen = Wegen(a),
                    Muster = Muster(f)
                });
            }
            return Gruppiert(liste);
        }

        /// <summary>
        /// Ein Hinweis, welche anderen Angaben derselben Gruppe statt dieser genügen;
        /// null, wenn es keine gibt.
        /// </summary>
        internal static string Gruppenhinweis(Angabefeld Angabe)
        {
            // Each entry pairs a finding title with the other fields that could stand in for this
            // one.
            var wege = new List<(string Titel, List<string> Andere)>();
            foreach (Vorschlag vorschlag in Angabe.Vorschlaege)
            {
                // Proposals without a Nachtrag offer no alternative fields and are skipped.
                if (vorschlag.Nachtrag is not Nachtrag nachtrag) continue;
                // The field's own entry inside the Nachtrag is found by key; its group then
                // decides which other fields count as alternatives.
                var eigen = nachtrag.Felder.FirstOrDefault(
                    x => Angabefeld.SchluesselVon(x) == Angabe.Schluessel);
                if (eigen == null) continue;
                var andere = nachtrag.Felder
                    .Where(x => x.Gruppe == eigen.Gruppe
                        && Angabefeld.SchluesselVon(x) != Angabe.Schluessel)
                    .Select(x => Kartenformat.Sauber(x.Bezeichnung) + " (" + x.Bt + ")")
                    .ToList();
                var titel = Titel(vorschlag.Befund);
                // A way is dropped when its title or its exact list of fields has already been
                // added.
                if (andere.Count > 0
                    && !wege.Any(t => t.Titel == titel || t.Andere.SequenceEqual(andere)))
                    wege.Add((titel, andere));
            }
            if (wege.Count == 0) return null;
            // With one way the text reads like "Statt dieser Angabe genügt auch: A (BT-x) oder B
            // (BT-y)."
            if (wege.Count == 1)
                return TextGruppe + Aufzaehlung(wege[0].Andere, " oder ") + ".";
            // With several ways the finding titles are joined with " und ", and the sets of
            // alternatives are joined with ", und dazu ".
            return "Deckt " + Aufzaehlung(wege.Select(t => "„" + t.Titel + "“").ToList(), " und ") + " zugleich ab. "
                + "Ohne diese Angabe brauchst du stattdessen: " + string.Join(", und dazu ", wege.Select(t => Aufzaehlung(t.Andere, " oder "))) + ".";
        }

        /// <summary>
        /// Ordnet die Felder so, dass alle Felder einer Gruppe direkt hinter dem
        /// ersten Feld dieser Gruppe stehen.
        /// </summary>
        internal static List<Eingabeposten> Gruppiert(List<Eingabeposten> felder)
        {
            var ergebnis = new List<Eingabeposten>();
            foreach (var feld in felder)
            {
                // Fields already pulled forward by their group are skipped. For example, [A in g1,
                // B, C in g1] becomes [A, C, B].
                if (ergebnis.Contains(feld)) continue;
                ergebnis.Add(feld);
                if (feld.Gruppe != null)
                    ergebnis.AddRange(felder.Where(x => !ReferenceEquals(x, feld)
                        && x.Gruppe == feld.Gruppe && !ergebnis.Contains(x)));
            }
            return ergebnis;
        }

        /// <summary>
        /// Repeated titles are removed before joining, so a field tied to several proposals of the
        /// same finding shows that title once.
        /// </summary>
        private static string Wegen(Angabefeld Angabe) =>
            string.Join("; ", Angabe.Vorschlaege.Select(v => Titel(v.Befund)).Distinct());

        /// <summary>
        /// Ein Datum im Format JJJJ-MM-TT ins deutsche Format TT.MM.JJJJ;
        /// alles andere kommt unveraendert zurueck.
        /// </summary>
        internal static string DatumDeutsch(string wert)
        {
            // Only an exact yyyy-MM-dd value, after trimming and parsed with the invariant
            // culture, is converted; null and every other value come back unchanged and untrimmed.
            return wert != null
                && DateTime.TryParseExact(wert.Trim(), "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var d)
                    ? d.ToString("dd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture)
                    : wert;
        }

        private static string Muster(Talrolor.ERechnung.Reparatur.Nachtragen.Nachtragefeld f)
        {
            // Code fields list their allowed values only when there are one to six of them; longer
            // lists get no pattern.
            return f.Pruefart switch
            {
                Feldtyp.Datum => "TT.MM.JJJJ",
                Feldtyp.Iban => "DE12 3456 7890 1234 5678 90",
                Feldtyp.Email => "name@firma.de",
                Feldtyp.Zahl => "Zahl, etwa 12,50",
                Feldtyp.Code when f.Codes != null && f.Codes.Count > 0 && f.Codes.Count <= 6
                    => "einer von " + string.Join(", ", f.Codes),
                _ => null
            };
        }

        /// <summary>Wandelt die Eingaben der Werkstatt in Antworten an die Reparatur.</summary>
        public static Reparaturantworten Antworten(Planstand s, Reparatureingaben e)
        {
            // The signature override choice is passed through unchanged.
            var a = new Reparaturantworten { SignaturUeberschreiben = e.SignaturUeberschreiben };
            foreach (var i in e.Vorstufen)
            {
                // Indices outside s.Vorstufen are ignored without error.
                if (i >= 0 && i < s.Vorstufen.Count) a.Vorstufe(s.Vorstufen[i]);
            }
            foreach (var paar in e.Bestaetigt)
            {
                if (paar.Key < 0 || paar.Key >= s.Bestaetigen.Count) continue;
                var v = s.Bestaetigen[paar.Key];
                // Taking over the proposal counts only when it has operations. Any other value is
                // read as an alternative index, and values out of range are ignored.
                if (paar.Value == Reparatureingaben.Uebernehmen && v.Operationen.Count > 0) a.Bestaetige(v);
                else if (paar.Value >= 0 && paar.Value < v.Alternativen.Count) a.Waehle(v, v.Alternativen[paar.Value]);
            }
            var ersteller = Ersteller(s, e);
            foreach (var f in s.Plan.Angaben)
            {
                // Address fields are answered from the creator; without a creator they get no
                // answer at all. Every other field gets whatever the input holds for its key.
                if (Erstelleradresse.IstAdressfeld(f.Bt) && ersteller != null)
                    a.Angabe(f.Schluessel, Erstelleradresse.WertFuer(f.Bt, ersteller));
                else if (!Erstelleradresse.IstAdressfeld(f.Bt))
                    a.Angabe(f.Schluessel, e.Wert(f.Schluessel));
            }
            return a;
        }

        /// <summary>
        /// Der Ersteller aus dem Planstand; fehlt er dort, die gültige
        /// E-Mail-Adresse aus der Eingabe.
        /// </summary>
        public static string Ersteller(Planstand s, Reparatureingaben e)
        {
            if (s.Ersteller != null) return s.Ersteller;
            // A missing input is checked as an empty string, and the checked value, not the raw
            // text, is returned.
            var pruefung = Eingabepruefung.Email(e.Wert(Eingabeposten.Ersteller) ?? "");
            return pruefung.Gueltig ? pruefung.Wert : null;
        }

        /// <summary>Die nicht reparierten Befunde, je mit ihrem Grund.</summary>
        public static List<Reparaturposten> Nicht(Aenderungsliste l) =>
            l.NichtRepariert.Select(n => new Reparaturposten(
                Kartenformat.Sauber(n.Grund), null, null)
            { Titel = Titel(n.Befund), Code = n.Befund.Code }).ToList();

        /// <summary>
        /// Null stays null instead of being passed to the cleaner.
        /// </summary>
        private static string Wert(string w) => w == null ? null : Kartenformat.Sauber(w);

        /// <summary>
        /// Eine einzelne Feldabweichung, etwa „Fälligkeitsdatum (BT-9)“ mit altem und neuem Wert.
        /// </summary>
        public static Aenderungszeile Feldzeile(Talrolor.ERechnung.Reparatur.Feldaenderung f)
        {
            var titel = Kartenformat.Sauber(f.Bezeichnung);
            // The identifier is added only when the label does not already contain it, for example
            // "Fälligkeitsdatum" with BT-9 becomes "Fälligkeitsdatum (BT-9)".
            if (f.Bt != null && !titel.Contains(f.Bt))
                titel = titel + " (" + f.Bt + ")";
            // Whether the field is a date is judged from identifier and label, and decides how
            // both values are formatted.
            var datum = Anzeigewert.IstDatum(f.Bt, f.Bezeichnung);
            var alt = Wert(Anzeigewert.Format(f.Alt, f.Betragsartig, datum));
            var neu = Wert(Anzeigewert.Format(f.Neu, f.Betragsartig, datum));
            // A removed element shows only its old value; a moved one shows no values; every other
            // kind shows both.
            return f.Art switch
            {
                Aenderungsart.ElementEntfernt => new Aenderungszeile(titel + " entfernt", alt, null, null)
                    { Roh = Anzeigewert.Roh(f.Alt, null, alt, null) },
                Aenderungsart.Verschoben => new Aenderungszeile(titel + " an die richtige Stelle gerückt", null, null, null),
                _ => new Aenderungszeile(titel, alt, neu, null)
                    { Roh = Anzeigewert.Roh(f.Alt, f.Neu, alt, neu) },
            };
        }

        /// <summary>
        /// Ein Vorschlag als Posten. Hat er genau eine Feldabweichung, kommen die Werte
        /// und der Roh-Wortlaut aus dieser.
        /// </summary>
        private static Reparaturposten Posten(Vorschlag v)
        {
            var alt = Wert(v.Alt);
            var neu = Wert(v.Neu);
            string roh = null;
            // With exactly one field change, that change's formatted values win. Where the change
            // gives null, the proposal's own value is kept.
            if (v.Aenderungen.Count == 1)
            {
                var zeile = Feldzeile(v.Aenderungen[0]);
                // The field line is used only when the proposal itself carries an old or new
                // value.
                if (v.Alt != null || v.Neu != null)
                {
                    alt = zeile.Alt ?? alt;
                    neu = zeile.Neu ?? neu;
                    roh = zeile.Roh;
                }
            }
            return new Reparaturposten(Kartenformat.Sauber(v.Beschreibung), alt, neu)
            { Titel = Titel(v.Befund), Code = v.Befund.Code, Roh = roh };
        }

        /// <summary>
        /// Der Titel eines Änderungseintrags: Bezeichnung mit Feld, sonst die Beschreibung.
        /// </summary>
        public static string Zeilentitel(Talrolor.ERechnung.Reparatur.Aenderungseintrag e)
        {
            // The description is used when the field or label is missing, or when the label just
            // repeats the field.
            if (e.Feld == null || e.Bezeichnung == null || e.Bezeichnung == e.Feld)
                return Kartenformat.Sauber(e.Beschreibung);
            return Kartenformat.Sauber(e.Bezeichnung + " (" + e.Feld + ")");
        }

        public static Aenderungszeile Zeile(Talrolor.ERechnung.Reparatur.Aenderungseintrag e)
        {
            var titel = Zeilentitel(e);
            // Only recomputed confirmations are marked as Nachberechnet.
            var mitAlt = e.Herkunft == Talrolor.ERechnung.Reparatur.Aenderungsherkunft.BestaetigtNachgezeigt;
            var herkunft = e.Herkunft switch
            {
                Talrolor.ERechnung.Reparatur.Aenderungsherkunft.BestaetigtNachgezeigt => "Nach deiner Bestätigung neu "
                    + "berechnet, weil sich vorher andere Werte geändert haben.",
                Talrolor.ERechnung.Reparatur.Aenderungsherkunft.Bestaetigt => "Von dir bestätigt.",
                Talrolor.ERechnung.Reparatur.Aenderungsherkunft.Nachgetragen => "Von dir nachgetragen.",
                _ => titel != Kartenformat.Sauber(e.Beschreibung)
                    ? Kartenformat.Sauber(e.Beschreibung) : null,
            };
            // Detail lines are built only for two or more changes; a single change feeds the main
            // values instead.
            var aenderungen = e.Aenderungen.Count > 1
                ? e.Aenderungen.Select(Feldzeile).ToList()
                : new List<Aenderungszeile>();
            var alt = Wert(e.Alt);
            var neu = Wert(e.Neu);
            string roh = null;
            if (e.Aenderungen.Count == 1)
            {
                var zeile = Feldzeile(e.Aenderungen[0]);
                // Here the test uses the cleaned values, which are null exactly when the raw ones
                // are.
                if (alt != null || neu != null)
                {
                    alt = zeile.Alt ?? alt;
                    neu = zeile.Neu ?? neu;
                    roh = zeile.Roh;
                }
            }
            else if (aenderungen.Count > 0) { alt = null; neu = null; }
            return new Aenderungszeile(titel, alt, neu, herkunft)
            { Nachberechnet = mitAlt, Roh = roh, Einzelheiten = aenderungen };
        }

        public static List<Aenderungszeile> Zeilen(Aenderungsliste l) =>
            l.Eintraege.Select(Zeile).ToList();

        /// <summary>Was an der Rechnung geändert wurde, je Eintrag eine Zeile für den Bericht.</summary>
        public static List<string> Berichtszeilen(Aenderungsliste l)
        {
            var zeilen = new List<string>();
            foreach (var z in Zeilen(l))
            {
                if (z.Einzelheiten.Count > 0)
                {
                    // Detail lines are joined with "; " and a missing side shows as "–", for
                    // example "Summe: Netto 10 → 12; Steuer – → 2".
                    zeilen.Add(z.Titel + ": " + string.Join("; ", z.Einzelheiten.Select(x =>
                        x.Alt == null && x.Neu == null
                            ? x.Titel
                            : x.Titel + " " + (x.Alt ?? "–") + " → " + (x.Neu ?? "–"))));
                }
                else
                {
                    // Rows without values show only their title.
                    zeilen.Add(z.Alt != null || z.Neu != null
                        ? z.Titel + ": " + (z.Alt ?? "–") + " → " + (z.Neu ?? "–")
                        : z.Titel);
                }
            }
            return zeilen;
        }

        /// <summary>Zählt auf: „a, b“ + Verbinder + „c“.</summary>
        internal static string Aufzaehlung(IReadOnlyList<string> liste, string und)
        {
            // A one-element list returns that element. For ["a","b","c"] with " oder " the result
            // is "a, b oder c". Gruppenhinweis only passes lists with at least one element.
            if (liste.Count == 1) return liste[0];
            return string.Join(", ", liste.Take(liste.Count - 1)) + und + liste[liste.Count - 1];
        }
    }
}
