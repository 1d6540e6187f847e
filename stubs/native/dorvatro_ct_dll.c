/* Stand-in for the vendor's dorvatro_ct_dll.dll (".\lib\dorvatro_ct_dll.dll", the per-mic wake/speech
 * engine), built as lib/libdorvatro_ct_dll.so. A pass-through: each mic (0..63) has a FIFO of the
 * chunks written to it; audioDataRead pops one chunk (outLen = its size, ct_status 2 = CT_OUT_CONTINUE,
 * timeStart = its offset in ms at 16 kHz 16-bit mono) or, when the FIFO is empty, gives outLen 0 and
 * ct_status 0 (CT_OUT_NONE). outLenPre is always 0. One instance may be shared by many threads: every
 * call holds the instance's mutex. C# long = int64 handles. */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define MAX_MIC 64

typedef struct chunk {
    struct chunk *next;
    int len;
    unsigned char data[];
} chunk;

typedef struct {
    chunk *head, *tail;
    long long readBytes;
} mic_q;

typedef struct {
    pthread_mutex_t lock;
    mic_q mic[MAX_MIC];
} ct_ins;

static void clear_mic(mic_q *q)
{
    while (q->head) {
        chunk *c = q->head;
        q->head = c->next;
        free(c);
    }
    q->tail = NULL;
    q->readBytes = 0;
}

long long createIns(const char *path)
{
    ct_ins *c = calloc(1, sizeof *c);
    pthread_mutex_init(&c->lock, NULL);
    return (long long)(intptr_t)c;
}

static long long clear_one(long long ins, int nMicNum)
{
    ct_ins *c = (ct_ins *)(intptr_t)ins;
    if (!c || nMicNum < 0 || nMicNum >= MAX_MIC)
        return -1;
    pthread_mutex_lock(&c->lock);
    clear_mic(&c->mic[nMicNum]);
    pthread_mutex_unlock(&c->lock);
    return 0;
}

long long start(long long ins, int nMicNum)
{
    return clear_one(ins, nMicNum);
}

long long stop(long long ins, int nMicNum)
{
    return clear_one(ins, nMicNum);
}

long long reset(long long ins)
{
    ct_ins *c = (ct_ins *)(intptr_t)ins;
    int i;
    if (!c)
        return -1;
    pthread_mutex_lock(&c->lock);
    for (i = 0; i < MAX_MIC; i++)
        clear_mic(&c->mic[i]);
    pthread_mutex_unlock(&c->lock);
    return 0;
}

void destroyIns(long long ins)
{
    ct_ins *c = (ct_ins *)(intptr_t)ins;
    int i;
    if (!c)
        return;
    for (i = 0; i < MAX_MIC; i++)
        clear_mic(&c->mic[i]);
    pthread_mutex_destroy(&c->lock);
    free(c);
}

long long audioDataWrite(long long ins, int nMicId, const unsigned char *pIn, int leng, long long nAlreadyWriteBytes)
{
    ct_ins *c = (ct_ins *)(intptr_t)ins;
    chunk *k;
    if (!c || nMicId < 0 || nMicId >= MAX_MIC || !pIn || leng <= 0)
        return -1;
    k = malloc(sizeof *k + leng);
    k->next = NULL;
    k->len = leng;
    memcpy(k->data, pIn, leng);
    pthread_mutex_lock(&c->lock);
    if (c->mic[nMicId].tail)
        c->mic[nMicId].tail->next = k;
    else
        c->mic[nMicId].head = k;
    c->mic[nMicId].tail = k;
    pthread_mutex_unlock(&c->lock);
    return 0;
}

long long audioDataRead(long long ins, int *nMicId, unsigned char *pOut, int *outLen,
                        unsigned char *pOutPre, int *outLenPre, int *ct_status, int *timeStart)
{
    ct_ins *c = (ct_ins *)(intptr_t)ins;
    mic_q *q;
    chunk *k = NULL;

    *outLen = 0;
    *outLenPre = 0;
    *ct_status = 0;
    if (!c || *nMicId < 0 || *nMicId >= MAX_MIC)
        return -1;
    q = &c->mic[*nMicId];
    pthread_mutex_lock(&c->lock);
    if (q->head) {
        k = q->head;
        q->head = k->next;
        if (!q->head)
            q->tail = NULL;
        memcpy(pOut, k->data, k->len);
        *outLen = k->len;
        *ct_status = 2;
        *timeStart = (int)(q->readBytes / 32);
        q->readBytes += k->len;
    }
    pthread_mutex_unlock(&c->lock);
    free(k);
    return 0;
}
