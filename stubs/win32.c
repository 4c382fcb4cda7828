/*
 * Stand-in for the Windows calls (user32.dll, kernel32.dll) that AppCatalog and ProcessWatch make,
 * so both run under Mono where there is no Windows. Each program's App.config maps both DLL names
 * to this library.
 *
 * kernel32: the real work, over Linux's proc filesystem; a process handle is its pid.
 * user32: a plain stand-in for the desktop. The top-level windows are the lines of the text file
 * named by STUB_DESKTOP, read afresh on every call, one window a line:
 *     <handle> <pid> <flags> <class>
 * flags holds v (visible), f (the foreground window), s (the shell's window), or is "-".
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

struct window
{
    long long handle;
    unsigned pid;
    char flags[16];
    char cls[512];
};

typedef int (*enum_proc)(void *hwnd, void *param);

static FILE *desktop(void)
{
    const char *path = getenv("STUB_DESKTOP");
    return path ? fopen(path, "r") : NULL;
}

/* Reads the next well-formed line of the desktop file; 0 at its end. */
static int next_window(FILE *file, struct window *w)
{
    char line[1024];
    while (fgets(line, sizeof line, file))
        if (sscanf(line, "%lld %u %15s %511[^\r\n]", &w->handle, &w->pid, w->flags, w->cls) == 4) return 1;
    return 0;
}

/* Finds the window with the given flag, or with the given handle when flag is 0. */
static int find_window(void *hwnd, char flag, struct window *w)
{
    int found = 0;
    FILE *file = desktop();
    if (!file) return 0;
    while (!found && next_window(file, w))
        found = flag ? strchr(w->flags, flag) != NULL : w->handle == (long long)(intptr_t)hwnd;
    fclose(file);
    return found;
}

/* Writes UTF-8 text as UTF-16 with a terminator into size (at least 1) units at most; returns
 * the units written without the terminator and sets cut when the text did not fit whole. */
static int utf16(const char *text, uint16_t *out, int size, int *cut)
{
    const unsigned char *s = (const unsigned char *)text;
    int n = 0;
    *cut = 0;
    while (*s)
    {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more && (*s & 0xC0) == 0x80; more--) c = (c << 6) | (*s++ & 0x3F);
        int units = c >= 0x10000 ? 2 : 1;
        if (n + units > size - 1) { *cut = 1; break; }
        if (units == 2)
        {
            c -= 0x10000;
            out[n++] = (uint16_t)(0xD800 | (c >> 10));
            c = 0xDC00 | (c & 0x3FF);
        }
        out[n++] = (uint16_t)c;
    }
    out[n] = 0;
    return n;
}

void *OpenProcess(uint32_t access, int inherit, int id)
{
    char dir[64];
    struct stat info;
    snprintf(dir, sizeof dir, "/proc/%d", id);
    return id > 0 && stat(dir, &info) == 0 ? (void *)(intptr_t)id : NULL;
}

int QueryFullProcessImageName(void *handle, int flags, uint16_t *text, int *size)
{
    char link[64], path[4096];
    if (*size <= 0) return 0;
    snprintf(link, sizeof link, "/proc/%d/exe", (int)(intptr_t)handle);
    ssize_t length = readlink(link, path, sizeof path - 1);
    if (length < 0) return 0;
    path[length] = 0;
    int cut;
    int written = utf16(path, text, *size, &cut);
    if (cut) return 0;
    *size = written;
    return 1;
}

int CloseHandle(void *handle)
{
    return 1;
}

int EnumWindows(enum_proc callback, void *param)
{
    struct window w;
    FILE *file = desktop();
    if (!file) return 1;
    while (next_window(file, &w) && callback((void *)(intptr_t)w.handle, param)) { }
    fclose(file);
    return 1;
}

int IsWindowVisible(void *hwnd)
{
    struct window w;
    return find_window(hwnd, 0, &w) && strchr(w.flags, 'v') != NULL;
}

/* The thread id given is the pid: on Linux a process's main thread has the same id. */
uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *id)
{
    struct window w;
    *id = find_window(hwnd, 0, &w) ? w.pid : 0;
    return *id;
}

void *GetForegroundWindow(void)
{
    struct window w;
    return find_window(NULL, 'f', &w) ? (void *)(intptr_t)w.handle : NULL;
}

void *GetShellWindow(void)
{
    struct window w;
    return find_window(NULL, 's', &w) ? (void *)(intptr_t)w.handle : NULL;
}

int GetClassName(void *hwnd, uint16_t *text, int size)
{
    struct window w;
    int cut;
    if (!find_window(hwnd, 0, &w) || size <= 0) return 0;
    return utf16(w.cls, text, size, &cut);
}
