/*
 * Turns a validation result for an e-invoice, given as XML or as a PDF with embedded XML, into a
 * repair plan. Plane validates the bytes with Kern and checks Sperre for a blocking reason. It
 * then gathers proposals from the strategy register, checked by Vorschlagspruefung, and applies
 * automatic byte-level pre-steps at once and revalidates. Teile merges overlapping proposals and
 * sorts them into sections. The third Plane overload plays chosen pre-steps in through Reparateur
 * and builds a follow-up plan via Folgeplan, which counts up the round. The only mutable shared
 * state is the per-scenario cache of insertion positions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Kern.Xsd;
using Talrolor.ERechnung.Reparatur.Nachtragen;

namespace Talrolor.ERechnung.Reparatur;

/// <summary>
/// Der Planer verbindet Prüfkern und Reparatur: er prüft zuerst und reicht dann erst den Prüfstand an den Reparaturvorgang.
/// </summary>
public sealed class Reparaturplaner
{
    /// <summary>
    /// Teile adds this hint only when the source is a PDF and the confirm section has at least one
    /// entry.
    /// </summary>
    public const string HinweisPdfVergleich =
        "Vergleiche mit der sichtbaren Rechnung. " +
        "Weicht sie ab, musst du die Rechnung neu erstellen.";

    /// <summary>
    /// Sperre returns this when the result has no XML bytes and the source is not "pdf"; the three
    /// PDF texts below come from structure checks on the original file's result.
    /// </summary>
    public const string SperreOhneXml =
        "In dieser Datei gibt es keine lesbaren Rechnungsdaten, also gibt es nichts zu reparieren.";
    public const string SperrePdfAufbau =
        "Die Rechnung lässt sich in dieser PDF-Datei nicht austauschen: " +
        "Der Aufbau der Datei lässt sich nicht lesen. Lass die Rechnung neu erzeugen.";
    public const string SperrePdfDirekt =
        "Die Rechnung lässt sich in dieser PDF-Datei nicht austauschen: " +
        "Ihr Anhang ist ungewöhnlich eingebunden. Lass die Rechnung neu erzeugen.";
    public const string SperrePdfKaputt =
        "Die Rechnung lässt sich in dieser PDF-Datei nicht austauschen: " +
        "Die Datei ist beschädigt. Lass die Rechnung neu erzeugen.";

    /// <summary>Texte für die Gründe der Planungssperre.</summary>
    public static readonly IReadOnlyDictionary<string, string> Sperrtexte = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["IC-PROFILE-MINIMUM"] =
            "Das Profil MINIMUM enthält nur Kopfdaten und ist keine vollständige E-Rechnung. " +
            "Eine Reparatur müsste das Profil wechseln, und das wäre eine neue Rechnung. " +
            "Lass die Rechnung mit dem Profil EN 16931 oder EXTENDED neu erzeugen.",
        ["IC-PROFILE-BASICWL"] =
            "Das Profil BASIC WL enthält keine Rechnungspositionen und ist keine vollständige E-Rechnung. " +
            "Eine Reparatur müsste das Profil wechseln, und das wäre eine neue Rechnung. " +
            "Lass die Rechnung mit dem Profil EN 16931 oder EXTENDED neu erzeugen.",
        ["IC-ZUGFERD1"] =
            "ZUGFeRD 1.0 entspricht nicht der europäischen Norm EN 16931. " +
            "Eine Reparatur müsste das Format wechseln, und das wäre eine neue Rechnung. " +
            "Lass die Rechnung mit ZUGFeRD 2.1 oder neuer erzeugen.",
        ["IC-PDF-NONE"] =
            "In dieser PDF-Datei steckt keine XML-Rechnung, also gibt es nichts zu reparieren. " +
            "Lass die Rechnung im ZUGFeRD-Format (Profil EN 16931 oder höher) oder als XRechnung erzeugen.",
        ["IC-PDF-NOTXML"] =
            "Der Anhang dieser PDF-Datei enthält keine XML-Rechnung, also gibt es nichts zu reparieren. " +
            "Lass die Rechnung neu erzeugen; das Programm, das die PDF erstellt, bettet die Rechnungsdaten fehlerhaft ein.",
        ["IC-VALIDATION-ERROR"] =
            "Die Prüfregeln ließen sich auf diese Datei nicht vollständig anwenden. " +
            "Ohne vollständiges Prüfergebnis gibt es keine sichere Grundlage für eine Reparatur. " +
            "Lass die Rechnung neu erzeugen.",
        ["IC-ZEIT"] =
            "Die Prüfung dauerte zu lange. Ohne Prüfergebnis gibt es keine Grundlage für eine Reparatur.",
    };

    /// <summary>
    /// Reasons for proposals moved to the Nicht section: AlsNicht uses the first two, and Teile
    /// uses GrundOhneEintrag for findings that no proposal addressed.
    /// </summary>
    private const string GrundOhneEingriff =
        "Der richtige Wert lässt sich aus der Rechnung nicht eindeutig ableiten.";
    private const string GrundOhneFeld =
        "Die fehlende Angabe lässt sich an dieser Stelle nicht eintragen.";
    private const string GrundOhneEintrag =
        "Für diesen Fehler gibt es keine Reparatur.";

    public Pruefkern Kern { get; }
    public Codelisten Codelisten { get; }
    public Strategieregister Register { get; }
    public Reparaturkatalog Katalog { get; }

    /// <summary>
    /// Insertion positions cached by scenario name with ordinal comparison; under concurrent calls
    /// GetOrAdd may run the factory more than once, but only one value is kept.
    /// </summary>
    private readonly ConcurrentDictionary<string, Einfuegeposition> positionen =
        new(StringComparer.Ordinal);

    public Reparaturplaner(Pruefkern kern, Codelisten? codelisten = null,
        Strategieregister? register = null, Reparaturkatalog? katalog = null)
    {
        Kern = kern ?? throw new ArgumentNullException(nameof(kern));
        // Without explicit code lists, they are built from the rule folder of the validation
        // kernel.
        Codelisten = codelisten ?? Codelisten.AusRegeln(kern.RegelOrdner);
        Register = register ?? Strategieregister.Standard;
        Katalog = katalog ?? Reparaturkatalog.Lade();
    }

    /// <summary>Prüft die Datei und plant die Reparatur.</summary>
    public Reparaturplan Plane(byte[] datei, CancellationToken abbruch = default)
        => Plane(Kern.Pruefe(datei, abbruch), datei, abbruch);

    /// <summary>Plant zu einer fertigen Lesart, ohne noch einmal zu prüfen.</summary>
    public Reparaturplan Plane(Pruefergebnis ergebnis, byte[] datei,
        CancellationToken abbruch = default)
    {
        if (ergebnis is null) throw new ArgumentNullException(nameof(ergebnis));
        // A PDF result without the original bytes is rejected up front, because the plan carries
        // the file itself along with the XML.
        if (ergebnis.Quelle == "pdf" && datei is null)
            throw new ArgumentException("Für eine PDF braucht die Reparatur die Datei selbst.", nameof(datei));
        abbruch.ThrowIfCancellationRequested();

        // Missing XML becomes an empty array so later steps never see null; Sperre below already
        // blocks any result whose XML is empty.
        var xml0 = ergebnis.XmlBytes ?? Array.Empty<byte>();
        var sperre = Sperre(ergebnis);
        if (sperre is not null)
            return Gesperrt(ergebnis, datei, xml0, ergebnis, sperre);

        var vorschlaege = Vorschlaege(ergebnis, xml0, abbruch);

        // Automatische Vorstufen, die auf den Bytes arbeiten, werden als Ganzes angewandt
        // und das Ergebnis noch einmal geprüft; der Anwender braucht dafür nichts zu bestätigen.
        var vorstufe = vorschlaege
            .Where(v => v.Vorstufe && v.Klasse == Reparaturklasse.Automatisch &&
                        v.Operationen.Any(o => o.AufBytes))
            .ToList();
        // The base starts as the original result and is replaced only when the pre-steps actually
        // changed the bytes.
        var grundlage = ergebnis;
        var grundlageXml = xml0;
        if (vorstufe.Count > 0)
        {
            // The operations of all automatic byte pre-steps are applied together in one pass over
            // the original XML.
            var erste = Eingriffsfolge.WendeBytes(xml0, vorstufe.SelectMany(v => v.Operationen));
            // If the bytes come out identical, there is no revalidation and the proposals already
            // computed stay as they are.
            if (!erste.SequenceEqual(xml0))
            {
                abbruch.ThrowIfCancellationRequested();
                grundlage = Kern.Pruefe(erste, abbruch);
                grundlageXml = erste;
                var sperre2 = Sperre(grundlage);
                // A block after the pre-steps still reports the original result and bytes as the
                // starting point, but lists the findings of the revalidated base.
                if (sperre2 is not null)
                    return Gesperrt(ergebnis, datei, xml0, grundlage, sperre2);
                // Pre-step proposals stay first; every other earlier proposal is dropped and
                // recomputed against the changed bytes, since it referred to the old ones.
                vorschlaege = vorstufe.Concat(Vorschlaege(grundlage, erste, abbruch)).ToList();
            }
        }

        // Teile gets both the original and the base bytes; the plannable findings come from the
        // base, not from the original result.
        return Teile(ergebnis, datei, xml0, grundlage, grundlageXml, vorschlaege,
            Planbare(grundlage).ToList(), abbruch);
    }

    /// <summary>
    /// Spielt die gewählten Vorstufen eines Plans ein und baut daraus den Folgeplan.
    /// </summary>
    public Reparaturplan Plane(Reparaturplan plan,
        IEnumerable<Vorschlag> gewaehlteVorstufen,
        CancellationToken abbruch = default)
    {
        if (plan is null) throw new ArgumentNullException(nameof(plan));
        // A null selection counts as choosing no pre-step.
        var gewaehlt = (gewaehlteVorstufen ?? Enumerable.Empty<Vorschlag>()).ToList();
        // Every chosen proposal must be contained in this plan's pre-steps, or the call fails
        // before anything is applied.
        if (gewaehlt.Any(v => !plan.Vorstufen.Contains(v)))
            throw new ArgumentException("Die Vorstufe gehört nicht zu diesem Plan.", nameof(gewaehlteVorstufen));
        // A plan that is not repairable comes back unchanged.
        if (!plan.IstReparierbar) return plan;

        // The answers carry the chosen pre-steps, and the change list starts as a copy of the
        // plan's earlier changes so the history carries over.
        var antworten = new Reparaturantworten();
        foreach (var v in gewaehlt) antworten.Vorstufe(v);
        var vorher = new Aenderungsliste();
        vorher.Uebernimm(plan.Vorher);

        var (xmlNeu, pruefung) = Reparateur.Vorstufen(this, plan, antworten, vorher, abbruch);
        // When Reparateur yields no new XML, nothing was applied and the same plan is returned.
        if (xmlNeu is null) return plan;
        return Folgeplan(plan, xmlNeu, pruefung, vorher, abbruch);
    }

    internal Reparaturplan Folgeplan(Reparaturplan basis, byte[] xml, Pruefergebnis pruefung,
        Aenderungsliste vorher, CancellationToken abbruch)
    {
        // Dieselbe Sperre wie in Plane; die PDF-Prüfungen gelten der ursprünglichen Datei.
        var sperre = Sperre(pruefung, basis.Ausgang);
        var plan = sperre is not null
            ? Gesperrt(basis.Ausgang, basis.Datei, xml, pruefung, sperre)
            : Teile(basis.Ausgang, basis.Datei, xml, pruefung, xml,
                Vorschlaege(pruefung, xml, abbruch), Planbare(pruefung).ToList(), abbruch);
        // History and round are set after construction; a follow-up to a round-0 plan gets round
        // 1.
        plan.Vorher = vorher;
        plan.Runde = basis.Runde + 1;
        return plan;
    }

    private IEnumerable<Befund> Planbare(Pruefergebnis p) => p.Befunde.Where(Planbar);

    /// <summary>Ob der Befund ein Kandidat für einen Vorschlag ist.</summary>
    public bool Planbar(Befund b) => b.Schwere != Schwere.Info
        || Katalog.Finde(b.Code)?.Parameterwert("auch_info") == "true";

    /// <summary>
    /// Used only for blocked plans, which list every non-info finding regardless of the catalog.
    /// </summary>
    private static IEnumerable<Befund> OhneInfo(Pruefergebnis p) => p.Befunde.Where(b => b.Schwere != Schwere.Info);

    /// <summary>Die Einfügepositionen für das Szenario, einmal je Szenario ermittelt.</summary>
    public Einfuegeposition? Positionen(string? szenario)
        => szenario is null ? null : positionen.GetOrAdd(szenario, s => Kern.EinfuegepositionFuer(s));

    public Kontext Kontext(Pruefergebnis ergebnis, byte[] xml)
        => new(ergebnis, Positionen(ergebnis.Szenario), Codelisten, Katalog, xml);

    /// <summary>
    /// Alle geprüften Vorschläge zu den planbaren Befunden der Rechnung.
    /// </summary>
    public List<Vorschlag> Vorschlaege(Pruefergebnis ergebnis, byte[] xml, CancellationToken abbruch = default)
    {
        // Raw proposals from the register are passed through Vorschlagspruefung in the same
        // context before they are returned.
        var k = Kontext(ergebnis, xml);
        var roh = Register.PlaneAlle(k, Planbare(ergebnis), abbruch);
        return Vorschlagspruefung.Pruefe(k, roh, abbruch);
    }

    /// <summary>Warum die Datei nicht repariert wird, oder <c>null</c>.</summary>
    public static string? Sperre(Pruefergebnis e) => Sperre(e, e);

    /// <summary>
    /// The checks run in a fixed order: first any finding whose code has a block text (the first
    /// one in finding order wins), then the profile, then missing XML, then PDF structure. A
    /// "minimum" result with no such finding code gets the MINIMUM text from the profile check.
    /// </summary>
    private static string? Sperre(Pruefergebnis e, Pruefergebnis datei)
    {
        // Ein erkannter Kernfehler geht vor: ein Profil- oder Formatwechsel wäre eine andere Rechnung.
        foreach (var b in e.Befunde)
            if (Sperrtexte.TryGetValue(b.Code, out var text)) return text;

        if (e.Profil == "minimum") return Sperrtexte["IC-PROFILE-MINIMUM"];
        if (e.Profil == "basicwl") return Sperrtexte["IC-PROFILE-BASICWL"];
        if (e.Profil == "zugferd1") return Sperrtexte["IC-ZUGFERD1"];

        // Ohne Xml gibt es nichts, worauf der Plan arbeiten kann.
        if (e.XmlBytes is not { Length: > 0 })
        {
            // A non-PDF source without XML gets the general text; a PDF without XML gets the
            // PDF-specific one.
            if (e.Quelle != "pdf") return SperreOhneXml;
            return Sperrtexte["IC-PDF-NONE"];
        }

        // Die PDF-Prüfungen gelten der ursprünglichen Datei.
        if (datei.Quelle == "pdf")
        {
            // No PDF details means the structure could not be read; a missing file specification
            // means the attachment is embedded in an unusual way.
            if (datei.Pdf is null) return SperrePdfAufbau;
            if (datei.Pdf.Filespec is null) return SperrePdfDirekt;
            // A rebuilt cross-reference table or a negative startxref offset counts as a damaged
            // file.
            if (datei.Pdf.XrefNeuAufgebaut || datei.Pdf.Startxref < 0)
                return SperrePdfKaputt;
        }
        return null;
    }

    private static Reparaturplan Gesperrt(Pruefergebnis e, byte[]? datei, byte[] xml, Pruefergebnis grundlage, string grund)
    {
        // Every non-info finding of the base becomes a Nicht proposal carrying the block reason;
        // all other sections stay empty.
        var leer = Array.Empty<Vorschlag>();
        var nicht = OhneInfo(grundlage)
            .Select(b => new Vorschlag(b, b.Code, Reparaturklasse.Nicht, "Keine", grund))
            .ToList();
        // The same bytes serve as both the plan XML and the base XML, the block reason is the only
        // hint, and the signature flag is always false here.
        return new Reparaturplan(e, datei, xml, grundlage, xml,
            vorstufen: leer, automatisch: leer, bestaetigen: leer, nachtragen: leer,
            angaben: Array.Empty<Angabefeld>(), nicht: nicht, sperrgrund: grund,
            hinweise: new[] { grund }, pdfSigniert: false);
    }

    private enum Abschnitt { Vorstufe, Automatisch, Bestaetigen, Nachtragen, Nicht }

    /// <summary>
    /// Die Sparte eines Vorschlags. Eine Eingriffsart gibt die ihre nur vor,
    /// wenn ihr Eingriff tatsächlich wirkt. Was ohne Wirkung bleibt, landet in der Sparte Nicht.
    /// </summary>
    private static Abschnitt AbschnittVon(Vorschlag v)
    {
        // A proposal takes effect when Ueberschneidung.Wirksam reports at least one operation. An
        // effective pre-step goes to Vorstufe unless its class is Nachtragen; otherwise the class
        // decides, and every other class needs a Nachtrag with at least one field.
        if (v.Klasse == Reparaturklasse.Nicht) return Abschnitt.Nicht;
        var wirkt = Ueberschneidung.Wirksam(v).Count > 0;
        if (v.Vorstufe)
            return !wirkt || v.Klasse == Reparaturklasse.Nachtragen ? Abschnitt.Nicht : Abschnitt.Vorstufe;
        return v.Klasse switch
        {
            Reparaturklasse.Automatisch => wirkt ? Abschnitt.Automatisch : Abschnitt.Nicht,
            Reparaturklasse.Bestaetigen => wirkt ? Abschnitt.Bestaetigen : Abschnitt.Nicht,
            _ => v.Nachtrag is Talrolor.ERechnung.Reparatur.Nachtragen.Nachtrag n && n.Felder.Count > 0
                ? Abschnitt.Nachtragen : Abschnitt.Nicht,
        };
    }

    /// <summary>Derselbe Vorschlag, in der Sparte Nicht, mit dem Grund, der aus dem Ergebnis folgt.</summary>
    private static Vorschlag AlsNicht(Vorschlag v)
    {
        // The reason follows the class: Nachtragen gets GrundOhneFeld, Bestaetigen with
        // alternatives takes the description of its last alternative, and anything else gets
        // GrundOhneEingriff.
        if (v.Klasse == Reparaturklasse.Nicht) return v;
        var grund = v.Klasse == Reparaturklasse.Nachtragen
            ? GrundOhneFeld
            : v.Klasse == Reparaturklasse.Bestaetigen && v.Alternativen.Count > 0
                ? v.Alternativen.Last().Beschreibung
                : GrundOhneEingriff;
        return v.MitKlasse(Reparaturklasse.Nicht, grund);
    }

    private Reparaturplan Teile(Pruefergebnis ausgang, byte[] datei, byte[] xml,
        Pruefergebnis grundlage, byte[] grundlageBytes, List<Vorschlag> vorschlaege,
        List<Befund> befunde, CancellationToken abbruch)
    {
        // The context is built on the base result and bytes, so texts describe the state after any
        // automatic pre-steps.
        var k = Kontext(grundlage, grundlageBytes);

        // Erst zusammenfassen, die Texte danach.
        var zusammengefasst = Ueberschneidung.Zusammenfassen(vorschlaege,
            v => Vorschlagspruefung.MitTexten(k, v, abbruch));

        // Ein Nebenvorschlag bekommt den Abschnitt seines Hauptvorschlags,
        // alle anderen werden nach ihrer Klasse einsortiert.
        var abschnittVon = new Dictionary<Vorschlag, Abschnitt>();
        var liste = new List<(Vorschlag v, Abschnitt a)>();
        foreach (var v in zusammengefasst)
        {
            // A secondary proposal takes the section already recorded for its main proposal; if
            // the main was not seen yet, the section is computed from the main directly.
            var abschnitt = v.Hauptvorschlag is { } h
                ? abschnittVon.TryGetValue(h, out var aH) ? aH : AbschnittVon(h)
                : AbschnittVon(v);
            abschnittVon[v] = abschnitt;
            liste.Add((v, abschnitt));
        }

        // Proposals that land in Nicht are converted with AlsNicht, so their class and reason
        // match the section.
        List<Vorschlag> Sparte(Abschnitt sparte)
            => liste.Where(x => x.a == sparte)
                .Select(x => x.a == Abschnitt.Nicht ? AlsNicht(x.v) : x.v)
                .ToList();

        // Die ohne Vorschlag bleiben im Plan und werden nie stillschweigend mitgelöscht.
        var nicht = Sparte(Abschnitt.Nicht);
        // Coverage is measured on the proposals before merging; each plannable finding with no
        // proposal at all is added to Nicht with GrundOhneEintrag.
        var geplant = new HashSet<Befund>(vorschlaege.Select(v => v.Befund));
        foreach (var b in befunde.Where(b => !geplant.Contains(b)))
            nicht.Add(new Vorschlag(b, b.Code, Reparaturklasse.Nicht, "Keine", GrundOhneEintrag));
        var nachtragen = Sparte(Abschnitt.Nachtragen);
        // Input fields are built from the Nachtragen section, with automatic proposals deciding
        // which fields are no longer mandatory.
        var angaben = Angaben(nachtragen, Sparte(Abschnitt.Automatisch));
        var bestaetigen = Sparte(Abschnitt.Bestaetigen);

        var pdf = ausgang.Quelle == "pdf";
        // A signature is only reported for a PDF source whose PDF details say it is signed.
        var signiert = pdf && ausgang.Pdf?.Signiert == true;
        var hinweise = new List<string>();
        // Der Hinweis gilt, sobald in der PDF überhaupt etwas bestätigt werden kann.
        if (pdf && bestaetigen.Count > 0) hinweise.Add(HinweisPdfVergleich);
        if (signiert) hinweise.Add("Die PDF-Datei ist digital signiert. Wird die Rechnung repariert, ist die Signatur danach ungültig.");

        return new Reparaturplan(ausgang, datei, xml, grundlage, grundlageBytes,
            vorstufen: Sparte(Abschnitt.Vorstufe),
            automatisch: Sparte(Abschnitt.Automatisch),
            bestaetigen: bestaetigen,
            nachtragen: nachtragen,
            angaben: angaben,
            nicht: nicht,
            sperrgrund: null, hinweise: hinweise,
            pdfSigniert: signiert);
    }

    /// <summary>
    /// Die Knotenpfade der Eingriffe automatischer Hauptvorschläge, die nur bei leerem Ziel greifen.
    /// </summary>
    internal static List<string> LeereZiele(IEnumerable<Vorschlag> automatisch)
        => automatisch.Where(v => v.Hauptvorschlag is null).SelectMany(v => v.Operationen)
            .Where(o => o.NurWennLeer && o.Knotenpfad is not null)
            .Select(o => o.Knotenpfad!).ToList();

    /// <summary>Ob der Ort des Vorschlags an oder unter einem der leeren Ziele liegt.</summary>
    internal static bool DurchEntfernenErledigt(Vorschlag v, List<string> leer)
    {
        // The finding's node path is preferred over the proposal's own. With the empty target
        // "/a/b", "/a/b" and "/a/b/c" match, while "/a/bc" does not, because "/" is appended
        // before the prefix test.
        var ort = v.Befund.Knotenpfad ?? v.Knotenpfad;
        return ort is not null && leer.Any(p => ort == p || ort.StartsWith(p + "/", StringComparison.Ordinal));
    }

    /// <summary>
    /// Die Nachtragungsfelder, je Schlüssel einmal, mit allen Vorschlägen dahinter.
    /// Liegt der Ort eines Vorschlags an einem Ziel eines automatischen Eingriffs,
    /// sind seine Felder keine Pflicht.
    /// </summary>
    private static List<Angabefeld> Angaben(List<Vorschlag> nachtragen, List<Vorschlag> automatisch)
    {
        // The dictionary removes duplicate keys, while the list keeps fields in the order they
        // first appear.
        var nach = new Dictionary<string, Angabefeld>(StringComparer.Ordinal);
        var angaben = new List<Angabefeld>();
        var leer = LeereZiele(automatisch);
        foreach (var v in nachtragen)
        {
            // Secondary proposals and proposals without a Nachtrag add no fields.
            if (v.Hauptvorschlag is not null) continue;
            if (v.Nachtrag is not Talrolor.ERechnung.Reparatur.Nachtragen.Nachtrag n) continue;
            var erledigt = DurchEntfernenErledigt(v, leer);
            foreach (var f in n.Felder)
            {
                var schluessel = Angabefeld.SchluesselVon(f);
                if (!nach.TryGetValue(schluessel, out var a))
                {
                    // A field is mandatory only if its location is not cleared by an automatic
                    // removal, the field itself is mandatory, and it is the only field of its
                    // group in this Nachtrag; a group with two fields makes neither of them
                    // mandatory from this proposal.
                    a = new Angabefeld(schluessel, f)
                    {
                        Pflicht = !erledigt && f.Pflicht
                            && n.Felder.Count(x => x.Gruppe == f.Gruppe) == 1,
                    };
                    nach[schluessel] = a;
                    angaben.Add(a);
                }
                else
                {
                    // Einmal Pflicht, immer Pflicht.
                    if (!erledigt && f.Pflicht
                        && n.Felder.Count(x => x.Gruppe == f.Gruppe) == 1)
                        a.Pflicht = true;
                }
                // Each proposal whose fields share this key is attached to the one input field, so
                // a single answer can serve all of them.
                a.Dazu(v);
            }
        }
        return angaben;
    }
}
