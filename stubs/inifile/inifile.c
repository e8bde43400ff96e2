/* Stand-in for kernel32's WritePrivateProfileStringW, which Mono does not provide (see README).
   Sets key=value under [section] of an ini file, adding the section or the key when absent and
   keeping every other line. Returns 0 when the file can't be read or written. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* Mono passes CharSet.Unicode strings as UTF-16. */
static char *utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

/* Compares the text from begin to end, less surrounding blanks, with name, ignoring case. */
static int same(const char *begin, const char *end, const char *name)
{
    while (begin < end && (*begin == ' ' || *begin == '\t')) begin++;
    while (end > begin && (end[-1] == ' ' || end[-1] == '\t' || end[-1] == '\r')) end--;
    return (size_t)(end - begin) == strlen(name) && strncasecmp(begin, name, end - begin) == 0;
}

static int write_ini(const char *section, const char *key, const char *value, const char *path)
{
    char *text = NULL;
    long size = 0;
    FILE *f = fopen(path, "rb");
    if (f) {
        fseek(f, 0, SEEK_END);
        size = ftell(f);
        fseek(f, 0, SEEK_SET);
        text = malloc(size + 1);
        size = (long)fread(text, 1, size, f);
        fclose(f);
    } else if (errno != ENOENT) {
        return 0;
    }
    f = fopen(path, "wb");
    if (!f) { free(text); return 0; }
    int found = 0, inside = 0, done = 0;
    for (long pos = 0; pos < size;) {
        char *line = text + pos, *stop = memchr(line, '\n', size - pos);
        long length = stop ? stop - line + 1 : size - pos;
        char *end = line + length - (stop ? 1 : 0), *first = line;
        while (first < end && (*first == ' ' || *first == '\t')) first++;
        char *equals = memchr(line, '=', end - line);
        if (first < end && *first == '[') {
            /* A new section begins: the key goes at the end of the one that closes. */
            if (inside && !done) { fprintf(f, "%s=%s\n", key, value); done = 1; }
            char *close = memchr(first, ']', end - first);
            inside = close && same(first + 1, close, section);
            found |= inside;
        } else if (inside && !done && equals && same(line, equals, key)) {
            fprintf(f, "%s=%s\n", key, value);
            done = 1;
            pos += length;
            continue;
        }
        fwrite(line, 1, length, f);
        if (!stop) fputc('\n', f);
        pos += length;
    }
    if (!found) fprintf(f, "[%s]\n", section);
    if (!done) fprintf(f, "%s=%s\n", key, value);
    free(text);
    return fclose(f) == 0;
}

int WritePrivateProfileStringW(const uint16_t *section, const uint16_t *key, const uint16_t *value, const uint16_t *path)
{
    char *s = utf8(section), *k = utf8(key), *v = utf8(value), *p = utf8(path);
    int result = write_ini(s, k, v, p);
    free(s); free(k); free(v); free(p);
    return result;
}
