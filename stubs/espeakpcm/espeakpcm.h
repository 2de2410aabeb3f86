/* Shared part of the speech engine stand-ins (ViaVoiceTTS, AISound, ve) and of the audio
 * device stand-ins (waveout, bass): text goes to Debian's libespeak-ng for real synthesis, and
 * "played" audio is paced at real time, written as a WAV file into $STUB_AUDIO_DIR when it is set,
 * and played through paplay or aplay where a sound device exists (else dropped).
 * Header only: each stand-in includes it and links -lespeak-ng -lpthread. */
#include "../hostlog/hostlog.h"
#include <espeak-ng/speak_lib.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef struct { const char *voice; int wordsPerMinute, pitch, range, volume; } espeakpcm_settings;
/* Receives each synthesized piece; a nonzero return stops the text. */
typedef int (*espeakpcm_sink)(void *context, const short *samples, int count);
typedef struct { short *samples; int count, capacity; } espeakpcm_buffer;

static pthread_mutex_t espeakpcm_lock = PTHREAD_MUTEX_INITIALIZER;
static int espeakpcm_rate;

static inline int espeakpcm_collect(short *wav, int count, espeak_EVENT *events)
{
    espeakpcm_buffer *buffer = events->user_data;
    if (wav == NULL || count <= 0) return 0;
    if (buffer->count + count > buffer->capacity) {
        int capacity = (buffer->count + count) * 2;
        short *grown = realloc(buffer->samples, capacity * sizeof(short));
        if (grown == NULL) return 1;
        buffer->samples = grown;
        buffer->capacity = capacity;
    }
    memcpy(buffer->samples + buffer->count, wav, count * sizeof(short));
    buffer->count += count;
    return 0;
}

/* The sample rate of everything synthesized (22050 Hz), or 0 when espeak-ng cannot start. */
static inline int espeakpcm_sample_rate(void)
{
    pthread_mutex_lock(&espeakpcm_lock);
    if (espeakpcm_rate <= 0) espeakpcm_rate = espeak_Initialize(AUDIO_OUTPUT_SYNCHRONOUS, 0, NULL, espeakINITIALIZE_DONT_EXIT);
    pthread_mutex_unlock(&espeakpcm_lock);
    return espeakpcm_rate > 0 ? espeakpcm_rate : 0;
}

/* Length of the next piece: up to a sentence end (or 600 bytes at a character boundary), so that
 * long texts are spoken piece by piece instead of being synthesized whole first. */
static inline int espeakpcm_piece(const char *text)
{
    int i = 0;
    while (text[i] && i < 600) {
        unsigned char c = (unsigned char)text[i];
        if (c == '.' || c == '!' || c == '?' || c == '\n' || c == ';') return i + 1;
        /* 。！？； in UTF-8 */
        if (!strncmp(text + i, "\xE3\x80\x82", 3) || !strncmp(text + i, "\xEF\xBC\x81", 3) ||
            !strncmp(text + i, "\xEF\xBC\x9F", 3) || !strncmp(text + i, "\xEF\xBC\x9B", 3)) return i + 3;
        i++;
    }
    while (text[i] && ((unsigned char)text[i] & 0xC0) == 0x80) i++;
    return i;
}

/* Synthesizes UTF-8 text with the settings and hands it to the sink piece by piece.
 * Returns 0 when all was spoken, 1 when the sink stopped it, -1 when espeak-ng failed. */
static inline int espeakpcm_speak(const char *text, const espeakpcm_settings *settings, espeakpcm_sink sink, void *context)
{
    if (espeakpcm_sample_rate() == 0) return -1;
    int length = (int)strlen(text), offset = 0, result = 0;
    char *piece = malloc(length + 1);
    espeakpcm_buffer buffer = { NULL, 0, 0 };
    if (piece == NULL) return -1;
    while (offset < length && result == 0) {
        int size = espeakpcm_piece(text + offset);
        memcpy(piece, text + offset, size);
        piece[size] = 0;
        offset += size;
        buffer.count = 0;
        pthread_mutex_lock(&espeakpcm_lock);
        espeak_SetSynthCallback(espeakpcm_collect);
        espeak_SetVoiceByName(settings->voice);
        espeak_SetParameter(espeakRATE, settings->wordsPerMinute, 0);
        espeak_SetParameter(espeakPITCH, settings->pitch, 0);
        espeak_SetParameter(espeakRANGE, settings->range, 0);
        espeak_SetParameter(espeakVOLUME, settings->volume, 0);
        int failed = espeak_Synth(piece, size + 1, 0, POS_CHARACTER, 0, espeakCHARS_UTF8, NULL, &buffer) != EE_OK;
        pthread_mutex_unlock(&espeakpcm_lock);
        if (failed) result = -1;
        else if (buffer.count > 0 && sink(context, buffer.samples, buffer.count)) result = 1;
    }
    free(buffer.samples);
    free(piece);
    return result;
}

