/*
 * Stand-in for the three profile (INI file) functions of Windows' kernel32 that IniClass calls:
 * WritePrivateProfileString, GetPrivateProfileString and GetPrivateProfileSection. The build
 * compiles it into libkernel32.so beside Imaging.Utility.dll, where Mono looks for "kernel32".
 * Sections and keys match without regard to case; lines keep their order and line endings.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

typedef struct
{
    char **lines;
    int count;
    int crlf;
} IniFile;

static void ini_free(IniFile *ini)
{
    for (int i = 0; i < ini->count; i++)
        free(ini->lines[i]);
    free(ini->lines);
}

/* Reads the file into lines without their line ends; a missing file gives no lines. */
static void ini_load(const char *path, IniFile *ini)
{
    ini->lines = NULL;
    ini->count = 0;
    ini->crlf = 0;

    FILE *f = fopen(path, "rb");
    if (f == NULL)
        return;

    char *line = NULL;
    size_t cap = 0;
    ssize_t len;
    while ((len = getline(&line, &cap, f)) != -1)
    {
        while (len > 0 && (line[len - 1] == '\n' || line[len - 1] == '\r'))
        {
            if (line[len - 1] == '\r')
                ini->crlf = 1;
            line[--len] = '\0';
        }
        ini->lines = realloc(ini->lines, (ini->count + 1) * sizeof(char *));
        ini->lines[ini->count++] = strdup(line);
    }
    free(line);
    fclose(f);
}

static int ini_save(const char *path, IniFile *ini)
{
    FILE *f = fopen(path, "wb");
    if (f == NULL)
        return 0;
    for (int i = 0; i < ini->count; i++)
        fprintf(f, "%s%s", ini->lines[i], ini->crlf ? "\r\n" : "\n");
    fclose(f);
    return 1;
}

static void ini_insert(IniFile *ini, int at, const char *text)
{
    ini->lines = realloc(ini->lines, (ini->count + 1) * sizeof(char *));
    memmove(&ini->lines[at + 1], &ini->lines[at], (ini->count - at) * sizeof(char *));
    ini->lines[at] = strdup(text);
    ini->count++;
}

/* Copies s[start, end) with the white space at both ends removed. */
static char *trimmed(const char *start, const char *end)
{
    while (start < end && isspace((unsigned char)*start))
        start++;
    while (end > start && isspace((unsigned char)end[-1]))
        end--;
    return strndup(start, end - start);
}

/* The section name of a "[name]" line, or NULL for any other line. */
static char *section_name(const char *line)
{
    const char *open = line;
    while (isspace((unsigned char)*open))
        open++;
    const char *close = strchr(open, ']');
    if (*open != '[' || close == NULL)
        return NULL;
    return trimmed(open + 1, close);
}

/* The key of a "key=value" line, or NULL for a line without '='. */
static char *key_name(const char *line)
{
    const char *equals = strchr(line, '=');
    return equals == NULL ? NULL : trimmed(line, equals);
}

static char *value_of(const char *line)
{
    const char *equals = strchr(line, '=');
    return trimmed(equals + 1, line + strlen(line));
}

/* Index of the section's header line, or -1; *end is set to the line after the section. */
static int find_section(IniFile *ini, const char *section, int *end)
{
    int header = -1;
    for (int i = 0; i < ini->count; i++)
    {
        char *name = section_name(ini->lines[i]);
        if (name == NULL)
            continue;
        int match = strcasecmp(name, section) == 0;
        free(name);
        if (header != -1)
        {
            *end = i;
            return header;
        }
        if (match)
            header = i;
    }
    *end = ini->count;
    return header;
}

static int find_key(IniFile *ini, int header, int end, const char *key)
{
    for (int i = header + 1; i < end; i++)
    {
        char *name = key_name(ini->lines[i]);
        if (name == NULL)
            continue;
        int match = strcasecmp(name, key) == 0;
        free(name);
        if (match)
            return i;
    }
    return -1;
}

/* Sets key to val in section, creating the file, section or key as needed; a NULL val deletes the key. */
long WritePrivateProfileString(const char *section, const char *key, const char *val, const char *filePath)
{
    if (section == NULL || key == NULL || filePath == NULL)
        return 0;

    IniFile ini;
    ini_load(filePath, &ini);

    int end;
    int header = find_section(&ini, section, &end);
    int line = header == -1 ? -1 : find_key(&ini, header, end, key);

    if (val == NULL)
    {
        if (line != -1)
        {
            free(ini.lines[line]);
            memmove(&ini.lines[line], &ini.lines[line + 1], (ini.count - line - 1) * sizeof(char *));
            ini.count--;
        }
    }
    else
    {
        char *entry = malloc(strlen(key) + strlen(val) + 2);
        sprintf(entry, "%s=%s", key, val);
        if (line != -1)
        {
            free(ini.lines[line]);
            ini.lines[line] = entry;
            entry = NULL;
        }
        else if (header != -1)
        {
            /* after the section's last non-blank line */
            int at = end;
            while (at > header + 1 && ini.lines[at - 1][0] == '\0')
                at--;
            ini_insert(&ini, at, entry);
        }
        else
        {
            char *title = malloc(strlen(section) + 3);
            sprintf(title, "[%s]", section);
            ini_insert(&ini, ini.count, title);
            ini_insert(&ini, ini.count, entry);
            free(title);
        }
        free(entry);
    }

    int saved = ini_save(filePath, &ini);
    ini_free(&ini);
    return saved;
}

/* Copies the key's value, or def when the key is missing, into retval; returns its length. */
int GetPrivateProfileString(const char *section, const char *key, const char *def, char *retval, int size, const char *filePath)
{
    if (retval == NULL || size <= 0)
        return 0;

    IniFile ini;
    ini_load(filePath, &ini);

    char *found = NULL;
    int end;
    int header = section == NULL || key == NULL ? -1 : find_section(&ini, section, &end);
    int line = header == -1 ? -1 : find_key(&ini, header, end, key);
    if (line != -1)
        found = value_of(ini.lines[line]);

    const char *value = found != NULL ? found : (def != NULL ? def : "");
    int length = (int)strlen(value);
    if (length > size - 1)
        length = size - 1;
    memcpy(retval, value, length);
    retval[length] = '\0';

    free(found);
    ini_free(&ini);
    return length;
}

/* Fills retval with the section's "key=value" entries, each ended by a NUL, and one NUL more. */
int GetPrivateProfileSection(const char *section, char *retval, int size, const char *filepath)
{
    if (retval == NULL || size < 2)
        return 0;

    IniFile ini;
    ini_load(filepath, &ini);

    int used = 0;
    int end;
    int header = section == NULL ? -1 : find_section(&ini, section, &end);
    for (int i = header + 1; header != -1 && i < end; i++)
    {
        char *name = key_name(ini.lines[i]);
        if (name == NULL)
            continue;
        char *value = value_of(ini.lines[i]);
        int length = (int)(strlen(name) + 1 + strlen(value));
        if (used + length + 2 <= size)
        {
            sprintf(retval + used, "%s=%s", name, value);
            used += length + 1;
        }
        free(name);
        free(value);
    }
    retval[used] = '\0';
    if (used == 0)
        retval[1] = '\0';

    ini_free(&ini);
    return used;
}
