/*
 * Applies a repair plan to an invoice's XML and, for PDF input, swaps the repaired XML back into
 * the PDF, checking the result after every step. Wende checks the inputs and signature consent,
 * then Fuehre runs the preliminary steps in Vorstufen, builds the first packages in Erste, and
 * loops for up to HoechsteDurchlaeufe rounds. In each round Durchlauf applies the packages and
 * rechecks; Suche bisects to find the packages that caused new findings, and these are rolled
 * back. Later rounds take fresh proposals from the planner through Folgende, reusing earlier
 * decisions. The finished text is then guarded against unplanned edits, may yield a follow-up
 * plan, and for PDFs is verified by Pdf.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Talrolor.ERechnung.Kern;

namespace Talrolor.ERechnung.Reparatur
{
	/// <summary>
	/// Holds no per-call state besides the planner: every Wende call builds its own change list and
	/// key sets, so one instance can serve repeated calls.
	/// </summary>
	public sealed class Reparateur
	{
		// Je fester die Durchläufe begrenzt sind, desto billiger die Reparatur: Jeder Durchlauf wendet die Änderungen einmal an und prüft die Rechnung neu.
		public const int HoechsteDurchlaeufe = 5;

		/// <summary>
		/// User-facing texts placed in Reparaturergebnis; Fuehre picks MeldungNurNeueFehler over
		/// MeldungNichtsGeaendert when at least one package was rolled back.
		/// </summary>
		public const string MeldungNichtsGeaendert = "Es wurde nichts geändert: Keine Reparatur war automatisch möglich, bestätigt oder mit deinen Angaben ausführbar.";
		public const string MeldungNurNeueFehler = "Es wurde nichts geändert: Jede mögliche Reparatur hätte einen neuen Fehler verursacht.";
		public const string MeldungSignatur = "Die PDF-Datei ist digital signiert. Wird die Rechnung repariert, ist die Signatur danach ungültig. Bestätige das, wenn du trotzdem reparieren willst.";
		public const string MeldungPdfNachpruefung = "Die reparierte PDF-Datei ergab bei der Nachprüfung ein anderes Ergebnis als die reparierte Rechnung. Sie wurde deshalb nicht erstellt.";
		public const string MeldungZeit = "Die Prüfung der reparierten Rechnung dauerte zu lange. Die Reparatur wurde abgebrochen.";
		public const string MeldungIntern = "Bei der Reparatur hat sich mehr als die geplanten Stellen geändert. Sie wurde deshalb verworfen.";
		/// <summary>
		/// MeldungAufgedeckt takes precedence when the final check has extra errors compared with
		/// plan.Grundlage; MeldungFolgeplan is used when only unseen follow-up proposals appeared.
		/// </summary>
		public const string MeldungFolgeplan = "Die Reparatur ist noch nicht fertig: Nach den ersten Änderungen ergeben sich neue Beträge oder Angaben. Bitte prüfe und bestätige die nächsten Schritte.";
		public const string MeldungAufgedeckt = "Die Reparatur ist noch nicht fertig: Nach den ersten Änderungen zeigt die Prüfung weitere Fehler, die vorher verdeckt waren. Bitte prüfe die nächsten Schritte.";

		private readonly Reparaturplaner planer;
		/// <summary>
		/// Outcome of one Durchlauf: the last application, its check (null when nothing was
		/// accepted), the packages that took effect, and the rolled-back packages with the finding
		/// codes they introduced.
		/// </summary>
		private sealed class Runde
		{
			public Anwendung Anwendung;
			public Pruefergebnis Pruefung;
			public List<Paket> Angewandt = new List<Paket>();
			public List<(Paket Paket, List<string> Neu)> Zurueck = new List<(Paket, List<string>)>();
		}

		/// <summary>
		/// Unwinds from any check that reports the time limit up to Wende, which turns it into
		/// MeldungZeit while keeping the change list built so far.
		/// </summary>
		private sealed class Zeitende : Exception { }

		/// <summary>
		/// Applies all remaining packages together from the same start text and accepts them once
		/// the check shows nothing new against referenz. Otherwise the culprits are removed and the
		/// rest retried from start; for example, with four packages of which one adds an error, the
		/// second attempt runs with three.
		/// </summary>
		private Runde Durchlauf(XmlEditor start, List<Paket> pakete, Befundzaehlung referenz, System.Threading.CancellationToken abbruch)
		{
			var runde = new Runde();
			var restliche = pakete.ToList();
			while (restliche.Count > 0)
			{
				var anwendung = Anwendung.Fuehre(start, restliche, abbruch);
				runde.Anwendung = anwendung;
				// Anwendung is still set here so that Fuehre can report failed and lost packages;
				// the null check tells Fuehre to stop.
				if (anwendung.Editor.Text == start.Text)
				{
					runde.Pruefung = null;
					return runde;
				}
				var pruefung = Pruefe(anwendung.Editor.Bytes(), abbruch);
				var neue = referenz.NeuIn(pruefung);
				// Only packages that actually changed the text are kept, so Melde reports no
				// package without effect.
				var angewandt = restliche.Where(anwendung.HatGewirkt).ToList();
				if (neue.Count == 0)
				{
					runde.Pruefung = pruefung;
					runde.Angewandt = angewandt;
					return runde;
				}
				var schuldige = Suche(start, angewandt, referenz, neue, abbruch);
				runde.Zurueck.AddRange(schuldige);
				// Each pass shrinks the list: Suche blames at least one package whenever angewandt
				// is non-empty, and when it is empty every package is removed here, so the loop
				// ends.
				restliche.RemoveAll(x => schuldige.Any(s => s.Paket == x) || !anwendung.HatGewirkt(x));
			}
			// Reached only after every package has been removed; Fuehre then keeps the editor and
			// check from the previous round.
			runde.Pruefung = null;
			return runde;
		}

		// Sucht, welche der Änderungen die neuen Fehler verursachen: erst je Hälfte, dann einzeln.
		// Zeigt keine einzelne Änderung für sich einen neuen Fehler, gilt die zweite Hälfte als schuldig.
		private List<(Paket Paket, List<string> Neu)> Suche(XmlEditor start, List<Paket> kandidaten, Befundzaehlung referenz, List<string> neu, System.Threading.CancellationToken abbruch)
		{
			// A single candidate is blamed with the codes that were found for the whole set it
			// came from.
			if (kandidaten.Count <= 1)
				return kandidaten.Select(k => (k, neu)).ToList();
			// For five candidates mitte is 2, giving halves of two and three; each half is applied
			// on its own from start, and only its packages that took effect are searched further.
			int mitte = kandidaten.Count / 2;
			var haelften = new[] { kandidaten.Take(mitte).ToList(), kandidaten.Skip(mitte).ToList() };
			var schuldige = new List<(Paket, List<string>)>();
			foreach (var hälfte in haelften)
			{
				var hälfteNeu = Neu(start, hälfte, referenz, abbruch, out var anwendung);
				if (hälfteNeu.Count > 0)
					schuldige.AddRange(Suche(start, hälfte.Where(anwendung.HatGewirkt).ToList(), referenz, hälfteNeu, abbruch));
			}
			if (schuldige.Count > 0)
				return schuldige;
			// Reached when neither half shows new findings on its own, for example when only the
			// combination of packages produces an error.
			foreach (var k in kandidaten)
			{
				var einzeln = Neu(start, new List<Paket> { k }, referenz, abbruch, out _);
				if (einzeln.Count > 0)
					schuldige.Add((k, einzeln));
			}
			return schuldige.Count > 0 ? schuldige : haelften[1].Select(k => (k, neu)).ToList();
		}

		// Welche neuen Fehler diese Pakete verursachen.
		private List<string> Neu(XmlEditor start, List<Paket> pakete, Befundzaehlung referenz, System.Threading.CancellationToken abbruch, out Anwendung a)
		{
			// An unchanged text means there are no new findings, so no check is run.
			a = Anwendung.Fuehre(start, pakete, abbruch);
			if (a.Editor.Text == start.Text) return new List<string>();
			return referenz.NeuIn(Pruefe(a.Editor.Bytes(), abbruch));
		}

		public Reparateur(Reparaturplaner planer)
		{
			this.planer = planer ?? throw new ArgumentNullException(nameof(planer));
		}

		private Pruefkern Kern => planer.Kern;

		/// <summary>
		/// Cancellation is checked before every check, including those run during the bisection.
		/// </summary>
		private static Pruefergebnis Pruefe(Pruefkern kern, byte[] xml, System.Threading.CancellationToken abbruch)
		{
			abbruch.ThrowIfCancellationRequested();
			var ergebnis = kern.Pruefe(xml, abbruch);
			// Die Obergrenze gilt auch für die Prüfung, die die Reparatur zur Kontrolle macht. Platzt sie, wird die Reparatur abgebrochen.
			if (ergebnis.Befunde.Any(b => b.Code == "IC-ZEIT")) throw new Zeitende();
			return ergebnis;
		}

		private Pruefergebnis Pruefe(byte[] xml, System.Threading.CancellationToken abbruch) => Pruefe(Kern, xml, abbruch);

		/// <summary>
		/// Builds an unsuccessful result that carries the plan's original XML and its starting
		/// check; the counts are passed only by callers that ran rounds.
		/// </summary>
		private static Reparaturergebnis Nicht(Reparaturplan plan, Aenderungsliste liste, string meldung, int durchlaeufe = 0, int zurueck = 0) =>
			new Reparaturergebnis(plan.XmlBytes, null, liste, plan.Ausgang, false, meldung, durchlaeufe, zurueck, false, null, null);

		/// <summary>
		/// Creates the change list here so that a timeout result still carries the entries gathered
		/// before the time limit was exceeded.
		/// </summary>
		public Reparaturergebnis Wende(Reparaturplan plan, Reparaturantworten antworten, System.Threading.CancellationToken abbruch = default)
		{
			if (plan == null) throw new ArgumentNullException(nameof(plan));
			if (antworten == null) throw new ArgumentNullException(nameof(antworten));
			abbruch.ThrowIfCancellationRequested();
			var liste = new Aenderungsliste();
			if (!plan.IstReparierbar)
				return Nicht(plan, liste, plan.Sperrgrund ?? "Es gibt nichts zu reparieren.");
			if (plan.PdfSigniert && !antworten.SignaturUeberschreiben)
				return Nicht(plan, liste, MeldungSignatur);
			try
			{
				return Fuehre(plan, antworten, liste, abbruch);
			}
			catch (Zeitende)
			{
				return Nicht(plan, liste, MeldungZeit);
			}
		}

		/// <summary>
		/// Byte-level operations run first because XmlEditor may reject the bytes; editor-level
		/// preliminary packages follow. A null in the returned bytes means no editor could be
		/// built.
		/// </summary>
		internal static (byte[], Talrolor.ERechnung.Kern.Pruefergebnis) Vorstufen(Reparaturplaner planer, Reparaturplan plan, Reparaturantworten antworten, Aenderungsliste liste, System.Threading.CancellationToken abbruch)
		{
			var bytes = plan.XmlBytes;
			foreach (var v in plan.Vorstufen
				.Where(v => v.Operationen.Any(o => o.AufBytes))
				.Where(v => v.Klasse == Reparaturklasse.Automatisch || antworten.IstGewaehlt(v)))
			{
				var neu = Eingriffsfolge.WendeBytes(bytes, v.Operationen);
				// An operation that leaves the bytes unchanged is not logged.
				if (!neu.SequenceEqual(bytes))
				{
					bytes = neu;
					liste.Dazu(new Aenderungseintrag(v, Aenderungsherkunft.Automatisch, v.Alt, v.Neu, v.Operationen.Select(o => o.Beschreibung).ToList()));
				}
			}
			// When the bytes still match the plan's base, its stored check is reused instead of
			// running the checker again.
			var pruefung = bytes.SequenceEqual(plan.GrundlageBytes) ? plan.Grundlage : Pruefe(planer.Kern, bytes, abbruch);
			XmlEditor editor;
			try { editor = new XmlEditor(bytes); }
			catch (Exception e) when (e is NotSupportedException || e is FormatException) { return (null, pruefung); }
			// Takes only proposals without byte operations and without a main proposal, either
			// automatic ones or ones the user chose.
			var pakete = plan.Vorstufen
				.Where(v => !v.Operationen.Any(o => o.AufBytes) && v.Hauptvorschlag == null && (v.Klasse == Reparaturklasse.Automatisch || antworten.IstGewaehlt(v)))
				.Select(v => new Paket(v, Ueberschneidung.Wirksam(v), v.Klasse == Reparaturklasse.Automatisch ? Aenderungsherkunft.Automatisch : Aenderungsherkunft.Bestaetigt, v.Alt, v.Neu))
				.ToList();
			if (pakete.Count > 0)
			{
				var anwendung = Anwendung.Fuehre(editor, pakete, abbruch);
				Melde(liste, anwendung, pakete);
				// The text is rechecked only if the packages changed it; otherwise the previous
				// check stays valid.
				if (anwendung.Editor.Text != editor.Text)
				{
					bytes = anwendung.Editor.Bytes();
					pruefung = Pruefe(planer.Kern, bytes, abbruch);
				}
			}
			return (bytes, pruefung);
		}

		private Reparaturergebnis Fuehre(Reparaturplan plan, Reparaturantworten antworten, Aenderungsliste liste, System.Threading.CancellationToken abbruch)
		{
			// The list starts with the plan's earlier entries and its non-repairable findings, so
			// they appear even when nothing is repaired.
			liste.Uebernimm(plan.Vorher);
			foreach (var v in plan.NichtReparierbar)
				liste.Nicht(new NichtRepariert(v.Befund, v.Beschreibung, null));

			var (bytes, pruefung) = Vorstufen(planer, plan, antworten, liste, abbruch);
			if (bytes == null)
				return Nicht(plan, liste, "Die Rechnung lässt sich nicht bearbeiten: Die Datei ist nicht als UTF-8 lesbar.");
			// The baseline text is taken after the preliminary steps, so the final guard treats
			// their edits as already present.
			var editor = new XmlEditor(bytes);
			var ausgangstext = editor.Text;

			// New findings are measured against these counts; after every accepted round they are
			// combined with the new check through Max.
			var referenz = Befundzaehlung.Von(pruefung);
			// entscheidungen holds "choice|code" for confirmed choices and "-|code" for
			// rejections; gezeigt holds the keys of operations the user saw. Folgende reads both.
			var entscheidungen = new HashSet<string>(StringComparer.Ordinal);
			var gezeigt = new HashSet<string>(StringComparer.Ordinal);
			var pakete = Erste(plan, antworten, liste, entscheidungen, gezeigt);

			// Keys of operations that were rolled back or failed; Folgende drops any later package
			// that touches one of them, so it is not retried.
			var verworfen = new HashSet<string>(StringComparer.Ordinal);

			int durchlaeufe = 0, zurueck = 0;
			bool ungesehenAufgedeckt = false;
			for (int runde = 1; runde <= HoechsteDurchlaeufe; runde++)
			{
				// Round 1 uses the packages from Erste; later rounds derive packages from the
				// current check and text.
				if (runde > 1)
				{
					pakete = Folgende(pruefung, editor, entscheidungen, gezeigt, verworfen, out var ungesehen, abbruch);
					if (ungesehen) ungesehenAufgedeckt = true;
				}
				if (pakete.Count == 0)
					break;
				durchlaeufe++;
				var durchlauf = Durchlauf(editor, pakete, referenz, abbruch);
				foreach (var (paket, neu) in durchlauf.Zurueck)
				{
					zurueck++;
					foreach (var e in paket.Eingriffe) verworfen.Add(Ueberschneidung.Schluessel(e));
					liste.Nicht(new NichtRepariert(paket.Vorschlag.Befund,
						"Nicht reparierbar: Die Reparatur würde einen neuen Fehler verursachen (" + string.Join(", ", neu) + ").", neu));
				}
				// Failed packages are blocked like rolled-back ones; the GrundVerloren text is
				// passed through, and every other reason becomes a generic message.
				foreach (var (paket, meldung) in durchlauf.Anwendung?.Fehlgeschlagen ?? new List<(Paket, string)>())
				{
					foreach (var e in paket.Eingriffe) verworfen.Add(Ueberschneidung.Schluessel(e));
					liste.Nicht(new NichtRepariert(paket.Vorschlag.Befund,
						meldung == Anwendung.GrundVerloren ? meldung :
						"Die Änderung ließ sich in dieser Rechnung nicht ausführen.", null));
				}
				foreach (var paket in durchlauf.Anwendung?.Verloren ?? new List<Paket>())
					liste.Nicht(new NichtRepariert(paket.Vorschlag.Befund, Anwendung.GrundVerloren, null));
				// Stops when no package was accepted; editor and pruefung then keep the last
				// accepted state.
				if (durchlauf.Anwendung == null || durchlauf.Pruefung == null) break;
				Melde(liste, durchlauf.Anwendung, durchlauf.Angewandt);
				editor = durchlauf.Anwendung.Editor;
				pruefung = durchlauf.Pruefung;
				referenz = referenz.Max(Befundzaehlung.Von(pruefung));
				// Stops early once only Info findings remain.
				if (!pruefung.Befunde.Any(b => b.Schwere != Schwere.Info)) break;
			}

			var xmlBytes = editor.Bytes();
			liste.NurNochOffene(pruefung);

			// Rejects the whole repair if the text differs anywhere outside the ranges the editor
			// recorded as changed.
			if (!Textvergleich.AusserhalbGleich(ausgangstext, editor.Text, editor.Aenderungen))
				return Nicht(plan, liste, MeldungIntern, durchlaeufe, zurueck);

			if (liste.Anzahl == 0)
				return Nicht(plan, liste, zurueck > 0 ? MeldungNurNeueFehler : MeldungNichtsGeaendert, durchlaeufe, zurueck);

			// Errors that the repaired text has beyond plan.Grundlage, or unseen proposals, lead
			// to an unsuccessful result that carries a follow-up plan built from a copy of the
			// list.
			var zusatzfehler = Befundzaehlung.Zusatzfehler(plan.Grundlage, pruefung);
			if (ungesehenAufgedeckt || zusatzfehler.Count > 0)
			{
				var vorher = new Aenderungsliste();
				vorher.Uebernimm(liste);
				var folge = planer.Folgeplan(plan, xmlBytes, pruefung, vorher, abbruch);
				return new Reparaturergebnis(xmlBytes, null, liste, pruefung, false, zusatzfehler.Count > 0 ? MeldungAufgedeckt : MeldungFolgeplan, durchlaeufe, zurueck, false, ausgangstext, editor.Aenderungen) { Folgeplan = folge };
			}

			if (!plan.IstPdf)
				return new Reparaturergebnis(xmlBytes, null, liste, pruefung, true, null, durchlaeufe, zurueck, plan.NurWarnungen, ausgangstext, editor.Aenderungen);

			return Pdf(plan, antworten, liste, xmlBytes, pruefung, durchlaeufe, zurueck, ausgangstext, editor, abbruch);
		}

		/// <summary>
		/// Puts the XML into the PDF, then checks the new PDF. It succeeds only if the extracted
		/// XML matches byte for byte and the finding codes match those of the XML check.
		/// </summary>
		private Reparaturergebnis Pdf(Reparaturplan plan, Reparaturantworten antworten, Aenderungsliste liste, byte[] xml, Pruefergebnis xmlPruefung, int durchlaeufe, int zurueck, string ausgangstext, XmlEditor editor, System.Threading.CancellationToken abbruch)
		{
			byte[] pdf;
			try
			{
				pdf = PdfAustausch.Ersetze(plan.Datei, xml, plan.Ausgang.Pdf, antworten.SignaturUeberschreiben);
			}
			catch (PdfSigniert)
			{
				// Each replacement failure returns the repaired XML without a PDF and without the
				// baseline text or edit ranges.
				return new Reparaturergebnis(xml, null, liste, xmlPruefung, false, MeldungSignatur, durchlaeufe, zurueck, false, null, null);
			}
			catch (PdfNichtErsetzbar e)
			{
				return new Reparaturergebnis(xml, null, liste, xmlPruefung, false, e.Message, durchlaeufe, zurueck, false, null, null);
			}
			abbruch.ThrowIfCancellationRequested();

			var pruefung = Kern.Pruefe(pdf, abbruch);
			// Die reparierte Datei muss abbilden, was geprüft wurde.
			var gleich = pruefung.XmlBytes != null && pruefung.XmlBytes.SequenceEqual(xml)
				&& Codes(pruefung).SequenceEqual(Codes(xmlPruefung));
			if (!gleich)
				return new Reparaturergebnis(xml, null, liste, xmlPruefung, false, MeldungPdfNachpruefung, durchlaeufe, zurueck, false, null, null);

			return new Reparaturergebnis(xml, pdf, liste, pruefung, true, null, durchlaeufe, zurueck, plan.NurWarnungen, ausgangstext, editor.Aenderungen);
		}

		/// <summary>
		/// Returns a sorted list of code and severity pairs that skips codes starting with IC-PDF,
		/// so findings A/x and B/y compare equal in either order; duplicates are kept, so counts
		/// must match too.
		/// </summary>
		public static List<string> Codes(Pruefergebnis p)
		{
			return p.Befunde.Where(b => !b.Code.StartsWith("IC-PDF", StringComparison.Ordinal))
				.Select(b => b.Code + "/" + b.Schwere).OrderBy(x => x, StringComparer.Ordinal).ToList();
		}

		/// <summary>
		/// Builds packages from automatic, confirmed and user-supplied proposals; only main
		/// proposals are used, and their subordinate codes are recorded along with them.
		/// </summary>
		private static List<Paket> Erste(Reparaturplan plan, Reparaturantworten antworten, Aenderungsliste liste, HashSet<string> entscheidungen, HashSet<string> gezeigt)
		{
			var pakete = new List<Paket>();
			foreach (var v in plan.Automatisch.Where(x => x.Hauptvorschlag == null))
				pakete.Add(new Paket(v, v.Operationen, Aenderungsherkunft.Automatisch, v.Alt, v.Neu));
			foreach (var v in plan.Bestaetigen.Where(x => x.Hauptvorschlag == null))
			{
				var codes = plan.Bestaetigen.Where(x => ReferenceEquals(x, v) || ReferenceEquals(x.Hauptvorschlag, v)).Select(x => x.Code).ToList();
				if (!antworten.IstBestaetigt(v, out var alternative))
				{
					liste.Nicht(new NichtRepariert(v.Befund, "Nicht bestätigt.", null));
					// A rejection marks every code in the group, so Folgende never applies a later
					// calculation proposal for these codes.
					foreach (var c in codes) entscheidungen.Add("-|" + c);
					continue;
				}
				if (alternative != null && !alternative.Repariert)
				{
					liste.Nicht(new NichtRepariert(v.Befund, "Du hast gewählt: " + alternative.Beschreibung, null));
					foreach (var c in codes) entscheidungen.Add("-|" + c);
					continue;
				}
				var eingriffe = alternative?.Operationen ?? v.Operationen;
				// Without an alternative the null description joins as empty, so code X gives
				// "|X", which Folgende matches with AllesEntschieden("").
				foreach (var c in codes) entscheidungen.Add((alternative?.Beschreibung) + "|" + c);
				foreach (var e in eingriffe) gezeigt.Add(Ueberschneidung.Schluessel(e));
				pakete.Add(new Paket(v, eingriffe, Aenderungsherkunft.Bestaetigt, v.Alt, v.Neu ?? alternative?.Neu) { Aenderungen = alternative?.Aenderungen ?? v.Aenderungen });
			}
			var nachgetragen = Reparaturplaner.LeereZiele(plan.Automatisch);
			foreach (var v in plan.Nachtragen.Where(x => x.Hauptvorschlag == null))
			{
				if (!(v.Nachtrag is Nachtragen.Nachtrag n)) continue;
				var angaben = Reparaturplan.AntwortenFuer(n, antworten.Angaben);
				// A missing entry is not reported when DurchEntfernenErledigt finds the target
				// already handled through nachgetragen.
				if (angaben.Count == 0) { if (!Reparaturplaner.DurchEntfernenErledigt(v, nachgetragen)) liste.Nicht(new NichtRepariert(v.Befund, "Keine Angabe eingetragen.", null)); continue; }
				var ops = n.Eingriffe(angaben);
				// When the entries yield no operations, the distinct reasons from n.Pruefe are
				// joined into the message.
				if (ops.Count == 0) { var grund = string.Join(" ", n.Pruefe(angaben).Values.Distinct()); liste.Nicht(new NichtRepariert(v.Befund, "Die Angaben reichen nicht" + (grund.Length > 0 ? ": " + grund : ".") , null)); continue; }
				var benutzt = n.Felder.Where(f => angaben.ContainsKey(f.Bt)).ToList();
				// The description shows each field's checked value, or the raw entry when no value
				// is returned.
				var beschreibung = string.Join(", ", benutzt.Select(f => f.Pruefe(angaben[f.Bt]).Wert ?? angaben[f.Bt]));
				pakete.Add(new Paket(v, ops, Aenderungsherkunft.Nachgetragen, null, beschreibung, benutzt.FirstOrDefault()?.Bt));
			}
			return pakete;
		}

		/// <summary>
		/// Turns fresh proposals for the current text into packages: automatic ones with operations
		/// directly, and calculation proposals only when the user already made the same choice and
		/// saw every operation. Otherwise ungesehen is set, unless the user rejected a code.
		/// </summary>
		private List<Paket> Folgende(Pruefergebnis pruefung, XmlEditor editor, HashSet<string> entscheidungen, HashSet<string> gezeigt, HashSet<string> verworfen, out bool ungesehen, System.Threading.CancellationToken abbruch)
		{
			ungesehen = false;
			var vors = Ueberschneidung.Zusammenfassen(planer.Vorschlaege(pruefung, editor.Bytes(), abbruch), null);
			var pakete = new List<Paket>();
			foreach (var v in vors.Where(x => x.Hauptvorschlag == null && !x.Vorstufe))
			{
				Paket paket = null;
				if (v.Klasse == Reparaturklasse.Automatisch && v.Operationen.Count > 0)
					paket = new Paket(v, v.Operationen, Aenderungsherkunft.Automatisch, v.Alt, v.Neu);
				else if (v.Klasse == Reparaturklasse.Bestaetigen && Vorschlagspruefung.IstRechnen(v))
				{
					var codes = vors.Where(x => ReferenceEquals(x, v) || ReferenceEquals(x.Hauptvorschlag, v)).Select(x => x.Code).ToList();
					// True when any code of the group carries this choice and none is rejected;
					// for example, "|X" recorded and no "-|X" gives true for the empty choice.
					bool AllesEntschieden(string wahl) => codes.Any(c => entscheidungen.Contains(wahl + "|" + c)) && !codes.Any(c => entscheidungen.Contains("-|" + c));
					var gewaehlt = v.Alternativen.FirstOrDefault(a => a.Repariert && AllesEntschieden(a.Beschreibung))?.Operationen;
					if (gewaehlt == null && v.Alternativen.Count == 0 && v.Operationen.Count > 0 && AllesEntschieden(""))
						gewaehlt = v.Operationen;
					if (gewaehlt != null && gewaehlt.All(e => gezeigt.Contains(Ueberschneidung.Schluessel(e))))
						paket = new Paket(v, gewaehlt, Aenderungsherkunft.BestaetigtNachgezeigt, v.Alt, v.Neu ?? v.Alternativen.FirstOrDefault(a => a.Repariert && AllesEntschieden(a.Beschreibung))?.Neu);
					else if (!codes.Any(c => entscheidungen.Contains("-|" + c)))
						ungesehen = true;
				}
				// Packages with byte operations or with keys of rolled-back operations are
				// dropped.
				if (paket != null && paket.Eingriffe.Any(e => e.AufBytes || verworfen.Contains(Ueberschneidung.Schluessel(e))))
					paket = null;
				if (paket != null) pakete.Add(paket);
			}
			return pakete;
		}

		/// <summary>
		/// Logs every package that took effect; when a package lacks old and new values, they are
		/// taken from its single recorded value or attribute change.
		/// </summary>
		private static void Melde(Aenderungsliste liste, Anwendung a, IEnumerable<Paket> pakete)
		{
			foreach (var p in pakete)
			{
				if (!a.HatGewirkt(p)) continue;
				var wirkung = a.Wirkung[p];
				var alt = p.Alt;
				var neu = p.Neu;
				if (p.Herkunft == Aenderungsherkunft.Nachgetragen && alt == null)
					alt = wirkung.FirstOrDefault(x => x.Art == Aenderungsart.WertGesetzt && !string.IsNullOrEmpty(x.Alt))?.Alt;
				if (alt == null && neu == null && wirkung.Count == 1 && (wirkung[0].Art == Aenderungsart.WertGesetzt || wirkung[0].Art == Aenderungsart.AttributGesetzt))
				{
					alt = wirkung[0].Alt;
					neu = wirkung[0].Neu;
				}
				// The field number comes from the package, then from its changes, then from the
				// proposal's changes.
				var feldnummer = p.Feld ?? p.Aenderungen.Select(f => f.Bt).FirstOrDefault(b => b != null) ?? p.Vorschlag.Aenderungen.Select(f => f.Bt).FirstOrDefault(b => b != null);
				liste.Dazu(new Aenderungseintrag(p.Vorschlag, p.Herkunft, alt, neu, a.Beschreibungen[p], feldnummer) { Aenderungen = p.Aenderungen.Count > 0 ? p.Aenderungen : p.Vorschlag.Aenderungen });
			}
		}
	}
}
