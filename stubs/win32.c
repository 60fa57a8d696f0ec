/*
 * Stand-in for the Windows window manager (user32.dll) and for kernel32's file mappings on
 * Linux, where Mono maps both DLLs to this library (App.config). It keeps each window's placement
 * from SetWindowPos and its styles from SetWindowLong, and answers GetWindowRect, GetClientRect
 * and GetWindowLong from them. No real window is moved: under Mono the forms are drawn by X11
 * and know nothing of this table. A named file mapping is the POSIX shared memory of that name,
 * mapped read-only.
 */
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <sys/mman.h>
#include <sys/stat.h>
#include <unistd.h>

typedef intptr_t HWND;
typedef int BOOL;
typedef struct { int left, top, right, bottom; } RECT;

#define SWP_NOSIZE 0x0001
#define SWP_NOMOVE 0x0002
#define GWL_EXSTYLE (-20)
#define GWL_STYLE (-16)
#define MAX_WINDOWS 256

typedef struct { HWND handle; int placed, x, y, width, height, style, ex_style; } Window;

static Window windows[MAX_WINDOWS];
static int window_count, reused;

/* The entry for a handle, created on first use; the oldest is reused once the table is full. */
static Window *find(HWND handle, int create)
{
    for (int i = 0; i < window_count; i++)
        if (windows[i].handle == handle) return &windows[i];
    if (!create) return 0;
    Window *window = &windows[window_count < MAX_WINDOWS ? window_count++ : reused++ % MAX_WINDOWS];
    memset(window, 0, sizeof *window);
    window->handle = handle;
    return window;
}

BOOL SetWindowPos(HWND handle, HWND after, int x, int y, int width, int height, unsigned flags)
{
    Window *window = find(handle, 1);
    if (!(flags & SWP_NOMOVE)) { window->x = x; window->y = y; }
    if (!(flags & SWP_NOSIZE)) { window->width = width; window->height = height; }
    window->placed = 1;
    return 1;
}

BOOL GetWindowRect(HWND handle, RECT *rect)
{
    Window *window = find(handle, 0);
    if (!window || !window->placed) return 0;
    rect->left = window->x;
    rect->top = window->y;
    rect->right = window->x + window->width;
    rect->bottom = window->y + window->height;
    return 1;
}

/* No frame is drawn here, so the client area is the whole window. */
BOOL GetClientRect(HWND handle, RECT *rect)
{
    Window *window = find(handle, 0);
    if (!window || !window->placed) return 0;
    rect->left = 0;
    rect->top = 0;
    rect->right = window->width;
    rect->bottom = window->height;
    return 1;
}

int GetWindowLong(HWND handle, int index)
{
    Window *window = find(handle, 0);
    if (!window) return 0;
    return index == GWL_EXSTYLE ? window->ex_style : index == GWL_STYLE ? window->style : 0;
}

/* Returns the previous value, as Windows does. */
int SetWindowLong(HWND handle, int index, int value)
{
    Window *window = find(handle, 1);
    int *field = index == GWL_EXSTYLE ? &window->ex_style : index == GWL_STYLE ? &window->style : 0;
    if (!field) return 0;
    int previous = *field;
    *field = value;
    return previous;
}

BOOL AdjustWindowRectEx(RECT *rect, int style, BOOL menu, int ex_style) { return 1; }
BOOL AdjustWindowRectExForDpi(RECT *rect, int style, BOOL menu, int ex_style, unsigned dpi) { return 1; }
unsigned GetDpiForWindow(HWND handle) { return 96; }
BOOL DestroyIcon(intptr_t icon) { return 1; }
BOOL SetForegroundWindow(HWND handle) { return 1; }
BOOL SetCursorPos(int x, int y) { return 1; }
HWND FindWindowEx(HWND parent, HWND after, const char *class_name, const char *name) { return 0; }
intptr_t SendMessage(HWND handle, unsigned message, intptr_t w_param, intptr_t l_param) { return 0; }
int GetDlgCtrlID(HWND handle) { return 0; }

typedef struct { void *address; size_t length; } View;

static View views[64];

/* Windows' NULL handle is 0, a valid descriptor, so handles are descriptors plus one. */
intptr_t OpenFileMapping(unsigned access, BOOL inherit, const char *name)
{
    char path[300];
    snprintf(path, sizeof path, "/%s", name);
    int descriptor = shm_open(path, O_RDONLY, 0);
    return descriptor < 0 ? 0 : descriptor + 1;
}

/* A length of 0 maps the whole mapping. */
void *MapViewOfFile(intptr_t mapping, unsigned access, unsigned offset_high, unsigned offset_low, size_t length)
{
    struct stat status;
    if (length == 0 && fstat(mapping - 1, &status) == 0) length = status.st_size;
    void *address = mmap(0, length, PROT_READ, MAP_SHARED, mapping - 1, ((off_t)offset_high << 32) | offset_low);
    if (address == MAP_FAILED) return 0;
    for (int i = 0; i < 64; i++)
        if (!views[i].address) { views[i].address = address; views[i].length = length; break; }
    return address;
}

BOOL UnmapViewOfFile(void *address)
{
    for (int i = 0; i < 64; i++)
        if (views[i].address == address) {
            views[i].address = 0;
            return munmap(address, views[i].length) == 0;
        }
    return 0;
}

BOOL CloseHandle(intptr_t handle) { return close(handle - 1) == 0; }
