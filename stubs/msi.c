/* Stand-in for Windows Installer (msi.dll), which this machine lacks: a plain native library that
 * DTF's P/Invoke reaches under Mono as libmsi.so. It keeps each session's properties in memory, per
 * session handle (any number the caller picks), and prints each logged message and each property
 * change to standard output, as an installer log does. Only the exports that Session's property
 * indexer and Session.Log call are here. Strings are UTF-16. Build: gcc -shared -fPIC -o libmsi.so msi.c */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA 234

typedef uint16_t wchar16;

struct property { int session; wchar16 *name, *value; struct property *next; };
struct record { int handle; unsigned count; wchar16 **fields; struct record *next; };

static struct property *properties;
static struct record *records;
static int next_record_handle = 0x40000000;

static size_t length16(const wchar16 *s) { size_t n = 0; while (s && s[n]) n++; return n; }

static wchar16 *copy16(const wchar16 *s)
{
    size_t n = length16(s);
    wchar16 *copy = malloc((n + 1) * sizeof(wchar16));
    if (n) memcpy(copy, s, n * sizeof(wchar16));
    copy[n] = 0;
    return copy;
}

static int equal16(const wchar16 *a, const wchar16 *b)
{
    size_t n = length16(a);
    return n == length16(b) && memcmp(a, b, n * sizeof(wchar16)) == 0;
}

static void print16(const wchar16 *s)
{
    for (size_t i = 0; s && s[i]; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) putchar(c);
        else if (c < 0x800) { putchar(0xC0 | c >> 6); putchar(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { putchar(0xE0 | c >> 12); putchar(0x80 | (c >> 6 & 0x3F)); putchar(0x80 | (c & 0x3F)); }
        else { putchar(0xF0 | c >> 18); putchar(0x80 | (c >> 12 & 0x3F)); putchar(0x80 | (c >> 6 & 0x3F)); putchar(0x80 | (c & 0x3F)); }
    }
}

static struct property *find_property(int session, const wchar16 *name)
{
    for (struct property *p = properties; p; p = p->next)
        if (p->session == session && equal16(p->name, name)) return p;
    return NULL;
}

static struct record *find_record(int handle)
{
    for (struct record *r = records; r; r = r->next)
        if (r->handle == handle) return r;
    return NULL;
}

int MsiGetMode(int install, unsigned run_mode) { return 0; }

unsigned MsiGetPropertyW(int install, const wchar16 *name, wchar16 *buffer, unsigned *size)
{
    struct property *p = find_property(install, name);
    const wchar16 *value = p ? p->value : NULL;
    size_t n = length16(value);
    if (*size <= n) {
        *size = n;
        return ERROR_MORE_DATA;
    }
    if (n) memcpy(buffer, value, n * sizeof(wchar16));
    buffer[n] = 0;
    *size = n;
    return ERROR_SUCCESS;
}

unsigned MsiSetPropertyW(int install, const wchar16 *name, const wchar16 *value)
{
    struct property *p = find_property(install, name);
    if (!p) {
        p = calloc(1, sizeof *p);
        p->session = install;
        p->name = copy16(name);
        p->next = properties;
        properties = p;
    }
    free(p->value);
    p->value = copy16(value);
    printf("PROPERTY CHANGE: ");
    print16(name);
    printf(" = '");
    print16(p->value);
    printf("'\n");
    fflush(stdout);
    return ERROR_SUCCESS;
}

int MsiCreateRecord(unsigned count)
{
    struct record *r = calloc(1, sizeof *r);
    r->handle = next_record_handle++;
    r->count = count;
    r->fields = calloc(count + 1, sizeof(wchar16 *));
    r->next = records;
    records = r;
    return r->handle;
}

unsigned MsiRecordGetFieldCount(int record)
{
    struct record *r = find_record(record);
    return r ? r->count : (unsigned)-1;
}

unsigned MsiRecordSetStringW(int record, unsigned field, const wchar16 *value)
{
    struct record *r = find_record(record);
    if (!r) return ERROR_INVALID_HANDLE;
    if (field > r->count) return ERROR_SUCCESS;
    free(r->fields[field]);
    r->fields[field] = copy16(value);
    return ERROR_SUCCESS;
}

int MsiProcessMessage(int install, unsigned message_type, int record)
{
    struct record *r = find_record(record);
    if (!r) return -1;
    print16(r->fields[0]);
    putchar('\n');
    fflush(stdout);
    return 1;
}

unsigned MsiCloseHandle(int handle)
{
    for (struct record **link = &records; *link; link = &(*link)->next) {
        struct record *r = *link;
        if (r->handle != handle) continue;
        *link = r->next;
        for (unsigned i = 0; i <= r->count; i++) free(r->fields[i]);
        free(r->fields);
        free(r);
        break;
    }
    return ERROR_SUCCESS;
}
