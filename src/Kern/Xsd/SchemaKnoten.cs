/*
 * Holds the per-element state of a validation pass through the schema tree, linked to its parent
 * node, and derives a node path from per-parent sibling counts.
 */
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.Xml.Schema;

namespace Talrolor.ERechnung.Kern.Xsd
{
	/// <summary>Der Laufzustand eines Elements im Schemastamm, vom Starttag bis zum Endtag.</summary>
	internal sealed class SchemaKnoten
	{
		public SchemaKnoten Eltern;
		public XmlSchemaValidator Validator;
		public bool EigenerRahmen;
		public string Rohname = "";
		public string Lokal = "";
		public string Ns = "";
		public XmlQualifiedName QName = XmlQualifiedName.Empty;
		public SchemaModus Modus = SchemaModus.Lax;
		public readonly XmlSchemaInfo Info = new XmlSchemaInfo();
		public string XsiTyp;
		public string XsiTypAttribut = "";
		public string XsiNil;
		public XmlSchemaType Typ;
		public bool XsiTypKeinQName;
		public XmlSchemaType XsiTypErzwungen;
		public XmlSchemaElement Deklaration;
		public List<(string Praefix, string Ns)> Bindungen;
		public bool NachInhaltsfehler;
		public readonly StringBuilder Text = new StringBuilder();
		public XmlSchemaParticle ZaehlPartikel;
		public int Zaehler;
		public bool IstUnerwartet;
		public bool KindOhneModell;
		public bool HatKind = false;
		public bool NichtDeklariert = false;
		public bool SahText = false;
		public bool SahZeichen = false;
		public bool NochLeer;
		public int StartZeile;
		public int StartSpalte;
		public int ErsteMeldung;
		public int OriginalZeile;
		public int OriginalSpalte;
		public XercesMeldung Unvollstaendig;
		public List<XercesMeldung> EndeWeitere;
		/// <summary>
		/// Sibling index per name and namespace, 1-based; it stays 1 for a root, which Zaehle
		/// skips.
		/// </summary>
		private int nummer = 1;
		/// <summary>
		/// Counts of children seen so far, keyed "{ns}local" with ordinal comparison; created on
		/// the first child.
		/// </summary>
		private Dictionary<string, int> kinderZahl;

		/// <summary>Der Knotenpfad des Elements, am Knoten festgehalten.</summary>
		public string Knotenpfad =>
			knotenpfad ?? (knotenpfad = Eltern?.Knotenpfad + "/Q{" + Ns + "}" + Lokal + "[" + nummer.ToString() + "]");
		/// <summary>
		/// Cache for Knotenpfad: once read, later changes to nummer are not reflected, so Zaehle
		/// must run before the first read.
		/// </summary>
		private string knotenpfad;

		/// <summary>Zählt den Knoten unter den Geschwistern im Elternknoten, je Name und Namensraum.</summary>
		public void Zaehle()
		{
			if (Eltern == null)
			{
				return;
			}

			var schluessel = "{" + Ns + "}" + Lokal;
			Eltern.kinderZahl ??= new Dictionary<string, int>(System.StringComparer.Ordinal);
			Eltern.kinderZahl.TryGetValue(schluessel, out var bisher);
			// The third child {urn:x}a of a parent gets nummer 3 and path segment /Q{urn:x}a[3];
			// calling Zaehle again would advance it once more.
			Eltern.kinderZahl[schluessel] = nummer = bisher + 1;
		}
	}
}
