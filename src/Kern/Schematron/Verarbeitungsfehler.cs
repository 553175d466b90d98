/*
 * Wraps a DynamischerFehler as inner exception with file, rule context and optional check id. For
 * example, the message reads "regeln.xsl: Fehler in der Regel „/Invoice“ (BR-01): " followed by
 * the inner message, using only the file name.
 */
using Talrolor.ERechnung.Kern.XPath;
using System;
using System.IO;

namespace Talrolor.ERechnung.Kern.Schematron
{
  /// <summary>Ein Laufzeitfehler beim Anwenden eines Regelwerks, eingeordnet in Datei, Regel und Prüfung.</summary>
  internal sealed class Verarbeitungsfehler : Exception
  {
    public string Datei { get; }
    public string RegelKontext { get; }
    public string PruefungId { get; }
    public DynamischerFehler Fehler { get; }

    public Verarbeitungsfehler(string datei, string regelKontext, string pruefungId, DynamischerFehler fehler)
      : base(Path.GetFileName(datei) + ": Fehler in der Regel „" + regelKontext + "“"
          + (pruefungId != null ? " (" + pruefungId + ")" : "") + ": " + fehler.Message, fehler)
    {
      Datei = datei;
      RegelKontext = regelKontext;
      PruefungId = pruefungId;
      Fehler = fehler;
    }
  }
}
