/* Stand-in for the vendor's stc-dll-denoise.dll (".\stc-dll-denoise.dll", two-mic denoiser), built as
 * lib/libstc-dll-denoise.so. DMADenoiseProc fills outData with the mix (average) of the two 16-bit mic
 * buffers of size bytes each; returns 1 (a 4-byte BOOL), 0 on a null buffer. */
#include <string.h>

int DMADenoiseProc(const unsigned char *mic1, const unsigned char *mic2, int size, unsigned char *outData)
{
    int i;
    short a, b, m;

    if (!mic1 || !mic2 || !outData)
        return 0;
    for (i = 0; i + 1 < size; i += 2) {
        memcpy(&a, mic1 + i, 2);
        memcpy(&b, mic2 + i, 2);
        m = (short)((a + b) / 2);
        memcpy(outData + i, &m, 2);
    }
    return 1;
}
