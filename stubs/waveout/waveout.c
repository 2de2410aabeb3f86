/* Stand-in for winmm.dll's waveOut calls that 002's WaveOutPlayer makes (mapped for API_Speech.dll
 * only). The sound device is the stand-in device of espeakpcm.h: each written buffer is played at
 * real time into one WAV per open device in $STUB_AUDIO_DIR, then marked done and reported to the
 * callback with WOM_DONE, as waveOut does. 16-bit mono PCM only. */
#include "../espeakpcm/espeakpcm.h"
#include <stdint.h>

enum { NoError = 0, InvalidHandle = 5, InvalidParameter = 11, BadFormat = 32, StillPlaying = 33, Unprepared = 34 };
enum { HeaderDone = 1, HeaderPrepared = 2, HeaderInQueue = 0x10, WomDone = 0x3BD, CallbackFunction = 0x30000 };

typedef struct header {
    char *data;
    unsigned int bufferLength, bytesRecorded;
    uintptr_t user;
    unsigned int flags, loops;
    struct header *next;
    uintptr_t reserved;
} header;

#pragma pack(push, 2)
typedef struct { unsigned short formatTag, channels; unsigned int samplesPerSecond, averageBytesPerSecond; unsigned short blockAlign, bitsPerSample, extraSize; } format;
#pragma pack(pop)

typedef void (*callback)(void *handle, unsigned int message, void *instance, void *parameter1, void *parameter2);

typedef struct {
    pthread_mutex_t lock;
    pthread_cond_t changed;
    pthread_t thread;
    callback report;
    void *instance;
    int rate, quitting;
    header *first, *last;
    unsigned int position;
    espeakpcm_wav wav;
} device;

/* Plays the first queued buffer in 10 ms slices; a finished buffer is taken off the queue, marked
 * done and reported. */
static void *play(void *argument)
{
    device *d = argument;
    unsigned int slice = d->rate / 100 * 2;
    pthread_mutex_lock(&d->lock);
    while (!d->quitting) {
        header *h = d->first;
        if (h == NULL) { pthread_cond_wait(&d->changed, &d->lock); continue; }
        unsigned int size = h->bufferLength - d->position < slice ? h->bufferLength - d->position : slice;
        espeakpcm_wav_write(&d->wav, (const short *)(h->data + d->position), (int)(size / 2));
        d->position += size;
        int finished = d->position >= h->bufferLength;
        if (finished) {
            d->first = h->next;
            if (d->first == NULL) d->last = NULL;
            d->position = 0;
            h->flags = (h->flags & ~HeaderInQueue) | HeaderDone;
        }
        pthread_mutex_unlock(&d->lock);
        usleep((useconds_t)(size * 500000LL / d->rate));
        /* The callback runs without the device lock: the player takes its own lock in it and holds
         * that lock while writing. */
        if (finished) d->report(d, WomDone, d->instance, h, NULL);
        pthread_mutex_lock(&d->lock);
    }
    pthread_mutex_unlock(&d->lock);
    return NULL;
}

unsigned int waveOutOpen(void **handle, uintptr_t deviceId, const format *wave, callback report, void *instance, unsigned int flags)
{
    (void)deviceId;
    if (handle == NULL || wave == NULL) return InvalidParameter;
    if (wave->formatTag != 1 || wave->channels != 1 || wave->bitsPerSample != 16) return BadFormat;
    if ((flags & 0x70000) != CallbackFunction || report == NULL) return InvalidParameter;
    device *d = calloc(1, sizeof *d);
    if (d == NULL) return InvalidParameter;
    pthread_mutex_init(&d->lock, NULL);
    pthread_cond_init(&d->changed, NULL);
    d->report = report;
    d->instance = instance;
    d->rate = (int)wave->samplesPerSecond;
    espeakpcm_device_open(&d->wav, "waveout", d->rate);
    if (pthread_create(&d->thread, NULL, play, d) != 0) { free(d); return InvalidParameter; }
    *handle = d;
    return NoError;
}

unsigned int waveOutPrepareHeader(device *d, header *h, unsigned int size)
{
    if (d == NULL) return InvalidHandle;
    if (h == NULL || size < sizeof(header)) return InvalidParameter;
    h->flags |= HeaderPrepared;
    return NoError;
}

unsigned int waveOutUnprepareHeader(device *d, header *h, unsigned int size)
{
    if (d == NULL) return InvalidHandle;
    if (h == NULL || size < sizeof(header)) return InvalidParameter;
    pthread_mutex_lock(&d->lock);
    unsigned int result = (h->flags & HeaderInQueue) ? StillPlaying : NoError;
    if (result == NoError) h->flags &= ~HeaderPrepared;
    pthread_mutex_unlock(&d->lock);
    return result;
}

unsigned int waveOutWrite(device *d, header *h, unsigned int size)
{
    if (d == NULL) return InvalidHandle;
    if (h == NULL || size < sizeof(header)) return InvalidParameter;
    if (!(h->flags & HeaderPrepared)) return Unprepared;
    pthread_mutex_lock(&d->lock);
    h->flags = (h->flags & ~HeaderDone) | HeaderInQueue;
    h->next = NULL;
    if (d->last != NULL) d->last->next = h; else d->first = h;
    d->last = h;
    pthread_cond_broadcast(&d->changed);
    pthread_mutex_unlock(&d->lock);
    return NoError;
}

/* Drops every queued buffer: each is marked done and reported, as waveOutReset does. */
unsigned int waveOutReset(device *d)
{
    if (d == NULL) return InvalidHandle;
    pthread_mutex_lock(&d->lock);
    header *h = d->first;
    d->first = d->last = NULL;
    d->position = 0;
    for (header *next = h; next != NULL; next = next->next) next->flags = (next->flags & ~HeaderInQueue) | HeaderDone;
    pthread_mutex_unlock(&d->lock);
    for (; h != NULL; h = h->next) d->report(d, WomDone, d->instance, h, NULL);
    return NoError;
}

unsigned int waveOutClose(device *d)
{
    if (d == NULL) return InvalidHandle;
    pthread_mutex_lock(&d->lock);
    if (d->first != NULL) { pthread_mutex_unlock(&d->lock); return StillPlaying; }
    d->quitting = 1;
    pthread_cond_broadcast(&d->changed);
    pthread_mutex_unlock(&d->lock);
    pthread_join(d->thread, NULL);
    espeakpcm_wav_close(&d->wav, d->rate);
    free(d);
    return NoError;
}
