/* Stand-in for Windows' winmm.dll (waveIn device list, as NAudio 1.10's WaveInterop declares it),
 * built as lib/libwinmm.so and mapped by NAudio.dll.config. A plain sound card: the capture devices
 * are the names of the environment variable DORVATRO_CAPTURE_DEVICES (';'-separated, as for the
 * DirectSound stand-in, whose first entry is the primary driver and is left out here), else
 * "Microphone (Stand-in Audio)" and "Line In (Stand-in Audio)". Each has 2 channels and every
 * standard format. Recording itself (waveInOpen, ...) is not provided. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define MAX_DEV 16

static int list_devices(char names[MAX_DEV][32])
{
    const char *env = getenv("DORVATRO_CAPTURE_DEVICES");
    const char *p, *e;
    int n = 0, skip;

    if (!env || !*env) {
        strcpy(names[0], "Microphone (Stand-in Audio)");
        strcpy(names[1], "Line In (Stand-in Audio)");
        return 2;
    }
    for (p = env, skip = 1; n < MAX_DEV; p = e + 1, skip = 0) {
        e = strchr(p, ';');
        if (!e)
            e = p + strlen(p);
        if (!skip) {
            size_t len = (size_t)(e - p) < 31 ? (size_t)(e - p) : 31;
            memcpy(names[n], p, len);
            names[n++][len] = 0;
        }
        if (!*e)
            break;
    }
    return n;
}

unsigned int waveInGetNumDevs(void)
{
    char names[MAX_DEV][32];
    return (unsigned int)list_devices(names);
}

/* WAVEINCAPS: wMid, wPid, vDriverVersion, szPname[32], dwFormats, wChannels, wReserved1, then the
 * three GUIDs of WAVEINCAPS2 that NAudio's struct carries. The name is 1-byte chars (96-byte struct)
 * or UTF-16 (128-byte struct), as the marshaller's size says. Returns MMSYSERR_BADDEVICEID (2) for an
 * unknown device. */
unsigned int waveInGetDevCaps(uintptr_t deviceID, unsigned char *caps, unsigned int size)
{
    char names[MAX_DEV][32];
    int n = list_devices(names), wide = size >= 128, name = wide ? 64 : 32, i;
    unsigned char tmp[128] = {0};
    uint16_t mid = 1, pid = 101, channels = 2;
    uint32_t version = 0x0500, formats = 0xFFFFF;

    if (deviceID >= (uintptr_t)n)
        return 2;
    if (!caps)
        return 11;
    memcpy(tmp, &mid, 2);
    memcpy(tmp + 2, &pid, 2);
    memcpy(tmp + 4, &version, 4);
    for (i = 0; names[deviceID][i]; i++)
        tmp[8 + (wide ? 2 * i : i)] = (unsigned char)names[deviceID][i];
    memcpy(tmp + 8 + name, &formats, 4);
    memcpy(tmp + 12 + name, &channels, 2);
    memcpy(caps, tmp, size < sizeof tmp ? size : sizeof tmp);
    return 0;
}
