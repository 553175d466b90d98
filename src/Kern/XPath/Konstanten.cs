namespace Talrolor.ERechnung.Kern.XPath
{
    /// <summary>Was sich an einem Ausdruck ohne Auswertung ablesen lässt (für Abkürzungen im Auswerter).</summary>
    internal static class Konstanten
    {
        private const string Fn = "http://www.w3.org/2005/xpath-functions";

        /// <summary>Der Wahrheitswert von <c>true()</c> und <c>false()</c>; sonst null.</summary>
        public static bool? Wahrheitswert(Ast ausdruck)
        {
            if (ausdruck is Funktionsaufruf f && f.Argumente.Count == 0 && f.Name.Namespace == Fn)
            {
                if (f.Name.Name == "true") return true;
                if (f.Name.Name == "false") return false;
            }
            return null;
        }

        /// <summary>Die leere Folge <c>()</c>.</summary>
        public static bool IstLeer(Ast ausdruck) => ausdruck is SequenzAusdruck s && s.Glieder.Count == 0;
    }
}
