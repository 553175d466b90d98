/* Stand-in for kernel32.dll under Mono on Linux (built as libkernel32.so beside the EXE; the dllmap
   in talrolor-erechnung.exe.config here sends the calls to it).
   Answers as a system without these facilities: no console to attach, no volume serial. */
#include <stdint.h>

/* Selbsttest.cs: AttachConsole(-1) - there is no parent console to attach to. */
int AttachConsole(int prozess) { (void)prozess; return 0; }

/* Rechnerschluessel.cs: GetVolumeInformation - fails, so the serial stays empty. */
int GetVolumeInformation(const uint16_t *wurzel, uint16_t *name, int nameLaenge, uint32_t *serie,
                         uint32_t *laenge, uint32_t *flags, uint16_t *system, int systemLaenge)
{
    (void)wurzel; (void)name; (void)nameLaenge; (void)system; (void)systemLaenge;
    if (serie) *serie = 0;
    if (laenge) *laenge = 0;
    if (flags) *flags = 0;
    return 0;
}
