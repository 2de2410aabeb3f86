/* Stand-in for winmm.dll (Windows multimedia, MCI command strings): mciSendStringW, and
 * mciSendString as 004 imports it (both take UTF-16, as Mono marshals CharSet.Unicode).
 * It keeps the state of the devices the commands open (open, play [repeat], pause, resume, stop,
 * seek, set time format, setaudio volume, close, status mode/position/length) and hands the sound
 * to Debian's mpv as a child process: pause/resume by SIGSTOP/SIGCONT, stop kills it, length from
 * ffprobe, position from the time played. Without a sound device mpv falls back to null output. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

extern char **environ;

enum {
    MCIERR_UNRECOGNIZED_KEYWORD = 259, MCIERR_UNRECOGNIZED_COMMAND = 261, MCIERR_INVALID_DEVICE_NAME = 263,
    MCIERR_PARAM_OVERFLOW = 268, MCIERR_BAD_INTEGER = 270, MCIERR_MISSING_PARAMETER = 273,
    MCIERR_FILE_NOT_FOUND = 275, MCIERR_OUTOFRANGE = 282, MCIERR_DUPLICATE_ALIAS = 289,
    MCIERR_BAD_TIME_FORMAT = 293, MCIERR_NO_CLOSING_QUOTE = 294, MCIERR_INVALID_FILE = 296,
};

typedef struct Device {
    struct Device *next;
    char *alias, *file;
    int id, volume, repeat, paused;
    long length, position; /* milliseconds; position is where the current play started */
    double started, pausedAt;
    pid_t child;
} Device;

static pthread_mutex_t gate = PTHREAD_MUTEX_INITIALIZER;
static Device *devices;
static int lastId;

static double Now(void)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return now.tv_sec + now.tv_nsec / 1e9;
}

static pid_t Spawn(char **argv, int output)
{
    posix_spawn_file_actions_t actions;
    posix_spawn_file_actions_init(&actions);
    posix_spawn_file_actions_addopen(&actions, 0, "/dev/null", O_RDONLY, 0);
    if (output >= 0) posix_spawn_file_actions_adddup2(&actions, output, 1);
    else posix_spawn_file_actions_addopen(&actions, 1, "/dev/null", O_WRONLY, 0);
    posix_spawn_file_actions_addopen(&actions, 2, "/dev/null", O_WRONLY, 0);
    pid_t pid;
    int failed = posix_spawnp(&pid, argv[0], &actions, NULL, argv, environ);
    posix_spawn_file_actions_destroy(&actions);
    return failed ? -1 : pid;
}

/* Length in milliseconds as ffprobe reads it, or -1 when the file holds no playable media. */
static long Probe(const char *file)
{
    char *argv[] = { "ffprobe", "-v", "error", "-show_entries", "format=duration", "-of", "csv=p=0", (char *)file, NULL };
    int pipeEnds[2];
    if (pipe2(pipeEnds, O_CLOEXEC) != 0) return -1;
    pid_t pid = Spawn(argv, pipeEnds[1]);
    close(pipeEnds[1]);
    char text[64] = "";
    size_t used = 0;
    ssize_t got;
    while (pid > 0 && used < sizeof text - 1 && (got = read(pipeEnds[0], text + used, sizeof text - 1 - used)) > 0) used += got;
    text[used] = 0;
    close(pipeEnds[0]);
    int status = 1;
    if (pid > 0) waitpid(pid, &status, 0);
    char *end;
    double seconds = strtod(text, &end);
    return status == 0 && end != text ? (long)(seconds * 1000 + 0.5) : -1;
}

static long Position(Device *d)
{
    if (!d->child) return d->position;
    long played = (long)(((d->paused ? d->pausedAt : Now()) - d->started) * 1000);
    long at = d->position + played;
    if (d->repeat && d->length > 0) return at % d->length;
    return at < d->length ? at : d->length;
}

/* Notices a player that ended by itself: the device is then stopped at the end. */
static void Refresh(Device *d)
{
    if (!d->child || d->paused) return;
    pid_t done = waitpid(d->child, NULL, WNOHANG);
    if (done == d->child || (done < 0 && errno == ECHILD)) {
        d->position = Position(d);
        d->child = 0;
    }
}

static void Stop(Device *d)
{
    if (!d->child) return;
    d->position = Position(d);
    kill(d->child, SIGKILL);
    waitpid(d->child, NULL, 0);
    d->child = 0;
    d->paused = 0;
}

