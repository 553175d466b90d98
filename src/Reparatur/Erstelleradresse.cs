using System;
using System.Collections.Generic;
using System.Linq;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Kern.Xsd;
using Talrolor.ERechnung.Reparatur.Nachtragen;

namespace Talrolor.ERechnung.Reparatur
{
    /// <summary>
    /// Die Absenderadresse des ERSTELLERS ermitteln – und bei klarem Befund den Absender
    /// auffüllen.
    /// 
    /// Viele Systeme tragen die E-Mail-Adresse NUR in den VERKÄUFERKONTAKT (BT-43);
    /// fehlt sie auch dort, wird sie als Nachtragefeld abgefragt.
    /// </summary>
    public static class Erstelleradresse
    {
        /// <summary>Der zugehörige Prüfungscode.</summary>
        public const string Code = "IC-ERSTELLER-EMAIL";

        public const string Bezeichnung = "Deine E-Mail-Adresse als Ersteller";

        public const string Erklaerung =
            "Mit dieser Adresse bestätigst du, dass die Rechnung von dir stammt. "
          + "Sie fehlt in der Rechnung und wird als E-Mail-Adresse des Verkäufers eingetragen.";

        public const string Meldung = "Die E-Mail-Adresse des Erstellers fehlt in der Rechnung.";

        /// <summary>BT-34 (Absender), BT-34-1 (schema-code) und BT-43 (Verkäuferkontakt) –
        /// die Felder, die die Adresse des Erstellers tragen.</summary>
        public static bool IstAdressfeld(string bt) => bt == "BT-34" || bt == "BT-34-1" || bt == "BT-43";

        /// <summary>
        /// Der Wert für das Feld: BT-34-1 trägt immer den schema-code "EM", die übrigen Felder
        /// die E-Mail-Adresse.
        /// </summary>
        public static string WertFuer(string bt, string email) => bt == "BT-34-1" ? "EM" : email;

        // -------------------------------------------------------------- vorbelegen

        /// <summary>Die E-Mail-Adresse des Erstellers aus der Rechnung, sofern sie zweifelsfrei da ist.</summary>
        public static string AusRechnung(Reparaturplan plan)
        {
            if (plan == null) throw new ArgumentNullException("plan");
            bool ubl;
            XmlKarte k = Karte(plan, out ubl);
            if (k == null) return null;

            string code = Vorbelegung.Wert(k, "BT-34-1", null, ubl, null);
            string abs = Vorbelegung.Wert(k, "BT-34", null, ubl, null);
            // The sender address counts only when no scheme code is given or the code is "EM"
            // (case ignored); any other scheme means BT-34 holds something other than an e-mail
            // address.
            if (abs != null && (code == null || string.Equals(code.Trim(), "EM",
                                                              StringComparison.OrdinalIgnoreCase)))
            {
                // The validated value is returned, not the raw text, so the caller gets the form
                // the e-mail check produced.
                Eingabeergebnis e = Eingabepruefung.Email(abs);
                if (e.Gueltig) return e.Wert;
            }

            // The seller contact is the fallback when the sender is missing, carries another
            // scheme, or fails the e-mail check.
            string vk = Vorbelegung.Wert(k, "BT-43", null, ubl, null);
            if (vk != null)
            {
                Eingabeergebnis e = Eingabepruefung.Email(vk);
                if (e.Gueltig) return e.Wert;
            }
            return null;
        }

        private static XmlKarte Karte(Reparaturplan plan, out bool ubl)
        {
            // Any syntax starting with "ubl" counts as UBL, while CII must match "cii" exactly;
            // anything else yields no map and so no prefill.
            ubl = plan.Grundlage.Syntax != null
                  && plan.Grundlage.Syntax.StartsWith("ubl", StringComparison.OrdinalIgnoreCase);
            bool cii = string.Equals(plan.Grundlage.Syntax, "cii", StringComparison.OrdinalIgnoreCase);
            // An empty byte array is treated like an unknown syntax rather than handed to the
            // parser.
            if ((!ubl && !cii) || plan.GrundlageBytes.Length == 0) return null;
            // Only parse and format failures are swallowed and turned into null; other exceptions
            // still propagate.
            try { return new XmlEditor(plan.GrundlageBytes).Karte; }
            catch (Exception ex) when (ex is NotSupportedException
                                    || ex is FormatException
                                    || ex is System.Xml.XmlException) { return null; }
        }

        // -------------------------------------------------------------- ergänzen

