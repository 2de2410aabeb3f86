/* Stand-in for bass.dll (the BASS audio library), with the calls stubs/ManagedBass/Bass.cs makes
 * for 002's VTTS: push streams of 16-bit PCM, played on the stand-in device (espeakpcm.h: paced
 * at real time, one WAV per stream in $STUB_AUDIO_DIR). Errors return 0 (or -1 for data calls). */
#include "../espeakpcm/espeakpcm.h"

#define STREAMS 16

typedef struct {
    int used, playing, quitting, rate, channels;
    unsigned char *data;
    size_t size, capacity;
    pthread_t thread;
    espeakpcm_wav wav;
} stream;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static stream streams[STREAMS];
static int initialized;

static stream *find(unsigned int handle)
{
    return handle >= 1 && handle <= STREAMS && streams[handle - 1].used ? &streams[handle - 1] : NULL;
}

/* Plays the pushed data in 10 ms slices while the stream is playing. */
static void *play(void *argument)
{
    stream *s = argument;
    size_t slice = s->rate / 100 * 2 * s->channels;
    pthread_mutex_lock(&lock);
    while (!s->quitting) {
        size_t size = s->playing ? (s->size < slice ? s->size : slice) : 0;
        if (size > 0) {
            espeakpcm_wav_write(&s->wav, (const short *)s->data, (int)(size / 2));
            memmove(s->data, s->data + size, s->size - size);
            s->size -= size;
        }
        pthread_mutex_unlock(&lock);
        usleep(size > 0 ? (useconds_t)(size * 1000000LL / (2 * s->channels * s->rate)) : 10000);
        pthread_mutex_lock(&lock);
    }
    pthread_mutex_unlock(&lock);
    return NULL;
}

int BASS_Init(int device, unsigned int frequency, unsigned int flags, void *window, void *classId)
{
    (void)device; (void)frequency; (void)flags; (void)window; (void)classId;
    if (initialized) return 0;
    initialized = 1;
    return 1;
}

/* Only push streams (procedure -1) of 16-bit samples are supported. */
unsigned int BASS_StreamCreate(unsigned int frequency, unsigned int channels, unsigned int flags, void *procedure, void *user)
{
    (void)user;
    if (!initialized || procedure != (void *)-1 || (flags & 1) || (flags & 256) || channels < 1 || channels > 2 || frequency < 100) return 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < STREAMS; i++) {
        stream *s = &streams[i];
        if (s->used) continue;
        memset(s, 0, sizeof *s);
        s->used = 1;
        s->rate = (int)frequency;
        s->channels = (int)channels;
        espeakpcm_device_open(&s->wav, "bass", s->rate);
        if (pthread_create(&s->thread, NULL, play, s) != 0) { s->used = 0; break; }
        pthread_mutex_unlock(&lock);
        return i + 1;
    }
    pthread_mutex_unlock(&lock);
    return 0;
}

unsigned int BASS_StreamPutData(unsigned int handle, const void *buffer, unsigned int length)
{
    pthread_mutex_lock(&lock);
    stream *s = find(handle);
    if (s == NULL || (buffer == NULL && length > 0)) { pthread_mutex_unlock(&lock); return (unsigned int)-1; }
    if (s->size + length > s->capacity) {
        size_t capacity = (s->size + length) * 2;
        unsigned char *grown = realloc(s->data, capacity);
        if (grown == NULL) { pthread_mutex_unlock(&lock); return (unsigned int)-1; }
        s->data = grown;
        s->capacity = capacity;
    }
    memcpy(s->data + s->size, buffer, length);
    s->size += length;
    unsigned int queued = (unsigned int)s->size;
    pthread_mutex_unlock(&lock);
    return queued;
}

int BASS_ChannelPlay(unsigned int handle, int restart)
{
    (void)restart;
    pthread_mutex_lock(&lock);
    stream *s = find(handle);
    if (s != NULL) s->playing = 1;
    pthread_mutex_unlock(&lock);
    return s != NULL;
}

/* 0 stopped, 1 playing, 2 stalled (playing with no data left). */
unsigned int BASS_ChannelIsActive(unsigned int handle)
{
    pthread_mutex_lock(&lock);
    stream *s = find(handle);
    unsigned int state = s == NULL || !s->playing ? 0 : s->size > 0 ? 1 : 2;
    pthread_mutex_unlock(&lock);
    return state;
}

int BASS_StreamFree(unsigned int handle)
{
    pthread_mutex_lock(&lock);
    stream *s = find(handle);
    if (s == NULL) { pthread_mutex_unlock(&lock); return 0; }
    s->quitting = 1;
    pthread_mutex_unlock(&lock);
    pthread_join(s->thread, NULL);
    espeakpcm_wav_close(&s->wav, s->rate);
    free(s->data);
    s->used = 0;
    return 1;
}

int BASS_Free(void)
{
    if (!initialized) return 0;
    for (unsigned int handle = 1; handle <= STREAMS; handle++) BASS_StreamFree(handle);
    initialized = 0;
    return 1;
}
