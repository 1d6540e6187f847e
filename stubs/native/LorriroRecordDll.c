/* Stand-in for the vendor's LorriroRecordDll.dll (".\lib\LorriroRecordDll.dll": stereo capture V2,
 * multi-channel capture, 48k->16k resampler), built as lib/libLorriroRecordDll.so.
 * V2: every 40 ms one stereo interleaved 16-bit frame (rate/25 frames: 2560 bytes at 16 kHz) through
 * the callback, on a thread of its own; the source (pcmsrc.h) goes to both channels.
 * Multi: every 40 ms one 1280-byte mono 16 kHz block per channel (0..channelNum-1), same samples in each.
 * resample: integer decimation (in > 16000 Hz -> 16000 Hz, else -> 8000 Hz) behind a 33-tap
 * windowed-sinc low-pass; the filter state carries over between calls. */
#include "pcmsrc.h"

typedef void (*rec_cb)(int evt, int id, void *data, int n);
typedef void (*multi_cb)(int evt, void *data, int n, int index);

#define MAX_INS 16
#define TAPS 33

typedef struct {
    int used, id, rate;
    rec_cb cb;
    pthread_t th;
    volatile int running;
} rec_ins;

typedef struct {
    int factor, phase, pos;
    double h[TAPS];
    short hist[TAPS];
} rs_ins;

static rec_ins g_rec[MAX_INS];
static rs_ins *g_rs[MAX_INS];
static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;

static multi_cb g_mcb;
static int g_mnum;
static pthread_t g_mth;
static volatile int g_mrun;

static void *rec_thread(void *arg)
{
    rec_ins *r = arg;
    int i, frames = r->rate / 25;
    short *mono = malloc(frames * 2), *st = malloc(frames * 4);
    pcm_src src;
    struct timespec t;

    pcm_open(&src, r->rate);
    clock_gettime(CLOCK_MONOTONIC, &t);
    while (r->running) {
        next_tick(&t, 40000000L);
        if (!r->running)
            break;
        if (!pcm_read(&src, mono, frames))
            continue;
        for (i = 0; i < frames; i++)
            st[2 * i] = st[2 * i + 1] = mono[i];
        r->cb(0, r->id, st, frames * 4);
    }
    pcm_close(&src);
    free(mono);
    free(st);
    return NULL;
}

static rec_ins *rec_get(int h)
{
    return h >= 1 && h <= MAX_INS && g_rec[h - 1].used ? &g_rec[h - 1] : NULL;
}

int initRecordV2(int id, rec_cb cb, int sampleRate)
{
    int i;
    pthread_mutex_lock(&g_lock);
    for (i = 0; i < MAX_INS; i++) {
        if (!g_rec[i].used) {
            g_rec[i].used = 1;
            g_rec[i].id = id;
            g_rec[i].cb = cb;
            g_rec[i].rate = sampleRate > 0 ? sampleRate : 16000;
            pthread_mutex_unlock(&g_lock);
            return i + 1;
        }
    }
    pthread_mutex_unlock(&g_lock);
    return 0;
}

int startRecordV2(int h)
{
    rec_ins *r = rec_get(h);
    if (!r || !r->cb || r->running)
        return -1;
    r->running = 1;
    if (pthread_create(&r->th, NULL, rec_thread, r) != 0) {
        r->running = 0;
        return -1;
    }
    return 0;
}

int stopRecordV2(int h)
{
    rec_ins *r = rec_get(h);
    if (!r)
        return -1;
    if (r->running) {
        r->running = 0;
        join_thread(r->th);
    }
    return 0;
}

void uninitRecordV2(int h)
{
    if (stopRecordV2(h) == 0)
        g_rec[h - 1].used = 0;
}

static void *multi_thread(void *arg)
{
    short block[640];
    int ch;
    pcm_src src;
    struct timespec t;

    pcm_open(&src, 16000);
    clock_gettime(CLOCK_MONOTONIC, &t);
    while (g_mrun) {
        next_tick(&t, 40000000L);
        if (!g_mrun)
            break;
        if (!pcm_read(&src, block, 640))
            continue;
        for (ch = 0; ch < g_mnum && g_mrun; ch++)
            g_mcb(0, block, sizeof block, ch);
    }
    pcm_close(&src);
    return NULL;
}

int startMultiRecordV2(multi_cb cb, int channelNum, const char *devName)
{
    if (!cb || channelNum < 1 || g_mrun)
        return -1;
    g_mcb = cb;
    g_mnum = channelNum;
    g_mrun = 1;
    if (pthread_create(&g_mth, NULL, multi_thread, NULL) != 0) {
        g_mrun = 0;
        return -1;
    }
    return 0;
}

int stopMultiRecord(void)
{
    if (g_mrun) {
        g_mrun = 0;
        join_thread(g_mth);
    }
    return 0;
}

/* The filtered device list as UTF-8 text, one name per line. */
void getDeviceList(char *pOut, int nOutMax)
{
    if (pOut && nOutMax > 0)
        snprintf(pOut, nOutMax, "%s\n", "Multi Capture (Stand-in Audio)");
}

int resampleInit(int inputSample)
{
    int i, k, m = (TAPS - 1) / 2;
    double fc, sum = 0;
    rs_ins *r = calloc(1, sizeof *r);

    r->factor = inputSample / (inputSample > 16000 ? 16000 : 8000);
    if (r->factor < 1)
        r->factor = 1;
    fc = 0.45 / r->factor; /* cut-off in cycles per input sample, below the new Nyquist */
    for (k = 0; k < TAPS; k++) {
        double x = k - m;
        r->h[k] = (k == m ? 2 * fc : sin(2 * M_PI * fc * x) / (M_PI * x))
                  * (0.54 - 0.46 * cos(2 * M_PI * k / (TAPS - 1)));
        sum += r->h[k];
    }
    for (k = 0; k < TAPS; k++)
        r->h[k] /= sum;

    pthread_mutex_lock(&g_lock);
    for (i = 0; i < MAX_INS; i++) {
        if (!g_rs[i]) {
            g_rs[i] = r;
            pthread_mutex_unlock(&g_lock);
            return i + 1;
        }
    }
    pthread_mutex_unlock(&g_lock);
    free(r);
    return 0;
}

void resampleDinit(int ins)
{
    if (ins < 1 || ins > MAX_INS)
        return;
    pthread_mutex_lock(&g_lock);
    free(g_rs[ins - 1]);
    g_rs[ins - 1] = NULL;
    pthread_mutex_unlock(&g_lock);
}

/* nValue input bytes (16-bit mono) -> returns the output bytes written (at most nOutMax). */
int resample(int ins, const unsigned char *pData, int nValue, unsigned char *pOut, int nOutMax)
{
    rs_ins *r = ins >= 1 && ins <= MAX_INS ? g_rs[ins - 1] : NULL;
    int i, k, o = 0;
    short x, y;

    if (!r || !pData || !pOut)
        return -1;
    for (i = 0; i + 1 < nValue; i += 2) {
        memcpy(&x, pData + i, 2);
        r->hist[r->pos] = x;
        r->pos = (r->pos + 1) % TAPS;
        if (++r->phase < r->factor)
            continue;
        r->phase = 0;
        if (o + 2 > nOutMax)
            continue;
        double acc = 0;
        for (k = 0; k < TAPS; k++)
            acc += r->h[k] * r->hist[(r->pos + k) % TAPS];
        y = (short)(acc > 32767 ? 32767 : acc < -32768 ? -32768 : lrint(acc));
        memcpy(pOut + o, &y, 2);
        o += 2;
    }
    return o;
}
