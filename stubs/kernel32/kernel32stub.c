/*
 * Stand-in for the kernel32.dll functions on the suite's MSI and ThinApp paths that Mono lacks
 * (built as libkernel32stub.so): GetShortPathName, GetLongPathName, GetPrivateProfileString,
 * WritePrivateProfileString. Each comes as ...W (UTF-16, CharSet.Unicode) and ...A (UTF-8: Mono's
 * marshalling of CharSet.Ansi/Auto and LPTStr strings). A file system without 8.3 names gives the
 * path back as it is; the profile functions read and write the INI file.
 * LoadLibraryExW and FormatMessageW, which DTF calls for its error messages, find nothing.
 */
#include <glib.h>
#include <stdint.h>
#include <string.h>
#include <stdio.h>

typedef uint16_t WCHAR;

/* A Windows path as this file system has it: backslashes become slashes, the \\?\ prefix goes. */
static char *local_path(const char *path)
{
    char *p = g_strdup(path ? path : "");
    if (g_str_has_prefix(p, "\\\\?\\"))
        memmove(p, p + 4, strlen(p + 4) + 1);
    for (char *c = p; *c; c++)
        if (*c == '\\')
            *c = '/';
    return p;
}

static char *u8(const WCHAR *s)
{
    return s ? g_utf16_to_utf8(s, -1, NULL, NULL, NULL) : NULL;
}

/* The path as given when it exists: its length, or the size needed (with the terminator) when the
   buffer is too small, or 0 when it does not exist. */
static int same_path(const char *path, char **out)
{
    char *local = local_path(path);
    int exists = path && g_file_test(local, G_FILE_TEST_EXISTS);
    g_free(local);
    *out = exists ? g_strdup(path) : NULL;
    return exists;
}

int GetShortPathNameA(const char *path, char *buf, int size)
{
    char *p;
    if (!same_path(path, &p))
        return 0;
    int len = strlen(p);
    if (!buf || len >= size)
        return g_free(p), len + 1;
    memcpy(buf, p, len + 1);
    g_free(p);
    return len;
}

int GetShortPathNameW(const WCHAR *path, WCHAR *buf, int size)
{
    char *in = u8(path), *p;
    int ok = same_path(in, &p);
    g_free(in);
    if (!ok)
        return 0;
    glong len = 0;
    gunichar2 *w = g_utf8_to_utf16(p, -1, NULL, &len, NULL);
    g_free(p);
    if (!buf || len >= size)
        return g_free(w), len + 1;
    memcpy(buf, w, (len + 1) * sizeof(WCHAR));
    g_free(w);
    return len;
}

int GetLongPathNameA(const char *path, char *buf, int size)
{
    return GetShortPathNameA(path, buf, size);
}

int GetLongPathNameW(const WCHAR *path, WCHAR *buf, int size)
{
    return GetShortPathNameW(path, buf, size);
}

/* ---- INI files: "[section]" lines, "key=value" lines, names matched without case ---- */

static gboolean is_section(const char *line, const char *section)
{
    const char *s = line + strspn(line, " \t");
    if (*s != '[')
        return FALSE;
    const char *e = strchr(s, ']');
    if (!e)
        return FALSE;
    char *name = g_strstrip(g_strndup(s + 1, e - s - 1));
    gboolean match = section == NULL || !g_ascii_strcasecmp(name, section);
    g_free(name);
    return match;
}

/* The key of a "key=value" line (NULL for other lines), the value in *value. */
static char *line_key(const char *line, char **value)
{
    const char *eq = strchr(line, '=');
    const char *s = line + strspn(line, " \t");
    if (!eq || *s == ';' || *s == '[')
        return NULL;
    if (value) {
        *value = g_strstrip(g_strdup(eq + 1));
        size_t n = strlen(*value);
        if (n >= 2 && (**value == '"' || **value == '\'') && (*value)[n - 1] == **value) {
            memmove(*value, *value + 1, n - 2);
            (*value)[n - 2] = 0;
        }
    }
    return g_strstrip(g_strndup(line, eq - line));
}

static char **read_lines(const char *file)
{
    char *path = local_path(file), *text = NULL;
    gboolean ok = g_file_get_contents(path, &text, NULL, NULL);
    g_free(path);
    if (!ok)
        return NULL;
    char **lines = g_strsplit(text, "\n", -1);
    g_free(text);
    for (char **l = lines; *l; l++)
        g_strchomp(*l);
    return lines;
}

/* The value of section/key; with no key, the section's keys; with no section, the sections:
   such lists are NUL-separated with a second NUL at the end. */