static int Start(Device *d)
{
    char start[32], volume[32];
    snprintf(start, sizeof start, "--start=%ld.%03ld", d->position / 1000, d->position % 1000);
    snprintf(volume, sizeof volume, "--volume=%d", d->volume / 10);
    char *argv[] = { "mpv", "--no-video", "--really-quiet", "--no-terminal", "--ao=pipewire,pulse,alsa,null",
                     start, volume, d->repeat ? "--loop-file=inf" : "--loop-file=no", "--", d->file, NULL };
    pid_t pid = Spawn(argv, -1);
    if (pid < 0) return MCIERR_INVALID_FILE;
    d->child = pid;
    d->paused = 0;
    d->started = Now();
    return 0;
}

static Device *Find(const char *alias)
{
    for (Device *d = devices; d; d = d->next)
        if (strcasecmp(d->alias, alias) == 0) return d;
    return NULL;
}

static int Number(const char *text, long *value)
{
    char *end;
    *value = strtol(text, &end, 10);
    return *text && !*end && *value >= 0 ? 0 : MCIERR_BAD_INTEGER;
}

/* Splits a command into words; a quoted word may hold spaces and writes a quote as two quotes. */
static int Split(char *text, char **words, int *count)
{
    *count = 0;
    char *out = text;
    while (*text && *count < 16) {
        while (*text == ' ' || *text == '\t') text++;
        if (!*text) break;
        words[(*count)++] = out;
        if (*text == '"') {
            for (text++;; text++) {
                if (!*text) return MCIERR_NO_CLOSING_QUOTE;
                if (*text == '"' && text[1] != '"') { text++; break; }
                if (*text == '"') text++;
                *out++ = *text;
            }
        } else {
            while (*text && *text != ' ' && *text != '\t') *out++ = *text++;
        }
        if (*text) text++;
        *out++ = 0;
    }
    return 0;
}

static int Open(char **w, int n, char *answer)
{
    if (n < 2) return MCIERR_MISSING_PARAMETER;
    const char *alias = w[1];
    for (int i = 2; i < n; i++) {
        if (strcasecmp(w[i], "type") == 0 && i + 1 < n) i++;
        else if (strcasecmp(w[i], "alias") == 0 && i + 1 < n) alias = w[++i];
        else return MCIERR_UNRECOGNIZED_KEYWORD;
    }
    if (Find(alias)) return MCIERR_DUPLICATE_ALIAS;
    if (access(w[1], R_OK) != 0) return MCIERR_FILE_NOT_FOUND;
    long length = Probe(w[1]);
    if (length < 0) return MCIERR_INVALID_FILE;
    Device *d = calloc(1, sizeof *d);
    d->alias = strdup(alias);
    d->file = strdup(w[1]);
    d->length = length;
    d->volume = 1000;
    d->id = ++lastId;
    d->next = devices;
    devices = d;
    snprintf(answer, 32, "%d", d->id);
    return 0;
}

static int Close(Device *d)
{
    Stop(d);
    for (Device **link = &devices; *link; link = &(*link)->next)
        if (*link == d) { *link = d->next; break; }
    free(d->alias);
    free(d->file);
    free(d);
    return 0;
}

