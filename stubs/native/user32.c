/* Stand-in for user32.dll under Mono on Linux (built as libuser32.so beside the EXE).
   Answers as a system without per-window DPI: 0, which Hauptfenster.OnHandleCreated takes as
   "keep the system DPI". */
unsigned int GetDpiForWindow(void *fenster) { (void)fenster; return 0; }
