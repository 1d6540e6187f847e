/* Shared by the audio-source stand-ins in stubs/native: 16-bit mono PCM (little endian) read in a loop
 * from the file named by the environment variable DORVATRO_PCM_FILE (read when a capture starts;
 * a WAV file's 44-byte header is skipped), else a 440 Hz tone; with DORVATRO_PCM_ONCE=1 the file is played
 * once and the source then delivers nothing (a device that stops sending); and the timing/thread helpers. */
#include <math.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef struct {
    short *data;
    long len, pos;
    double phase;
    int rate, once, ended;
} pcm_src;

static void pcm_open(pcm_src *s, int rate)
{
    const char *path = getenv("DORVATRO_PCM_FILE");
    FILE *f = path && *path ? fopen(path, "rb") : NULL;
    long size;

    memset(s, 0, sizeof *s);
    s->rate = rate > 0 ? rate : 16000;
    s->once = getenv("DORVATRO_PCM_ONCE") != NULL;
    if (!f)
        return;
    fseek(f, 0, SEEK_END);
    size = ftell(f);
    fseek(f, 0, SEEK_SET);
    s->data = malloc(size > 0 ? size : 2);
    s->len = (long)fread(s->data, 2, size / 2, f);
    fclose(f);
    if (s->len >= 22 && memcmp(s->data, "RIFF", 4) == 0) {
        s->len -= 22;
        memmove(s->data, s->data + 22, s->len * 2);
    }
}

/* n mono samples: the file's next samples (looping), or the tone when there is no file.
 * Returns 0 once a file played once has ended. */
static int pcm_read(pcm_src *s, short *out, int n)
{
    int i;
    if (s->ended)
        return 0;
    for (i = 0; i < n; i++) {
        if (s->len > 0) {
            out[i] = s->data[s->pos];
            s->pos = (s->pos + 1) % s->len;
            s->ended |= s->once && s->pos == 0;
        } else {
            out[i] = (short)(8000 * sin(s->phase));
            s->phase = fmod(s->phase + 2 * M_PI * 440 / s->rate, 2 * M_PI);
        }
    }
    return n;
}

static void pcm_close(pcm_src *s)
{
    free(s->data);
    s->data = NULL;
}

/* Sleeps until the absolute time t + ns (CLOCK_MONOTONIC), so the period does not drift. */
static void next_tick(struct timespec *t, long ns)
{
    t->tv_nsec += ns;
    while (t->tv_nsec >= 1000000000L) {
        t->tv_nsec -= 1000000000L;
        t->tv_sec++;
    }
    clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, t, NULL);
}

/* A stop called from inside the data callback cannot join its own thread: it lets it end alone. */
static void join_thread(pthread_t t)
{
    if (pthread_equal(t, pthread_self()))
        pthread_detach(t);
    else
        pthread_join(t, NULL);
}
