/* Stand-in for ve.dll, the Vocalizer (VE) engine library that 002's VocalizerNative loads. Real
 * synthesis is handed to libespeak-ng: each voice is an espeak-ng voice, and the PCM (16-bit mono
 * 22050 Hz) goes out through the output callback in the buffers it lends, as the engine does.
 * Speed runs 50..400 and pitch 50..200 with 100 as normal; volume runs 0..100. */
#include "../espeakpcm/espeakpcm.h"
#include <stdint.h>

enum { InstallVersion = 0x520, InvalidParameter = 0x80000002, NotFound = 0x80000008, UserStop = 0x80000807 };
enum { ParamVoice = 2, ParamVolume = 8, ParamSpeed = 9, ParamPitch = 10 };
enum { MessageEndProcess = 2, MessageBufferRequest = 8, MessageBufferDone = 0x10 };
enum { Check = 0x56454E47 };

typedef struct { void *data; uint32_t check; } handle;
typedef struct { unsigned short formatVersion; const char *binaryBrokerInfo; void *heap, *log, *data; } ve_install;
typedef struct { uint32_t id; union { unsigned short number; char string[128]; } value; } parameter;
typedef struct { uint32_t textFormat; size_t textLength; const char *text; } input_text;
typedef struct { uint32_t message; void *parameter; } callback_message;
typedef uint32_t (*output_callback)(handle instance, void *userData, callback_message *message);
typedef struct { void *userData; output_callback callback; } output_device;
typedef struct { size_t pcmBufferLength; void *pcm; size_t markerListLength; void *markers; } output_data;
typedef struct { char language[128]; } language_info;
typedef struct { char version[128], language[128], voiceName[128], voiceAge[128], voiceType[128]; } voice_info;

static const struct { const char *language, *name, *voice, *type; } voices[] = {
    { "Mandarin Chinese", "Ting-Ting", "cmn+f2", "female" },
    { "American English", "Tom", "en-us+m3", "male" } };
enum { VoiceCount = sizeof voices / sizeof voices[0] };

typedef struct { int voice, speed, pitch, volume; output_device output; handle self; } instance;

static int speech_class;

static instance *find(handle h) { return h.check == Check ? h.data : NULL; }

static int clamp(int value, int low, int high) { return value < low ? low : value > high ? high : value; }

uint32_t ve_ttsInitialize(const ve_install *install, handle *speechClass)
{
    if (install == NULL || speechClass == NULL || install->formatVersion != InstallVersion || install->data == NULL) return InvalidParameter;
    if (espeakpcm_sample_rate() == 0) return NotFound;
    speechClass->data = &speech_class;
    speechClass->check = Check + 1;
    return 0;
}

uint32_t ve_ttsUnInitialize(handle speechClass) { return speechClass.check == Check + 1 ? 0 : InvalidParameter; }

uint32_t ve_ttsGetLanguageList(handle speechClass, language_info *languages, unsigned short *count)
{
    if (speechClass.check != Check + 1 || count == NULL) return InvalidParameter;
    if (languages != NULL) {
        *count = *count < VoiceCount ? *count : VoiceCount;
        for (int i = 0; i < *count; i++) snprintf(languages[i].language, sizeof languages[i].language, "%s", voices[i].language);
    }
    else *count = VoiceCount;
    return 0;
}

uint32_t ve_ttsGetVoiceList(handle speechClass, const char *language, voice_info *list, unsigned short *count)
{
    if (speechClass.check != Check + 1 || language == NULL || count == NULL) return InvalidParameter;
    int found = 0;
    for (int i = 0; i < VoiceCount; i++) {
        if (strcmp(voices[i].language, language)) continue;
        if (list != NULL && found < *count) {
            memset(&list[found], 0, sizeof list[found]);
            snprintf(list[found].version, 128, "stand-in");
            snprintf(list[found].language, 128, "%s", voices[i].language);
            snprintf(list[found].voiceName, 128, "%s", voices[i].name);
            snprintf(list[found].voiceAge, 128, "adult");
            snprintf(list[found].voiceType, 128, "%s", voices[i].type);
        }
        found++;
    }
    *count = list != NULL && found > *count ? *count : found;
    return 0;
}

