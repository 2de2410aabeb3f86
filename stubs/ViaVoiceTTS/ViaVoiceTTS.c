/* Stand-in for ViaVoiceTTS.dll, the ViaVoice (IBM ECI) engine wrapper that 002's VVTTSNative
 * imports. Real synthesis is handed to libespeak-ng: the ECI languages and voice presets pick an
 * espeak-ng voice; speed, pitch, volume and head size set its rate, pitch, volume and pitch range;
 * roughness and breathiness shape the samples. SpeakAsync plays on the stand-in device
 * (espeakpcm.h: paced at real time, written to $STUB_AUDIO_DIR). Results follow VVTTSResult. */
#include "../espeakpcm/espeakpcm.h"
#include <math.h>
#include <sys/stat.h>

enum { Success = 0, AlreadyInitialized = 1, NotInitialized = -1, InvalidParameter = -2, Busy = -3,
       LoadFailed = -5, SynthesisFailed = -6, BufferTooSmall = -7 };

static const struct { int code; const char *voice; } languages[] = {
    { 0x10000, "en-us" }, { 0x10001, "en-gb" }, { 0x20000, "es" }, { 0x20001, "es-419" },
    { 0x30000, "fr" }, { 0x30001, "fr" }, { 0x40000, "de" }, { 0x50000, "it" },
    { 0x60000, "cmn" }, { 0x60001, "cmn" }, { 0x70000, "pt-br" }, { 0x80000, "ja" },
    { 0x90000, "fi" }, { 0xA0000, "ko" }, { 0xB0000, "yue" }, { 0xB0001, "yue" },
    { 0xC0000, "nl" }, { 0xD0000, "nb" }, { 0xE0000, "sv" }, { 0xF0000, "da" } };

/* ECI voice presets 1..7: espeak-ng variant and the preset's pitch, head size, roughness and
 * breathiness; SetVoice resets the voice parameters to these. */
static const struct { const char *variant; int pitch, headSize, roughness, breathiness; } presets[] = {
    { "m1", 65, 50, 0, 0 }, { "f1", 81, 50, 0, 50 }, { "f5", 93, 22, 0, 0 }, { "m2", 56, 86, 0, 0 },
    { "m3", 69, 50, 0, 0 }, { "f2", 89, 56, 0, 40 }, { "f4", 68, 45, 40, 40 } };

static int initialized, language = 0x60000, voice = 1;
static int rate = 50, pitch = 65, volume = 92, headSize = 50, roughness, breathiness;
static volatile int speaking, cancelled, paused;
static pthread_t worker;
static int workerStarted;
static char lastError[512];

typedef struct {
    espeakpcm_settings settings;
    char voiceName[32];
    int roughness, breathiness, rate;
    long position;
    /* where the samples go: the device, a file, or a caller's buffer */
    espeakpcm_wav wav;
    char *buffer;
    int capacity, written;
    char *text;
} job;

static int fail(int result, const char *message)
{
    snprintf(lastError, sizeof lastError, "%s", message);
    return result;
}

static const char *language_voice(int code)
{
    for (unsigned i = 0; i < sizeof languages / sizeof languages[0]; i++)
        if (languages[i].code == code) return languages[i].voice;
    return NULL;
}

static void prepare(job *work)
{
    memset(work, 0, sizeof *work);
    snprintf(work->voiceName, sizeof work->voiceName, "%s+%s", language_voice(language), presets[voice - 1].variant);
    work->settings.voice = work->voiceName;
    work->settings.wordsPerMinute = 80 + rate * (450 - 80) / 250;
    work->settings.pitch = pitch;
    work->settings.range = headSize;
    work->settings.volume = volume;
    work->roughness = roughness;
    work->breathiness = breathiness;
    work->rate = espeakpcm_sample_rate();
}

