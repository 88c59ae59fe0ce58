/*
 * Stand-in for the Windows kernel32 entry points the project imports (Utilities.IniFile and
 * Utilities.WinApi), built with gcc into libkernel32.so, which Mono loads through the dllmap in
 * Utilities.dll.config. INI files follow Windows' rules: '\' in a path is a folder separator,
 * section and key names match without regard to case, a missing file, section or key gives the
 * default, and writing creates the file and the section but not the folder.
 */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef struct { char **lines; int count; } Ini;

static char *unix_path(const char *path)
{
    char *p = strdup(path);
    for (char *c = p; *c; c++)
        if (*c == '\\') *c = '/';
    return p;
}

static char *trim(char *s)
{
    while (isspace((unsigned char)*s)) s++;
    char *end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) *--end = 0;
    return s;
}

static int load(const char *path, Ini *ini)
{
    ini->lines = NULL;
    ini->count = 0;
    char *file = unix_path(path);
    FILE *f = fopen(file, "rb");
    free(file);
    if (!f) return 0;
    char buf[4096];
    while (fgets(buf, sizeof buf, f)) {
        buf[strcspn(buf, "\r\n")] = 0;
        ini->lines = realloc(ini->lines, sizeof(char *) * (ini->count + 1));
        ini->lines[ini->count++] = strdup(buf);
    }
    fclose(f);
    return 1;
}

static void release(Ini *ini)
{
    for (int i = 0; i < ini->count; i++) free(ini->lines[i]);
    free(ini->lines);
}

/* Whether the line is "[name]" for the given section. */
static int is_section(const char *line, const char *section)
{
    char *copy = strdup(line), *t = trim(copy);
    int match = 0;
    size_t n = strlen(t);
    if (n >= 2 && t[0] == '[' && t[n - 1] == ']') {
        t[n - 1] = 0;
        match = section ? strcasecmp(trim(t + 1), section) == 0 : 1;
    }
    free(copy);
    return match;
}

/* The value of "key=value" when the line holds the key, else NULL (caller frees). */
static char *key_value(const char *line, const char *key)
{
    const char *eq = strchr(line, '=');
    if (!eq) return NULL;
    char *name = strndup(line, eq - line);
    int match = strcasecmp(trim(name), key) == 0;
    free(name);
    if (!match) return NULL;
    char *value = strdup(eq + 1), *t = trim(value);
    memmove(value, t, strlen(t) + 1);
    return value;
}

/* Finds the key in the section: returns its line index and value, or -1. */
static int find(Ini *ini, const char *section, const char *key, char **value, int *section_end)
{
    int in = 0;
    *section_end = -1;
    for (int i = 0; i < ini->count; i++) {
        if (is_section(ini->lines[i], NULL)) {
            in = is_section(ini->lines[i], section);
            if (in) *section_end = i;
            continue;
        }
        if (!in) continue;
        if (trim(ini->lines[i])[0] != 0) *section_end = i;
        char *v = key_value(ini->lines[i], key);
        if (v) {
            *value = v;
            return i;
        }
    }
    return -1;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *ret, int size, const char *path)
{
    Ini ini;
    char *value = NULL;
    int end;
    if (size <= 0) return 0;
    if (section && key && load(path, &ini)) {
        find(&ini, section, key, &value, &end);
        release(&ini);
    }
    char *defcopy = strdup(def ? def : "");
    const char *text = value ? value : trim(defcopy);
    strncpy(ret, text, size - 1);
    ret[size - 1] = 0;
    free(value);
    free(defcopy);
    return (int)strlen(ret);
}

int GetPrivateProfileInt(const char *section, const char *key, int def, const char *path)
{
    char buf[64];
    if (GetPrivateProfileString(section, key, "", buf, sizeof buf, path) == 0) return def;
    return (int)strtol(buf, NULL, 10);
}

int64_t WritePrivateProfileString(const char *section, const char *key, const char *val, const char *path)
{
    Ini ini;
    char *value = NULL;
    int end;
    if (!section || !key || !val) return 0;
    load(path, &ini);
    int line = find(&ini, section, key, &value, &end);
    free(value);
    char *file = unix_path(path);
    FILE *f = fopen(file, "wb");
    free(file);
    if (!f) {
        release(&ini);
        return 0;
    }
    for (int i = 0; i < ini.count; i++) {
        if (i == line) fprintf(f, "%s=%s\r\n", key, val);
        else fprintf(f, "%s\r\n", ini.lines[i]);
        if (line < 0 && i == end) fprintf(f, "%s=%s\r\n", key, val);
    }
    if (line < 0 && end < 0) fprintf(f, "[%s]\r\n%s=%s\r\n", section, key, val);
    fclose(f);
    release(&ini);
    return 1;
}

int Wow64EnableWow64FsRedirection(int enable)
{
    (void)enable;
    return 1;
}
