/*
 * Validates an XML string against an XmlSchemaSet by reading it node by node and driving
 * XmlSchemaValidator instances by hand, then returns every reported problem as a message with a
 * code and two positions: one in the text rebuilt in pos, one in the original input. Pruefe walks
 * the reader and hands each node to Start, Text, Sonstiges or Ende. These keep a stack of
 * SchemaKnoten, one per open element, and decide for each element whether it is validated
 * strictly, laxly or skipped. Before each validator call the fields aufruf, aktuell and aktiv are
 * set, because the shared handler Ereignis uses them to tie an event to an element and a kind of
 * call, then maps the event to a message or drops it. Ende restores namespace bindings and, for
 * strict elements, closes the element in its validator and records the end messages collected for
 * it.
 */
namespace Talrolor.ERechnung.Kern.Xsd
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Xml;
    using System.Xml.Schema;

    /// <summary>
    /// Eine Validierung des Schemas. Die Meldungen des XmlSchemaValidator werden gesammelt und
    /// mit Positionen im Dokument versehen.
    /// </summary>
    internal sealed class SchemaLauf
    {
        /// <summary>
        /// Name of xsi:nil written as namespace and local name joined by a comma, passed as an
        /// argument of the nil messages.
        /// </summary>
        private const string XsiNilName = "http://www.w3.org/2001/XMLSchema-instance,nil";
        /// <summary>
        /// Attributes in this namespace are namespace declarations; Start keeps them apart from the
        /// attributes that are validated.
        /// </summary>
        private const string XmlnsNs = "http://www.w3.org/2000/xmlns/";
        private const string XsiNs = "http://www.w3.org/2001/XMLSchema-instance";

        private readonly XmlSchemaSet schemas;
        /// <summary>
        /// Receives the rebuilt text token by token (declaration, tags, attributes, text); its
        /// Zeile and Spalte after writing are the positions stored in messages.
        /// </summary>
        private readonly KositPosition pos = new KositPosition();
        /// <summary>
        /// One node per open element; the top is the innermost element and becomes the parent of
        /// the next element started.
        /// </summary>
        private readonly Stack<SchemaKnoten> stapel = new Stack<SchemaKnoten>();

        /// <summary>
        /// Set in Pruefe; NeuerValidator, Text and Ereignis read the current node and the NameTable
        /// from it.
        /// </summary>
        private XmlReader leser;
        /// <summary>
        /// Current prefix-to-namespace map, seeded with the empty default namespace and the xml
        /// prefix; Start changes it and Ende undoes the changes per element.
        /// </summary>
        private readonly Dictionary<string, string> bindungen = new Dictionary<string, string>
        {
            { "", "" },
            { "xml", "http://www.w3.org/XML/1998/namespace" },
        };
        /// <summary>
        /// Built from the raw input and the length difference to the normalised text, so messages
        /// can also carry positions in the input as given.
        /// </summary>
        private Originalposition original;
        /// <summary>
        /// The reader as namespace resolver; every validator gets it, so QName values and xsi:type
        /// prefixes resolve in the reader's current scope.
        /// </summary>
        private IXmlNamespaceResolver aufloeser;

        // von den Pruefschritten belegt, von Ereignis ausgewertet
        private readonly List<Eintrag> eintraege = new List<Eintrag>();
        /// <summary>
        /// Kind of validator call in progress; most event kinds in Ereignis are only turned into a
        /// specific message when raised from the matching call.
        /// </summary>
        private Aufruf aufruf;
        /// <summary>
        /// Node and validator the current call belongs to; while aktuell is still null, before the
        /// first validator call, Ereignis ignores all events.
        /// </summary>
        private SchemaKnoten aktuell;
        private XmlSchemaValidator aktiv;
        /// <summary>
        /// True only inside Ueberspringe, so events raised while the validator skips content are
        /// dropped.
        /// </summary>
        private bool stumm;
        /// <summary>
        /// Context of the last ValidateAttribute call, read by Ereignis for attribute messages and
        /// by AttributDeklaration.
        /// </summary>
        private string attrRoh = "";
        private string attrWert = "";
        private XmlQualifiedName attrName = XmlQualifiedName.Empty;
        private XmlSchemaInfo attrInfo = new XmlSchemaInfo();

        public SchemaLauf(XmlSchemaSet schemas)
        {
            this.schemas = schemas;
        }

        /// <summary>
        /// Returns messages in the order they were recorded, which follows reading order, except
        /// that end-of-element messages appear when the end tag is handled.
        /// </summary>
        public IReadOnlyList<SchemaMeldung> Pruefe(string xml)
        {
            // DTDs are prohibited and no resolver is set, so nothing outside the string is loaded;
            // whitespace, comments and processing instructions are kept because they are written
            // to pos and move positions.
            var settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
                IgnoreWhitespace = false,
                IgnoreComments = false,
                IgnoreProcessingInstructions = false,
                CloseInput = true
            };
            // The reader parses the normalised text, while original keeps the raw input for the
            // original positions.
            var eingelesen = XmlLaden.Normalisiere(xml);
            original = new Originalposition(xml, xml.Length - eingelesen.Length);
            // The field is assigned as well so the helper methods reach the reader; disposing it
            // also closes the StringReader because CloseInput is set.
            using (var leser = this.leser = XmlReader.Create(new System.IO.StringReader(eingelesen), settings))
            {
                aufloeser = leser as IXmlNamespaceResolver;

                original.Lese(leser);
                // The rebuilt text always starts with this fixed declaration; the reader's own
                // XmlDeclaration node is not handled by the switch and is never written.
                pos.Schreibe("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
                while (leser.Read())
                {
                    Wache.Takt();
                    // Node types not listed here are ignored and are not written to pos.
                    switch (leser.NodeType)
                    {
                        case XmlNodeType.Element:
                            Start();
                            break;

                        case XmlNodeType.EndElement:
                            Ende(false);
                            break;

                        case XmlNodeType.Text:
                        case XmlNodeType.CDATA:
                        case XmlNodeType.Whitespace:
                        case XmlNodeType.SignificantWhitespace:
                            Text();
                            break;

                        case XmlNodeType.Comment:
                            Sonstiges("<!--" + leser.Value + "-->");
                            break;

                        case XmlNodeType.ProcessingInstruction:
                            Sonstiges("<?" + leser.Name + (leser.Value.Length > 0 ? " " + leser.Value : "") + "?>");
                            break;
                    }
                }
            }

            return eintraege.Select(e => new SchemaMeldung(e.Meldung.Code, e.Meldung.Text, e.Zeile, e.Spalte,
                                                           e.OriginalZeile, e.OriginalSpalte, e.Warnung, e.Knotenpfad))
                .ToList();
        }

        private void Start()
        {
            // A new child ends the parent's empty state and clears the parent's text, so Text
            // later holds only what follows the last child; for <a>x<b/>y</a>, a.Text ends as "y".
            var eltern = stapel.Count > 0 ? stapel.Peek() : null;
            if (eltern != null)
            {
                eltern.NochLeer = false;
                eltern.HatKind = true;
                eltern.Text.Clear();
            }
            var k = new SchemaKnoten
            {
                Rohname = leser.Name, Lokal = leser.LocalName, Ns = leser.NamespaceURI, Eltern = eltern
            };
            k.QName = new XmlQualifiedName(k.Lokal, k.Ns);
            k.Zaehle();
            (k.OriginalZeile, k.OriginalSpalte) = original.Tag(1);
            // Needed because an empty element has no EndElement node; Start itself calls
            // Ende(true) for it at the end.
            var leer = leser.IsEmptyElement;
            var attribute = new List<(string Roh, string Lokal, string Ns, string Wert)>();

            // The start tag goes into pos as the name, then the namespace declarations that change
            // a binding, then the other attributes in reader order.
            pos.Schreibe("<" + k.Rohname);
            if (leser.MoveToFirstAttribute())
            {
                var namensraeume = new List<(string Roh, string Praefix, string Ns)>();
                do
                {
                    // For xmlns:p the prefix is the local name p; for a default declaration
                    // xmlns="..." the prefix is empty.
                    if (leser.NamespaceURI == XmlnsNs)
                        namensraeume.Add((leser.Name, leser.Prefix == "xmlns" ? leser.LocalName : "", leser.Value));
                    else
                    {
                        attribute.Add((leser.Name, leser.LocalName, leser.NamespaceURI, leser.Value));
                        if (leser.NamespaceURI == XsiNs && leser.LocalName == "type")
                        {
                            k.XsiTyp = leser.Value;
                            k.XsiTypAttribut = leser.Name;
                        }
                        // xsi:nil is passed to the validator only in a boolean form; otherwise
                        // XsiNil stays unset and Attribute reports the value for strict elements.
                        if (leser.NamespaceURI == XsiNs && leser.LocalName == "nil" && IstBoolesch(leser.Value))
                            k.XsiNil = leser.Value;
                    }
                } while (leser.MoveToNextAttribute());
                // Returns the reader to the element so later reads of its properties refer to the
                // element again.
                leser.MoveToElement();

                // jede Aenderung einer Bindung legt den bisherigen Wert ab, Ende stellt ihn wieder her
                foreach (var (roh, praefix, ns) in namensraeume)
                {
                    // A declaration that repeats the current binding is neither recorded nor
                    // written; xmlns:a="u" below an ancestor that already bound a to u leaves no
                    // trace.
                    if (bindungen.TryGetValue(praefix, out var bisher) && bisher == ns)
                        continue;
                    (k.Bindungen ?? (k.Bindungen = new List<(string, string)>())).Add((praefix, bisher));
                    bindungen[praefix] = ns;
                    SchreibeAttribut(roh, ns);
                }
                foreach (var (roh, _, _, wert) in attribute)
                    SchreibeAttribut(roh, wert);
            }
            pos.Schreibe(leer ? "/>" : ">");
            // Start positions are taken just after the start tag is written; MeldeStart reports
            // there. ErsteMeldung marks the first entry Ende may shift for this element.
            k.StartZeile = pos.Zeile;
            k.StartSpalte = pos.Spalte;
            k.ErsteMeldung = eintraege.Count;
            k.NochLeer = !leer;
            // Root elements need a global declaration; children of skipped elements stay skipped;
            // children of lax elements use a global declaration if one exists and stay lax without
            // a message otherwise; children of strict elements go through KindVonStrikt.
            if (eltern == null)
            {
                Global(k, true);
            }
            else if (eltern.Modus == SchemaModus.Ueberspringen)
                k.Modus = SchemaModus.Ueberspringen;
            else if (eltern.Modus == SchemaModus.Lax)
                Global(k, false);
            else
                KindVonStrikt(eltern, k);
            // Attributes are validated only in strict mode, against the node's validator.
            if (k.Modus == SchemaModus.Strikt)
                Attribute(k, attribute);
            stapel.Push(k);
            // An empty element is closed at once, because no EndElement node follows.
            if (leer)
                Ende(true);
        }

        /// <summary>xsi:nil = true|false|1|0</summary>
        private static bool IstBoolesch(string s)
        {
            // Only space, tab, LF and CR are trimmed and the match is case-sensitive: " 1 " is
            // accepted, "TRUE" is not.
            var t = s.Trim(' ', '\t', '\n', '\r');
            return t == "true" || t == "false" || t == "1" || t == "0";
        }

        private void SchreibeAttribut(string roh, string wert)
        {
            pos.Schreibe(" " + roh + "=\"");
            pos.SchreibeAttributwert(wert);
            pos.Schreibe("\"");
        }

        private void Global(SchemaKnoten k, bool wurzel)
        {
            // If a global declaration exists, the element gets its own validator frame; otherwise
            // only a root element is reported (cvc-elt.1.a) and the element is handled laxly.
            var deklaration = schemas.GlobalElements[k.QName] as XmlSchemaElement;
            if (deklaration != null)
            {
                Rahmen(k, deklaration);
                return;
            }

            if (wurzel)
                MeldeStart(XercesCodes.Meldung("cvc-elt.1.a", k.Rohname), k, false);
            k.Modus = SchemaModus.Lax;
        }

        private void KindVonStrikt(SchemaKnoten eltern, SchemaKnoten k)
        {
            // After a content error in the parent, or when the parent is nil, the parent's
            // validator is not used and the child is matched by name in the parent's content
            // model.
            if (eltern.NachInhaltsfehler || eltern.Info.IsNil)
            {
                NachName(eltern, k);
                return;
            }

            var typ = eltern.Typ;
            // A parent without an element content model cannot hold the child; the parent is
            // flagged and the child is looked up as a global element.
            if (typ is XmlSchemaSimpleType ||
                (typ is XmlSchemaComplexType typ2 &&
                 (typ2.ContentType == XmlSchemaContentType.TextOnly ||
                  typ2.ContentType == XmlSchemaContentType.Empty)))
            {
                eltern.KindOhneModell = true;
                Global(k, false);
                return;
            }

            var validator = eltern.Validator;

            // A different validator comes back only when an xsi:type had to be forced; the child
            // then already has its own frame.
            var gewechselt = !(ValidiereElement(k, validator) == validator);
            if (!k.IstUnerwartet)
                Zaehle(eltern, k);
            if (gewechselt)
                return;
            // The parent's validator is moved past the child. An unexpected child marks the
            // parent, so later siblings are matched by name and no further invalid-child messages
            // are raised for it; an undeclared child is handled laxly.
            if (k.IstUnerwartet || k.NichtDeklariert)
            {
                Ueberspringe(k, validator);
                if (k.IstUnerwartet)
                {
                    eltern.NachInhaltsfehler = true;
                    NachName(eltern, k);
                }
                else
                    k.Modus = SchemaModus.Lax;
            }
            else
            {
                // The child shares the parent's validator; Ende calls EndValidation only for nodes
                // with EigenerRahmen set.
                k.Modus = SchemaModus.Strikt;
                k.Validator = validator;
            }
        }

        private static void Zaehle(SchemaKnoten eltern, SchemaKnoten k)
        {
            // Counts consecutive children that match the same counting particle, which Ereignis
            // compares with MaxOccurs. With maxOccurs 2 and children b, b, b, Zaehler is 2 when
            // the third b is validated, so it gets cvc-complex-type.2.4.e with max "2".
            var p = eltern.Typ is XmlSchemaComplexType ct ?
                    Inhaltsmodell.Zaehlpartikel(ct, k.QName) : null;
            if (p == null)
            {
                eltern.ZaehlPartikel = null;
                eltern.Zaehler = 0;
            }
            else
            {
                eltern.Zaehler = ReferenceEquals(p, eltern.ZaehlPartikel) ? eltern.Zaehler + 1 : 1;
                eltern.ZaehlPartikel = p;
            }
        }

        private void Ueberspringe(SchemaKnoten k, XmlSchemaValidator v)
        {
            stumm = true;
            // The validator must see the end of the attributes before SkipToEndElement; both calls
            // run with stumm set, so their events are lost.
            v.ValidateEndOfAttributes(null);
            v.SkipToEndElement(null);
            stumm = false;
            k.Validator = null;
            k.EigenerRahmen = false;
        }

        private void NachName(SchemaKnoten eltern, SchemaKnoten k)
        {
            var typ = eltern.Typ as XmlSchemaComplexType;
            // The parent's content model is searched for a particle matching the child's name.
            var passend = typ == null ? null : Inhaltsmodell.NachName(typ, k.QName, schemas);
            if (passend is XmlSchemaElement element)
            {
                Rahmen(k, element);
                return;
            }
            if (passend is XmlSchemaAny any)
            {
                // A skip wildcard skips the whole subtree; otherwise a global declaration opens a
                // frame, and without one only a strict wildcard reports cvc-complex-type.2.4.c
                // before the child is handled laxly.
                if (any.ProcessContents == XmlSchemaContentProcessing.Skip)
                    k.Modus = SchemaModus.Ueberspringen;
                else
                {
                    var global = schemas.GlobalElements[k.QName] as XmlSchemaElement;
                    if (global != null)
                        Rahmen(k, global);
                    else
                    {
                        if (any.ProcessContents != XmlSchemaContentProcessing.Lax)
                            MeldeStart(
                                XercesCodes.Meldung("cvc-complex-type.2.4.c", k.Rohname), k, false);
                        k.Modus = SchemaModus.Lax;
                    }
                }
                return;
            }

            // No matching particle: the global lookup reports nothing here, because the child is
            // not a root.
            Global(k, false);
        }

        private XmlSchemaValidator NeuerValidator(XmlSchemaObject teilpruefung)
        {
            // Each frame has its own validator, initialised for partial validation of one element
            // declaration or type, with identity constraints processed and no resolver; all of
            // them report to Ereignis.
            var validator = new XmlSchemaValidator(leser.NameTable, schemas, aufloeser,
                                                   XmlSchemaValidationFlags.ProcessIdentityConstraints)
                            {
                                XmlResolver = null
                            };
            validator.ValidationEventHandler += Ereignis;
            validator.Initialize(teilpruefung);
            return validator;
        }

        private void Rahmen(SchemaKnoten k, XmlSchemaElement deklaration)
        {
            var neu = NeuerValidator(deklaration);
            k.Deklaration = deklaration;
            k.Validator = neu;
            k.EigenerRahmen = true;
            k.Modus = SchemaModus.Strikt;
            // The element is validated in its new frame right away.
            ValidiereElement(k, neu);
        }

        private XmlSchemaValidator ValidiereElement(SchemaKnoten k, XmlSchemaValidator v)
        {
            // The context is set before the call so Ereignis can attribute events; on
            // XsiTypNichtAbgeleitet it sets XsiTypErzwungen.
            aufruf = Aufruf.Element;
            aktuell = k;
            aktiv = v;
            v.ValidateElement(k.Lokal, k.Ns, k.Info, k.XsiTyp, k.XsiNil, null, null);
            k.Typ = k.Info.SchemaType;
            if (k.XsiTypErzwungen == null || k.IstUnerwartet)
                return v;
            // When an xsi:type resolved to a type the declaration does not allow, the old
            // validator is skipped and a new one is initialised on that type; ValidateElement is
            // repeated without xsi:type so the derivation error is not raised again.
            Ueberspringe(k, v);
            var neu = NeuerValidator(k.XsiTypErzwungen);
            k.Validator = neu;
            k.EigenerRahmen = true;
            k.Modus = SchemaModus.Strikt;
            aktiv = neu;
            neu.ValidateElement(k.Lokal, k.Ns, k.Info, null, k.XsiNil, null, null);
            // Falls back to the forced type when the validator reports no schema type.
            k.Typ = k.Info.SchemaType ?? k.XsiTypErzwungen;
            return neu;
        }

        private void Attribute(SchemaKnoten k, List<(string Roh, string Lokal, string Ns, string Wert)> attribute)
        {
            var v = k.Validator;
            aktuell = k;
            aktiv = v;
            foreach (var (roh, lokal, ns, wert) in attribute)
            {
                // A non-boolean xsi:nil is reported as a datatype error plus cvc-attribute.3 and
                // is not passed to the validator.
                if (ns == XsiNs && lokal == "nil" && !IstBoolesch(wert))
                {
                    MeldeStart(XercesCodes.Meldung("cvc-datatype-valid.1.2.1",
                                                   wert.Trim(' ', '\t', '\n', '\r'), "boolean"), k, false);
                    MeldeStart(XercesCodes.Meldung("cvc-attribute.3", k.Rohname, roh, wert, "boolean"), k, false);
                    continue;
                }
                aufruf = Aufruf.Attribut;
                attrRoh = roh;
                attrWert = wert;
                attrName = new XmlQualifiedName(lokal, ns);
                // A fresh XmlSchemaInfo per attribute, so AttributDeklaration sees only the
                // declaration of the attribute just validated.
                attrInfo = new XmlSchemaInfo();
                v.ValidateAttribute(lokal, ns, wert, attrInfo);
            }
            // Missing required attributes are raised from ValidateEndOfAttributes, which Ereignis
            // maps under AttributEnde; Typ keeps its earlier value if the info has no type.
            aufruf = Aufruf.AttributEnde;
            v.ValidateEndOfAttributes(k.Info);
            k.Typ = k.Info.SchemaType ?? k.Typ;
        }

        private void Text()
        {
            // Text outside any element is ignored and not written to pos.
            if (stapel.Count == 0)
                return;
            var eltern = stapel.Peek();
            eltern.NochLeer = false;
            var wert = leser.Value;
            pos.SchreibeText(wert);
            eltern.Text.Append(wert);
            // SahText is set by any non-empty text node, SahZeichen only by non-whitespace nodes
            // that hold some other character.
            if (wert.Length > 0)
                eltern.SahText = true;
            bool leerzeichen = leser.NodeType == XmlNodeType.Whitespace ||
                               leser.NodeType == XmlNodeType.SignificantWhitespace;

            // Nur Space/Tab/Eol zaehlen als Leerraum
            if (!leerzeichen && wert.Any(c => c != ' ' && c != '\t' && c != '\n' && c != '\r'))
                eltern.SahZeichen = true;
            // Only strict elements pass text to a validator: whitespace nodes via
            // ValidateWhitespace, all others via ValidateText.
            if (eltern.Modus != SchemaModus.Strikt)
                return;

            aufruf = Aufruf.Text;
            aktuell = eltern;
            aktiv = eltern.Validator;
            if (leerzeichen)
                eltern.Validator.ValidateWhitespace(wert);
            else
                eltern.Validator.ValidateText(wert);
        }

        private void Sonstiges(string ausgabe)
        {
            // Comments and processing instructions make the parent non-empty and move positions,
            // but are not validated.
            if (stapel.Count > 0)
                stapel.Peek().NochLeer = false;
            pos.Schreibe(ausgabe);
        }

        private void Ende(bool leer)
        {
            var k = stapel.Pop();

            // Im leeren Element gilt die Position des Start-Tags
            (int Zeile, int Spalte) tagPosition =
                leer || k.NochLeer ? (k.OriginalZeile, k.OriginalSpalte) : original.Tag(2);
            if (!leer)
            {
                // For <a></a> with nothing inside, no end tag is written; pos advances one
                // character, and entries recorded for this element exactly at its start position
                // move one column to the right.
                if (k.NochLeer)
                {
                    for (int i = k.ErsteMeldung; i < eintraege.Count; i++)
                    {
                        if (eintraege[i].Zeile == k.StartZeile && eintraege[i].Spalte == k.StartSpalte)
                            eintraege[i].Spalte++;
                    }
                    pos.EinZeichenMehr();
                }
                else
                    pos.Schreibe("</" + k.Rohname + ">");
            }
            if (k.Bindungen != null)
            {
                // Bindings are restored in reverse order of change; a null bisher means the prefix
                // was unbound before and is removed.
                for (int b = k.Bindungen.Count - 1; b >= 0; b--)
                {
                    var (praefix, bisher) = k.Bindungen[b];
                    if (bisher != null)
                        bindungen[praefix] = bisher;
                    else
                        bindungen.Remove(praefix);
                }
            }
            // Lax and skipped elements have no validator to close.
            if (k.Modus != SchemaModus.Strikt)
                return;

            // The messages of Elementende come first, followed by the incomplete-content and other
            // end messages that Ereignis stored while the validator ran; all use the position
            // after the end tag.
            var meldungen = Elementende.Pruefe(k, leser.NameTable, aufloeser);
            aufruf = Aufruf.Ende;
            aktuell = k;
            aktiv = k.Validator;
            k.Validator.ValidateEndElement(k.Info);
            // EndValidation only for a frame this node opened; shared validators stay open for the
            // parent.
            if (k.EigenerRahmen)
                k.Validator.EndValidation();
            if (k.Unvollstaendig != null)
                meldungen.Add(k.Unvollstaendig);
            if (k.EndeWeitere != null)
                meldungen.AddRange(k.EndeWeitere);
            foreach (var meldung in meldungen)
                Melde(meldung, k, pos.Zeile, pos.Spalte, tagPosition.Zeile, tagPosition.Spalte, false);
        }

        /// <summary>
        /// Reports at the position after the node's start tag and at its start tag in the input.
        /// </summary>
        private void MeldeStart(XercesMeldung m, SchemaKnoten k, bool warnung)
        {
            Melde(m, k, k.StartZeile, k.StartSpalte, k.OriginalZeile, k.OriginalSpalte, warnung);
        }

        private void Melde(XercesMeldung m, SchemaKnoten k, int zeile, int spalte,
            int originalZeile, int originalSpalte, bool warnung)
        {
            eintraege.Add(new Eintrag
            {
                Meldung = m,
                Zeile = zeile,
                Spalte = spalte,
                OriginalZeile = originalZeile,
                OriginalSpalte = originalSpalte,
                Warnung = warnung,
                Knotenpfad = k.Knotenpfad
            });
        }

        /// <summary>
        /// Each event is classified through XercesCodes.Abbilden and mapped according to aufruf. A
        /// known kind raised from a different call leaves meldung null and falls through to the
        /// generic message, which is placed by call: end events go to EndeWeitere, text events to
        /// the current position, all others to the start tag.
        /// </summary>
        private void Ereignis(object sender, ValidationEventArgs e)
        {
            if (stumm || aktuell == null)
                return;
            var k = aktuell;
            var v = aktiv;
            bool warnung = e.Severity == XmlSeverityType.Warning;
            var netz = XercesCodes.Abbilden(e.Exception);
            XercesMeldung meldung = null;
            XercesMeldung unbekannt;
            switch (netz.Art)
            {
                case NetArt.UngueltigesKind:
                {
                    if (aufruf != Aufruf.Element)
                        break;

                    // Only the first invalid child of a parent is reported; later ones are matched
                    // by name.
                    if (k.Eltern != null && k.Eltern.NachInhaltsfehler)
                        return;
                    var erwartet = v.GetExpectedParticles();
                    // Namespaced elements are shown in braces using Inhaltsmodell.Name, elements
                    // without a namespace by their local name.
                    var anzeigename = k.Ns.Length > 0
                        ? "{" + Inhaltsmodell.Name(k.QName) + "}"
                        : k.Lokal;

                    var besetzung = k.Eltern?.ZaehlPartikel;
                    // Decimal.MaxValue stands for an unbounded particle, which never yields the
                    // maxOccurs message.
                    if (besetzung != null && besetzung.MaxOccurs != Decimal.MaxValue &&
                        k.Eltern.Zaehler >= besetzung.MaxOccurs)
                    {
                        var max = ((int) besetzung.MaxOccurs).ToString(CultureInfo.InvariantCulture);
                        meldung = erwartet.Length > 0
                            ? XercesCodes.Meldung("cvc-complex-type.2.4.e", k.Rohname,
                                                  Inhaltsmodell.Liste(erwartet), max)
                            : XercesCodes.Meldung("cvc-complex-type.2.4.e_f", Inhaltsmodell.Termname(besetzung), max);
                    }
                    else
                        meldung = erwartet.Length > 0
                            ? XercesCodes.Meldung("cvc-complex-type.2.4.a", anzeigename,
                                                  Inhaltsmodell.Liste(erwartet))
                            : XercesCodes.Meldung("cvc-complex-type.2.4.d", k.Rohname);
                    // Read by KindVonStrikt right after the call, which then skips the child in
                    // the validator.
                    k.IstUnerwartet = true;
                    break;
                }

                case NetArt.Unvollstaendig:
                {
                    if (aufruf != Aufruf.Ende)
                        break;
                    // Stored for Ende rather than reported now; suppressed when the element
                    // already had an unexpected child.
                    if (!k.NachInhaltsfehler)
                        k.Unvollstaendig =
                            XercesCodes.Meldung("cvc-complex-type.2.4.b", k.Rohname,
                                                Inhaltsmodell.Liste(v.GetExpectedParticles()));
                    return;
                }

                case NetArt.ElementNichtDeklariert:
                {
                    if (aufruf != Aufruf.Element)
                        break;
                    meldung = XercesCodes.Meldung("cvc-complex-type.2.4.c", k.Rohname);
                    // KindVonStrikt then skips the child in the validator and handles it laxly.
                    k.NichtDeklariert = true;
                    break;
                }

                case NetArt.AttributNichtDeklariert:
                {
                    if (aufruf != Aufruf.Attribut)
                        break;

                    meldung = k.Typ is XmlSchemaSimpleType
                        ? XercesCodes.Meldung("cvc-type.3.1.1", k.Rohname, attrRoh)
                        : XercesCodes.Meldung("cvc-complex-type.3.2.2", k.Rohname, attrRoh);
                    break;
                }

                case NetArt.AttributFehlt:
                {
                    if (aufruf != Aufruf.AttributEnde)
                        break;

                    // A colon splits the name: "u:n" gives namespace "u" and attribute n; a
                    // leading colon is not treated as a separator.
                    var punkt = netz.Name.LastIndexOf(':');
                    meldung = punkt > 0
                        ? XercesCodes.Meldung("cvc-complex-type.4_ns", k.Rohname, netz.Name.Substring(punkt + 1),
                                              netz.Name.Substring(0, punkt))
                        : XercesCodes.Meldung("cvc-complex-type.4", k.Rohname, netz.Name);
                    break;
                }

                case NetArt.AttributWert:
                {
                    // The value is rechecked with Wertpruefung; if it finds an error, two messages
                    // result, otherwise the generic message is used.
                    if (aufruf == Aufruf.Attribut)
                    {
                        var typ = AttributDeklaration(k)?.AttributeSchemaType;
                        if (typ?.Datatype != null)
                        {
                            var wertfehler = Wertpruefung.Pruefe(typ.Datatype, typ, attrWert,
                                                                 leser.NameTable, aufloeser);
                            if (wertfehler != null)
                            {
                                MeldeStart(wertfehler, k, warnung);
                                meldung = XercesCodes.Meldung("cvc-attribute.3", k.Rohname, attrRoh, attrWert,
                                                              Wertpruefung.Typname(typ));
                            }
                        }
                    }
                    break;
                }

                case NetArt.AttributFesterWert:
                {
                    if (aufruf != Aufruf.Attribut)
                        break;

                    meldung = XercesCodes.Meldung("cvc-complex-type.3.1", k.Rohname, attrRoh, attrWert,
                                                  AttributDeklaration(k)?.FixedValue ?? "");
                    break;
                }

                // Deferred to the end, with the text after the last child as the actual value.
                case NetArt.ElementFesterWert:
                    if (aufruf != Aufruf.Ende)
                        break;
                    (k.EndeWeitere ?? (k.EndeWeitere = new List<XercesMeldung>())).Add(
                        XercesCodes.Meldung("cvc-elt.5.2.2.2.2", k.Rohname, k.Text.ToString(),
                                            k.Info.SchemaElement?.FixedValue ?? ""));
                    return;

                case NetArt.NilNichtErlaubt:
                {
                    if (aufruf != Aufruf.Element)
                        break;

                    meldung = XercesCodes.Meldung("cvc-elt.3.1", k.Rohname, XsiNilName);
                    break;
                }

                case NetArt.NilMitFestemWert:
                {
                    if (aufruf != Aufruf.Element)
                        break;
                    meldung = XercesCodes.Meldung("cvc-elt.3.2.2", k.Rohname, XsiNilName);
                    break;
                }

                case NetArt.XsiTypUnbekannt:
                {
                    if (aufruf != Aufruf.Element)
                        break;

                    meldung = XercesCodes.Meldung("cvc-elt.4.2", k.Rohname, k.XsiTyp ?? "");
                    break;
                }

                case NetArt.XsiTypNichtAbgeleitet:
                {
                    if (aufruf != Aufruf.Element)
                        break;

                    meldung = NichtAbgeleitet(k);
                    // ValidiereElement restarts the element with this type; an unresolvable
                    // xsi:type forces nothing.
                    k.XsiTypErzwungen = k.XsiTyp == null ? null : XsiTypAufloesen(k.XsiTyp);
                    break;
                }

                case NetArt.XsiTypKeinQName:
                {
                    if (aufruf != Aufruf.Element)
                        break;

                    // Reported once per node; later events of this kind for the same node are
                    // dropped.
                    if (k.XsiTypKeinQName)
                        return;
                    k.XsiTypKeinQName = true;
                    var xsiTyp = k.XsiTyp ?? "";
                    var trenner = xsiTyp.IndexOf(':');
                    var praefix = trenner > 0 ? xsiTyp.Substring(0, trenner) : "";
                    // Four entries result: the undeclared prefix, cvc-elt.4.1, the undeclared
                    // prefix again, and cvc-attribute.3 through meldung.
                    var unaufgeloest = XercesCodes.Meldung("generic-error_UndeclaredPrefix", xsiTyp, praefix);

                    MeldeStart(unaufgeloest, k, warnung);
                    MeldeStart(XercesCodes.Meldung("cvc-elt.4.1", k.Rohname, XsiNs + ",type", xsiTyp), k, warnung);
                    MeldeStart(unaufgeloest, k, warnung);
                    meldung = XercesCodes.Meldung("cvc-attribute.3", k.Rohname, k.XsiTypAttribut, xsiTyp, "QName");
                    break;
                }

                case NetArt.XsiTypAbstrakt:
                {
                    if (aufruf != Aufruf.Element)
                        break;
                    // An abstract xsi:type that also does not derive from the declared type gets
                    // the derivation message before cvc-type.2.
                    var typ = k.XsiTyp == null ? null : XsiTypAufloesen(k.XsiTyp);
                    var deklariert = DeklarierterTyp(k);
                    if (typ != null && deklariert != null && !ReferenceEquals(typ, deklariert) &&
                        !XmlSchemaType.IsDerivedFrom(typ, deklariert, XmlSchemaDerivationMethod.Empty))
                        MeldeStart(NichtAbgeleitet(k), k, warnung);
                    meldung = XercesCodes.Meldung("cvc-type.2", k.Rohname);
                    break;
                }

                // These kinds are dropped without any message.
                case NetArt.ElementWert:
                case NetArt.TextNichtErlaubt:
                case NetArt.KindNichtErlaubt:
                case NetArt.InhaltTrotzNil:
                    return;
            }
            if (meldung != null)
            {
                MeldeStart(meldung, k, warnung);
                return;
            }

            unbekannt = XercesCodes.Unbekannt(e.Exception);
            if (aufruf == Aufruf.Ende)
                (k.EndeWeitere ?? (k.EndeWeitere = new List<XercesMeldung>())).Add(unbekannt);
            else if (aufruf == Aufruf.Text)
            {
                var (zeile, spalte) = original.Tag(0);
                Melde(unbekannt, k, pos.Zeile, pos.Spalte, zeile, spalte, warnung);
            }
            else
                MeldeStart(unbekannt, k, warnung);
        }

        private XmlSchemaType XsiTypAufloesen(string wert)
        {
            // An unprefixed name falls back to the empty namespace when no resolver answers; a
            // prefix that does not resolve yields null. Lookup order: schema global types, then
            // built-in simple types, then built-in complex types; with xs bound to the XSD
            // namespace, "xs:decimal" resolves to the built-in decimal type.
            var text = wert.Trim();
            var trenner = text.IndexOf(':');
            var praefix = trenner > 0 ? text.Substring(0, trenner) : "";
            var ns = aufloeser?.LookupNamespace(praefix) ?? (praefix == "" ? "" : null);
            if (ns == null)
                return null;
            var name = new XmlQualifiedName(trenner > 0 ? text.Substring(trenner + 1) : text, ns);
            return schemas.GlobalTypes[name] as XmlSchemaType ??
                   (XmlSchemaType) XmlSchemaType.GetBuiltInSimpleType(name) ?? XmlSchemaType.GetBuiltInComplexType(name);
        }

        private XercesMeldung NichtAbgeleitet(SchemaKnoten k) =>
            XercesCodes.Meldung("cvc-elt.4.3", k.Rohname, k.XsiTyp ?? "", Wertpruefung.Typname(DeklarierterTyp(k)));

        /// <summary>
        /// Taken from the frame's declaration, or looked up by name in the parent's content model
        /// when the node has none.
        /// </summary>
        private XmlSchemaType DeklarierterTyp(SchemaKnoten k)
        {
            var deklaration = k.Deklaration;
            if (deklaration == null)
            {
                var typ = k.Eltern?.Typ as XmlSchemaComplexType;
                deklaration = typ == null
                    ? null
                    : Inhaltsmodell.NachName(typ, k.QName, schemas) as XmlSchemaElement;
            }
            return deklaration?.ElementSchemaType;
        }

        /// <summary>
        /// Prefers the declaration found by the validator, then the attribute use of the node's
        /// complex type under the attribute's qualified name.
        /// </summary>
        private XmlSchemaAttribute AttributDeklaration(SchemaKnoten k)
        {
            return attrInfo.SchemaAttribute ??
                   ((k.Typ as XmlSchemaComplexType)?.AttributeUses[attrName] as XmlSchemaAttribute);
        }

        /// <summary>
        /// Kind of validator call in progress, checked by Ereignis.
        /// </summary>
        private enum Aufruf
        {
            Element,
            Attribut,
            AttributEnde,
            Text,
            Ende
        }

        /// <summary>
        /// Mutable, so Ende can shift Spalte after the entry was recorded.
        /// </summary>
        private sealed class Eintrag
        {
            public XercesMeldung Meldung;
            public int Zeile;
            public int Spalte;
            public int OriginalZeile;
            public int OriginalSpalte;
            public bool Warnung;
            public string Knotenpfad = "";
        }
    }

    /// <summary>
    /// Zeile and Spalte refer to the rebuilt text, OriginalZeile and OriginalSpalte to the input;
    /// both original values default to 0.
    /// </summary>
    internal sealed class SchemaMeldung
    {
        public string Code { get; }

        public string Text { get; }

        public int Zeile { get; }

        public int Spalte { get; }

        public int OriginalZeile { get; }

        public int OriginalSpalte { get; }

        public bool IstWarnung { get; }

        public string Knotenpfad { get; }

        public SchemaMeldung(string code, string text, int zeile, int spalte,
            int originalZeile = 0, int originalSpalte = 0, bool istWarnung = false, string knotenpfad = "")
        {
            Code = code;
            Text = text;
            Zeile = zeile;
            Spalte = spalte;
            OriginalZeile = originalZeile;
            OriginalSpalte = originalSpalte;
            IstWarnung = istWarnung;
            Knotenpfad = knotenpfad;
        }

        /// <summary>
        /// Formats as code, line:column, then text, for example "cvc-elt.1.a 3:7 " followed by the
        /// message text.
        /// </summary>
        public override string ToString()
        {
            return Code + " " + Zeile + ":" + Spalte + " " + Text;
        }
    }
}