/* Roughness: a 50 Hz amplitude flutter; breathiness: noise riding on the signal's amplitude. */
static short *shape(job *work, const short *samples, int count)
{
    short *result = malloc(count * sizeof(short));
    if (result == NULL) return NULL;
    for (int i = 0; i < count; i++, work->position++) {
        double value = samples[i];
        double flutter = 0.5 + 0.5 * sin(2 * M_PI * 50.0 * work->position / work->rate);
        value *= 1.0 - 0.5 * work->roughness / 100.0 * flutter;
        value += (rand() / (double)RAND_MAX * 2 - 1) * fabs(value) * 0.5 * work->breathiness / 100.0;
        result[i] = value > 32767 ? 32767 : value < -32768 ? -32768 : (short)value;
    }
    return result;
}

static int to_device(void *context, const short *samples, int count)
{
    job *work = context;
    short *shaped = shape(work, samples, count);
    if (shaped == NULL) return 1;
    int stop = espeakpcm_device_play(&work->wav, work->rate, shaped, count, &cancelled, &paused);
    free(shaped);
    return stop;
}

static int to_file(void *context, const short *samples, int count)
{
    job *work = context;
    short *shaped = shape(work, samples, count);
    if (shaped == NULL) return 1;
    espeakpcm_wav_write(&work->wav, shaped, count);
    free(shaped);
    return 0;
}

static int to_buffer(void *context, const short *samples, int count)
{
    job *work = context;
    short *shaped = shape(work, samples, count);
    if (shaped == NULL) return 1;
    int bytes = count * 2, room = (work->capacity - work->written) & ~1;
    memcpy(work->buffer + work->written, shaped, bytes < room ? bytes : room);
    work->written += bytes < room ? bytes : room;
    free(shaped);
    return bytes > room;
}

static void *speak_worker(void *argument)
{
    job *work = argument;
    espeakpcm_device_open(&work->wav, "ViaVoiceTTS", work->rate);
    if (espeakpcm_speak(work->text, &work->settings, to_device, work) < 0) fail(SynthesisFailed, "espeak-ng synthesis failed");
    espeakpcm_wav_close(&work->wav, work->rate);
    free(work->text);
    free(work);
    speaking = 0;
    return NULL;
}

static void join_worker(void)
{
    if (workerStarted) pthread_join(worker, NULL);
    workerStarted = 0;
}

int Initialize(const unsigned short *dllDirectory)
{
    if (initialized) return AlreadyInitialized;
    if (dllDirectory != NULL && dllDirectory[0]) {
        char *directory = hostlog_utf8(dllDirectory);
        struct stat info;
        int missing = directory == NULL || stat(directory, &info) != 0 || !S_ISDIR(info.st_mode);
        free(directory);
        if (missing) return fail(LoadFailed, "ViaVoice directory not found");
    }
    if (espeakpcm_sample_rate() == 0) return fail(LoadFailed, "espeak-ng could not be initialized");
    initialized = 1;
    lastError[0] = 0;
    return Success;
}

int InitializeWithLanguage(const unsigned short *dllDirectory, int code)
{
    if (language_voice(code) == NULL) return fail(InvalidParameter, "unknown language");
    int result = Initialize(dllDirectory);
    if (result == Success || result == AlreadyInitialized) language = code;
    return result;
}

int IsInitialized(void) { return initialized; }
int IsSpeaking(void) { return speaking; }

int Stop(void)
{
    if (!initialized) return fail(NotInitialized, "not initialized");
    cancelled = 1;
    join_worker();
    paused = 0;
    return Success;
}

int Uninitialize(void)
{
    if (!initialized) return fail(NotInitialized, "not initialized");
    Stop();
    initialized = 0;
    return Success;
}

int SpeakAsync(const unsigned short *text)
{
    if (!initialized) return fail(NotInitialized, "not initialized");
    if (text == NULL) return fail(InvalidParameter, "no text");
    if (speaking) return fail(Busy, "already speaking");
    join_worker();
    job *work = malloc(sizeof *work);
    if (work == NULL) return fail(SynthesisFailed, "out of memory");
    prepare(work);
    work->text = hostlog_utf8(text);
    cancelled = 0;
    speaking = 1;
    if (work->text == NULL || pthread_create(&worker, NULL, speak_worker, work) != 0) {
        speaking = 0;
        free(work->text);
        free(work);
        return fail(SynthesisFailed, "could not start speaking");
    }
    workerStarted = 1;
    return Success;
}