static GString *profile_get(const char *section, const char *key, const char *def, const char *file)
{
    char **lines = read_lines(file);
    GString *out = g_string_new(NULL);
    gboolean in = FALSE, found = FALSE;
    for (char **l = lines; l && *l && !found; l++) {
        char *value = NULL, *k;
        if (is_section(*l, NULL)) {
            in = is_section(*l, section);
            if (!section) {
                const char *s = strchr(*l, '[') + 1;
                char *name = g_strstrip(g_strndup(s, strchr(s, ']') - s));
                g_string_append_len(out, name, strlen(name) + 1);
                g_free(name);
            }
        } else if (in && section && (k = line_key(*l, &value))) {
            if (!key)
                g_string_append_len(out, k, strlen(k) + 1);
            else if (!g_ascii_strcasecmp(k, key))
                g_string_assign(out, value), found = TRUE;
            g_free(k);
            g_free(value);
        }
    }
    g_strfreev(lines);
    if (key && section && !found)
        g_string_assign(out, def ? def : "");
    return out;
}

/* Copies as much as fits, NUL-terminated; the count copied without the terminator. */
static int copy_out(GString *v, gboolean list, char *buf, int size)
{
    if (!buf || size <= 0)
        return 0;
    int n = (int)v->len < size - 1 ? (int)v->len : size - 1;
    if (list && (int)v->len > size - 2)
        n = size > 2 ? size - 2 : 0, buf[n + 1] = 0;
    memcpy(buf, v->str, n);
    buf[n] = 0;
    return n;
}

int GetPrivateProfileStringA(const char *section, const char *key, const char *def, char *buf, int size, const char *file)
{
    GString *v = profile_get(section, key, def, file);
    int n = copy_out(v, !section || !key, buf, size);
    g_string_free(v, TRUE);
    return n;
}

int GetPrivateProfileStringW(const WCHAR *section, const WCHAR *key, const WCHAR *def, WCHAR *buf, int size, const WCHAR *file)
{
    char *s = u8(section), *k = u8(key), *d = u8(def), *f = u8(file);
    GString *v = profile_get(s, k, d, f);
    glong len = 0;
    gunichar2 *w = g_utf8_to_utf16(v->str, v->len, NULL, &len, NULL);
    int n = 0;
    if (buf && size > 0) {
        gboolean list = !s || !k;
        n = len < size - 1 ? len : size - 1;
        if (list && len > size - 2)
            n = size > 2 ? size - 2 : 0, buf[n + 1] = 0;
        memcpy(buf, w, n * sizeof(WCHAR));
        buf[n] = 0;
    }
    g_free(w); g_free(s); g_free(k); g_free(d); g_free(f);
    g_string_free(v, TRUE);
    return n;
}

/* Sets section/key to value, adding what is missing; no value removes the key, no key the section. */
static long profile_write(const char *section, const char *key, const char *value, const char *file)
{
    if (!section || !file)
        return 0;
    char **lines = read_lines(file);
    GString *out = g_string_new(NULL);
    gboolean in = FALSE, seen = FALSE, done = FALSE;
    for (char **l = lines; l && *l; l++) {
        if (!**l && !l[1])
            break;   /* the empty piece after the last newline */
        if (is_section(*l, NULL)) {
            if (in && !done && key && value)
                g_string_append_printf(out, "%s=%s\n", key, value), done = TRUE;
            in = is_section(*l, section);
            seen |= in;
        }
        if (in && !key)
            continue;
        char *k = in ? line_key(*l, NULL) : NULL;
        if (k && !g_ascii_strcasecmp(k, key)) {
            if (value && !done)
                g_string_append_printf(out, "%s=%s\n", k, value);
            done = TRUE;
        } else
            g_string_append_printf(out, "%s\n", *l);
        g_free(k);
    }
    if (key && value && !done) {
        if (!seen)
            g_string_append_printf(out, "[%s]\n", section);
        g_string_append_printf(out, "%s=%s\n", key, value);
    }
    char *path = local_path(file);
    gboolean ok = g_file_set_contents(path, out->str, out->len, NULL);
    g_free(path);
    g_strfreev(lines);
    g_string_free(out, TRUE);
    return ok;
}

long WritePrivateProfileStringA(const char *section, const char *key, const char *value, const char *file)
{
    return profile_write(section, key, value, file);
}

long WritePrivateProfileStringW(const WCHAR *section, const WCHAR *key, const WCHAR *value, const WCHAR *file)
{
    char *s = u8(section), *k = u8(key), *v = u8(value), *f = u8(file);
    long ret = profile_write(s, k, v, f);
    g_free(s); g_free(k); g_free(v); g_free(f);
    return ret;
}

/* ---- DTF's error messages: no Windows module or system message table is here ---- */

void *LoadLibraryExW(const WCHAR *file, void *reserved, uint32_t flags)
{
    return NULL;
}

uint32_t FormatMessageW(uint32_t flags, const void *source, uint32_t id, uint32_t lang, WCHAR *buf, uint32_t size, void *args)
{
    return 0;
}