uint32_t ve_ttsOpen(handle speechClass, void *heap, void *log, handle *result)
{
    if (speechClass.check != Check + 1 || heap == NULL || log == NULL || result == NULL) return InvalidParameter;
    instance *opened = calloc(1, sizeof *opened);
    if (opened == NULL) return InvalidParameter;
    opened->speed = opened->pitch = opened->volume = 100;
    opened->self.data = opened;
    opened->self.check = Check;
    *result = opened->self;
    return 0;
}

uint32_t ve_ttsClose(handle h)
{
    instance *closed = find(h);
    if (closed == NULL) return InvalidParameter;
    closed->self.check = 0;
    free(closed);
    return 0;
}

uint32_t ve_ttsSetOutDevice(handle h, const output_device *device)
{
    instance *target = find(h);
    if (target == NULL || device == NULL || device->callback == NULL) return InvalidParameter;
    target->output = *device;
    return 0;
}

uint32_t ve_ttsSetParamList(handle h, const parameter *parameters, unsigned short count)
{
    instance *target = find(h);
    if (target == NULL || (parameters == NULL && count > 0)) return InvalidParameter;
    for (int i = 0; i < count; i++) {
        const parameter *p = &parameters[i];
        if (p->id == ParamVoice) {
            int voice = -1;
            for (int v = 0; v < VoiceCount; v++) if (!strncmp(voices[v].name, p->value.string, 128)) voice = v;
            if (voice < 0) return NotFound;
            target->voice = voice;
        }
        else if (p->id == ParamVolume) target->volume = clamp(p->value.number, 0, 100);
        else if (p->id == ParamSpeed) target->speed = clamp(p->value.number, 50, 400);
        else if (p->id == ParamPitch) target->pitch = clamp(p->value.number, 50, 200);
    }
    return 0;
}

static uint32_t send(instance *speaker, uint32_t message, void *data)
{
    callback_message sent = { message, data };
    return speaker->output.callback(speaker->self, speaker->output.userData, &sent);
}

/* Hands the samples out through lent buffers: a request, the copy, then the buffer done. */
static int deliver(void *context, const short *samples, int count)
{
    instance *speaker = context;
    const char *bytes = (const char *)samples;
    size_t left = (size_t)count * 2;
    while (left > 0) {
        output_data data = { 0, NULL, 0, NULL };
        if (send(speaker, MessageBufferRequest, &data) != 0) return 1;
        if (data.pcm == NULL || data.pcmBufferLength < 2) return 1;
        size_t size = (left < data.pcmBufferLength ? left : data.pcmBufferLength) & ~(size_t)1;
        memcpy(data.pcm, bytes, size);
        data.pcmBufferLength = size;
        data.markerListLength = 0;
        bytes += size;
        left -= size;
        if (send(speaker, MessageBufferDone, &data) != 0) return 1;
    }
    return 0;
}

uint32_t ve_ttsProcessText2Speech(handle h, const input_text *input)
{
    instance *speaker = find(h);
    if (speaker == NULL || input == NULL || input->text == NULL || speaker->output.callback == NULL) return InvalidParameter;
    char *text = malloc(input->textLength + 1);
    if (text == NULL) return InvalidParameter;
    memcpy(text, input->text, input->textLength);
    text[input->textLength] = 0;
    espeakpcm_settings settings = { voices[speaker->voice].voice, clamp(175 * speaker->speed / 100, 80, 450),
                                    clamp(50 * speaker->pitch / 100, 0, 100), 50, speaker->volume };
    int result = espeakpcm_speak(text, &settings, deliver, speaker);
    free(text);
    if (result < 0) return NotFound;
    if (result > 0) return UserStop;
    send(speaker, MessageEndProcess, NULL);
    return 0;
}
