/* Stand-in for the vendor's multiplexModeDll.dll (DllImport string
 * "C:\dorvatro_record_websocket\lib\multiplexModeDll.dll"), built as lib/libmultiplexModeDll.so.
 * After start (or startTest; the config path is ignored) the registered callback gets one 1280-byte
 * frame of 16 kHz 16-bit mono PCM (pcmsrc.h source) every 40 ms, on a thread of its own, until stop. */
#include "pcmsrc.h"

typedef void (*audio_cb)(unsigned char *buffer, int len);

static audio_cb g_cb;
static pthread_t g_th;
static volatile int g_run;

static void *run(void *arg)
{
    short block[640];
    pcm_src src;
    struct timespec t;

    pcm_open(&src, 16000);
    clock_gettime(CLOCK_MONOTONIC, &t);
    while (g_run) {
        next_tick(&t, 40000000L);
        if (!g_run)
            break;
        pcm_read(&src, block, 640);
        if (g_cb)
            g_cb((unsigned char *)block, sizeof block);
    }
    pcm_close(&src);
    return NULL;
}

void registerSingleAudioCallback(audio_cb callback)
{
    g_cb = callback;
}

static int start_run(void)
{
    if (g_run)
        return -1;
    g_run = 1;
    if (pthread_create(&g_th, NULL, run, NULL) != 0) {
        g_run = 0;
        return -1;
    }
    return 0;
}

int start(const unsigned char *path)
{
    return start_run();
}

int startTest(const unsigned char *path)
{
    return start_run();
}

int stop(void)
{
    if (g_run) {
        g_run = 0;
        join_thread(g_th);
    }
    return 0;
}

unsigned char isRecording(void)
{
    return g_run ? 1 : 0;
}
