/* Stand-in for the Windows Installer engine (msi.dll), built as libmsi.so for the real DTF package
 * (Microsoft.Deployment.WindowsInstaller). It keeps one session's properties in memory and prints
 * what the installer's log would show: each message record as a line, and each property change.
 * Strings are UTF-16, as DTF passes them. Record handles start at kFirstRecord; any other handle
 * names the one session. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef uint16_t wchar;

enum { kSuccess = 0, kInvalidHandle = 6, kInvalidParameter = 87, kMoreData = 234, kFirstRecord = 1000 };

struct property { wchar *name, *value; };
struct record { unsigned count; wchar **fields; };

static struct property *properties;
static size_t propertyCount;
static struct record **records;
static size_t recordCount;

static size_t wlen(const wchar *s)
{
    size_t n = 0;
    while (s && s[n])
        n++;
    return n;
}

static wchar *wdup(const wchar *s)
{
    size_t n = wlen(s);
    wchar *copy = calloc(n + 1, sizeof(wchar));
    if (n)
        memcpy(copy, s, n * sizeof(wchar));
    return copy;
}

static int wsame(const wchar *a, const wchar *b)
{
    size_t n = wlen(a);
    return n == wlen(b) && (n == 0 || memcmp(a, b, n * sizeof(wchar)) == 0);
}

/* Writes a UTF-16 string to stdout as UTF-8. */
static void put(const wchar *s)
{
    for (size_t i = 0, n = wlen(s); i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80)
            putchar(c);
        else if (c < 0x800)
            printf("%c%c", 0xC0 | c >> 6, 0x80 | (c & 0x3F));
        else if (c < 0x10000)
            printf("%c%c%c", 0xE0 | c >> 12, 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
        else
            printf("%c%c%c%c", 0xF0 | c >> 18, 0x80 | (c >> 12 & 0x3F), 0x80 | (c >> 6 & 0x3F), 0x80 | (c & 0x3F));
    }
}

static struct property *find(const wchar *name)
{
    for (size_t i = 0; i < propertyCount; i++)
        if (wsame(properties[i].name, name))
            return &properties[i];
    return NULL;
}

static struct record *get(int handle)
{
    size_t i = (size_t)(handle - kFirstRecord);
    return handle >= kFirstRecord && i < recordCount ? records[i] : NULL;
}

int MsiCreateRecord(unsigned count)
{
    size_t i = 0;
    while (i < recordCount && records[i])
        i++;
    if (i == recordCount)
        records = realloc(records, ++recordCount * sizeof *records);
    records[i] = calloc(1, sizeof **records);
    records[i]->count = count;
    records[i]->fields = calloc(count + 1, sizeof(wchar *));
    return kFirstRecord + (int)i;
}

unsigned MsiRecordGetFieldCount(int hRecord)
{
    struct record *r = get(hRecord);
    return r ? r->count : (unsigned)-1;
}

unsigned MsiRecordSetString(int hRecord, unsigned field, const wchar *value)
{
    struct record *r = get(hRecord);
    if (!r)
        return kInvalidHandle;
    if (field > r->count)
        return kInvalidParameter;
    free(r->fields[field]);
    r->fields[field] = wdup(value);
    return kSuccess;
}

unsigned MsiCloseHandle(int handle)
{
    struct record *r = get(handle);
    if (r) {
        for (unsigned f = 0; f <= r->count; f++)
            free(r->fields[f]);
        free(r->fields);
        free(r);
        records[handle - kFirstRecord] = NULL;
    }
    return kSuccess;
}

/* A message prints its record's format text (field 0) as one line. */
int MsiProcessMessage(int hInstall, unsigned type, int hRecord)
{
    struct record *r = get(hRecord);
    if (!r)
        return -1;
    put(r->fields[0]);
    putchar('\n');
    fflush(stdout);
    return 0;
}

int MsiGetMode(int hInstall, unsigned runMode)
{
    return 0;
}

/* A property that is not set reads as empty; a short buffer gets kMoreData and the length needed. */
unsigned MsiGetProperty(int hInstall, const wchar *name, wchar *buffer, unsigned *length)
{
    struct property *p = find(name);
    size_t n = p ? wlen(p->value) : 0;
    if (!buffer || *length <= n) {
        *length = (unsigned)n;
        return buffer ? kMoreData : kSuccess;
    }
    if (n)
        memcpy(buffer, p->value, n * sizeof(wchar));
    buffer[n] = 0;
    *length = (unsigned)n;
    return kSuccess;
}

/* An empty value deletes the property. */
unsigned MsiSetProperty(int hInstall, const wchar *name, const wchar *value)
{
    struct property *p = find(name);
    if (!wlen(name))
        return kInvalidParameter;
    if (p ? wsame(p->value, value) : !wlen(value))
        return kSuccess;
    printf("PROPERTY CHANGE: %s ", !p ? "Adding" : wlen(value) ? "Modifying" : "Deleting");
    put(name);
    if (!p) {
        printf(" property. Its value is '");
        put(value);
        properties = realloc(properties, ++propertyCount * sizeof *properties);
        p = &properties[propertyCount - 1];
        p->name = wdup(name);
        p->value = wdup(value);
    } else if (wlen(value)) {
        printf(" property. Its current value is '");
        put(p->value);
        printf("'. Its new value: '");
        put(value);
        free(p->value);
        p->value = wdup(value);
    } else {
        printf(" property. Its current value is '");
        put(p->value);
        free(p->name);
        free(p->value);
        *p = properties[--propertyCount];
    }
    printf("'.\n");
    fflush(stdout);
    return kSuccess;
}