/* A 16-bit mono PCM WAV file written as it goes; the sizes are set when it is closed. */
typedef struct { FILE *file; long samples; FILE *player; } espeakpcm_wav;

static inline void espeakpcm_wav_header(FILE *file, int rate, long samples)
{
    unsigned int data = (unsigned int)(samples * 2), riff = data + 36, fmt = 16, byteRate = rate * 2;
    unsigned short format = 1, channels = 1, align = 2, bits = 16;
    fseek(file, 0, SEEK_SET);
    fwrite("RIFF", 1, 4, file); fwrite(&riff, 4, 1, file); fwrite("WAVEfmt ", 1, 8, file);
    fwrite(&fmt, 4, 1, file); fwrite(&format, 2, 1, file); fwrite(&channels, 2, 1, file);
    fwrite(&rate, 4, 1, file); fwrite(&byteRate, 4, 1, file); fwrite(&align, 2, 1, file);
    fwrite(&bits, 2, 1, file); fwrite("data", 1, 4, file); fwrite(&data, 4, 1, file);
}

static inline int espeakpcm_wav_open(espeakpcm_wav *wav, const char *path, int rate)
{
    wav->samples = 0;
    wav->player = NULL;
    wav->file = fopen(path, "wb");
    if (wav->file == NULL) return 0;
    espeakpcm_wav_header(wav->file, rate, 0);
    return 1;
}

static inline void espeakpcm_wav_write(espeakpcm_wav *wav, const short *samples, int count)
{
    if (wav->player != NULL) fwrite(samples, sizeof(short), count, wav->player);
    if (wav->file == NULL) return;
    fwrite(samples, sizeof(short), count, wav->file);
    wav->samples += count;
}

static inline void espeakpcm_wav_close(espeakpcm_wav *wav, int rate)
{
    if (wav->player != NULL) pclose(wav->player);
    wav->player = NULL;
    if (wav->file == NULL) return;
    espeakpcm_wav_header(wav->file, rate, wav->samples);
    fclose(wav->file);
    wav->file = NULL;
}

/* The sound device for one stream of audio: paplay or aplay where a device exists, and the file
 * $STUB_AUDIO_DIR/<name>-<pid>-<n>.wav. */
static inline void espeakpcm_device_open(espeakpcm_wav *wav, const char *name, int rate)
{
    static int sequence;
    const char *directory = getenv("STUB_AUDIO_DIR"), *runtime = getenv("XDG_RUNTIME_DIR");
    char path[4096];
    wav->file = NULL;
    wav->samples = 0;
    snprintf(path, sizeof path, "%s/pulse/native", runtime != NULL ? runtime : "");
    int pulse = getenv("PULSE_SERVER") != NULL || (runtime != NULL && access(path, F_OK) == 0);
    if (pulse || access("/dev/snd", F_OK) == 0) {
        snprintf(path, sizeof path, pulse ? "paplay --raw --format=s16le --channels=1 --rate=%d 2>/dev/null" : "aplay -q -t raw -f S16_LE -c 1 -r %d 2>/dev/null", rate);
        wav->player = popen(path, "w");
    }
    else wav->player = NULL;
    if (directory == NULL || !*directory) return;
    snprintf(path, sizeof path, "%s/%s-%d-%d.wav", directory, name, (int)getpid(), __sync_add_and_fetch(&sequence, 1));
    espeakpcm_wav_open(wav, path, rate);
}

/* Plays samples on the device at real time in 10 ms slices, holding while *paused; returns 1 when
 * *cancel stopped it (the unplayed rest is dropped). */
static inline int espeakpcm_device_play(espeakpcm_wav *wav, int rate, const short *samples, int count, volatile int *cancel, volatile int *paused)
{
    int slice = rate / 100;
    for (int done = 0; done < count; ) {
        if (cancel != NULL && *cancel) return 1;
        if (paused != NULL && *paused) { usleep(10000); continue; }
        int size = count - done < slice ? count - done : slice;
        espeakpcm_wav_write(wav, samples + done, size);
        done += size;
        usleep((useconds_t)(size * 1000000LL / rate));
    }
    if (wav->file != NULL) fflush(wav->file);
    if (wav->player != NULL) fflush(wav->player);
    return cancel != NULL && *cancel;
}
