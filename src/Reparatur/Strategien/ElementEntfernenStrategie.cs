/*
 * Builds repair proposals (Vorschlag) for findings whose catalog entry asks for an element to be
 * removed. Plane reads the entry's "art" parameter, hands "doctype" to Doctype, looks up the
 * finding's element in kx.Karte, and dispatches to the text, Leer, Doppelt, SteuerdatumOderCode or
 * Unerlaubt branch. Each branch returns one of four things: null when it cannot decide, a proposal
 * made of edits (Eingriff) on node paths, an escalation through Eskaliere, or a choice between
 * alternatives. Ziele is shared by several branches and turns the optional "pfad" parameter into
 * target elements relative to the finding's element. The document itself is never changed here;
 * the edits travel inside the proposal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talrolor.ERechnung.Kern;

namespace Talrolor.ERechnung.Reparatur.Strategien;

/// <summary>
/// Entfernt ein störendes Element.
/// </summary>
[Strategiefamilie("ElementEntfernen")]
public sealed class ElementEntfernenStrategie : IStrategie
{
    /// <summary>
    /// Returns null whenever the finding cannot be handled, so the caller must treat null as "no
    /// proposal".
    /// </summary>
    public Vorschlag Plane(Kontext kx, Befund befund, Katalogeintrag eintrag)
    {
        // A missing "art" becomes "unerlaubt", which matches no case and so lands in the default
        // branch, Unerlaubt.
        string art = eintrag.Parameterwert("art") ?? "unerlaubt";

        // This check comes before the map check, so the doctype case is planned even when kx.Karte
        // is null.
        if (art == "doctype")
            return Doctype.Plane(kx, befund, eintrag);

        XmlKarte k = kx.Karte;
        if (k == null)
            return null;

        // Der Knotenpfad "/" meint das Dokument selbst. Führt ein anderer Pfad
        // auf kein Element, lässt sich die Meldung nicht behandeln.
        KartenElement? kontext = kx.ElementVon(befund);
        // A finding without any path goes on with whatever the lookup returned, which may be null.
        if (befund.Knotenpfad == "/")
            kontext = null;
        else if (kontext == null && befund.Knotenpfad != null)
            return null;

        switch (art)
        {
            case "leer": return Leer(kx, befund, eintrag, kontext);
            case "doppelt": return Doppelt(kx, befund, eintrag, kontext);

            case "text":
                // Text zwischen Unterelementen gibt es nur bei Elementen mit Kindern.
                if (kontext == null || kontext.Blatt)
                    return null;
                // The edit only counts as applied when ed.TextEntfernen returns non-null. The
                // shown old value is the normalized, shortened text that TextZwischen collects
                // from the map before any edit.
                return Vorschlag.Aus(befund, eintrag, "Text zwischen den Unterelementen entfernt.",
                    new[] { Eingriff.AufXml(Eingriffsart.Entfernen, kontext.Knotenpfad,
                        "Text entfernen", (ed, e) => ed.TextEntfernen(e) != null) },
                    Hilfe.Kurz(Hilfe.Normalisiert(TextZwischen(k, kontext))), null, kontext.Knotenpfad);

            // When the entry does carry a "pfad", this guard fails and "widerspruch" falls through
            // to the default branch, Unerlaubt.
            case "widerspruch" when eintrag.Parameterwert("pfad") == null:
                // Ohne eigenen Pfad ist der Widerspruch zwischen Steuerdatum und
                // dem Code des Steuerdatums gemeint.
                if (eintrag.Feld != "BT-7 / BT-8")
                    return null;
                return SteuerdatumOderCode(kx, befund, eintrag);

            default: return Unerlaubt(kx, befund, eintrag, kontext);
        }
    }

    /// <summary>
    /// Collects only the character data that sits directly inside e, skipping every child element.
    /// For "&lt;a&gt;x&lt;b/&gt;y&lt;/a&gt;" it yields "xy". The offsets index k.Text, and Kinder
    /// must be in document order, because a child starting before pos would give a negative length.
    /// </summary>
    private static string TextZwischen(XmlKarte k, KartenElement e)
    {
        System.Text.StringBuilder sb = new();
        int pos = e.StartEnde;
        foreach (KartenElement kind in e.Kinder)
        {
            sb.Append(k.Text, pos, kind.Start - pos);
            pos = kind.Ende;
        }
        sb.Append(k.Text, pos, e.EndeStart - pos);
        return sb.ToString();
    }

    /// <summary>
    /// Die Elemente, auf die sich der Eintrag bezieht: ohne Parameterwert "pfad" das Element
    /// der Meldung, sonst die Elemente, die der Pfad von dort aus erreicht.
    /// </summary>
    internal static List<KartenElement> Ziele(Kontext kx, Katalogeintrag eintrag, KartenElement? kontext)
    {
        // Only the first part returned by Pfade.Trenne is used as the path. With no "pfad" and no
        // element for the finding, the result is an empty list.
        string? pfad = eintrag.Parameterwert("pfad");
        if (pfad == null)
            return kontext != null ? new List<KartenElement> { kontext } : new List<KartenElement>();
        string pfad0 = Pfade.Trenne(pfad).Item1;
        return Pfade.Elemente(kx.Karte, kontext, pfad0);
    }

    private static Vorschlag? Leer(Kontext kx, Befund befund, Katalogeintrag eintrag, KartenElement? kontext)
    {
        XmlKarte k = kx.Karte;
        // Every target comes from Ziele, so with a "pfad" the candidates can be several elements
        // found below the finding's element.
        List<KartenElement> zielen = Ziele(kx, eintrag, kontext);
        // Leer ist auch, was unter sich nur leere Blätter enthält.
        List<KartenElement> leer = zielen.Where(e => Hilfe.IstLeer(k, e)
            || !e.Blatt && e.Nachfahren().All(x => !x.Blatt || Hilfe.IstLeer(k, x))).ToList();
        // A single target named explicitly by "pfad" is kept as the candidate even when it still
        // has content.
        if (leer.Count == 0 && zielen.Count == 1 && eintrag.Parameterwert("pfad") != null)
            leer = zielen;
        if (leer.Count == 0)
            return null;

        // Each "nur_wenn" condition can stop the removal before anything is planned.
        string? f = eintrag.Parameterwert("nur_wenn");
        bool nachtragen = false;
        switch (f)
        {
            // In UBL only a non-blank ActualDeliveryDate counts as present; in the other format
            // any OccurrenceDateTime counts, even an empty one. If neither is found, Eskaliere is
            // called on the first candidate.
            case "BT-72-vorhanden":
                bool vorhanden = Hilfe.IstUbl(k)
                    ? k.Alle("ActualDeliveryDate", Hilfe.Cbc).Any(e => Hilfe.Getrimmt(k, e).Length > 0)
                    : k.Alle("OccurrenceDateTime", Hilfe.Ram).Any();
                if (!vorhanden)
                    return Eskaliere(befund, eintrag, leer[0]);
                break;
            case "ohne-CompanyID":
                // A candidate that still carries a non-blank CompanyID child is not removed but
                // escalated.
                if (leer.Any(e => Hilfe.Kind(e, "CompanyID") is { } id && Hilfe.Getrimmt(k, id).Length > 0))
                    return Eskaliere(befund, eintrag, leer[0]);
                break;
            case "kein-Geschaeftsfeld":
                string? festwert = eintrag.Parameterwert("fest_wert");
                // If a fixed value is configured for BT-23, the first candidate at the BT-23
                // position receives that value instead of being deleted. In every other case the
                // code goes on to the follow-up check below.
                if (festwert != null && eintrag.Parameterwert("fest_feld") == "BT-23")
                    foreach (KartenElement feldsatz in leer)
                        if (IstBt23(k, feldsatz))
                            return Vorschlag.Aus(befund, eintrag, "Geschäftsprozess (BT-23) gesetzt.",
                                new[] { Eingriff.WertSetzen(feldsatz.Knotenpfad, festwert, "BT-23 setzen") },
                                Hilfe.Wert(k, feldsatz), festwert, feldsatz.Knotenpfad);
                nachtragen = true;
                break;
        }
        if (nachtragen)
        {
            // "sonst_feld" is a comma-separated list with blanks dropped, so "BT-1, ,BT-2" gives
            // ["BT-1","BT-2"].
            List<string> felder = (eintrag.Parameterwert("sonst_feld") ?? "")
                .Split(',').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            foreach (KartenElement e in leer)
            {
                string? feldsatz = Nachtragen.BtPfade.FeldAn(k, e, Hilfe.IstUbl(k), felder);
                // A field that another error finding already asks to be added is skipped, so the
                // same field is not requested twice.
                if (feldsatz != null && !SchonVerlangt(kx, befund, feldsatz))
                    // Die fehlende Angabe ist der Nachtrag, nicht das Löschen des leeren Platzhalters.
                    return Eskaliere(befund, eintrag, e, feldsatz);
            }
        }

        // Next, a value for an empty tax scheme or tax category is derived where possible; the
        // first candidate that yields a proposal wins.
        if (eintrag.Parameterwert("nur_wenn") == "kein-Geschaeftsfeld")
            foreach (KartenElement e in leer)
                if (Ableiten(kx, befund, eintrag, e) is { } a)
                    return a;

        // Was nicht entbehrlich ist, bleibt stehen.
        if (leer.Any(e => !Hilfe.Entbehrlich(kx, e)))
            return null;

        // True when x has a grandparent, so its parent is not the root, when every sibling of x is
        // also a candidate, and when Hilfe.IstLeerBisAufKinder holds for that parent.
        bool IstLeereHuelle(KartenElement x) => x.Eltern?.Eltern != null
            && x.Eltern!.Kinder.All(y => ReferenceEquals(y, x) || leer.Contains(y))
            && Hilfe.IstLeerBisAufKinder(k, x.Eltern!);

        for (int i = 0; i < leer.Count; i++)
        {
            KartenElement e = leer[i];
            // Climbs while the parent would be left as an empty shell and may be dropped. Example:
            // if B is the only child of A and A is dispensable, A is removed instead of B.
            while (IstLeereHuelle(e) && Hilfe.Entbehrlich(kx, e.Eltern!))
                e = e.Eltern!;
            if (IstLeereHuelle(e))
                // Es bliebe eine leere Hülle zurück, die nicht entbehrlich ist.
                return null;
            leer[i] = e;
        }
        // Siblings that climbed to the same parent collapse into one entry, and the next step
        // drops candidates lying below another candidate.
        leer = leer.Distinct().ToList();
        // Was unter einem anderen entfernten Element liegt, geht mit diesem weg.
        leer = leer.Where(e => !leer.Any(x => !ReferenceEquals(x, e) && Hilfe.IstVorfahr(x, e))).ToList();

        // The anchor path of the proposal is that of the first remaining candidate.
        return Vorschlag.Aus(befund, eintrag,
            leer.Count == 1 ? "Leeres Element " + leer[0].Lokal + " entfernt." : leer.Count + " leere Elemente entfernt.",
            leer.Select(e => Eingriff.LeeresElementEntfernen(e.Knotenpfad, "leeres " + e.Lokal + " entfernen")).ToList(),
            null, null, leer[0].Knotenpfad);
    }

    /// <summary>
    /// Leitet den Wert eines leeren Steuerschemas oder einer leeren Steuerkategorie
    /// aus dem Dokument ab, statt das Element zu entfernen.
    /// </summary>
    private static Vorschlag? Ableiten(Kontext kx, Befund befund, Katalogeintrag eintrag, KartenElement e)
    {
        // Only leaf elements that have a parent qualify; anything else returns null.
        XmlKarte k = kx.Karte;
        bool ubl = Hilfe.IstUbl(k);
        KartenElement? eltern = e.Eltern;
        if (eltern == null || !e.Blatt)
            return null;

        if (ubl
            && e.Lokal == "ID" && e.Ns == Hilfe.Cbc
            && eltern.Lokal == "TaxScheme" && eltern.Eltern is { } gruppe)
        {
            // Das Steuerschema ergibt sich aus der Gruppe oder aus der Art der
            // angegebenen Steuerkennung.
            string? wert = null;
            // In a tax category the scheme is always "VAT". Under PartyTaxScheme it follows the
            // CompanyID: a VAT identifier gives "VAT", a tax number gives "FC", and anything else
            // gives no value.
            if (gruppe.Lokal is "ClassifiedTaxCategory" or "TaxCategory")
                wert = "VAT";
            else if (gruppe.Lokal == "PartyTaxScheme" && Hilfe.Kind(gruppe, "CompanyID") is { } sid)
                {
                    string id = Hilfe.Getrimmt(k, sid);
                    wert = Werte.IstUstId(id) ? "VAT"
                        : Werte.IstSteuernummer(id) ? "FC" : null;
                }
            if (wert == null)
                return null;
            return Vorschlag.Aus(befund, eintrag, "Steuerschema " + wert + " eingetragen.",
                new[] { Eingriff.WertSetzen(e.Knotenpfad, wert, "Steuerschema setzen: " + wert) },
                Hilfe.Wert(k, e), wert, e.Knotenpfad);
        }

        // The second case covers the UBL category ID under ClassifiedTaxCategory or TaxCategory,
        // or the ram CategoryCode under ApplicableTradeTax or CategoryTradeTax.
        if (!(ubl
            ? e.Lokal == "ID" && e.Ns == Hilfe.Cbc && eltern.Lokal is "ClassifiedTaxCategory" or "TaxCategory"
            : e.Lokal == "CategoryCode" && e.Ns == Hilfe.Ram
                && eltern.Lokal is "ApplicableTradeTax" or "CategoryTradeTax"))
            return null;
        // Die Kategorie bestimmt die Rechenstrategie aus dem Satz mit gleichem Steuersatz.
        Katalogeintrag st = new(eintrag.Code, Reparaturklasse.Bestaetigen, "SteuerNeuBerechnen",
            new Dictionary<string, string> { ["quelle"] = "Kategorie-gleicher-Satz" }, "BT-151", null);
        // Delegates to RechenStrategie with a synthesized entry: confirmation class, source
        // "Kategorie-gleicher-Satz", field BT-151. Whatever it returns, including null, is passed
        // on unchanged.
        return new Rechnen.RechenStrategie().Plane(kx, befund, st);
    }

    /// <summary>
    /// Ob das Element die Angabe des Geschäftsprozesses (BT-23) an der vorgesehenen Stelle ist.
    /// </summary>
    private static bool IstBt23(XmlKarte k, KartenElement e)
    {
        // In UBL the position is a cbc ProfileID directly under the root. Otherwise it is a ram ID
        // under BusinessProcessSpecifiedDocumentContextParameter, under ExchangedDocumentContext,
        // directly under the root.
        if (Hilfe.IstUbl(k))
            return e.Lokal == "ProfileID" && e.Ns == Hilfe.Cbc && ReferenceEquals(e.Eltern, k.Wurzel);
        KartenElement? zw = e.Eltern;
        return e.Lokal == "ID" && e.Ns == Hilfe.Ram
            && zw != null && zw.Lokal == "BusinessProcessSpecifiedDocumentContextParameter"
            && zw.Eltern != null && zw.Eltern.Lokal == "ExchangedDocumentContext"
            && ReferenceEquals(zw.Eltern.Eltern, k.Wurzel);
    }

    private static bool SchonVerlangt(Kontext kx, Befund befund, string bt)
    {
        // Looks only at other findings of error severity whose catalog entry uses the "Nachtragen"
        // strategy for the same field; the current finding is skipped by reference.
        foreach (Befund b in kx.Ergebnis.Befunde)
            if (!ReferenceEquals(b, befund) && b.Schwere == Schwere.Fehler)
            {
                Katalogeintrag? eintr = kx.Katalog.Finde(Strategieregister.Katalogcode(kx.Katalog, b));
                if (eintr != null && eintr.Strategie == "Nachtragen" && eintr.Feld == bt)
                    return true;
            }
        return false;
    }

    /// <summary>
    /// Statt des Entfernens wird angeboten, die fehlende Angabe nachzutragen oder das
    /// Entfernen bestätigen zu lassen; sonst bleibt die Stelle unverändert.
    /// </summary>
    private static Vorschlag Eskaliere(Befund befund, Katalogeintrag eintrag, KartenElement ziel, string? feld = null)
    {
        // A field found by FeldAn is used only together with "sonst" = "nachtragen". With any
        // other "sonst" value the field is ignored and the switch below decides.
        if (feld != null && eintrag.Parameterwert("sonst") == "nachtragen")
            // Das gefundene Feld ist die Angabe, die nachgetragen werden soll.
            return new Vorschlag(befund, eintrag.Code, Reparaturklasse.Nachtragen, eintrag.Strategie,
                "Bitte trage die fehlende Angabe nach.", null, null, null, ziel.Knotenpfad, feld);
        // "bestaetigen" offers removing the target for confirmation, and "nachtragen" asks for
        // "sonst_feld" or, failing that, the entry's field. Any other value, including a missing
        // one, yields Vorschlag.Nicht.
        return eintrag.Parameterwert("sonst") switch
        {
            "bestaetigen" => new Vorschlag(befund, eintrag.Code, Reparaturklasse.Bestaetigen, eintrag.Strategie,
                ziel.Lokal + " entfernen?",
                new[] { Eingriff.ElementEntfernen(ziel.Knotenpfad, ziel.Lokal + " entfernen") },
                null, null, ziel.Knotenpfad, eintrag.Feld),
            "nachtragen" => new Vorschlag(befund, eintrag.Code, Reparaturklasse.Nachtragen, eintrag.Strategie,
                "Bitte trage die fehlende Angabe nach.", null, null, null,
                ziel.Knotenpfad, eintrag.Parameterwert("sonst_feld") ?? eintrag.Feld),
            _ => Vorschlag.Nicht(befund, eintrag, "Hier lässt sich nicht eindeutig entscheiden, was richtig ist."),
        };
    }

    private static Vorschlag? Unerlaubt(Kontext kx, Befund befund, Katalogeintrag eintrag, KartenElement? kontext)
    {
        XmlKarte k = kx.Karte;
        // Only when "bei_attribut" asks for it and the finding's path resolves to an attribute is
        // that attribute removed instead of an element.
        if (eintrag.Parameterwert("bei_attribut") == "AttributEntfernen" && befund.Knotenpfad != null)
            // Die Meldung nennt ein Attribut, nicht ein Element.
            if (k.FindeAttribut(befund.Knotenpfad) is { } a)
                return Vorschlag.Aus(befund, eintrag, "Attribut " + a.QName + " entfernt.",
                    new[] { Eingriff.AttributEntfernen(a.Element.Knotenpfad, a.Ns, a.Lokal, a.QName + " entfernen") },
                    Hilfe.Wert(k, a), null, a.Element.Knotenpfad);

        List<KartenElement> ziele = Ziele(kx, eintrag, kontext);
        // An empty target list also returns null.
        if (ziele.Count == 0 || ziele.Any(e => e.Eltern == null))
            return null; // Die Wurzel lässt sich nicht entfernen.
        if (eintrag.Parameterwert("nur_wenn") == "nicht-AdditionalReferencedDocument"
            && ziele.Any(e => e.Eltern!.Lokal == "AdditionalReferencedDocument"))
            return Eskaliere(befund, eintrag, ziele[0]);
        // Targets lying inside another target are dropped, because removing the outer one already
        // takes them along.
        ziele = ziele.Where(e => !ziele.Any(x => !ReferenceEquals(x, e) && Vorfahr(x, e))).ToList();

        List<Eingriff> eingriffe = new();
        string? erhalten = eintrag.Parameterwert("wert_erhalten");
        // With "wert_erhalten" every target needs a WertErhalten edit, and a single failure drops
        // the whole proposal.
        foreach (KartenElement e in ziele)
            if (erhalten != null)
            {
                Eingriff? e2 = WertErhalten.Eingriff(kx, e, erhalten);
                if (e2 == null)
                    return null;
                eingriffe.Add(e2);
            }
            else
                eingriffe.Add(Eingriff.ElementEntfernen(e.Knotenpfad, e.Lokal + " entfernen"));

        // An old value is shown only for a single leaf target whose shortened, trimmed text is not
        // empty.
        string? entfernt = ziele.Count == 1 && ziele[0].Blatt && Hilfe.Kurz(Hilfe.Getrimmt(k, ziele[0])) is { Length: > 0 } text1 ? text1 : null;
        string txt = ziele.Count == 1
            ? "Nicht vorgesehenes Element " + ziele[0].Lokal + " entfernt"
            : ziele.Count + " nicht vorgesehene Elemente entfernt";
        if (erhalten != null)
            txt += "; der Inhalt steht jetzt in einem erlaubten Feld";
        return Vorschlag.Aus(befund, eintrag, txt + ".", eingriffe, entfernt, null, ziele[0].Knotenpfad);
    }

    /// <summary>
    /// Tests for a strict ancestor by walking b's parent chain, so an element is never its own
    /// ancestor.
    /// </summary>
    private static bool Vorfahr(KartenElement a, KartenElement b)
    {
        for (KartenElement? e = b.Eltern; e != null; e = e.Eltern)
            if (ReferenceEquals(e, a))
                return true;
        return false;
    }

    private static Vorschlag? Doppelt(Kontext kx, Befund befund, Katalogeintrag eintrag, KartenElement? kontext)
    {
        XmlKarte k = kx.Karte;
        List<KartenElement> ziele;
        // Without a "pfad", the candidates are the siblings of the finding's element that share
        // its local name and namespace, the element itself included.
        if (eintrag.Parameterwert("pfad") != null)
            ziele = Ziele(kx, eintrag, kontext);
        else if (kontext?.Eltern != null)
            ziele = kontext.Eltern.Kinder.Where(x => x.Lokal == kontext.Lokal && x.Ns == kontext.Ns).ToList();
        else
            return null;

        // Targets are grouped by parent, and only parents with more than one target count as
        // repetitions.
        var gruppen = ziele.GroupBy(e => e.Eltern!).Where(g => g.Count() > 1).ToList();
        if (gruppen.Count == 0)
            return null;

        var gleich = new List<Eingriff>();
        var verschieden = new List<List<KartenElement>>();
        foreach (var g in gruppen)
        {
            var eintraege = g.ToList();
            KartenElement erstes = eintraege[0];
            var rest = eintraege.Skip(1).ToList();
            // Each repeat is compared with the first; if all match, every entry but the first is
            // removed.
            if (rest.All(x => Hilfe.Gleich(k, erstes, x)))
                gleich.AddRange(rest.Select(x => Eingriff.ElementEntfernen(x.Knotenpfad, "Wiederholung von " + x.Lokal + " entfernen")));
            else
                verschieden.Add(eintraege);
        }

        if (verschieden.Count > 0)
        {
            string? entschieden = eintrag.Parameterwert("bei_abweichung");
            // Differing values lead to a choice, but only for the first differing group; the
            // removals from identical groups are added to every alternative.
            if (eintrag.Parameterwert("nur_wenn") == "gleiche-Werte" || entschieden == "auswahl")
                return Auswahl(befund, eintrag, k, verschieden[0], gleich);
            if (entschieden != "zusammenfuehren")
                return null;
            foreach (List<KartenElement> eintraege in verschieden)
            {
                // Zusammengeführt werden nur Blätter ohne eigene Attribute.
                if (eintraege.Any(x => !x.Blatt || x.Attribute.Any(a => !a.IstDeklaration)))
                    return null;
                // Example: values "A", " A ", "" and "B" give the distinct list ["A","B"]. A Note
                // receives "A\nB", any other name "A B", and the later copies are removed.
                var werte = eintraege.Select(x => Hilfe.Getrimmt(k, x)).Where(w => w.Length > 0).Distinct().ToList();
                string trenner = eintraege[0].Lokal is "Note" or "Content" or "Description" or "Information" ? "\n" : " ";
                gleich.Add(Eingriff.WertSetzen(eintraege[0].Knotenpfad, string.Join(trenner, werte), "Werte von " + eintraege[0].Lokal + " zusammenführen"));
                gleich.AddRange(eintraege.Skip(1).Select(x => Eingriff.ElementEntfernen(x.Knotenpfad, "zusammengeführtes " + x.Lokal + " entfernen")));
            }
        }
        // The anchor path is the first element of the first repeated group.
        return Vorschlag.Aus(befund, eintrag,
            verschieden.Count > 0 ? "Mehrfach angegebene Werte zu einem zusammengeführt." : "Doppelte Angabe entfernt.",
            gleich, null, null, gruppen[0].First().Knotenpfad);
    }

    /// <summary>
    /// Steuerdatum und Code des Steuerdatums schließen sich aus; es wird angeboten,
    /// eine der beiden Angaben zu entfernen.
    /// </summary>
    private static Vorschlag? SteuerdatumOderCode(Kontext kx, Befund befund, Katalogeintrag eintrag)
    {
        XmlKarte k = kx.Karte;
        bool ubl = Hilfe.IstUbl(k);
        // Both formats use the name TaxPointDate; only the namespace differs.
        List<KartenElement> steuerdaten = k.Alle(ubl ? "TaxPointDate" : "TaxPointDate", ubl ? Hilfe.Cbc : Hilfe.Ram).ToList();
        // In UBL only a DescriptionCode inside an InvoicePeriod whose parent is the root counts as
        // the code.
        List<KartenElement> code = (ubl ? k.Alle("DescriptionCode", Hilfe.Cbc).Where(e => e.Eltern?.Lokal == "InvoicePeriod" && e.Eltern.Eltern?.Eltern == null)
            : k.Alle("DueDateTypeCode", Hilfe.Ram)).ToList();
        // Both items must be present, since otherwise there is nothing to choose between.
        if (steuerdaten.Count == 0 || code.Count == 0)
            return null;
        // Each alternative removes every element of the other kind and shows the first kept
        // element's trimmed value as its example.
        Alternative[] alternativen =
        {
            new("Steuerdatum behalten, Code entfernen",
                code.Select(e => Eingriff.ElementEntfernen(e.Knotenpfad, "Code des Steuerdatums entfernen")).ToList(),
                Hilfe.Getrimmt(k, steuerdaten[0])),
            new("Code behalten, Steuerdatum entfernen",
                steuerdaten.Select(e => Eingriff.ElementEntfernen(e.Knotenpfad, "Steuerdatum entfernen")).ToList(),
                Hilfe.Getrimmt(k, code[0])),
        };
        return new Vorschlag(befund, eintrag.Code, Reparaturklasse.Bestaetigen, eintrag.Strategie,
            "Steuerdatum und Code des Steuerdatums schließen sich aus. Wähle, welche Angabe bleibt.",
            null, null, null, steuerdaten[0].Knotenpfad, eintrag.Feld, false, alternativen);
    }

    /// <summary>
    /// Builds one alternative per element; alternative i keeps element i, removes all the others
    /// and starts with its own copy of zusätzlich. With three elements there are three
    /// alternatives, each with two removals. A leaf shows its shortened trimmed text as the
    /// example, and a non-leaf shows its position, such as "2. Angabe".
    /// </summary>
    private static Vorschlag Auswahl(Befund befund, Katalogeintrag eintrag, XmlKarte k, List<KartenElement> elemente, List<Eingriff> zusätzlich)
    {
        List<Alternative> alternativen = new();
        for (int i = 0; i < elemente.Count; i++)
        {
            List<Eingriff> eingriffe = new(zusätzlich);
            eingriffe.AddRange(elemente.Where((_, j) => j != i).Select(x => Eingriff.ElementEntfernen(x.Knotenpfad, x.Lokal + " entfernen")));
            string? beispiel = !elemente[i].Blatt ? (i + 1) + ". Angabe" : Hilfe.Kurz(Hilfe.Getrimmt(k, elemente[i]));
            alternativen.Add(new Alternative("„" + beispiel + "“ behalten", eingriffe, beispiel));
        }
        return new Vorschlag(befund, eintrag.Code, Reparaturklasse.Bestaetigen, eintrag.Strategie,
            "Die Angabe " + elemente[0].Lokal + " steht mehrfach mit verschiedenen Werten da. Wähle, welcher Wert bleibt.",
            null, null, null, elemente[0].Knotenpfad, eintrag.Feld, Reparaturkatalog.IstVorstufe(eintrag), alternativen);
    }
}
