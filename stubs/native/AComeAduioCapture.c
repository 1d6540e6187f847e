/* Stand-in for the vendor's AComeAduioCapture.dll (".\lib\AComeAduioCapture.dll", capture SDK of
 * InnerRecord), built as lib/libAComeAduioCapture.so. AComeOpenDevice opens the default device;
 * after AComeStartCapture the callback gets 10 ms chunks of 16-bit integer PCM in the requested format
 * (sample rate, channels; the pcmsrc.h source in every channel) on a thread of its own, until
 * AComeStopCapture (none once a source played once has ended). Only 16-bit integer formats are
 * accepted (else -1); with DORVATRO_ACOME_START_FAIL set every start fails (-1), as a device that
 * won't open. AGetDefaultDeviceId writes the default device's id: the environment variable
 * DORVATRO_ACOME_DEVICE_ID, read at each call, else a fixed id, so a run can change it to simulate a
 * new default device. */
#include "pcmsrc.h"

typedef struct {
    int eSampleType;
    unsigned short nChannels;
    unsigned short wBits;
    unsigned int sampleRate;
    unsigned int dwChannelMask;
    unsigned short wValidBitsPerSample;
} AComePcmFormat;

typedef void (*acome_cb)(void *user, int msg, void *data, int len);

typedef struct dev {
    struct dev *next;
    acome_cb cb;
    void *user;
    int rate, channels;
    pthread_t th;
    volatile int running;
} dev;

static dev *g_devs;
static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;

static void *run(void *arg)
{
    dev *d = arg;
    int i, c, frames = d->rate / 100;
    short *mono = malloc(frames * 2), *buf = malloc(frames * d->channels * 2);
    pcm_src src;
    struct timespec t;

    pcm_open(&src, d->rate);
    clock_gettime(CLOCK_MONOTONIC, &t);
    while (d->running) {
        next_tick(&t, 10000000L);
        if (!d->running)
            break;
        if (!pcm_read(&src, mono, frames))
            continue;
        for (i = 0; i < frames; i++)
            for (c = 0; c < d->channels; c++)
                buf[i * d->channels + c] = mono[i];
        d->cb(d->user, 0, buf, frames * d->channels * 2);
    }
    pcm_close(&src);
    free(mono);
    free(buf);
    return NULL;
}

static int stop_dev(dev *d)
{
    if (!d)
        return -1;
    if (d->running) {
        d->running = 0;
        join_thread(d->th);
    }
    return 0;
}

int AComeInitialize(const char *config)
{
    return 0;
}

int AComeOpenDevice(void **inst, const char *deviceId)
{
    dev *d;
    if (!inst)
        return -1;
    d = calloc(1, sizeof *d);
    pthread_mutex_lock(&g_lock);
    d->next = g_devs;
    g_devs = d;
    pthread_mutex_unlock(&g_lock);
    *inst = d;
    return 0;
}

int AComeStartCapture(void *inst, const AComePcmFormat *fmt, acome_cb cb, void *user)
{
    dev *d = inst;
    if (!d || !fmt || !cb || d->running || fmt->eSampleType != 0 || fmt->wBits != 16
        || getenv("DORVATRO_ACOME_START_FAIL"))
        return -1;
    d->cb = cb;
    d->user = user;
    d->rate = fmt->sampleRate >= 100 ? (int)fmt->sampleRate : 16000;
    d->channels = fmt->nChannels > 0 ? fmt->nChannels : 1;
    d->running = 1;
    if (pthread_create(&d->th, NULL, run, d) != 0) {
        d->running = 0;
        return -1;
    }
    return 0;
}

int AComeStopCapture(void *inst)
{
    return stop_dev(inst);
}

/* Stops every device still capturing and frees every opened device. */
int AComeUninitialize(void)
{
    dev *d;
    pthread_mutex_lock(&g_lock);
    d = g_devs;
    g_devs = NULL;
    pthread_mutex_unlock(&g_lock);
    while (d) {
        dev *next = d->next;
        stop_dev(d);
        free(d);
        d = next;
    }
    return 0;
}

int AGetDefaultDeviceId(char *deviceId)
{
    const char *id = getenv("DORVATRO_ACOME_DEVICE_ID");
    if (!deviceId)
        return -1;
    snprintf(deviceId, 256, "%s", id && *id ? id : "{0.0.1.00000000}.{acome-stand-in-microphone}");
    return 0;
}
