using System;
using System.Collections.Generic;
using System.Xml;

namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>
    /// Sammelt Funktionen nach Namensraum, Name und Stelligkeit.
    /// </summary>
    internal sealed class Funktionsregister : IFunktionen
    {
        private readonly IFunktionen basis;
        private readonly Dictionary<ValueTuple<string, string, int>, Funktion> fest =
            new Dictionary<ValueTuple<string, string, int>, Funktion>();
        private readonly List<Funktion> variabel = new List<Funktion>();

        public Funktionsregister(IFunktionen basis = null) { this.basis = basis; }

        /// <summary>
        /// Fügt eine Funktion ein. Eine fest eingetragene Funktion ersetzt eine
        /// frühere mit gleichem Namen und gleicher Stelligkeit und hat beim
        /// Suchen Vorrang vor Funktionen mit weitem Stelligkeitsbereich.
        /// </summary>
        public Funktionsregister Registriere(Funktion f)
        {
            // Ranges wider than 8 would need one table entry per arity, so they go into a list
            // that is searched linearly.
            if (f.MaxStellen - f.MinStellen > 8)
                // sonst explodiert es im Speicher
                variabel.Add(f);
            else
                for (int n = f.MinStellen; n <= f.MaxStellen; n++)
                    fest[new ValueTuple<string, string, int>(f.Name.Namespace, f.Name.Name, n)] = f;
            return this;
        }

        public Funktion Finde(XmlQualifiedName name, int stelligkeit)
        {
            // Lookup order: the fixed table first, then the variable list by first match in
            // registration order, then the base register.
            if (fest.TryGetValue(new ValueTuple<string, string, int>(name.Namespace, name.Name, stelligkeit), out Funktion f))
                return f;
            foreach (Funktion kandidat in variabel)
                if (kandidat.Name == name && stelligkeit >= kandidat.MinStellen && stelligkeit <= kandidat.MaxStellen)
                    return kandidat;
            return basis == null ? null : basis.Finde(name, stelligkeit);
        }

        /// <summary>Register mit den Grundfunktionen, die hier immer verfügbar sind.</summary>
        public static Funktionsregister Grundfunktionen()
        {
            // Has no base register, so lookups that fail here return null.
            var r = new Funktionsregister();
            Basisfunktionen.Registriere(r);
            return r;
        }
    }
}