static int Command(char *text, char *answer)
{
    char *w[16];
    int n, error = Split(text, w, &n);
    if (error) return error;
    if (n == 0) return MCIERR_UNRECOGNIZED_COMMAND;
    const char *verb = w[0];
    if (strcasecmp(verb, "open") == 0) return Open(w, n, answer);
    static const char *verbs[] = { "close", "play", "pause", "resume", "stop", "seek", "set", "setaudio", "status" };
    int known = 0;
    for (size_t i = 0; i < sizeof verbs / sizeof *verbs; i++) known |= strcasecmp(verb, verbs[i]) == 0;
    if (!known) return MCIERR_UNRECOGNIZED_COMMAND;
    if (n < 2) return MCIERR_MISSING_PARAMETER;
    Device *d = Find(w[1]);
    if (!d) return MCIERR_INVALID_DEVICE_NAME;
    Refresh(d);
    if (strcasecmp(verb, "close") == 0) return n == 2 ? Close(d) : MCIERR_UNRECOGNIZED_KEYWORD;
    if (strcasecmp(verb, "play") == 0) {
        if (n > 3 || (n == 3 && strcasecmp(w[2], "repeat") != 0)) return MCIERR_UNRECOGNIZED_KEYWORD;
        Stop(d);
        d->repeat = n == 3;
        if (d->position >= d->length) d->position = 0;
        return Start(d);
    }
    if (strcasecmp(verb, "pause") == 0) {
        if (d->child && !d->paused) { kill(d->child, SIGSTOP); d->paused = 1; d->pausedAt = Now(); }
        return 0;
    }
    if (strcasecmp(verb, "resume") == 0) {
        if (d->child && d->paused) { kill(d->child, SIGCONT); d->paused = 0; d->started += Now() - d->pausedAt; }
        return 0;
    }
    if (strcasecmp(verb, "stop") == 0) { Stop(d); return 0; }
    if (strcasecmp(verb, "seek") == 0) {
        if (n != 4 || strcasecmp(w[2], "to") != 0) return MCIERR_MISSING_PARAMETER;
        long to;
        if (strcasecmp(w[3], "start") == 0) to = 0;
        else if (strcasecmp(w[3], "end") == 0) to = d->length;
        else if ((error = Number(w[3], &to))) return error;
        if (to > d->length) return MCIERR_OUTOFRANGE;
        Stop(d);
        d->position = to;
        return 0;
    }
    if (strcasecmp(verb, "set") == 0) {
        if (n != 5 || strcasecmp(w[2], "time") != 0 || strcasecmp(w[3], "format") != 0) return MCIERR_UNRECOGNIZED_KEYWORD;
        return strcasecmp(w[4], "milliseconds") == 0 || strcasecmp(w[4], "ms") == 0 ? 0 : MCIERR_BAD_TIME_FORMAT;
    }
    if (strcasecmp(verb, "setaudio") == 0) {
        long volume;
        if (n != 5 || strcasecmp(w[2], "volume") != 0 || strcasecmp(w[3], "to") != 0) return MCIERR_UNRECOGNIZED_KEYWORD;
        if ((error = Number(w[4], &volume))) return error;
        if (volume > 1000) return MCIERR_OUTOFRANGE;
        d->volume = (int)volume;
        if (!d->child) return 0;
        /* A running player takes the new volume by restarting where it is, paused if it was. */
        int paused = d->paused;
        Stop(d);
        if ((error = Start(d))) return error;
        if (paused) { kill(d->child, SIGSTOP); d->paused = 1; d->pausedAt = d->started; }
        return 0;
    }
    if (strcasecmp(verb, "status") == 0) {
        if (n != 3) return MCIERR_MISSING_PARAMETER;
        if (strcasecmp(w[2], "mode") == 0) strcpy(answer, !d->child ? "stopped" : d->paused ? "paused" : "playing");
        else if (strcasecmp(w[2], "position") == 0) snprintf(answer, 32, "%ld", Position(d));
        else if (strcasecmp(w[2], "length") == 0) snprintf(answer, 32, "%ld", d->length);
        else return MCIERR_UNRECOGNIZED_KEYWORD;
        return 0;
    }
    return MCIERR_UNRECOGNIZED_KEYWORD;
}

int mciSendStringW(const uint16_t *command, uint16_t *returnString, unsigned returnLength, void *callback)
{
    (void)callback;
    if (!command) return MCIERR_UNRECOGNIZED_COMMAND;
    size_t units = 0;
    while (command[units]) units++;
    char *text = malloc(units * 3 + 1), *out = text;
    for (size_t i = 0; i < units; i++) {
        uint32_t c = command[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < units && command[i + 1] >= 0xDC00 && command[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (command[++i] - 0xDC00);
        if (c < 0x80) *out++ = c;
        else if (c < 0x800) { *out++ = 0xC0 | c >> 6; *out++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *out++ = 0xE0 | c >> 12; *out++ = 0x80 | (c >> 6 & 0x3F); *out++ = 0x80 | (c & 0x3F); }
        else { *out++ = 0xF0 | c >> 18; *out++ = 0x80 | (c >> 12 & 0x3F); *out++ = 0x80 | (c >> 6 & 0x3F); *out++ = 0x80 | (c & 0x3F); }
    }
    *out = 0;
    char answer[32] = "";
    pthread_mutex_lock(&gate);
    int error = Command(text, answer);
    pthread_mutex_unlock(&gate);
    free(text);
    if (error || !returnString || returnLength == 0) return error;
    size_t length = strlen(answer);
    if (length >= returnLength) return MCIERR_PARAM_OVERFLOW;
    for (size_t i = 0; i <= length; i++) returnString[i] = (unsigned char)answer[i];
    return 0;
}

int mciSendString(const uint16_t *command, uint16_t *returnString, unsigned returnLength, void *callback)
{
    return mciSendStringW(command, returnString, returnLength, callback);
}

/* Players still running when the program ends stop with it. */
__attribute__((destructor)) static void StopAll(void)
{
    for (Device *d = devices; d; d = d->next)
        if (d->child) kill(d->child, SIGKILL);
}
