/* Shared part of the screen-reader stand-ins (nvdaControllerClient, ZDSRAPI, byctrl, ZDCloudAPI,
 * Tolk_ZY): the hosts themselves can't be had here, so each call is accepted and reported as a
 * line "<dll>\t<call>\t<text>" appended to the file $STUB_SPEECH_LOG (standard error without it).
 * Header only. */
#include <stdio.h>
#include <stdlib.h>

/* UTF-16 (what Windows' wchar_t strings carry) to a new UTF-8 string. */
static inline char *hostlog_utf8(const unsigned short *text)
{
    int length = 0;
    while (text != NULL && text[length]) length++;
    char *result = malloc(length * 3 + 1), *out = result;
    if (result == NULL) return NULL;
    for (int i = 0; i < length; i++) {
        unsigned int c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < length && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *out++ = c;
        else if (c < 0x800) { *out++ = 0xC0 | c >> 6; *out++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *out++ = 0xE0 | c >> 12; *out++ = 0x80 | (c >> 6 & 0x3F); *out++ = 0x80 | (c & 0x3F); }
        else { *out++ = 0xF0 | c >> 18; *out++ = 0x80 | (c >> 12 & 0x3F); *out++ = 0x80 | (c >> 6 & 0x3F); *out++ = 0x80 | (c & 0x3F); }
    }
    *out = 0;
    return result;
}

static inline void hostlog(const char *dll, const char *call, const unsigned short *text)
{
    const char *path = getenv("STUB_SPEECH_LOG");
    FILE *log = path != NULL && *path ? fopen(path, "a") : stderr;
    char *utf8 = hostlog_utf8(text);
    if (log == NULL) { free(utf8); return; }
    fprintf(log, "%s\t%s\t%s\n", dll, call, utf8 != NULL ? utf8 : "");
    if (log != stderr) fclose(log);
    free(utf8);
}
