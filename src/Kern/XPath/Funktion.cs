using System;
using System.Collections.Generic;
using System.Xml;

namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>
    /// Eine Funktion mit Stelligkeit, Argumenttypen und Ergebnistyp.
    /// Argumente werden vor dem Aufruf an den Typ angeglichen; ist ein
    /// Ergebnistyp angegeben, wird auch das Ergebnis angeglichen.
    /// </summary>
    internal sealed class Funktion
    {
        public XmlQualifiedName Name { get; }
        /// <summary>Mindest-Stelligkeit; bei variabler Stelligkeit kleiner <see cref="MaxStellen"/>.</summary>
        public int MinStellen { get; }
        /// <summary>Höchst-Stelligkeit.</summary>
        public int MaxStellen { get; }
        /// <summary>
        /// Argumenttypen. Bei variabler Stelligkeit gilt der letzte Eintrag für
        /// alle überzähligen Argumente. Leer = ohne Typprüfung.
        /// </summary>
        public IReadOnlyList<Sequenztyp> Parameter { get; }
        /// <summary>Ergebnistyp; <c>null</c> = beliebig.</summary>
        public Sequenztyp Ergebnis { get; }
        public Funktionsrumpf Rumpf { get; }

        public Funktion(XmlQualifiedName name, IReadOnlyList<Sequenztyp> parameter, Sequenztyp ergebnis, Funktionsrumpf rumpf)
            : this(name, parameter.Count, parameter.Count, parameter, ergebnis, rumpf) { }

        public Funktion(XmlQualifiedName name, int minStellen, int maxStellen,
            IReadOnlyList<Sequenztyp> parameter, Sequenztyp ergebnis, Funktionsrumpf rumpf)
        {
            if (minStellen > maxStellen) throw new ArgumentException("minStellen > maxStellen");
            Name = name; MinStellen = minStellen; MaxStellen = maxStellen;
            Parameter = parameter; Ergebnis = ergebnis; Rumpf = rumpf;
        }

        /// <summary>
        /// Indices past the end reuse the last type, so a variable number of arguments shares one
        /// type. A null result means the argument is not converted.
        /// </summary>
        public Sequenztyp ParameterTyp(int index)
        {
            if (Parameter.Count == 0) return null;
            return Parameter[Math.Min(index, Parameter.Count - 1)];
        }

        /// <summary>Wendet die Funktion auf die Argumente an, nach vorgeschriebener Typangleichung.</summary>
        public Sequenz Rufe(Kontext kontext, Sequenz[] argumente)
        {
            // The caller's array is overwritten with the converted arguments.
            for (int i = 0; i < argumente.Length; i++)
            {
                Sequenztyp t = ParameterTyp(i);
                if (t != null)
                    argumente[i] = Umwandlung.NachTyp(argumente[i], t, XPathNamen.Text(Name) + "#" + (i + 1).ToString());
            }
            Sequenz r = Rumpf(kontext, argumente);
            return Ergebnis == null ? r : Umwandlung.NachTyp(r, Ergebnis, "Ergebnis von " + XPathNamen.Text(Name));
        }
    }
}
