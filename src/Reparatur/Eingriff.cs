using System;
using System.Collections.Generic;
using System.Linq;
using Talrolor.ERechnung.Kern;
using Talrolor.ERechnung.Kern.Xsd;

namespace Talrolor.ERechnung.Reparatur
{
    /// <summary>
    /// Ein einzelner, namentlich bekannter Schritt einer Strategie.
    /// </summary>
    public sealed class Eingriff
    {
        public delegate bool Aktion(XmlEditor editor, KartenElement ziel);

        private readonly Aktion xml;
        private readonly Func<byte[], byte[]> roh;

        public Eingriffsart Art { get; }
        public string Knotenpfad { get; }
        public string Beschreibung { get; }

        /// <summary>Die Sonderbytes werden vor dem Laden geschrieben (<see cref="XmlEditor"/> kennt sie nicht).</summary>
        public bool AufBytes => roh != null;

        private Eingriff(Eingriffsart art, string knotenpfad, string beschreibung, Aktion xml, Func<byte[], byte[]> roh)
        {
            Art = art;
            Knotenpfad = knotenpfad;
            Beschreibung = beschreibung;
            this.xml = xml;
            this.roh = roh;
        }

        public static Eingriff AufXml(Eingriffsart art, string knotenpfad, string beschreibung, Aktion aktion)
        {
            // Byte edits carry no node path and no editor action; they must be built with
            // AufRohbytes.
            if (art == Eingriffsart.Bytes) throw new ArgumentException("Bytes-Eingriffe mit AufRohbytes anlegen.", nameof(art));
            return new Eingriff(art, knotenpfad ?? throw new ArgumentNullException(nameof(knotenpfad)), beschreibung, aktion, null);
        }

        public static Eingriff AufRohbytes(string beschreibung, Func<byte[], byte[]> aktion)
            => new Eingriff(Eingriffsart.Bytes, null, beschreibung, null, aktion ?? throw new ArgumentNullException(nameof(aktion)));

        /// <summary>Die Aktion ausführen. <see langword="true"/>, wenn das Dokument geändert wurde.</summary>
        public bool Wende(XmlEditor editor, KartenElement ziel)
        {
            if (xml == null) throw new InvalidOperationException("Eingriff auf Bytes, nicht auf dem Editor.");
            return xml(editor, ziel);
        }

        /// <summary>Den Eingriff auf seinem Knoten ausführen.</summary>
        public bool Wende(XmlEditor editor)
        {
            var ziel = editor.Element(Knotenpfad);
            // A path that no longer resolves counts as no change, not as a failure.
            return ziel != null && Wende(editor, ziel);
        }

        /// <summary>Die Bytes-Operation anwenden.</summary>
        public byte[] Wende(byte[] bytes)
        {
            if (roh == null) throw new InvalidOperationException("Eingriff auf dem Editor, nicht auf Bytes.");
            return roh(bytes);
        }

        public override string ToString() => $"{Art} {Knotenpfad ?? "(Bytes)"}: {Beschreibung}";

        public bool Bekannt { get; private set; }
        public bool NurWennLeer { get; private set; }
        public string Attribut { get; private set; }
        public string Wert { get; private set; }

        // -- Fabrikmethoden --------------------------------------------------

        /// <summary>Der Inhalt eines bestehenden Elements wird ersetzt.</summary>
        public static Eingriff WertSetzen(string knotenpfad, string wert, string beschreibung)
        {
            var eingriff = AufXml(Eingriffsart.Wert, knotenpfad, beschreibung,
                                  (ed, e) => ed.WertSetzen(e, wert) != null);
            // Only edits made by the factory methods are marked as known; edits built directly
            // through AufXml keep Bekannt false.
            eingriff.Bekannt = true;
            eingriff.Wert = wert;
            return eingriff;
        }

