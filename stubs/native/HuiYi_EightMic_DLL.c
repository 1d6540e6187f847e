/* Stand-in for the vendor's HuiYi_EightMic_DLL.dll (".\lib\HuiYi_EightMic_DLL.dll", ASIO mic array;
 * StdCall on Windows, which on x86_64 Linux is the ordinary calling convention), built as
 * lib/libHuiYi_EightMic_DLL.so. After AsioProcessStart the callback gets blocks of 256 frames of
 * interleaved 16-bit PCM at the sample rate given to AsioCreate (16000 if none), one block every
 * 256/rate s (16 ms at 16 kHz), len = number of int16 values (256 * channels). The channel count is
 * read from the environment variable DORVATRO_ASIO_CHANNELS at AsioCreate (default 2); every channel
 * carries the same source samples (pcmsrc.h). */
#include "pcmsrc.h"

typedef void (*recv_cb)(short *buf, int len);

typedef struct {
    recv_cb cb;
    int rate, channels;
    pthread_t th;
    volatile int running;
} asio;

static void *run(void *arg)
{
    asio *a = arg;
    short mono[256], *buf = malloc(256 * a->channels * 2);
    int i, c;
    pcm_src src;
    struct timespec t;

    pcm_open(&src, a->rate);
    clock_gettime(CLOCK_MONOTONIC, &t);
    while (a->running) {
        next_tick(&t, 256L * 1000000000L / a->rate);
        if (!a->running)
            break;
        pcm_read(&src, mono, 256);
        for (i = 0; i < 256; i++)
            for (c = 0; c < a->channels; c++)
                buf[i * a->channels + c] = mono[i];
        a->cb(buf, 256 * a->channels);
    }
    pcm_close(&src);
    free(buf);
    return NULL;
}

int AsioCreate(void **handle, recv_cb funRecvAudioCB, const char *strDrvName, double sampleRate)
{
    const char *ch = getenv("DORVATRO_ASIO_CHANNELS");
    asio *a;

    if (!handle || !funRecvAudioCB)
        return -1;
    a = calloc(1, sizeof *a);
    a->cb = funRecvAudioCB;
    a->rate = sampleRate > 0 ? (int)sampleRate : 16000;
    a->channels = ch && atoi(ch) > 0 ? atoi(ch) : 2;
    *handle = a;
    return 0;
}

int AsioProcessStart(void *handle)
{
    asio *a = handle;
    if (!a || a->running)
        return -1;
    a->running = 1;
    if (pthread_create(&a->th, NULL, run, a) != 0) {
        a->running = 0;
        return -1;
    }
    return 0;
}

static int end(asio *a)
{
    if (!a)
        return -1;
    if (a->running) {
        a->running = 0;
        join_thread(a->th);
    }
    return 0;
}

int AsioProcessEnd(void *handle)
{
    return end(handle);
}

int AsioRelease(void *handle)
{
    int ret = end(handle);
    free(handle);
    return ret;
}
