/* Stand-in for the Windows DLLs that the library imports (kernel32.dll, wininet.dll), for Mono on Linux:
 * GetProfileStringW reads a key of a section of win.ini in the folder named by WINDIR (default value when there is
 * none); InternetSetOption does nothing and reports success. Mapped by ElleLix.HistClient.Database.dll.config. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef uint16_t wchar16;

/* UTF-16 -> UTF-8 (NUL terminated, at most cap-1 bytes). */
static void to_utf8(const wchar16 *in, char *out, size_t cap)
{
    size_t n = 0;
    for (; in && *in && n + 4 < cap; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (in[1] - 0xDC00);
            in++;
        }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | ((c >> 12) & 0x3F)); out[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

/* UTF-8 -> UTF-16 into buf of size units, NUL terminated; returns the units written (without the NUL). */
static uint32_t to_utf16(const char *in, wchar16 *buf, uint32_t size)
{
    const unsigned char *s = (const unsigned char *)in;
    uint32_t n = 0;
    if (size == 0) return 0;
    while (*s) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- > 0 && (*s & 0xC0) == 0x80) c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 > size - 1) break;
            c -= 0x10000;
            buf[n++] = (wchar16)(0xD800 + (c >> 10));
            buf[n++] = (wchar16)(0xDC00 + (c & 0x3FF));
        } else {
            if (n + 1 > size - 1) break;
            buf[n++] = (wchar16)c;
        }
    }
    buf[n] = 0;
    return n;
}

static char *trim(char *s)
{
    char *e;
    while (*s == ' ' || *s == '\t') s++;
    e = s + strlen(s);
    while (e > s && (e[-1] == ' ' || e[-1] == '\t' || e[-1] == '\r' || e[-1] == '\n')) *--e = 0;
    return s;
}

/* Finds [app] key=value in $WINDIR/win.ini (names compared without case); copies the value into out. */
static int read_win_ini(const char *app, const char *key, char *out, size_t cap)
{
    const char *dir = getenv("WINDIR");
    char path[4096], line[4096];
    int in_section = 0, found = 0;
    FILE *f;
    if (!dir || !*dir) return 0;
    snprintf(path, sizeof path, "%s/win.ini", dir);
    f = fopen(path, "r");
    if (!f) return 0;
    while (!found && fgets(line, sizeof line, f)) {
        char *s = trim(line), *eq;
        if (*s == '[') {
            char *end = strchr(s, ']');
            if (end) *end = 0;
            in_section = strcasecmp(trim(s + 1), app) == 0;
        } else if (in_section && *s != ';' && (eq = strchr(s, '=')) != NULL) {
            *eq = 0;
            if (strcasecmp(trim(s), key) == 0) {
                char *v = trim(eq + 1);
                size_t len = strlen(v);
                if (len >= 2 && (v[0] == '"' || v[0] == '\'') && v[len - 1] == v[0]) { v[len - 1] = 0; v++; }
                snprintf(out, cap, "%s", v);
                found = 1;
            }
        }
    }
    fclose(f);
    return found;
}

uint32_t GetProfileStringW(const wchar16 *app, const wchar16 *key, const wchar16 *def, wchar16 *buf, uint32_t size)
{
    char app8[1024], key8[1024], value[4096];
    uint32_t n;
    to_utf8(app, app8, sizeof app8);
    to_utf8(key, key8, sizeof key8);
    if (!app || !key || !read_win_ini(app8, key8, value, sizeof value))
        to_utf8(def, value, sizeof value);
    n = buf ? to_utf16(value, buf, size) : 0;
    errno = 0;
    return n;
}

int InternetSetOption(void *handle, int option, void *buffer, int length)
{
    (void)handle; (void)option; (void)buffer; (void)length;
    errno = 0;
    return 1;
}

int InternetSetOptionW(void *handle, int option, void *buffer, int length)
{
    return InternetSetOption(handle, option, buffer, length);
}

int InternetSetOptionA(void *handle, int option, void *buffer, int length)
{
    return InternetSetOption(handle, option, buffer, length);
}
