/* Stand-in for winmm.dll's MCI waveaudio device (a Windows device API): built into libwinmm.so
 * beside Melretro.exe, where Mono finds it for winmm.dll. mciSendStringW takes exactly the commands
 * the Studio sends: open "<wav>" type waveaudio alias A, set A time format milliseconds,
 * status A length|position|mode, play A from <ms>, stop A, close A. The length comes from the WAV
 * header, the position from a monotonic clock since play, held at stop and capped at the length.
 * No sound is played. Returns 0 on success, else an MCI error number. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define MCIERR_UNRECOGNIZED_COMMAND 261
#define MCIERR_INVALID_DEVICE_NAME 263
#define MCIERR_PARAM_OVERFLOW 268
#define MCIERR_FILE_NOT_FOUND 275
#define MCIERR_DUPLICATE_ALIAS 289
#define MCIERR_INVALID_FILE 296

struct device { char alias[128]; long length, from, held; double started; int playing; };
static struct device devices[16];

static double now(void)
{
    struct timespec clock;
    clock_gettime(CLOCK_MONOTONIC, &clock);
    return clock.tv_sec + clock.tv_nsec / 1e9;
}

static struct device *find(const char *alias)
{
    for (int i = 0; i < 16; i++)
        if (devices[i].alias[0] && strcmp(devices[i].alias, alias) == 0) return &devices[i];
    return NULL;
}

/* The position in milliseconds; reaching the length stops the device there. */
static long position(struct device *d)
{
    if (!d->playing) return d->held;
    long at = d->from + (long)((now() - d->started) * 1000);
    if (at >= d->length) { d->playing = 0; d->held = d->length; return d->length; }
    return at;
}

static uint32_t le(const unsigned char *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }

/* Milliseconds of PCM in a WAV file, or -1 when it is not one. */
static long wav_length(FILE *file)
{
    unsigned char head[12], chunk[8], format[16];
    uint32_t rate = 0;
    if (fread(head, 1, 12, file) != 12 || memcmp(head, "RIFF", 4) || memcmp(head + 8, "WAVE", 4)) return -1;
    while (fread(chunk, 1, 8, file) == 8) {
        uint32_t size = le(chunk + 4);
        if (!memcmp(chunk, "fmt ", 4) && size >= 16) {
            if (fread(format, 1, 16, file) != 16) return -1;
            rate = le(format + 8);
            size -= 16;
        } else if (!memcmp(chunk, "data", 4)) {
            return rate ? (long)((uint64_t)size * 1000 / rate) : -1;
        }
        if (fseek(file, size + (size & 1), SEEK_CUR)) return -1;
    }
    return -1;
}

static int reply(uint16_t *result, unsigned capacity, const char *text)
{
    size_t length = strlen(text);
    if (!result || !capacity) return 0;
    if (length >= capacity) return MCIERR_PARAM_OVERFLOW;
    for (size_t i = 0; i <= length; i++) result[i] = (unsigned char)text[i];
    return 0;
}

static int open_device(const char *rest)
{
    char path[4096], alias[128];
    const char *end;
    if (*rest != '"' || !(end = strchr(rest + 1, '"')) || end - rest - 1 >= (long)sizeof path)
        return MCIERR_UNRECOGNIZED_COMMAND;
    memcpy(path, rest + 1, end - rest - 1);
    path[end - rest - 1] = 0;
    if (sscanf(end + 1, " type waveaudio alias %127s", alias) != 1) return MCIERR_UNRECOGNIZED_COMMAND;
    if (find(alias)) return MCIERR_DUPLICATE_ALIAS;
    FILE *file = fopen(path, "rb");
    if (!file) return MCIERR_FILE_NOT_FOUND;
    long length = wav_length(file);
    fclose(file);
    if (length < 0) return MCIERR_INVALID_FILE;
    for (int i = 0; i < 16; i++) {
        if (!devices[i].alias[0]) {
            memset(&devices[i], 0, sizeof devices[i]);
            strcpy(devices[i].alias, alias);
            devices[i].length = length;
            return 0;
        }
    }
    return MCIERR_PARAM_OVERFLOW;
}

static int command(const char *text, uint16_t *result, unsigned capacity)
{
    char verb[16], alias[128], word[32];
    char buffer[32];
    long from;
    if (sscanf(text, "%15s", verb) != 1) return MCIERR_UNRECOGNIZED_COMMAND;
    if (!strcmp(verb, "open")) return open_device(text + 5);
    if (sscanf(text, "%*s %127s", alias) != 1) return MCIERR_UNRECOGNIZED_COMMAND;
    struct device *d = find(alias);
    if (!d) return MCIERR_INVALID_DEVICE_NAME;
    if (!strcmp(verb, "close")) { d->alias[0] = 0; return 0; }
    if (!strcmp(verb, "stop")) { d->held = position(d); d->playing = 0; return 0; }
    if (!strcmp(verb, "set") && sscanf(text, "%*s %*s time format %31s", word) == 1 &&
        !strcmp(word, "milliseconds")) return 0;
    if (!strcmp(verb, "play") && sscanf(text, "%*s %*s from %ld", &from) == 1) {
        d->from = from < 0 ? 0 : from > d->length ? d->length : from;
        d->held = d->from;
        d->started = now();
        d->playing = d->from < d->length;
        return 0;
    }
    if (!strcmp(verb, "status") && sscanf(text, "%*s %*s %31s", word) == 1) {
        if (!strcmp(word, "length")) snprintf(buffer, sizeof buffer, "%ld", d->length);
        else if (!strcmp(word, "position")) snprintf(buffer, sizeof buffer, "%ld", position(d));
        else if (!strcmp(word, "mode")) position(d), strcpy(buffer, d->playing ? "playing" : "stopped");
        else return MCIERR_UNRECOGNIZED_COMMAND;
        return reply(result, capacity, buffer);
    }
    return MCIERR_UNRECOGNIZED_COMMAND;
}

int mciSendStringW(const uint16_t *text, uint16_t *result, unsigned capacity, void *window)
{
    /* UTF-16 to UTF-8, so paths with any characters reach fopen. */
    size_t units = 0;
    while (text[units]) units++;
    char *utf8 = malloc(units * 3 + 1), *out = utf8;
    if (!utf8) return MCIERR_PARAM_OVERFLOW;
    for (size_t i = 0; i < units; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < units && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *out++ = c;
        else if (c < 0x800) { *out++ = 0xC0 | c >> 6; *out++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *out++ = 0xE0 | c >> 12; *out++ = 0x80 | (c >> 6 & 63); *out++ = 0x80 | (c & 63); }
        else { *out++ = 0xF0 | c >> 18; *out++ = 0x80 | (c >> 12 & 63); *out++ = 0x80 | (c >> 6 & 63); *out++ = 0x80 | (c & 63); }
    }
    *out = 0;
    int status = command(utf8, result, capacity);
    free(utf8);
    (void)window;
    return status;
}
