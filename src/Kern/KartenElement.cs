using System.Collections.Generic;

namespace Talrolor.ERechnung.Kern
{
    /// <summary>Ein Element der <see cref="XmlKarte"/> mit den Stellen seiner Tags im Text.</summary>
    public sealed class KartenElement
    {
        /// <summary>Stelle des "&lt;" des Starttags.</summary>
        public int Start { get; internal set; }
        /// <summary>Stelle hinter dem "&gt;" des Starttags.</summary>
        public int StartEnde { get; internal set; }
        /// <summary>Stelle des "&lt;/" des Endtags; bei einem leeren Element gleich <see cref="StartEnde"/>.</summary>
        public int EndeStart { get; internal set; }
        /// <summary>Stelle hinter dem Endtag; bei einem leeren Element gleich <see cref="StartEnde"/>.</summary>
        public int Ende { get; internal set; }
        /// <summary>Als &lt;x/&gt; geschrieben.</summary>
        public bool Leer { get; internal set; }
        public KartenElement Eltern { get; internal set; }
        public string QName { get; internal set; }
        public string Lokal { get; internal set; }
        public string Praefix { get; internal set; }
        public string Ns { get; internal set; }
        /// <summary>Stelle (ab 1) unter den Geschwistern mit demselben {ns}lokal.</summary>
        public int Nummer { get; internal set; }
        /// <summary>Die am Element gültigen Präfixe; oft mit den Eltern geteilt, daher nie zu ändern.</summary>
        public IReadOnlyDictionary<string, string> Namensraeume { get; internal set; }

        internal int pfadNummer;
        internal readonly List<KartenAttribut> attribute = new List<KartenAttribut>();
        internal readonly List<KartenElement> kinder = new List<KartenElement>();

        /// <summary>Alle Attribute samt Namensraumdeklarationen, in Textordnung.</summary>
        public IReadOnlyList<KartenAttribut> Attribute => attribute;
        public IReadOnlyList<KartenElement> Kinder => kinder;

        /// <summary>Ohne Kindelemente.</summary>
        public bool Blatt => kinder.Count == 0;

        /// <summary>Pfad der Form /Q{ns}lokal[n]/…, dem <see cref="XmlKarte.FindeElement"/> folgt.</summary>
        public string Knotenpfad => (Eltern?.Knotenpfad ?? "") + "/Q{" + Ns + "}" + Lokal + "[" + Nummer + "]";

        /// <summary>Das erste Attribut (keine Deklaration) mit dem Namen, sonst <c>null</c>.</summary>
        public KartenAttribut Attribut(string lokal, string ns = "")
        {
            foreach (var a in attribute)
                if (!a.IstDeklaration && a.Lokal == lokal && a.Ns == ns) return a;
            return null;
        }

        /// <summary>Alle Nachfahren ohne das Element selbst, in Dokumentordnung.</summary>
        public IEnumerable<KartenElement> Nachfahren()
        {
            var offen = new Stack<KartenElement>();
            for (int i = kinder.Count - 1; i >= 0; i--) offen.Push(kinder[i]);
            while (offen.Count > 0)
            {
                var e = offen.Pop();
                yield return e;
                for (int i = e.kinder.Count - 1; i >= 0; i--) offen.Push(e.kinder[i]);
            }
        }
    }
}
