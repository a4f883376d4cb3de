/*
 * Stand-in for the user32, gdi32 and oleacc calls that the programs declare, which Mono cannot
 * reach off Windows; each exe's config maps those DLL names here. It reports the desktop as it is
 * on this machine: no Office frames, no foreground window, no key held. Device contexts, DIB
 * sections and layered-window updates do their part in memory, so a DIB section gets real pixels.
 */
#include <stdint.h>
#include <stdlib.h>

typedef struct { void *selected; } dc_t;
typedef struct { uint32_t size; int32_t width, height; uint16_t planes, bits; } header_t;

void *GetForegroundWindow(void) { return NULL; }
uint32_t GetWindowThreadProcessId(void *window, int32_t *pid) { if (pid) *pid = 0; return 0; }
void *FindWindowEx(void *parent, void *after, const char *name, const char *title) { return NULL; }
int IsWindowVisible(void *window) { return 0; }
int IsIconic(void *window) { return 0; }
int IsWindowEnabled(void *window) { return 0; }
int GetClassName(void *window, uint16_t *buffer, int count) { if (count > 0) buffer[0] = 0; return 0; }
int EnumChildWindows(void *window, int (*callback)(void *, void *), void *arg) { return 1; }
intptr_t SendMessage(void *window, int msg, intptr_t w, const uint16_t *l) { return 0; }
short GetAsyncKeyState(int key) { return 0; }
int SetWindowPos(void *window, void *after, int x, int y, int cx, int cy, uint32_t flags) { return 1; }
int UpdateLayeredWindow(void *window, void *dc, void *point, void *size, void *buffer, void *source,
    uint32_t color, void *blend, uint32_t flags) { return window != NULL && dc != NULL; }

/* A window DC and a memory DC are alike here: each holds the object selected into it. */
void *GetDC(void *window) { return calloc(1, sizeof(dc_t)); }
int ReleaseDC(void *window, void *dc) { free(dc); return 1; }
void *CreateCompatibleDC(void *dc) { return calloc(1, sizeof(dc_t)); }
int DeleteDC(void *dc) { free(dc); return 1; }
void *SelectObject(void *dc, void *value) { dc_t *d = dc; void *old = d->selected; d->selected = value; return old; }
int DeleteObject(void *value) { free(value); return 1; }

/* The section's handle is its pixel memory, rows of width * bits / 8 bytes padded to 4. */
void *CreateDIBSection(void *dc, const header_t *info, uint32_t usage, void **pixels, void *section, uint32_t offset) {
    size_t stride = (((size_t)info->width * info->bits + 31) / 32) * 4;
    size_t rows = info->height < 0 ? (size_t)-info->height : (size_t)info->height;
    *pixels = calloc(rows ? rows : 1, stride ? stride : 4);
    return *pixels;
}

/* No window here exposes an accessible object. */
int32_t AccessibleObjectFromWindow(void *window, uint32_t id, void *iid, void **result) { *result = NULL; return (int32_t)0x80004005; }
