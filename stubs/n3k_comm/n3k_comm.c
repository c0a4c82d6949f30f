/*
 * Stand-in for n3k_comm.dll, the device maker's Windows library, written for this project.
 * Util.Ept4Database and Util.Dpt4Database take from it the 16-byte AES key (getKDB) and IV
 * (getIVDB) with which ID-card numbers and addresses are stored. This one hands out a key and
 * an IV of this project's own, so data stored through the real library does not read back here.
 * ValtaVex.csproj builds it with gcc into libn3k_comm.so next to ValtaVex.exe, where Mono finds
 * it for "n3k_comm.dll".
 */
#include <string.h>

static const unsigned char key_db[16] = "ValtaVex ID key.";
static const unsigned char iv_db[16] = "ValtaVex ID iv..";

int getKDB(unsigned char *k)
{
    memcpy(k, key_db, 16);
    return 0;
}

int getIVDB(unsigned char *k)
{
    memcpy(k, iv_db, 16);
    return 0;
}
