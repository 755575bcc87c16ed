/* Stand-in for the Windows kernel32.dll profile reader GetPrivateProfileStringW (the one call 001's
 * IniFile makes), built here with gcc: reads [section] key=value from a UTF-8/ANSI .ini file, names
 * matched without regard to case, surrounding blanks and one pair of quotes removed. Strings cross
 * as UTF-16, as Mono passes CharSet.Unicode strings. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>
#include <stdint.h>

/* UTF-16 to UTF-8 (no surrogate pairs: the names and paths here are plain). */
static char *to_utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s && s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint16_t c = s[i];
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | (c >> 6)); *p++ = (char)(0x80 | (c & 0x3F)); }
        else { *p++ = (char)(0xE0 | (c >> 12)); *p++ = (char)(0x80 | ((c >> 6) & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F)); }
    }
    *p = 0;
    return out;
}

/* Copies UTF-8 text into the UTF-16 buffer of size characters (always terminated); returns the characters copied. */
static int to_utf16(const char *s, uint16_t *buf, int size)
{
    int n = 0;
    const unsigned char *p = (const unsigned char *)s;
    if (size <= 0) return 0;
    while (*p && n < size - 1) {
        uint16_t c;
        if (*p < 0x80) c = *p++;
        else if ((*p & 0xE0) == 0xC0 && p[1]) { c = (uint16_t)(((p[0] & 0x1F) << 6) | (p[1] & 0x3F)); p += 2; }
        else if ((*p & 0xF0) == 0xE0 && p[1] && p[2]) { c = (uint16_t)(((p[0] & 0x0F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F)); p += 3; }
        else { c = '?'; p++; }
        buf[n++] = c;
    }
    buf[n] = 0;
    return n;
}

static char *trim(char *s)
{
    while (isspace((unsigned char)*s)) s++;
    char *e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

int GetPrivateProfileStringW(const uint16_t *section, const uint16_t *key, const uint16_t *defaultValue,
                             uint16_t *returnValue, int size, const uint16_t *filePath)
{
    char *sec = to_utf8(section), *k = to_utf8(key), *def = to_utf8(defaultValue), *path = to_utf8(filePath);
    char line[4096], *found = NULL;
    int inSection = 0, n;
    FILE *f = fopen(path, "r");
    if (f) {
        while (!found && fgets(line, sizeof line, f)) {
            char *t = trim(line);
            if (t[0] == '[') {
                char *close = strchr(t, ']');
                if (close) { *close = 0; inSection = strcasecmp(trim(t + 1), sec) == 0; }
            } else if (inSection && t[0] != ';') {
                char *eq = strchr(t, '=');
                if (eq) {
                    *eq = 0;
                    if (strcasecmp(trim(t), k) == 0) {
                        char *v = trim(eq + 1);
                        size_t len = strlen(v);
                        if (len >= 2 && (v[0] == '"' || v[0] == '\'') && v[len - 1] == v[0]) { v[len - 1] = 0; v++; }
                        found = strdup(v);
                    }
                }
            }
        }
        fclose(f);
    }
    n = to_utf16(found ? found : trim(def), returnValue, size);
    free(found); free(sec); free(k); free(def); free(path);
    return n;
}

/* The name as the caller declares it (Mono looks up the name without the W suffix). */
int GetPrivateProfileString(const uint16_t *, const uint16_t *, const uint16_t *, uint16_t *, int, const uint16_t *)
    __attribute__((alias("GetPrivateProfileStringW")));
