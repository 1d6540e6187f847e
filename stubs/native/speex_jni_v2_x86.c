/* Stand-in for the vendor's speex_jni_v2_x86.dll (".\lib\speex_jni_v2_x86.dll"), built as
 * lib/libspeex_jni_v2_x86.so over Debian's libspeex. Like the vendor build (see SpeexCore.cs) it only
 * has speex-wb: the speexMode argument is accepted and ignored. Frames are 320 samples (640 bytes);
 * each encoded frame is written as one length byte followed by the frame's bytes, so a frame of
 * quality q takes SpeexCore.FRAME_LEN[q] bytes. encode/decode return the bytes written (frames that
 * do not fit in maxout are left out), -1 on a bad handle. Handles are small ints (1..16). */
#include <pthread.h>
#include <speex/speex.h>
#include <stdlib.h>
#include <string.h>

#define MAX_INS 16

typedef struct {
    void *st;
    int enc, frame;
    SpeexBits bits;
} spx;

static spx *g_ins[MAX_INS];
static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;

static int add(int enc)
{
    int i;
    spx *s = calloc(1, sizeof *s);

    s->enc = enc;
    s->st = enc ? speex_encoder_init(&speex_wb_mode) : speex_decoder_init(&speex_wb_mode);
    if (enc)
        speex_encoder_ctl(s->st, SPEEX_GET_FRAME_SIZE, &s->frame);
    else
        speex_decoder_ctl(s->st, SPEEX_GET_FRAME_SIZE, &s->frame);
    speex_bits_init(&s->bits);
    pthread_mutex_lock(&g_lock);
    for (i = 0; i < MAX_INS; i++) {
        if (!g_ins[i]) {
            g_ins[i] = s;
            pthread_mutex_unlock(&g_lock);
            return i + 1;
        }
    }
    pthread_mutex_unlock(&g_lock);
    speex_bits_destroy(&s->bits);
    enc ? speex_encoder_destroy(s->st) : speex_decoder_destroy(s->st);
    free(s);
    return 0;
}

static spx *get(int h, int enc)
{
    spx *s = h >= 1 && h <= MAX_INS ? g_ins[h - 1] : NULL;
    return s && s->enc == enc ? s : NULL;
}

static int fini(int h, int enc)
{
    spx *s = get(h, enc);
    if (!s)
        return -1;
    pthread_mutex_lock(&g_lock);
    g_ins[h - 1] = NULL;
    pthread_mutex_unlock(&g_lock);
    speex_bits_destroy(&s->bits);
    enc ? speex_encoder_destroy(s->st) : speex_decoder_destroy(s->st);
    free(s);
    return 0;
}

int encodeInit(int speexMode)
{
    return add(1);
}

int encodeFini(int handle)
{
    return fini(handle, 1);
}

int encode(int handle, const unsigned char *data, int len, int maxout, short quality, unsigned char *pOut)
{
    spx *s = get(handle, 1);
    int q = quality, off, o = 0, nb;
    short pcm[640];

    if (!s || !data || !pOut)
        return -1;
    speex_encoder_ctl(s->st, SPEEX_SET_QUALITY, &q);
    for (off = 0; off + s->frame * 2 <= len; off += s->frame * 2) {
        memcpy(pcm, data + off, s->frame * 2);
        speex_bits_reset(&s->bits);
        speex_encode_int(s->st, pcm, &s->bits);
        nb = speex_bits_nbytes(&s->bits);
        if (o + 1 + nb > maxout || nb > 255)
            break;
        pOut[o] = (unsigned char)nb;
        speex_bits_write(&s->bits, (char *)pOut + o + 1, nb);
        o += 1 + nb;
    }
    return o;
}

int decodeInit(int speexMode)
{
    return add(0);
}

int decodeFini(int handle)
{
    return fini(handle, 0);
}

int decode(int handle, const unsigned char *data, int len, unsigned char *pOut, int maxout)
{
    spx *s = get(handle, 0);
    int off = 0, o = 0, nb;
    short pcm[640];

    if (!s || !data || !pOut)
        return -1;
    while (off < len && o + s->frame * 2 <= maxout) {
        nb = data[off];
        if (off + 1 + nb > len)
            break;
        speex_bits_read_from(&s->bits, (char *)data + off + 1, nb);
        speex_decode_int(s->st, &s->bits, pcm);
        memcpy(pOut + o, pcm, s->frame * 2);
        o += s->frame * 2;
        off += 1 + nb;
    }
    return o;
}