        /// <summary>Ein Attribut wird gesetzt.</summary>
        public static Eingriff AttributSetzen(string knotenpfad, string ns, string lokal, string wert, string beschreibung)
        {
            var eingriff = AufXml(Eingriffsart.Attribut, knotenpfad, beschreibung,
                                  (ed, e) => ed.AttributSetzen(e, ns, lokal, wert) != null);
            eingriff.Bekannt = true;
            eingriff.Attribut = lokal;
            eingriff.Wert = wert;
            return eingriff;
        }

        /// <summary>Ein Attribut fliegt raus, samt der Deklaration seines Prefix, wenn diese danach unbenutzt ist.</summary>
        public static Eingriff AttributEntfernen(string knotenpfad, string ns, string lokal, string beschreibung)
        {
            var eingriff = AufXml(Eingriffsart.Attribut, knotenpfad, beschreibung, (ed, e) =>
            {
                var attr = e.Attribut(lokal, ns);
                if (attr == null) return false;
                // The qualified name is read before removal, because afterwards the attribute no
                // longer exists to give its prefix.
                string qname = attr.QName;          // noch das, was im Dokument steht
                string pfad = e.Knotenpfad;
                if (ed.AttributEntfernen(attr) == null) return false;
                int doppelpunkt = qname.IndexOf(':');
                // An unprefixed attribute declares no qname, so there is no namespace declaration
                // to clean up.
                if (doppelpunkt > 0)
                {
                    // The element is looked up again by its path, since removing the attribute
                    // replaces the map and the old element object no longer matches the text.
                    var am = ed.Element(pfad);
                    if (am != null) ed.UnbenutzteDeklarationEntfernen(am, qname.Substring(0, doppelpunkt));
                }
                return true;
            });
            eingriff.Bekannt = true;
            eingriff.Attribut = lokal;
            return eingriff;
        }

        /// <summary>Ein Element fliegt raus.</summary>
        public static Eingriff ElementEntfernen(string knotenpfad, string beschreibung)
        {
            var eingriff = AufXml(Eingriffsart.Entfernen, knotenpfad, beschreibung, (ed, e) => ed.ElementEntfernen(e) != null);
            eingriff.Bekannt = true;
            return eingriff;
        }

        /// <summary>Ein Element fliegt raus, aber nur, wenn es keinen Wert trägt.</summary>
        public static Eingriff LeeresElementEntfernen(string knotenpfad, string beschreibung)
        {
            var eingriff = AufXml(Eingriffsart.Entfernen, knotenpfad, beschreibung,
                                  (ed, e) => OhneWert(ed.Karte, e) && ed.ElementEntfernen(e) != null);
            eingriff.Bekannt = true;
            eingriff.NurWennLeer = true;
            return eingriff;
        }

        /// <summary>Ohne Wert: ein leeres Blatt, oder ein Element, unter dem jedes Blatt leer ist.</summary>
        private static bool OhneWert(XmlKarte k, KartenElement e) => !e.Blatt
            ? e.Nachfahren().All(n => !n.Blatt || Strategien.Hilfe.IstLeer(k, n))
            : Strategien.Hilfe.IstLeer(k, e);

        /// <summary>Die Kinder werden in die Reihenfolge des Schemas gebracht, ohne Text zu ändern.</summary>
        public static Eingriff Umsortieren(string elternpfad, Einfuegeposition positionen, string beschreibung)
            => AufXml(Eingriffsart.Umsortieren, elternpfad, beschreibung, (ed, e) =>
            {
                // Without a valid child order the edit fails instead of leaving the children half
                // sorted.
                var reihenfolge = positionen.Reihenfolge(e) ?? throw new InvalidOperationException("Keine gültige Reihenfolge der Kinder.");
                return ed.Umsortieren(e, reihenfolge) != null;
            });

        /// <summary>Ein fehlendes Element wird im Elternelement an der Stelle eingefügt, die das Schema zulässt.</summary>
        public static Eingriff ElementEinfuegen(string elternpfad, NeuesElement neu, Einfuegeposition positionen, string beschreibung)
        {
            var e = AufXml(Eingriffsart.Einfuegen, elternpfad, beschreibung, (ed, z) =>
            {
                var aenderung = ed.ElementEinfuegen(z, neu, positionen);
                // A missing place is reported as an exception rather than false, so the sequence
                // records the edit as failed and not as having had nothing to do.
                if (aenderung == null) throw new InvalidOperationException($"Kein gültiger Platz für {neu.Name}.");
                return true;
            });
            // Two insertions of the same name, attributes, text and children give the same key;
            // the key is built recursively through every child.
            e.Inhalt = Schluessel(neu);
            return e;
        }

