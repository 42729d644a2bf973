/* Stand-in for Windows' winmm.dll mciSendString (the microphone, a device): the waveaudio commands
 * open, record, stop, save <path>, close; save writes a silent 16 kHz mono 16-bit PCM WAV as long
 * as the time recorded. */
#define _GNU_SOURCE
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <time.h>

#define RATE 16000
#define MCIERR_UNRECOGNIZED_COMMAND 261
#define MCIERR_INVALID_DEVICE_NAME 263
#define MCIERR_FILE_NOT_SAVED 286

static int opened, recording;
static double started, recorded;

static double now(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec + t.tv_nsec / 1e9;
}

static void put(FILE *f, unsigned value, int bytes)
{
    for (int i = 0; i < bytes; i++) fputc((value >> (8 * i)) & 0xff, f);
}

static int saveWav(const char *path, unsigned samples)
{
    static const char zeros[4096];
    FILE *f = fopen(path, "wb");
    if (!f) return MCIERR_FILE_NOT_SAVED;
    fputs("RIFF", f); put(f, 36 + samples * 2, 4); fputs("WAVEfmt ", f);
    put(f, 16, 4); put(f, 1, 2); put(f, 1, 2); put(f, RATE, 4); put(f, RATE * 2, 4); put(f, 2, 2); put(f, 16, 2);
    fputs("data", f); put(f, samples * 2, 4);
    for (unsigned left = samples * 2; left > 0; ) {
        unsigned n = left < sizeof zeros ? left : sizeof zeros;
        fwrite(zeros, 1, n, f);
        left -= n;
    }
    return fclose(f) == 0 ? 0 : MCIERR_FILE_NOT_SAVED;
}

/* "save <alias> <path>": the path is what follows the alias, quotes taken off, '\' made '/'. */
static int save(const char *args)
{
    char path[4096];
    args += strspn(args, " ");
    args += strcspn(args, " ");
    args += strspn(args, " ");
    snprintf(path, sizeof path, "%s", *args == '"' ? args + 1 : args);
    for (size_t n = strlen(path); n > 0 && (path[n - 1] == ' ' || path[n - 1] == '"'); n--) path[n - 1] = 0;
    for (char *p = path; *p; p++) if (*p == '\\') *p = '/';
    if (recording) {
        recorded += now() - started;
        started = now();
    }
    return saveWav(path, (unsigned)(recorded * RATE));
}

int mciSendString(const char *command, char *ret, int retLen, void *hwnd)
{
    char verb[16] = "";
    (void)hwnd;
    if (ret && retLen > 0) ret[0] = 0;
    sscanf(command, " %15s", verb);
    const char *args = strstr(command, verb) + strlen(verb);
    if (strcasecmp(verb, "open") == 0) {
        if (!strcasestr(args, "waveaudio")) return MCIERR_INVALID_DEVICE_NAME;
        opened = 1;
        recording = 0;
        recorded = 0;
        return 0;
    }
    if (!opened) return MCIERR_INVALID_DEVICE_NAME;
    if (strcasecmp(verb, "record") == 0) {
        recording = 1;
        started = now();
        return 0;
    }
    if (strcasecmp(verb, "stop") == 0) {
        if (recording) recorded += now() - started;
        recording = 0;
        return 0;
    }
    if (strcasecmp(verb, "save") == 0) return save(args);
    if (strcasecmp(verb, "close") == 0) {
        opened = recording = 0;
        return 0;
    }
    return MCIERR_UNRECOGNIZED_COMMAND;
}
