/*
 * Renders element names and wildcards of a compiled complex-type content model as message strings
 * and searches its particle tree, depth first, for the first particle admitting a qualified name.
 * Namensraeume parses a wildcard's namespace attribute for both the rendering in Platzhalter and
 * the matching in Erlaubt. Zaehlpartikel also decides whether occurrences are counted at the hit,
 * combining the per-path flags of Zaehlsuche with the whole-model check WiederholteBlaetter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;

namespace Talrolor.ERechnung.Kern.Xsd
{
	/// <summary>Aufbau, Aufzählung und Treffermengen des als Plan kompilierten inhaltlichen XSD-Modells.</summary>
	internal static class Inhaltsmodell
	{
		/// <summary>
		/// Unqualified names stay bare; qualified ones become "ns":local, e.g. "urn:a":Invoice.
		/// </summary>
		public static string Name(XmlQualifiedName q) => q.Namespace.Length == 0 ? q.Name : "\"" + q.Namespace + "\":" + q.Name;

		/// <summary>Die Trefferliste – in der XSD-Reihenfolge, ohne Doppelte, Platzhalter wie das Werkzeug den eigenen angeben würde.</summary>
		public static string Liste(IEnumerable<XmlSchemaParticle> partikel)
		{
			var namen = new List<string>();
			foreach (var p in partikel)
			{
				// Non-element, non-wildcard particles yield null and are skipped; Contains keeps
				// only the first of duplicate names.
				var n = p is XmlSchemaElement e ? Name(e.QualifiedName) : p is XmlSchemaAny any ? Platzhalter(any) : null;
				if (n != null && !namen.Contains(n))
				{
					namen.Add(n);
				}
			}
			return "{" + string.Join(", ", namen) + "}";
		}

		/// <summary>
		/// Any particle other than a wildcard must be an element, otherwise the cast throws.
		/// </summary>
		public static string Termname(XmlSchemaParticle p) => p is XmlSchemaAny any ? Platzhalter(any) : Name(((XmlSchemaElement)p).QualifiedName);

		private static string Platzhalter(XmlSchemaAny a)
		{
			var modus = Namensraeume(a, out var liste);
			if (modus == "##any")
			{
				return "WC[##any]";
			}

			if (modus == "##other")
			{
				return "WC[##other:\"" + Zielnamensraum(a) + "\"]";
			}

			return "WC[" + string.Join(",", liste.Select(n => "\"" + n + "\"")) + "]";
		}

		private static string Namensraeume(XmlSchemaAny a, out List<string> liste)
		{
			liste = new List<string>();
			var ns = (a.Namespace ?? "##any").Trim();
			if (ns == "##any" || ns == "##other")
			{
				return ns;
			}

			foreach (var t in ns.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
			{
				// ##local stands for the empty namespace and ##targetNamespace for the schema's
				// target namespace; other tokens are taken literally.
				liste.Add(t == "##local" ? "" : t == "##targetNamespace" ? Zielnamensraum(a) : t);
			}

			// Any value other than ##any or ##other is a whitespace-separated list, signalled by
			// this marker.
			return "liste";
		}

		/// <summary>Ob der Platzhalter einen Namensraum zulässt.</summary>
		public static bool Erlaubt(XmlSchemaAny a, string ns)
		{
			var modus = Namensraeume(a, out var liste);
			if (modus == "##any")
			{
				return true;
			}

			// ##other admits only qualified names outside the target namespace: with target
			// "urn:a", "urn:b" passes while "" and "urn:a" fail.
			return modus == "##other" ? ns.Length > 0 && ns != Zielnamensraum(a) : liste.Contains(ns);
		}

		/// <summary>Der Zielnamensraum der Partikel: der ihres Schemas.</summary>
		private static string Zielnamensraum(XmlSchemaObject o)
		{
			// Walks up Parent links to the owning schema; without one, or without a target
			// namespace, the result is empty.
			for (var p = o; p != null; p = p.Parent)
			{
				if (p is XmlSchema s)
				{
					return s.TargetNamespace ?? "";
				}
			}

			return "";
		}

		/// <summary>Die Partikel, die im Inhaltsmodell das Zählen für den Namen trägt.</summary>
		/// <returns>Null, wenn der Name nicht vorkommt oder an seiner Partikel nicht zu zählen ist.</returns>
		public static XmlSchemaParticle Zaehlpartikel(XmlSchemaComplexType typ, XmlQualifiedName name)
		{
			var wurzel = typ.ContentTypeParticle;
			if (wurzel == null)
			{
				return null;
			}

			// Counting applies only if the first matching particle is flagged as multiple by
			// Zaehlsuche.
			var (p, mehrfach) = Zaehlsuche(wurzel, name, true, WiederholteBlaetter(wurzel));
			return mehrfach ? p : null;
		}

		private static bool Einfach(XmlSchemaParticle p) => p.MinOccurs == decimal.One && p.MaxOccurs == decimal.One;

		private static bool MitZaehler(XmlSchemaParticle p)
		{
			var ungebunden = p.MaxOccurs == decimal.MaxValue;
			// Unbounded maxOccurs alone does not count: 0..3 and 2..unbounded do, 0..unbounded
			// does not.
			return p.MinOccurs > decimal.One || (!ungebunden && p.MaxOccurs > decimal.One);
		}

		/// <summary>Die erste Partikel zum Namen und ob an ihr mitzuzählen ist.</summary>
		private static (XmlSchemaParticle Partikel, bool Mehrfach) Zaehlsuche(XmlSchemaParticle p, XmlQualifiedName name, bool optimiert, bool kompakt)
		{
			switch (p)
			{
				case XmlSchemaElement e:
					return (e.QualifiedName == name ? (e, MitZaehler(e) && (optimiert || kompakt)) : (null, false));
				case XmlSchemaAny a:
					return (Erlaubt(a, name.Namespace) ? (a, MitZaehler(a) && (optimiert || kompakt)) : (null, false));
				case XmlSchemaGroupBase g:
					// Below a 1..1 sequence, or a 1..1 group with a single item, the path stays
					// optimised; a two-item choice ends it, so its leaves count only if the whole
					// model is compact.
					var untenOptimiert = optimiert && Einfach(g) && (g is XmlSchemaSequence || g.Items.Count == 1);
					var untenKompakt = kompakt && Einfach(g);
					foreach (var item in g.Items)
					{
						var treffer = Zaehlsuche(item as XmlSchemaParticle, name, untenOptimiert, untenKompakt);
						if (treffer.Partikel != null)
						{
							return treffer;
						}
					}

					return (null, false);
				case XmlSchemaGroupRef r:
					return Zaehlsuche(r.Particle, name, optimiert, kompakt);
				default:
					return (null, false);
			}
		}

		private static bool WiederholteBlaetter(XmlSchemaParticle p)
		{
			switch (p)
			{
				case XmlSchemaGroupRef r:
					return WiederholteBlaetter(r.Particle);
				// A repeated group is acceptable only when it wraps a single 1..1 element or
				// wildcard, or nothing at all.
				case XmlSchemaGroupBase g when !Einfach(g):
					if (g.Items.Count == 1 && g.Items[0] is XmlSchemaParticle einzig)
					{
						return einzig is XmlSchemaElement || einzig is XmlSchemaAny ? Einfach(einzig) : false;
					}

					return g.Items.Count == 0;
				case XmlSchemaGroupBase g:
					foreach (var item in g.Items)
					{
						if (!WiederholteBlaetter(item as XmlSchemaParticle))
						{
							return false;
						}
					}

					return true;
				default:
					return true;
			}
		}

		/// <summary>Was der erste Treffer im ganzen Inhaltsmodell ist, stellvertretende globale Deklaration inklusive.</summary>
		public static XmlSchemaObject NachName(XmlSchemaComplexType typ, XmlQualifiedName name, XmlSchemaSet schemas)
		{
			var treffer = Suche(typ.ContentTypeParticle, name);
			// A reference to a global element is resolved to that global declaration when the set
			// holds it.
			if (treffer is XmlSchemaElement e && !e.RefName.IsEmpty && schemas.GlobalElements[e.RefName] is XmlSchemaElement haupt)
			{
				return haupt;
			}

			return treffer;
		}

		private static XmlSchemaObject Suche(XmlSchemaParticle p, XmlQualifiedName name)
		{
			switch (p)
			{
				case XmlSchemaElement e:
					return e.QualifiedName == name ? e : null;
				case XmlSchemaAny a:
					return Erlaubt(a, name.Namespace) ? a : null;
				case XmlSchemaGroupBase g:
					foreach (var item in g.Items)
					{
						var treffer = Suche(item as XmlSchemaParticle, name);
						if (treffer != null)
						{
							return treffer;
						}
					}

					return null;
				case XmlSchemaGroupRef r:
					return Suche(r.Particle, name);
				default:
					return null;
			}
		}
	}
}
