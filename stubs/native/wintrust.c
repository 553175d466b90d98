/* Stand-in for wintrust.dll under Mono on Linux (built as libwintrust.so beside the EXE).
   Answers as a system that finds no trusted signature: WinVerifyTrust gives TRUST_E_NOSIGNATURE,
   so Authenticode.Pruefen reports "nicht signiert" and the updater refuses a download. */
#define TRUST_E_NOSIGNATURE ((int)0x800B0100)

int WinVerifyTrust(void *fenster, const void *aktion, void *daten)
{
    (void)fenster; (void)aktion; (void)daten;
    return TRUST_E_NOSIGNATURE;
}

void *WTHelperProvDataFromStateData(void *zustand) { (void)zustand; return 0; }

void *WTHelperGetProvSignerFromChain(void *anbieter, unsigned int signer, int gegen, unsigned int gegenIndex)
{
    (void)anbieter; (void)signer; (void)gegen; (void)gegenIndex;
    return 0;
}