int SetPaused(int pause)
{
    if (!initialized) return fail(NotInitialized, "not initialized");
    paused = pause != 0;
    return Success;
}

int SynthesizeToFile(const unsigned short *text, const unsigned short *wavPath)
{
    if (!initialized) return fail(NotInitialized, "not initialized");
    if (text == NULL || wavPath == NULL) return fail(InvalidParameter, "no text or path");
    job work;
    prepare(&work);
    char *path = hostlog_utf8(wavPath), *utf8 = hostlog_utf8(text);
    int opened = path != NULL && espeakpcm_wav_open(&work.wav, path, work.rate);
    int result = !opened ? fail(InvalidParameter, "cannot create the WAV file")
        : utf8 == NULL || espeakpcm_speak(utf8, &work.settings, to_file, &work) < 0 ? fail(SynthesisFailed, "espeak-ng synthesis failed")
        : Success;
    espeakpcm_wav_close(&work.wav, work.rate);
    free(path);
    free(utf8);
    return result;
}

int SynthesizeToBuffer(const unsigned short *text, void *buffer, int length, int *written)
{
    *written = 0;
    if (!initialized) return fail(NotInitialized, "not initialized");
    if (text == NULL || buffer == NULL || length <= 0) return fail(InvalidParameter, "no text or buffer");
    job work;
    prepare(&work);
    work.buffer = buffer;
    work.capacity = length;
    char *utf8 = hostlog_utf8(text);
    int spoken = utf8 == NULL ? -1 : espeakpcm_speak(utf8, &work.settings, to_buffer, &work);
    free(utf8);
    *written = work.written;
    return spoken < 0 ? fail(SynthesisFailed, "espeak-ng synthesis failed")
        : spoken > 0 ? fail(BufferTooSmall, "buffer too small for the PCM") : Success;
}

int GetVersion(char *buffer, int capacity)
{
    if (buffer == NULL || capacity <= 0) return fail(InvalidParameter, "no buffer");
    snprintf(buffer, capacity, "%s (espeak-ng %s)", "ViaVoiceTTS stand-in 1.0", espeak_Info(NULL));
    return Success;
}

const char *GetLastError(void) { return lastError; }

int GetStatus(void) { return !initialized ? 0 : !speaking ? 1 : paused ? 3 : 2; }

static int set_value(int *target, int value, int maximum)
{
    if (!initialized) return fail(NotInitialized, "not initialized");
    if (value < 0 || value > maximum) return fail(InvalidParameter, "value out of range");
    *target = value;
    return Success;
}

static int get_value(int value) { return initialized ? value : fail(NotInitialized, "not initialized"); }

int SetRate(int value) { return set_value(&rate, value, 250); }
int GetRate(void) { return get_value(rate); }
int SetPitch(int value) { return set_value(&pitch, value, 100); }
int GetPitch(void) { return get_value(pitch); }
int SetVolume(int value) { return set_value(&volume, value, 100); }
int GetVolume(void) { return get_value(volume); }
int SetHeadSize(int value) { return set_value(&headSize, value, 100); }
int GetHeadSize(void) { return get_value(headSize); }
int SetRoughness(int value) { return set_value(&roughness, value, 100); }
int GetRoughness(void) { return get_value(roughness); }
int SetBreathiness(int value) { return set_value(&breathiness, value, 100); }
int GetBreathiness(void) { return get_value(breathiness); }

int SetVoice(int preset)
{
    if (!initialized) return fail(NotInitialized, "not initialized");
    if (preset < 1 || preset > 7) return fail(InvalidParameter, "unknown voice");
    voice = preset;
    rate = 50;
    volume = 92;
    pitch = presets[preset - 1].pitch;
    headSize = presets[preset - 1].headSize;
    roughness = presets[preset - 1].roughness;
    breathiness = presets[preset - 1].breathiness;
    return Success;
}

int SetLanguage(int code)
{
    if (!initialized) return fail(NotInitialized, "not initialized");
    if (language_voice(code) == NULL) return fail(InvalidParameter, "unknown language");
    language = code;
    return Success;
}
