/*
 * Stand-in for the few Win32 calls that the launchers make through DllImport and that Mono on
 * Linux does not have:
 *   kernel32 GetPrivateProfileString / WritePrivateProfileString (Play.IniNative): real INI
 *   reading and writing (sections and keys matched without case, the default value, the file
 *   created on first write, other lines kept as they are);
 *   user32 ReleaseCapture / SendMessage (MuLauncher's window drag): accepted and ignored, since
 *   the desktop here has no Win32 window manager to hand the drag to.
 * Strings arrive as UTF-16 (CharSet.Unicode) and files are read and written as UTF-8.
 * Build: gcc -shared -fPIC -o libwin32stub.so win32stub.c
 * Load: LD_PRELOAD=path/libwin32stub.so mono program.exe
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

typedef uint16_t wchar16;

static char *to_utf8(const wchar16 *s)
{
    size_t n = 0, i = 0, o = 0;
    char *out;
    if (!s) return NULL;
    while (s[n]) n++;
    out = malloc(n * 3 + 1);
    for (i = 0; i < n; i++) {
        unsigned c = s[i];
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = 0xC0 | (c >> 6); out[o++] = 0x80 | (c & 0x3F); }
        else { out[o++] = 0xE0 | (c >> 12); out[o++] = 0x80 | ((c >> 6) & 0x3F); out[o++] = 0x80 | (c & 0x3F); }
    }
    out[o] = 0;
    return out;
}

/* Copies UTF-8 text into a UTF-16 buffer of size units; returns the units written without the
 * terminating zero (size - 1 when the text was cut short, as the Win32 call does). */
static int to_utf16(const char *s, wchar16 *buf, int size)
{
    int o = 0;
    const unsigned char *p = (const unsigned char *)s;
    if (size <= 0) return 0;
    while (*p && o < size - 1) {
        unsigned c = *p++;
        if (c >= 0xE0 && p[0] && p[1]) { c = ((c & 0x0F) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = ((c & 0x1F) << 6) | (p[0] & 0x3F); p += 1; }
        buf[o++] = (wchar16)c;
    }
    buf[o] = 0;
    return o;
}

static char *unix_path(const wchar16 *path)
{
    char *p = to_utf8(path), *q;
    for (q = p; q && *q; q++) if (*q == '\\') *q = '/';
    return p;
}

static char *read_all(const char *path)
{
    FILE *f = fopen(path, "rb");
    long n;
    char *text;
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    n = ftell(f);
    fseek(f, 0, SEEK_SET);
    text = malloc(n + 1);
    n = (long)fread(text, 1, n, f);
    text[n] = 0;
    fclose(f);
    return text;
}

static void trim(const char **start, const char **end)
{
    while (*start < *end && isspace((unsigned char)**start)) (*start)++;
    while (*end > *start && isspace((unsigned char)(*end)[-1])) (*end)--;
}

static int same(const char *a, size_t alen, const char *b)
{
    return strlen(b) == alen && strncasecmp(a, b, alen) == 0;
}

/* Walks the lines of text; for the given section and key, reports where the value starts and
 * ends, where the key's whole line starts and ends, and where the section's last line ends. */
struct hit { const char *value, *value_end, *line, *line_end, *section_end; };

static int find_key(const char *text, const char *section, const char *key, struct hit *h)
{
    const char *p = text;
    int in_section = 0;
    memset(h, 0, sizeof *h);
    while (p && *p) {
        const char *eol = strchr(p, '\n');
        const char *next = eol ? eol + 1 : p + strlen(p);
        const char *s = p, *e = eol ? eol : next;
        trim(&s, &e);
        if (s < e && *s == '[') {
            const char *close = memchr(s, ']', e - s);
            const char *ns = s + 1, *ne = close ? close : e;
            trim(&ns, &ne);
            in_section = same(ns, ne - ns, section);
            if (in_section) h->section_end = next;
        } else if (in_section) {
            const char *eq = s < e ? memchr(s, '=', e - s) : NULL;
            if (s < e && *s != ';') h->section_end = next;
            if (eq && *s != ';') {
                const char *ks = s, *ke = eq, *vs = eq + 1, *ve = e;
                trim(&ks, &ke);
                trim(&vs, &ve);
                if (same(ks, ke - ks, key)) {
                    if (ve - vs >= 2 && (*vs == '"' || *vs == '\'') && ve[-1] == *vs) { vs++; ve--; }
                    h->value = vs; h->value_end = ve; h->line = p; h->line_end = next;
                    return 1;
                }
            }
        }
        p = next;
    }
    return 0;
}

int GetPrivateProfileString(const wchar16 *section, const wchar16 *key, const wchar16 *def,
                            wchar16 *buffer, int size, const wchar16 *file)
{
    char *path = unix_path(file), *text = path ? read_all(path) : NULL;
    char *s = to_utf8(section), *k = to_utf8(key), *result;
    struct hit h;
    int n;
    if (text && s && k && find_key(text, s, k, &h)) {
        result = strndup(h.value, h.value_end - h.value);
    } else {
        char *d = def ? to_utf8(def) : strdup("");
        const char *ds = d, *de = d + strlen(d);
        trim(&ds, &de);
        result = strndup(ds, de - ds);
        free(d);
    }
    n = to_utf16(result, buffer, size);
    free(result); free(path); free(text); free(s); free(k);
    return n;
}

int WritePrivateProfileString(const wchar16 *section, const wchar16 *key, const wchar16 *value,
                              const wchar16 *file)
{
    char *path = unix_path(file), *s = to_utf8(section), *k = to_utf8(key), *v = to_utf8(value);
    char *text, *line;
    FILE *f;
    struct hit h;
    int ok = 0;
    if (!path || !s || !k) goto done;
    text = read_all(path);
    if (!text) text = strdup("");
    line = malloc(strlen(k) + (v ? strlen(v) : 0) + 4);
    sprintf(line, "%s=%s\n", k, v ? v : "");
    f = fopen(path, "wb");
    if (f) {
        if (find_key(text, s, k, &h)) {
            fwrite(text, 1, h.line - text, f);
            if (v) fputs(line, f);
            fputs(h.line_end, f);
        } else if (!v) {
            fputs(text, f);
        } else if (h.section_end) {
            fwrite(text, 1, h.section_end - text, f);
            if (h.section_end > text && h.section_end[-1] != '\n') fputs("\n", f);
            fputs(line, f);
            fputs(h.section_end, f);
        } else {
            fputs(text, f);
            if (*text && text[strlen(text) - 1] != '\n') fputs("\n", f);
            fprintf(f, "[%s]\n%s", s, line);
        }
        ok = fclose(f) == 0;
    }
    free(line); free(text);
done:
    free(path); free(s); free(k); free(v);
    return ok;
}

int ReleaseCapture(void)
{
    return 1;
}

intptr_t SendMessage(intptr_t window, int message, int wparam, int lparam)
{
    (void)window; (void)message; (void)wparam; (void)lparam;
    return 0;
}
