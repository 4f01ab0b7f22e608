/*
 * STAND-IN for the Windows kernel32 profile (ini file) functions GetPrivateProfileInt and
 * GetPrivateProfileString. It is not Windows code: it is a small reader written for this project
 * so that TGConfig (src/TGConfig.cs) can run on Mono/Linux, mapped in by a Mono dllmap
 * (kernel32.dll -> libtgprofile.so). Only the behaviour the caller relies on is covered:
 *   - the file name arrives Windows-style ("/abs/dir\PelvivelV5.ini"); every '\' is read as '/';
 *   - "[section]" headers, "key=value" lines, blanks around names and values trimmed,
 *     lines starting with ';' or '#' are comments, section and key names compare
 *     case-insensitively, the first matching key wins;
 *   - a missing file, section or key yields the caller's default; a key present with an empty
 *     value reads as "" for the string call and as the default for the int call (as Windows).
 * Strings are UTF-8 char* as Mono marshals them. Quote stripping, NULL-section/NULL-key
 * enumeration and writing are not provided.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* Trims blanks at both ends in place; returns the new start. */
static char *trim(char *s)
{
    char *e;
    while (*s && isspace((unsigned char)*s)) s++;
    e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = '\0';
    return s;
}

/* Looks up section/key in the file. On success returns a malloc'd copy of the trimmed value
 * (possibly ""), otherwise NULL. */
static char *ini_lookup(const char *section, const char *key, const char *file)
{
    char *path, *p, *line = NULL, *value = NULL;
    size_t cap = 0;
    int in_section = 0;
    FILE *f;

    if (!section || !key || !file) return NULL;
    path = strdup(file);
    if (!path) return NULL;
    for (p = path; *p; p++)
        if (*p == '\\') *p = '/';
    f = fopen(path, "r");
    free(path);
    if (!f) return NULL;

    while (!value && getline(&line, &cap, f) != -1) {
        char *s = trim(line), *eq;
        if (*s == '\0' || *s == ';' || *s == '#') continue;
        if (*s == '[') {
            char *close = strchr(s, ']');
            if (close) *close = '\0';
            in_section = strcasecmp(trim(s + 1), section) == 0;
            continue;
        }
        if (!in_section || !(eq = strchr(s, '='))) continue;
        *eq = '\0';
        if (strcasecmp(trim(s), key) == 0) value = strdup(trim(eq + 1));
    }
    free(line);
    fclose(f);
    return value;
}

int GetPrivateProfileInt(const char *lpAppName, const char *lpKeyName, int nDefault,
                         const char *lpFileName)
{
    char *value = ini_lookup(lpAppName, lpKeyName, lpFileName), *p;
    unsigned int n = 0;
    int neg = 0;

    if (!value || !*value) { free(value); return nDefault; }
    /* Leading decimal integer with optional sign; no digits gives 0. */
    p = value;
    if (*p == '-' || *p == '+') neg = (*p++ == '-');
    while (isdigit((unsigned char)*p)) n = n * 10u + (unsigned int)(*p++ - '0');
    free(value);
    return neg ? -(int)n : (int)n;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *retVal, int size, const char *filePath)
{
    char *value = ini_lookup(section, key, filePath);
    const char *src = value ? value : (def ? def : "");
    size_t n;

    if (!retVal || size <= 0) { free(value); return 0; }
    n = strlen(src);
    if (n > (size_t)size - 1) n = (size_t)size - 1;
    memcpy(retVal, src, n);
    retVal[n] = '\0';
    free(value);
    return (int)n;
}
