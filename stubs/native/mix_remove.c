/* Stand-in for the vendor's mix_remove.dll (".\lib\mix_remove.dll", telephone two-channel separation),
 * built as lib/libmix_remove.so. mixData de-interleaves nValue bytes of stereo 16-bit PCM: pOut1 gets
 * the left samples (0, 2, 4, ...), pOut2 the right ones; returns the bytes written to each output. */
#include <string.h>

static int g_next;

int mixInit(int isDebug)
{
    return __sync_add_and_fetch(&g_next, 1);
}

void mixDinit(int ins)
{
}

int mixData(int ins, const unsigned char *pData, int nValue, unsigned char *pOut1, unsigned char *pOut2)
{
    int i;

    if (ins == 0 || !pData || !pOut1 || !pOut2)
        return -1;
    for (i = 0; i + 3 < nValue; i += 4) {
        memcpy(pOut1 + i / 2, pData + i, 2);
        memcpy(pOut2 + i / 2, pData + i + 2, 2);
    }
    return nValue / 4 * 2;
}