        /// <summary>Der Schlüssel des eingefügten Elements aus Name, Attributen, Text und Kindern; sonst <c>null</c>.</summary>
        public string Inhalt { get; private set; }

        private static string Schluessel(NeuesElement n)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("<{").Append(n.Name.Namespace).Append('}').Append(n.Name.Name);
            foreach (var (name, wert) in n.Attribute)
            {
                // Attribute order is kept as given, so the same attributes in a different order
                // give a different key.
                sb.Append(' ').Append(name.Namespace).Append(':').Append(name.Name).Append("=\"").Append(wert).Append('"');
            }
            sb.Append('>').Append(n.Text ?? "");
            foreach (var k in n.Kinder) sb.Append(Schluessel(k));
            return sb.Append("</>").ToString();
        }

        /// <summary>Der Name eines Elements als <see cref="System.Xml.XmlQualifiedName"/>.</summary>
        public static System.Xml.XmlQualifiedName Name(KartenElement e) => new System.Xml.XmlQualifiedName(e.Lokal, e.Ns);
    }

    /// <summary>
    /// Führt eine Liste von <see cref="Eingriff"/>en auf einem <see cref="XmlEditor"/> aus und führt ihre Stellen
    /// den Änderungen des Editors nach.
    /// </summary>
    public sealed class Eingriffsfolge
    {
        private readonly XmlEditor editor;
        private readonly List<Eintrag> liste = new List<Eintrag>();
        private int gesehen;

        public Eingriffsfolge(XmlEditor editor, IEnumerable<Eingriff> eingriffe)
        {
            this.editor = editor ?? throw new ArgumentNullException(nameof(editor));
            // Edits made on the editor before this sequence existed are already reflected in the
            // positions read below, so they are skipped.
            gesehen = editor.Aenderungen.Count;
            int nr = 0;
            foreach (var e in eingriffe)
            {
                // Byte edits have to be applied to the raw input before the editor parses it, so
                // they cannot be part of a sequence over a loaded editor.
                if (e.AufBytes) throw new ArgumentException("Bytes-Eingriffe laufen vor dem Laden (WendeBytes).", nameof(eingriffe));
                var ziel = editor.Element(e.Knotenpfad);
                // Targets are remembered by start offset, not by element object, because the
                // editor's map is rebuilt after each edit; -1 marks a path that was not found.
                liste.Add(new Eintrag { Eingriff = e, Stelle = ziel?.Start ?? -1, Nr = nr++ });
            }
        }

        /// <summary>In der Reihenfolge, in der sie ausgeführt werden.</summary>
        public IReadOnlyList<Eingriff> Reihenfolge => Geordnet().Select(x => x.Eingriff).ToList();

        /// <summary>Nach Art, innerhalb einer Art in der Reihenfolge der Übergabe.</summary>
        private IEnumerable<Eintrag> Geordnet() => liste.OrderBy(x => (int)x.Eingriff.Art).ThenBy(x => x.Nr);

        /// <summary>
        /// Jeder Eingriff in einem eigenen Versuch. Scheitert einer, so wird er als fehlgeschlagen vermerkt und
        /// die übrigen laufen weiter.
        /// </summary>
        public IReadOnlyList<(Eingriff Eingriff, Eingriffsausgang Ausgang, string Grund)> WendeAlle()
        {
            var erg = new List<(Eingriff, Eingriffsausgang, string)>();
            // The order is fixed once before the loop: all edits of a lower Eingriffsart value run
            // before those of a higher one, and within one kind they run in the order they were
            // given.
            foreach (var x in Geordnet().ToList())
            {
                try
                {
                    erg.Add((x.Eingriff, Wende(x) ? Eingriffsausgang.Angewendet : Eingriffsausgang.Nichts, null));
                }
                catch (InvalidOperationException err)
                {
                    // A failing action may already have changed the text before throwing, so
                    // positions are brought up to date before the next edit runs.
                    Nachfuehren();
                    erg.Add((x.Eingriff, Eingriffsausgang.Fehlgeschlagen, err.Message));
                }
                catch (ArgumentException err)
                {
                    Nachfuehren();
                    erg.Add((x.Eingriff, Eingriffsausgang.Fehlgeschlagen, err.Message));
                }
            }
            return erg;
        }

        /// <summary>Wie <see cref="WendeAlle"/> für genau einen Eingriff.</summary>
        public bool Wende(Eingriff eingriff)
        {
            var x = liste.FirstOrDefault(y => ReferenceEquals(y.Eingriff, eingriff))
                    ?? throw new ArgumentException("Der Eingriff gehört nicht zu dieser Folge.", nameof(eingriff));
            return Wende(x);
        }

        private bool Wende(Eintrag x)
        {
            // Catch up first, since Wende on another entry or an outside edit may have shifted the
            // text since the last call.
            Nachfuehren();
            if (x.Stelle < 0) return false;
            // The element is looked up afresh by its tracked start offset; if nothing starts
            // there, the target has gone and the edit reports no change.
            var ziel = editor.Karte.Elemente.FirstOrDefault(e => e.Start == x.Stelle);
            if (ziel == null) return false;
            bool geaendert = x.Eingriff.Wende(editor, ziel);
            // Catching up again right away keeps the other entries' positions correct even if the
            // caller runs the next edit through a different path.
            Nachfuehren();
            return geaendert;
        }

        /// <summary>Ob das Ziel des Eingriffs nach den bisherigen Änderungen noch im Dokument steht.</summary>
        public bool Auffindbar(Eingriff eingriff)
        {
            var x = liste.FirstOrDefault(y => ReferenceEquals(y.Eingriff, eingriff))
                    ?? throw new ArgumentException("Der Eingriff gehört nicht zu dieser Folge.", nameof(eingriff));
            Nachfuehren();
            return x.Stelle >= 0 && editor.Karte.Elemente.Any(e => e.Start == x.Stelle);
        }

        /// <summary>Die Stellen der Einträge den neuen Änderungen des Editors nachführen.</summary>
        private void Nachfuehren()
        {
            var werk = editor.Aenderungen;
            // Edits are consumed in the editor's order exactly once; gesehen marks how many are
            // already folded into the positions, so positions stay valid across repeated calls.
            while (gesehen < werk.Count)
            {
                var w = werk[gesehen];
                foreach (var x in liste)
                {
                    // Edits that start before this entry leave its position untouched, so only
                    // entries at or after the edit start are moved or dropped.
                    if (x.Stelle < 0 || x.Stelle < w.Start) continue;
                    // Example: an edit at 100 replacing 20 characters with 5 moves an entry at 150
                    // to 135; an entry at 110 lies inside the replaced span and becomes -1.
                    x.Stelle = x.Stelle >= w.Start + w.AltLaenge
                             ? x.Stelle + w.NeuLaenge - w.AltLaenge     // Text dahinter verschiebt sich nur
                             : -1;                                      // mitten im Element: der Knoten ist weg
                }
                gesehen++;
            }
        }

        /// <summary>Die Bytes-Eingriffe der Reihe nach anwenden, vor dem Laden.</summary>
        public static byte[] WendeBytes(byte[] bytes, IEnumerable<Eingriff> eingriffe)
        {
            // Byte edits run in the order given, each on the previous result; edits on the editor
            // are skipped here.
            foreach (var e in eingriffe.Where(x => x.AufBytes)) bytes = e.Wende(bytes);
            return bytes;
        }

        private sealed class Eintrag
        {
            public Eingriff Eingriff;
            public int Stelle;
            public int Nr;
        }
    }
}
