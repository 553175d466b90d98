using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace Talrolor.ERechnung.Programm
{
    /// <summary>Der Rahmen für die Lizenzfenster: weiße Fläche mit dem Stapel aus Karten oben und
    /// der Fußleiste mit den Knöpfen unten. Der Stapel erhält die Tab-Reihenfolge 0, die
    /// Fußleiste die 1.</summary>
    internal abstract class Kartendialog : Form
    {
        public const string TextAbbrechen = "Abbrechen";
        public const string TextSchliessen = "Schließen";

        protected readonly Gestaltung G;
        private readonly Stapel _stapel;
        private readonly Fussleiste _fuss;
        private readonly Panel _wurzel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White
        };

        protected Kartendialog(float faktor, string titel, int breite, int hoehe)
        {
            G = new Gestaltung(faktor);
            Text = titel;
            // Scaling is done by hand through G.Px, so automatic scaling is switched off to avoid
            // enlarging sizes twice.
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9F);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // KeyPreview lets the form see Escape even when a child control has the focus.
            KeyPreview = true;
            ClientSize = G.Px(breite, hoehe);

            _stapel = new Stapel(G);
            _fuss = new Fussleiste(G);

            _wurzel.Controls.Add(_stapel);
            _wurzel.Controls.Add(_fuss);
            Controls.Add(_wurzel);

            _stapel.TabIndex = 0;
            _fuss.TabIndex = 1;
        }

        /// <summary>Läuft gerade ein Hintergrundvorgang?</summary>
        public bool Arbeitet { get; private set; }

        /// <summary>Der Text über den Fußknöpfen, leer, wenn keiner gezeigt wird.</summary>
        public string Fussmeldung { get { return _fuss.Meldung; } }

        /// <summary>Die Inhalte aller Karten, durch einen Zeilenumbruch getrennt.</summary>
        public string Inhalt
        {
            get
            {
                return string.Join("\n",
                    _stapel.Teile.OfType<Karte>().Select(delegate(Karte k) { return k.Inhalt; }).ToArray());
            }
        }

        /// <summary>Die Beschriftungen der Fußknöpfe in ihrer Reihenfolge.</summary>
        public System.Collections.Generic.IReadOnlyList<string> Knoepfe
        {
            get
            {
                return _fuss.Knoepfe.Select(delegate(Knopf k) { return k.Text; }).ToList();
            }
        }

        /// <summary>Der Stapel der Karten, für Unterklassen.</summary>
        protected Stapel Stapel { get { return _stapel; } }

        private static IEnumerable<Control> Nachfahren(Control c)
        {
            return new Control[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(Nachfahren));
        }

        /// <summary>Der Knopf mit dieser Beschriftung, zuerst in der Fußleiste, dann in den
        /// Karten gesucht; null, wenn es keinen gibt.</summary>
        public Knopf Knopf(string text)
        {
            Knopf k = _fuss.Knoepfe.FirstOrDefault(delegate(Knopf x) { return x.Text == text; });
            if (k == null)
            {
                // The search covers every nested control of each card, so a button inside a button
                // row is found; on duplicate labels the first in order wins.
                k = _stapel.Teile.SelectMany(Nachfahren).OfType<Knopf>().FirstOrDefault(
                    delegate(Knopf x) { return x.Text == text; });
            }
            return k;
        }

        /// <summary>Drückt den Knopf mit dieser Beschriftung; false, wenn es ihn nicht gibt
        /// oder er gesperrt ist.</summary>
        public bool Druecke(string text)
        {
            Knopf k = this.Knopf(text);
            // A locked button does not count as pressed, so callers can tell that nothing
            // happened.
            if (k == null || k.Gesperrt)
            {
                return false;
            }
            k.PerformClickIntern();
            return true;
        }

        /// <summary>Eine Aufnahme der Fensterfläche als Bild.</summary>
        public Bitmap Aufnahme()
        {
            // Layout runs first so the width and height match the current content; a zero size
            // makes the Bitmap constructor throw.
            _wurzel.PerformLayout();
            Bitmap bild = new Bitmap(_wurzel.Width, _wurzel.Height,
                System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            _wurzel.DrawToBitmap(bild, new Rectangle(Point.Empty, _wurzel.Size));
            return bild;
        }

        /// <summary>Leert Stapel und Fußleiste.</summary>
        protected void Neu()
        {
            // Arbeitet is reset because a new set of cards replaces the buttons that a running job
            // had locked.
            Arbeitet = false;
            _stapel.Leeren();
            _fuss.Leeren();
        }

        /// <summary>Die Kopfkarte ohne Rahmen, mit dem Satz unter der Überschrift, falls
        /// einer angegeben ist.</summary>
        protected Karte Kopf(string titel, string satz, Zeichen? symbol = null, Ton ton = Ton.Info)
        {
            Karte karte = _stapel.Dazu(new Karte(G) { Titel = titel, Rahmen = false, Kopf = true, Symbol = symbol, Ton = ton });
            if (satz != null)
            {
                karte.Absatz(satz, Farben.Text, 12.5F, Gewicht.Normal);
            }
            return karte;
        }

        /// <summary>Eine umrahmte Karte.</summary>
        protected Karte Karte(string titel = null, Zeichen? symbol = null, Ton ton = Ton.Info)
        {
            return _stapel.Dazu(new Karte(G) { Titel = titel, Symbol = symbol, Ton = ton });
        }

        /// <summary>Setzt einen Knopf in die Fußleiste.</summary>
        protected Knopf Fussknopf(string text, Knopfart art, Action klick)
        {
            Knopf k = _fuss.Dazu(new Knopf(G, text, art));
            k.Click += delegate { klick(); };
            return k;
        }

        /// <summary>Setzt einen Knopf in die letzte Knopfreihe der Karte und legt eine an,
        /// wenn sie noch keine hat.</summary>
        protected Knopf Kartenknopf(Karte karte, string text, Knopfart art, Action klick)
        {
            // New buttons go into the last existing row, so buttons added one after another stay
            // in the same row.
            Knopfreihe reihe = karte.Kinder.OfType<Knopfreihe>().LastOrDefault();
            if (reihe == null)
            {
                reihe = karte.Kind(new Knopfreihe(G));
            }
            Knopf k = reihe.Dazu(new Knopf(G, text, art));
            k.Click += delegate { klick(); };
            return k;
        }

        /// <summary>Legt Stapel und Fußleiste aus und setzt den Fokus, falls angegeben.</summary>
        protected void Fertigstellen(Control fokus = null)
        {
            _stapel.Setzen();
            _fuss.MassAnwenden();
            _wurzel.PerformLayout();
            // Focus is set only once the window has a handle; before it is shown the call would
            // have no effect.
            if (fokus != null && IsHandleCreated)
            {
                fokus.Focus();
            }
        }

        /// <summary>Setzt den Text über den Fußknöpfen.</summary>
        protected void Meldung(string text, bool warnung = true)
        {
            _fuss.Meldung = text;
            _fuss.MeldungFarbe = warnung ? Farben.Schlecht : Farben.Text2;
        }

        /// <summary>Führt die Arbeit auf einem anderen Faden aus und sperrt währenddessen alle
        /// Knöpfe außer Abbrechen. Danach läuft auf dem Hauptfaden fertig, bei einem Fehler
        /// fehler; sonstige Ausnahmen werden zu einem allgemeinen Lizenzfehler.</summary>
        protected void ImHintergrund<T>(string meldung, Func<T> arbeit, Action<T> fertig, Action<LizenzFehler> fehler)
        {
            Arbeitet = true;
            // Footer buttons are matched by label, so a cancel button must carry exactly
            // TextAbbrechen to stay usable.
            foreach (var k in _fuss.Knoepfe)
            {
                if (k.Text != TextAbbrechen)
                {
                    k.Gesperrt = true;
                }
            }
            // Card buttons are all locked, including any labelled Abbrechen; only the footer keeps
            // Abbrechen usable.
            foreach (var k in _stapel.Teile.SelectMany(Nachfahren).OfType<Knopf>())
            {
                k.Gesperrt = true;
            }
            Meldung(meldung, false);
            System.Threading.Tasks.Task.Run(delegate
            {
                try
                {
                    T r = arbeit();
                    // The result is handed over only after the buttons are released, so fertig may
                    // lock them again or start the next background job.
                    Zurueck(delegate { Frei(); fertig(r); });
                }
                catch (LizenzFehler f)
                {
                    Protokoll.Info("Lizenz: " + f.Message);
                    Zurueck(delegate { Frei(); fehler(f); });
                }
                catch (Exception f)
                {
                    Protokoll.Fehler("Lizenz: Anfrage gescheitert", f);
                    // Any unexpected exception becomes a general licence error, so the caller only
                    // ever sees LizenzFehler; the original exception travels along inside it.
                    var schlecht = new LizenzFehler("intern",
                        "Bei uns ist gerade etwas schiefgelaufen. Bitte versuch es später noch einmal.",
                        f.GetType().Name, f);
                    Zurueck(delegate { Frei(); fehler(schlecht); });
                }
            });
        }

        private void Frei()
        {
            Arbeitet = false;
            foreach (var k in _fuss.Knoepfe)
            {
                k.Gesperrt = false;
            }
            foreach (var k in _stapel.Teile.SelectMany(Nachfahren).OfType<Knopf>())
            {
                k.Gesperrt = false;
            }
            Meldung(null);
        }

        private void Zurueck(Action a)
        {
            // If the window is closed or never shown, the result is dropped silently and neither
            // fertig nor fehler runs.
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }
            try
            {
                BeginInvoke(a);
            }
            catch (InvalidOperationException)
            {
                // Das Fenster ist beendet worden, während die Arbeit lief.
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Escape does not close the window while a background job runs, so no result comes
            // back to a window that is already closed.
            if (e.KeyCode == Keys.Escape && !Arbeitet)
            {
                Close();
            }
            base.OnKeyDown(e);
        }

        protected override void Dispose(bool disposing)
        {
            // The font is read before base.Dispose, because the form set it itself and must
            // release it afterwards.
            Font f = disposing ? Font : null;
            base.Dispose(disposing);
            if (disposing)
            {
                if (f != null) f.Dispose();
                G.Dispose();
            }
        }
    }
}
