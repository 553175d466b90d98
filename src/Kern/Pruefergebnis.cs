/*
 * Holds the outcome of checking one file as read-only properties that are set once in the
 * constructor. These cover the result text, syntax, profile, version, scenario and source details,
 * and the list of findings. The checked XML bytes and the PDF facts are optional.
 */
using System;
using System.Collections.Generic;

namespace Talrolor.ERechnung.Kern
{
    /**<summary>Das Prüfergebnis je Datei.</summary> */
    public sealed class Pruefergebnis
    {
        public string Ergebnis { get; }
        public bool Pruefbar { get; }
        public string Syntax { get; }
        public string Profil { get; }
        public string Version { get; }
        public string Kennung { get; }
        public string Szenario { get; }
        public bool Angenommen { get; }
        public string Quelle { get; }
        public string Xml { get; }
        public string AnhangName { get; }
        public string AfRelationship { get; }
        public IReadOnlyList<Befund> Befunde { get; }
        /// <summary>Die geprüften XML-Bytes.</summary>
        public byte[] XmlBytes { get; }
        /// <summary>Die Fakten aus dem PDF-Aufbau.</summary>
        public PdfFakten Pdf { get; }
        /// <summary>
        /// xmlBytes and pdf are optional and default to null; all other values, including befunde,
        /// are required in order and are stored without validation.
        /// </summary>
        public Pruefergebnis(string ergebnis, bool pruefbar, string syntax, string profil,
                             string version, string kennung, string szenario, bool angenommen,
                             string quelle, string xml, string anhangName, string afRelationship,
                             IReadOnlyList<Befund> befunde, byte[] xmlBytes = null, PdfFakten pdf = null)
        { Ergebnis = ergebnis; Pruefbar = pruefbar; Syntax = syntax; Profil = profil;
          Version = version; Kennung = kennung; Szenario = szenario; Angenommen = angenommen;
          Quelle = quelle; Xml = xml; AnhangName = anhangName; AfRelationship = afRelationship; Befunde = befunde;
          XmlBytes = xmlBytes; Pdf = pdf; }
    }
}
