/* Stand-in for AISound.dll, the 讯飞 AiSound engine that 002's AisoundTTS calls. Real synthesis
 * is handed to libespeak-ng (Mandarin voices); the texts queue and play one after another on the
 * stand-in device (espeakpcm.h: paced at real time, one WAV per run of the queue in
 * $STUB_AUDIO_DIR). The state callback reports 1 when speaking starts and 0 when the queue is
 * done or stopped.
 * Speed, pitch and volume run from -32768 to 32767 with 0 as the engine's normal value. */
#include "../espeakpcm/espeakpcm.h"

enum { ParamRole = 1, ParamSpeed = 2, ParamPitch = 3, ParamVolume = 4 };
typedef void (*state_callback)(int speaking);
typedef struct item { char *text; struct item *next; } item;

static const unsigned short female[] = { 0x5973, 0x58F0, 0 }, male[] = { 0x7537, 0x58F0, 0 };
static const struct { const unsigned short *name; const char *voice; } roles[] = { { female, "cmn+f2" }, { male, "cmn+m3" } };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static pthread_t worker;
static state_callback report;
static item *first, *last;
static int initialized, quitting, speaking, busy, role, speed, pitch, volume;
static volatile int cancelled;
static int sampleRate;
static espeakpcm_wav device;

static int play(void *context, const short *samples, int count)
{
    (void)context;
    return espeakpcm_device_play(&device, sampleRate, samples, count, &cancelled, NULL);
}

static int scale(int value, int low, int normal, int high)
{
    return value < 0 ? normal + (int)((long)value * (normal - low) / 32768) : normal + (int)((long)value * (high - normal) / 32767);
}

static void *run(void *argument)
{
    (void)argument;
    pthread_mutex_lock(&lock);
    while (!quitting) {
        if (first == NULL) { pthread_cond_wait(&changed, &lock); continue; }
        item *next = first;
        first = next->next;
        if (first == NULL) last = NULL;
        espeakpcm_settings settings = { roles[role].voice, scale(speed, 80, 175, 450), scale(pitch, 0, 50, 100), 50, scale(volume, 0, 100, 200) };
        busy = 1;
        if (device.file == NULL) espeakpcm_device_open(&device, "AISound", sampleRate);
        pthread_mutex_unlock(&lock);
        espeakpcm_speak(next->text, &settings, play, NULL);
        free(next->text);
        free(next);
        pthread_mutex_lock(&lock);
        busy = 0;
        if (first == NULL && speaking && !cancelled) { speaking = 0; espeakpcm_wav_close(&device, sampleRate); report(0); }
        pthread_cond_broadcast(&changed);
    }
    pthread_mutex_unlock(&lock);
    return NULL;
}

int AISound_Initialize(state_callback callback)
{
    if (initialized) return 0;
    if (callback == NULL || (sampleRate = espeakpcm_sample_rate()) == 0) return -1;
    report = callback;
    quitting = 0;
    if (pthread_create(&worker, NULL, run, NULL) != 0) return -1;
    initialized = 1;
    return 0;
}

int AISound_Speak(const unsigned short *text)
{
    if (!initialized || text == NULL) return -1;
    item *next = malloc(sizeof *next);
    if (next == NULL || (next->text = hostlog_utf8(text)) == NULL) { free(next); return -1; }
    next->next = NULL;
    pthread_mutex_lock(&lock);
    if (last != NULL) last->next = next; else first = next;
    last = next;
    if (!speaking) { speaking = 1; report(1); }
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
    return 0;
}

int AISound_Stop(void)
{
    if (!initialized) return -1;
    pthread_mutex_lock(&lock);
    while (first != NULL) { item *next = first; first = next->next; free(next->text); free(next); }
    last = NULL;
    cancelled = 1;
    while (busy) pthread_cond_wait(&changed, &lock);
    cancelled = 0;
    espeakpcm_wav_close(&device, sampleRate);
    if (speaking) { speaking = 0; report(0); }
    pthread_mutex_unlock(&lock);
    return 0;
}

int AISound_SetParam(int id, int value)
{
    if (!initialized) return -1;
    if (id == ParamRole) {
        if (value < 0 || value >= (int)(sizeof roles / sizeof roles[0])) return -1;
        role = value;
    }
    else if (value < -32768 || value > 32767) return -1;
    else if (id == ParamSpeed) speed = value;
    else if (id == ParamPitch) pitch = value;
    else if (id == ParamVolume) volume = value;
    else return -1;
    return 0;
}

int AISound_GetParam(int id)
{
    return id == ParamRole ? role : id == ParamSpeed ? speed : id == ParamPitch ? pitch : id == ParamVolume ? volume : 0;
}

int AISound_GetRoleCount(void) { return sizeof roles / sizeof roles[0]; }

const unsigned short *AISound_GetRoleName(int index)
{
    return index >= 0 && index < AISound_GetRoleCount() ? roles[index].name : NULL;
}

void AISound_Uninitialize(void)
{
    if (!initialized) return;
    AISound_Stop();
    pthread_mutex_lock(&lock);
    quitting = 1;
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
    pthread_join(worker, NULL);
    initialized = 0;
}
