/*
 * Defines two exceptions: PdfSigniert, with a fixed message that repairing a signed PDF
 * invalidates its signature, and PdfNichtErsetzbar, which carries the caller's message.
 */
using System;

namespace Talrolor.ERechnung.Kern
{
    // Signierte PDF-Datei: Eine Reparatur würde die Signatur ungültig machen.
    public sealed class PdfSigniert : Exception
    {
        public const string Meldung = "Die PDF-Datei ist digital signiert. Wird die Rechnung repariert, ist die Signatur danach ungültig.";

        public PdfSigniert() : base(Meldung) { }
    }

    public sealed class PdfNichtErsetzbar : Exception
    {
        public PdfNichtErsetzbar(string meldung) : base(meldung) { }
    }
}