        /// <summary>
        /// Der Plan, erweitert um die nachzutragende E-Mail-Adresse des Erstellers, sofern die
        /// Rechnung sie nicht enthält und der Plan sie nicht schon abfragt.
        /// 
        /// Fehlt der Absender (BT-34), werden BT-34 und sein schema-code (BT-34-1, "EM")
        /// nachgetragen; sonst der Verkäuferkontakt (BT-43).
        /// </summary>
        public static Reparaturplan Ergaenze(Reparaturplaner planer, Reparaturplan plan)
        {
            if (planer == null) throw new ArgumentNullException("planer");
            if (plan == null) throw new ArgumentNullException("plan");
            // Nothing is added when the plan cannot be repaired, the invoice already has a usable
            // address, or the plan already asks for BT-34; this keeps repeated calls from adding
            // the question twice.
            if (!plan.IstReparierbar || AusRechnung(plan) != null
                || plan.Angaben.Any(a => a.Bt == "BT-34")) return plan;

            bool ubl;
            XmlKarte karte = Karte(plan, out ubl);
            Einfuegeposition pos = planer.Positionen(plan.Grundlage.Szenario);
            // Without a parsed invoice or insertion positions for the scenario, the plan is
            // returned unchanged.
            if (karte == null || pos == null) return plan;

            List<Nachtragefeld> felder = new List<Nachtragefeld>();
            // This checks for any sender value at all, valid or not; a present but unusable sender
            // leads to the BT-43 branch below.
            if (Vorbelegung.Wert(karte, "BT-34", null, ubl, null) == null)
            {
                Nachtragefeld f = Feld("BT-34", Feldtyp.Email, null, null, ref ubl);
                Nachtragefeld code = Feld("BT-34-1", Feldtyp.Code, "EM", "CEF-EAS", ref ubl);
                // BT-34 and its scheme code are added together or not at all, so the sender is
                // never entered without "EM".
                if (f == null || code == null) return plan;
                felder.Add(f);
                felder.Add(code);
            }
            else
            {
                // Absender vorhanden, aber keine gültige E-Mail-Adresse: den Verkäuferkontakt nachtragen.
                if (plan.Angaben.Any(a => a.Bt == "BT-43")) return plan;   // keine zweite Ersatzgruppe
                Nachtragefeld f = Feld("BT-43", Feldtyp.Email, null, null, ref ubl);
                if (f == null) return plan;
                felder.Add(f);
            }

            // The finding is only a warning, so a missing creator address alone does not fail the
            // check.
            Befund befund = new Befund(Code, Schwere.Warnung, Meldung, null, null, null, null);
            Nachtrag nachtrag = new Nachtrag(felder, pos, ubl, karte.Wurzel.Knotenpfad);
            Vorschlag v = new Vorschlag(
                befund,
                Code,
                Reparaturklasse.Nachtragen,
                "Nachtragen",
                "Bitte trag nach: Deine E-Mail-Adresse als Ersteller.",
                null, null, null, null,
                felder[0].Bt,
                false,
                null,
                nachtrag,
                null);

            // Angaben neu bilden: die neuen Felder kommen vor die bisherigen.
            List<Angabefeld> angaben = plan.Angaben.ToList();
            foreach (Nachtragefeld f in felder)
            {
                Angabefeld neu = new Angabefeld(Angabefeld.SchluesselVon(f), f);
                neu.Dazu(v);
                // Each field is inserted at index 0, so with BT-34 and BT-34-1 the final order is
                // BT-34-1 then BT-34, both ahead of the existing entries; a key already present
                // keeps its old entry.
                if (!angaben.Any(x => x.Schluessel == neu.Schluessel)) angaben.Insert(0, neu);
            }

            // The new proposal goes first among the fill-in proposals.
            List<Vorschlag> nachtragen = new List<Vorschlag> { v };
            nachtragen.AddRange(plan.Nachtragen);
            return new Reparaturplan(
                plan.Ausgang, plan.Datei, plan.XmlBytes, plan.Grundlage, plan.GrundlageBytes,
                plan.Vorstufen, plan.Automatisch, plan.Bestaetigen, nachtragen, angaben,
                plan.NichtReparierbar, plan.Sperrgrund, plan.Hinweise, plan.PdfSigniert)
            { Vorher = plan.Vorher, Runde = plan.Runde };
        }

        private static Nachtragefeld Feld(string bt, Feldtyp typ, string vorbelegung, string liste,
                                          ref bool ubl)
        {
            // With no path for this BT in the current syntax the field cannot be written, and the
            // caller abandons the addition.
            string pfad = Nachtragen.BtPfade.Pfad(bt, ubl, Code);
            if (pfad == null) return null;

            // BT-34-1 trägt Namen und Hilfe des Business Terms, die übrigen die des Erstellers.
            string fuerDasEigene = bt == "BT-34-1" ? Nachtragen.BtNamen.Name(bt) : Bezeichnung;
            // A missing help text for BT-34-1 becomes an empty string rather than null.
            string fuerDieHilfe = bt == "BT-34-1" ? Nachtragen.BtNamen.Hilfe(bt) ?? "" : Erklaerung;

            return new Nachtragefeld(
                Code, bt, fuerDasEigene, fuerDieHilfe, typ, true,
                vorbelegung, Merkebene.Keine, liste, null,
                bt, pfad, null, null,
                false, null);
        }
    }
}
