/*
 * Stand-in for Windows (kernel32, user32, advapi32, dwmapi) so that DrataFen Tools run under Mono
 * here. It is not Windows: it holds only the functions that src/ imports, answering plainly from
 * its own state. Devices are files or ptys in $DRATAFEN_DEVICES; the display adapter is a virtio
 * GPU kept in memory; windows are the X display's; input is recorded; the clock is never touched;
 * the only account that signs in is $DRATAFEN_ACCOUNT (user:password).
 */
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/syscall.h>
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

typedef int BOOL;
typedef uint16_t WCHAR;
typedef void *HANDLE;

#define INVALID_HANDLE ((HANDLE)(intptr_t)-1)

static HANDLE fake(void) { static intptr_t next = 0x1000; return (HANDLE)(next += 4); }

/* UTF-16 from Mono to UTF-8; NULL gives an empty string. */
static void narrow(const WCHAR *from, char *to, size_t size) {
    size_t n = 0;
    for (; from && *from && n + 4 < size; from++) {
        unsigned c = *from;
        if (c < 0x80) to[n++] = (char)c;
        else if (c < 0x800) { to[n++] = 0xC0 | c >> 6; to[n++] = 0x80 | (c & 63); }
        else { to[n++] = 0xE0 | c >> 12; to[n++] = 0x80 | (c >> 6 & 63); to[n++] = 0x80 | (c & 63); }
    }
    to[n] = 0;
}

/* UTF-8 to UTF-16 for Mono, cut to size. */
static void widen(const char *from, WCHAR *to, size_t size) {
    size_t n = 0;
    const unsigned char *c = (const unsigned char *)from;
    while (*c && n + 2 < size) {
        unsigned code = *c++, more = code >= 0xF0 ? 3 : code >= 0xE0 ? 2 : code >= 0xC0 ? 1 : 0;
        if (more) code &= 0x3F >> more;
        for (; more && (*c & 0xC0) == 0x80; more--) code = code << 6 | (*c++ & 63);
        if (code >= 0x10000) code -= 0x10000, to[n++] = 0xD800 | code >> 10, code = 0xDC00 | (code & 0x3FF);
        to[n++] = code;
    }
    to[n] = 0;
}

/* Where \\.\Global\NAME lives here; 0 when the name is no such device. */
static int device(const char *name, char *path, size_t size) {
    const char *prefix = "\\\\.\\Global\\";
    const char *folder = getenv("DRATAFEN_DEVICES");
    if (strncmp(name, prefix, strlen(prefix)) == 0) name += strlen(prefix);
    else if (strchr(name, '\\')) return 0;
    snprintf(path, size, "%s/%s", folder ? folder : ".", name);
    return 1;
}

/* kernel32 */

/* Opens the device through Mono's own File.Open, so that Mono's FileStream accepts the handle. */
HANDLE CreateFileW(const WCHAR *name, uint32_t wanted, uint32_t share, void *security,
    uint32_t disposition, uint32_t flags, HANDLE template) {
    char utf8[4096], path[4200];
    narrow(name, utf8, sizeof utf8);
    if (!device(utf8, path, sizeof path) || access(path, F_OK) != 0) { errno = 2; return INVALID_HANDLE; }
    if (access(path, R_OK | W_OK) != 0) { errno = 5; return INVALID_HANDLE; }
    void *(*domain_get)(void) = dlsym(RTLD_DEFAULT, "mono_domain_get");
    void *(*corlib)(void) = dlsym(RTLD_DEFAULT, "mono_get_corlib");
    void *(*class_from_name)(void *, const char *, const char *) = dlsym(RTLD_DEFAULT, "mono_class_from_name");
    void *(*method)(void *, const char *, int) = dlsym(RTLD_DEFAULT, "mono_class_get_method_from_name");
    void *(*string_new)(void *, const char *) = dlsym(RTLD_DEFAULT, "mono_string_new");
    void *(*invoke)(void *, void *, void **, void **) = dlsym(RTLD_DEFAULT, "mono_runtime_invoke");
    void *(*unbox)(void *) = dlsym(RTLD_DEFAULT, "mono_object_unbox");
    if (!domain_get || !corlib || !class_from_name || !method || !string_new || !invoke || !unbox) {
        errno = 5;
        return INVALID_HANDLE;
    }
    void *image = corlib();
    void *file = class_from_name(image, "System.IO", "File");
    void *stream_class = class_from_name(image, "System.IO", "FileStream");
    void *safe = class_from_name(image, "System.Runtime.InteropServices", "SafeHandle");
    void *gc = class_from_name(image, "System", "GC");
    /* Windows' access, share and disposition values are FileAccess's, FileShare's and FileMode's. */
    int mode = (int)disposition, how = (wanted >> 31 & 1) | (wanted >> 29 & 2), shared = (int)(share & 7);
    void *exception = NULL;
    void *args[4] = { string_new(domain_get(), path), &mode, &how, &shared };
    void *stream = invoke(method(file, "Open", 4), NULL, args, &exception);
    if (exception || !stream) { errno = 5; return INVALID_HANDLE; }
    void *handle = invoke(method(stream_class, "get_SafeFileHandle", 0), stream, NULL, &exception);
    intptr_t value = *(intptr_t *)unbox(invoke(method(safe, "DangerousGetHandle", 0), handle, NULL, &exception));
    invoke(method(safe, "SetHandleAsInvalid", 0), handle, NULL, &exception);
    void *finalized[1] = { stream };
    invoke(method(gc, "SuppressFinalize", 1), NULL, finalized, &exception);
    return (HANDLE)value;
}

HANDLE CreateFile(const WCHAR *name, uint32_t wanted, uint32_t share, void *security,
    uint32_t disposition, uint32_t flags, HANDLE template) {
    return CreateFileW(name, wanted, share, security, disposition, flags, template);
}

uint32_t QueryDosDeviceW(const WCHAR *name, WCHAR *target, uint32_t size) {
    char utf8[4096], path[4200];
    narrow(name, utf8, sizeof utf8);
    if (!device(utf8, path, sizeof path) || access(path, F_OK) != 0 || size < 2) { errno = 2; return 0; }
    widen(path, target, size - 1);
    size_t n = 0;
    while (target[n]) n++;
    target[n + 1] = 0;
    return (uint32_t)n + 2;
}

HANDLE OpenThread(uint32_t access, BOOL inherit, uint32_t thread) { return fake(); }
uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }
/* No I/O here is cancelled: 1168 is ERROR_NOT_FOUND. */
BOOL CancelSynchronousIo(HANDLE thread) { errno = 1168; return 0; }
/* Succeeds without touching this machine's clock. */
BOOL SetSystemTime(const void *time) { return 1; }
HANDLE GetCurrentProcess(void) { return INVALID_HANDLE; }
BOOL CloseHandle(HANDLE handle) { return 1; }

/* user32: displays. A virtio GPU with four outputs, \\.\DISPLAY1 to 4, one source and target each,
 * numbered from 0; the first $DRATAFEN_DISPLAYS (2 unless set) are connected. At the start only
 * the first is active, at 1280x800. Scales are steps from the recommended 100 %. */

#define OUTPUTS 4
#define ADAPTER 0x5A7E
#define MAX_SCALE 7     /* 300 % */
#define INVALID_PARAMETER 87

static struct output { int active, x, y, width, height, scale; } outputs[OUTPUTS] = { { 1, 0, 0, 1280, 800, 0 } };
static pthread_mutex_t displays = PTHREAD_MUTEX_INITIALIZER;

static int connected(int n) {
    const char *count = getenv("DRATAFEN_DISPLAYS");
    return n >= 0 && n < (count && *count ? atoi(count) : 2) && n < OUTPUTS;
}

/* The output \\.\DISPLAYn names, or -1. */
static int output_named(const WCHAR *name) {
    char utf8[64];
    narrow(name, utf8, sizeof utf8);
    if (strncmp(utf8, "\\\\.\\DISPLAY", 11) != 0 || utf8[11] < '1' || utf8[11] > '0' + OUTPUTS || utf8[12]) return -1;
    return utf8[11] - '1';
}

/* The description of the GPU driver that runs: the last display package pnputil.exe added. */
static void gpu_driver(char *description, size_t size) {
    char path[4200];
    device("gpu-driver", path, sizeof path);
    FILE *file = fopen(path, "r");
    if (!file || !fgets(description, (int)size, file)) snprintf(description, size, "Red Hat VirtIO GPU DOD controller");
    if (file) fclose(file);
    description[strcspn(description, "\r\n")] = 0;
}

/* DISPLAY_DEVICEW: cb, DeviceName[32], DeviceString[128], StateFlags, DeviceID[128], DeviceKey[128]. */
BOOL EnumDisplayDevicesW(const WCHAR *device, uint32_t index, uint8_t *info, uint32_t flags) {
    if (device || index >= OUTPUTS) return 0;
    char name[32], description[128];
    snprintf(name, sizeof name, "\\\\.\\DISPLAY%u", index + 1);
    gpu_driver(description, sizeof description);
    memset(info + 4, 0, 836);
    widen(name, (WCHAR *)(info + 4), 32);
    widen(description, (WCHAR *)(info + 68), 128);
    pthread_mutex_lock(&displays);
    *(int32_t *)(info + 324) = (outputs[index].active ? 1 : 0) | (index == 0 ? 4 : 0);    /* ACTIVE, PRIMARY */
    pthread_mutex_unlock(&displays);
    widen("PCI\\VEN_1AF4&DEV_1050&SUBSYS_11001AF4&REV_01", (WCHAR *)(info + 328), 128);
    return 1;
}

/* DEVMODEW: the position at 76 and 80, the width and height at 172 and 176. */
BOOL EnumDisplaySettingsW(const WCHAR *device, int index, uint8_t *mode) {
    int n = output_named(device);
    pthread_mutex_lock(&displays);
    BOOL found = index == -1 && n >= 0 && outputs[n].active;     /* ENUM_CURRENT_SETTINGS */
    if (found) {
        *(int32_t *)(mode + 72) = 0x20 | 0x40000 | 0x80000 | 0x100000;
        *(int32_t *)(mode + 76) = outputs[n].x;
        *(int32_t *)(mode + 80) = outputs[n].y;
        *(int32_t *)(mode + 168) = 32;
        *(int32_t *)(mode + 172) = outputs[n].width;
        *(int32_t *)(mode + 176) = outputs[n].height;
    }
    pthread_mutex_unlock(&displays);
    return found;
}

/* Sets an active output's size; a null mode (CDS_RESET) succeeds and changes nothing. */
int ChangeDisplaySettingsExW(const WCHAR *device, uint8_t *mode, HANDLE window, uint32_t flags, void *parameter) {
    int n = output_named(device), result = -5;      /* DISP_CHANGE_BADPARAM */
    pthread_mutex_lock(&displays);
    if (n >= 0 && outputs[n].active) {
        result = 0;
        if (mode && *(int32_t *)(mode + 172) > 0 && *(int32_t *)(mode + 176) > 0) {
            outputs[n].width = *(int32_t *)(mode + 172);
            outputs[n].height = *(int32_t *)(mode + 176);
        }
    }
    pthread_mutex_unlock(&displays);
    return result;
}

/* DISPLAYCONFIG_PATH_INFO (72 bytes) and DISPLAYCONFIG_MODE_INFO (64): QDC_ALL_PATHS (1) gives a path
 * for each connected output, QDC_ONLY_ACTIVE_PATHS (2) the active ones; a source mode each. */
static int listed(uint32_t flags, int n) { return outputs[n].active || (flags & 1 && connected(n)); }

static void count_paths(uint32_t flags, uint32_t *paths, uint32_t *modes) {
    *paths = *modes = 0;
    for (int n = 0; n < OUTPUTS; n++) {
        *paths += listed(flags, n);
        *modes += outputs[n].active;
    }
}

int GetDisplayConfigBufferSizes(uint32_t flags, uint32_t *paths, uint32_t *modes) {
    if (!(flags & 3)) return INVALID_PARAMETER;
    pthread_mutex_lock(&displays);
    count_paths(flags, paths, modes);
    pthread_mutex_unlock(&displays);
    return 0;
}

int QueryDisplayConfig(uint32_t flags, uint32_t *paths, uint8_t *path_array, uint32_t *modes, uint8_t *mode_array, void *topology) {
    uint32_t path_count, mode_count, path = 0, mode = 0;
    if (!(flags & 3)) return INVALID_PARAMETER;
    pthread_mutex_lock(&displays);
    count_paths(flags, &path_count, &mode_count);
    int result = path_count > *paths || mode_count > *modes ? 122 : 0;     /* ERROR_INSUFFICIENT_BUFFER */
    for (int n = 0; n < OUTPUTS && !result; n++) {
        struct output *o = &outputs[n];
        if (!listed(flags, n)) continue;
        int32_t *p = (int32_t *)(path_array + 72 * path++);
        memset(p, 0, 72);
        p[0] = p[5] = ADAPTER;
        p[2] = p[7] = n;
        p[3] = o->active ? (int32_t)mode : -1;
        p[8] = -1;
        p[15] = connected(n);
        p[4] = p[16] = p[17] = o->active;     /* in use, active */
        if (!o->active) continue;
        int32_t *m = (int32_t *)(mode_array + 64 * mode++);
        memset(m, 0, 64);
        m[0] = 1;       /* DISPLAYCONFIG_MODE_INFO_TYPE_SOURCE */
        m[1] = n;
        m[2] = ADAPTER;
        m[4] = o->width, m[5] = o->height, m[6] = 4, m[7] = o->x, m[8] = o->y;
    }
    if (!result) *paths = path_count, *modes = mode_count;
    pthread_mutex_unlock(&displays);
    return result;
}

/* With supplied paths (SDC_USE_SUPPLIED_DISPLAY_CONFIG) the active ones become the active outputs,
 * at their source modes; a mode index of -1 gets 1280x800 right of the others. With no paths and
 * a topology, only the first output stays active. SDC_APPLY makes it so. */
int SetDisplayConfig(uint32_t paths, uint8_t *path_array, uint32_t modes, uint8_t *mode_array, uint32_t flags) {
    struct output next[OUTPUTS];
    int result = 0, active = 0, right = 0;
    pthread_mutex_lock(&displays);
    memcpy(next, outputs, sizeof next);
    for (int n = 0; n < OUTPUTS; n++) next[n].active = 0;
    if (flags & 0x20 && paths && path_array) {
        for (uint32_t i = 0; i < paths && !result; i++) {
            int32_t *p = (int32_t *)(path_array + 72 * i);
            int n = p[7];
            if (p[2] != n || !connected(n) || p[0] != ADAPTER) result = INVALID_PARAMETER;
            else if (!(p[17] & 1)) continue;
            else if (p[3] == -1) next[n].active = 2;
            else if ((uint32_t)p[3] >= modes || ((int32_t *)(mode_array + 64 * p[3]))[0] != 1) result = INVALID_PARAMETER;
            else {
                int32_t *m = (int32_t *)(mode_array + 64 * p[3]);
                struct output chosen = { 1, m[7], m[8], m[4], m[5], next[n].scale };
                next[n] = chosen;
                if (chosen.x + chosen.width > right) right = chosen.x + chosen.width;
            }
        }
        for (int n = 0; n < OUTPUTS; n++) {
            if (next[n].active == 2) {
                struct output chosen = { 1, right, 0, 1280, 800, next[n].scale };
                next[n] = chosen;
                right += 1280;
            }
            active += next[n].active;
        }
    } else if (!paths && !path_array && flags & 0xF) {
        next[0].active = active = 1;
        next[0].x = next[0].y = 0;
    }
    if (!result && !active) result = INVALID_PARAMETER;
    if (!result && flags & 0x80) memcpy(outputs, next, sizeof next);
    pthread_mutex_unlock(&displays);
    return result;
}

/* DISPLAYCONFIG_DEVICE_INFO_HEADER: type, size, adapter, id; type 1 then the source's GDI name, -3
 * the minimum, current and maximum scale steps, -4 the step to set. */
int DisplayConfigGetDeviceInfo(int32_t *info) {
    if (info[2] != ADAPTER || info[4] < 0 || info[4] >= OUTPUTS) return INVALID_PARAMETER;
    if (info[0] == 1) {
        char name[32];
        snprintf(name, sizeof name, "\\\\.\\DISPLAY%d", info[4] + 1);
        widen(name, (WCHAR *)(info + 5), 32);
        return 0;
    }
    if (info[0] != -3) return INVALID_PARAMETER;
    pthread_mutex_lock(&displays);
    info[5] = 0;
    info[6] = outputs[info[4]].scale;
    info[7] = MAX_SCALE;
    pthread_mutex_unlock(&displays);
    return 0;
}

int DisplayConfigSetDeviceInfo(int32_t *info) {
    if (info[0] != -4 || info[2] != ADAPTER || info[4] < 0 || info[4] >= OUTPUTS || info[5] < 0 || info[5] > MAX_SCALE)
        return INVALID_PARAMETER;
    pthread_mutex_lock(&displays);
    outputs[info[4]].scale = info[5];
    pthread_mutex_unlock(&displays);
    return 0;
}

/* user32: clipboard, windows and input. Windows are the X display's top-level windows (the root's
 * children), each X id its handle, on a connection of the library's own from $DISPLAY. */

static uint32_t clipboard;
/* The clipboard itself is Mono's; its sequence number moves on every call. */
uint32_t GetClipboardSequenceNumber(void) { return __sync_add_and_fetch(&clipboard, 1); }

static Display *server;
static pthread_mutex_t windows = PTHREAD_MUTEX_INITIALIZER;
static int (*other_handler)(Display *, XErrorEvent *);
static int x_failed;

/* An X error on this connection fails the call; another connection's goes to its own handler. */
static int x_error(Display *display, XErrorEvent *error) {
    if (display == server) { x_failed = 1; return 0; }
    return other_handler ? other_handler(display, error) : 0;
}

/* Takes the connection, opened at its first use; NULL, and not taken, without a display. */
static Display *x_lock(void) {
    pthread_mutex_lock(&windows);
    if (!server && (server = XOpenDisplay(NULL))) other_handler = XSetErrorHandler(x_error);
    x_failed = 0;
    if (!server) pthread_mutex_unlock(&windows);
    return server;
}

/* Gives the connection back once the server has answered; an error on the way fails the call. */
static intptr_t x_unlock(intptr_t result) {
    XSync(server, False);
    if (x_failed) result = 0, errno = 1400;     /* ERROR_INVALID_WINDOW_HANDLE */
    pthread_mutex_unlock(&windows);
    return result;
}

/* The root's children, bottom first; XFree frees them. */
static Window *top_levels(unsigned *count) {
    Window root, parent, *children = NULL;
    if (!XQueryTree(server, DefaultRootWindow(server), &root, &parent, &children, count)) *count = 0;
    return children;
}

/* Takes the connection when the handle names a top-level window. */
static Window x_window(HANDLE handle) {
    unsigned count, found = 0;
    if (!handle || !x_lock()) { errno = 1400; return 0; }
    Window *children = top_levels(&count);
    for (unsigned i = 0; i < count && !found; i++) found = children[i] == (Window)handle;
    if (children) XFree(children);
    if (!found) { errno = 1400; pthread_mutex_unlock(&windows); }
    return found ? (Window)handle : 0;
}

static Atom atom(const char *name) { return XInternAtom(server, name, False); }

static void window_name(Window window, char *name, size_t size) {
    XTextProperty property = { 0 };
    char **list = NULL;
    int count = 0;
    name[0] = 0;
    if (!XGetTextProperty(server, window, &property, atom("_NET_WM_NAME")) || !property.value) XGetWMName(server, window, &property);
    if (property.value && Xutf8TextPropertyToTextList(server, &property, &list, &count) >= Success && count > 0)
        snprintf(name, size, "%s", list[0]);
    if (list) XFreeStringList(list);
    if (property.value) XFree(property.value);
}

/* WM_STATE, which the stand-in keeps as a window manager would: 3 is IconicState. */
static long wm_state(Window window) {
    Atom type;
    int format;
    unsigned long count, left;
    unsigned char *data = NULL;
    long state = 0;
    if (XGetWindowProperty(server, window, atom("WM_STATE"), 0, 1, False, atom("WM_STATE"), &type, &format, &count, &left,
        &data) == Success && data && count) state = *(long *)data;
    if (data) XFree(data);
    return state;
}

static void set_wm_state(Window window, long state) {
    long value[2] = { state, None };
    XChangeProperty(server, window, atom("WM_STATE"), atom("WM_STATE"), 32, PropModeReplace, (unsigned char *)value, 2);
}

/* By name, or by class (WM_CLASS) as for "Shell_TrayWnd". */
HANDLE FindWindowW(const WCHAR *class_name, const WCHAR *window_name_wanted) {
    char wanted_class[256], wanted_name[1024], name[1024];
    unsigned count = 0;
    Window found = 0;
    narrow(class_name, wanted_class, sizeof wanted_class);
    narrow(window_name_wanted, wanted_name, sizeof wanted_name);
    if (!x_lock()) { errno = 2; return NULL; }
    Window *children = top_levels(&count);
    for (unsigned i = count; i > 0 && !found; i--) {
        XClassHint hint = { 0 };
        int named = XGetClassHint(server, children[i - 1], &hint);
        window_name(children[i - 1], name, sizeof name);
        if ((!class_name || (named && strcmp(hint.res_class, wanted_class) == 0))
            && (!window_name_wanted || strcmp(name, wanted_name) == 0)) found = children[i - 1];
        if (named) XFree(hint.res_name), XFree(hint.res_class);
    }
    if (children) XFree(children);
    x_unlock(1);
    if (!found) errno = 2;
    return (HANDLE)found;
}

HANDLE FindWindow(const WCHAR *class_name, const WCHAR *window_name) { return FindWindowW(class_name, window_name); }
intptr_t SendMessageTimeout(HANDLE window, int message, intptr_t wparam, void *lparam,
    uint32_t flags, uint32_t timeout, intptr_t *result) {
    *result = 0;
    errno = 1400;
    return 0;
}
uint32_t GetWindowThreadProcessId(HANDLE window, uint32_t *process) { *process = 0; return 0; }
BOOL ChangeWindowMessageFilterEx(HANDLE window, uint32_t message, uint32_t action, void *status) { return 1; }
void mouse_event(uint32_t flags, int dx, int dy, uint32_t data, uintptr_t extra) { }

/* Records each event in $DRATAFEN_DEVICES/commands.log and says how many it took. INPUT is the
 * type, then MOUSEINPUT (dx, dy, mouseData, dwFlags) or KEYBDINPUT (wVk, wScan, dwFlags) at 8. */
uint32_t SendInput(uint32_t count, const uint8_t *inputs, int size) {
    char path[4200];
    device("commands.log", path, sizeof path);
    FILE *log = fopen(path, "a");
    if (!log) return 0;
    for (uint32_t i = 0; i < count; i++) {
        const uint8_t *input = inputs + (size_t)i * size;
        const int32_t *mouse = (const int32_t *)(input + 8);
        const uint16_t *key = (const uint16_t *)(input + 8);
        if (*(const int32_t *)input == 0)
            fprintf(log, "SendInput mouse 0x%x %d %d %d\n", (unsigned)mouse[3], mouse[0], mouse[1], mouse[2]);
        else
            fprintf(log, "SendInput key 0x%x %u %u\n", *(const uint32_t *)(input + 12), key[0], key[1]);
        fflush(log);    /* a line a write, beside the other programs' */
    }
    fclose(log);
    return count;
}

/* A cursor that shows, where Mono has no pointer of its own to ask. */
BOOL GetCursorInfo(int32_t *info) {
    info[1] = 1;    /* CURSOR_SHOWING */
    return 1;
}

/* Top first, as Windows lists them; the callback runs without the connection held. */
typedef BOOL (*EnumWindowsProc)(HANDLE, intptr_t);
BOOL EnumWindows(EnumWindowsProc callback, intptr_t parameter) {
    unsigned count = 0;
    Window *children = NULL;
    if (x_lock()) children = top_levels(&count), pthread_mutex_unlock(&windows);
    for (unsigned i = count; i > 0; i--)
        if (!callback((HANDLE)children[i - 1], parameter)) break;
    if (children) XFree(children);
    return 1;
}

BOOL IsWindowVisible(HANDLE handle) {
    XWindowAttributes attributes;
    Window window = x_window(handle);
    return window && x_unlock(XGetWindowAttributes(server, window, &attributes) && attributes.map_state == IsViewable);
}

BOOL IsIconic(HANDLE handle) {
    Window window = x_window(handle);
    return window && x_unlock(wm_state(window) == IconicState);
}

int GetWindowTextW(HANDLE handle, WCHAR *text, int size) {
    char name[4096];
    if (size > 0) text[0] = 0;
    Window window = x_window(handle);
    if (!window || size <= 0) return window ? x_unlock(0) : 0;
    window_name(window, name, sizeof name);
    widen(name, text, (size_t)size);
    int length = 0;
    while (text[length]) length++;
    return (int)x_unlock(length);
}

BOOL GetWindowRect(HANDLE handle, int32_t *rect) {
    XWindowAttributes attributes;
    Window window = x_window(handle);
    if (!window) return 0;
    BOOL found = XGetWindowAttributes(server, window, &attributes);
    if (found) {
        rect[0] = attributes.x, rect[1] = attributes.y;
        rect[2] = attributes.x + attributes.width, rect[3] = attributes.y + attributes.height;
    }
    return x_unlock(found);
}

/* GWL_EXSTYLE (-20): an override-redirect window (a menu, a tooltip) is a WS_EX_TOOLWINDOW. */
int32_t GetWindowLongW(HANDLE handle, int index) {
    XWindowAttributes attributes;
    Window window = x_window(handle);
    if (!window) return 0;
    int32_t value = index == -20 && XGetWindowAttributes(server, window, &attributes) && attributes.override_redirect ? 0x80 : 0;
    return (int32_t)x_unlock(value);
}

/* The top-level window that holds the input focus. */
HANDLE GetForegroundWindow(void) {
    Window focus, top = 0, root, parent, *children;
    unsigned count;
    int revert;
    if (!x_lock()) return NULL;
    XGetInputFocus(server, &focus, &revert);
    while (focus > PointerRoot && XQueryTree(server, focus, &root, &parent, &children, &count)) {
        if (children) XFree(children);
        if (parent == root) { top = focus; break; }
        focus = parent;
    }
    return (HANDLE)x_unlock(top);
}

BOOL SetForegroundWindow(HANDLE handle) {
    Window window = x_window(handle);
    if (!window) return 0;
    XRaiseWindow(server, window);
    XSetInputFocus(server, window, RevertToPointerRoot, CurrentTime);
    return x_unlock(1);
}

/* WM_CLOSE (0x10) asks the window to close as X asks, with WM_DELETE_WINDOW. */
BOOL PostMessageW(HANDLE handle, uint32_t message, intptr_t wparam, intptr_t lparam) {
    Window window = x_window(handle);
    if (!window) return 0;
    if (message == 0x10) {
        XEvent close = { 0 };
        close.xclient.type = ClientMessage;
        close.xclient.window = window;
        close.xclient.message_type = atom("WM_PROTOCOLS");
        close.xclient.format = 32;
        close.xclient.data.l[0] = atom("WM_DELETE_WINDOW");
        close.xclient.data.l[1] = CurrentTime;
        XSendEvent(server, window, False, NoEventMask, &close);
    }
    return x_unlock(1);
}

BOOL MoveWindow(HANDLE handle, int left, int top, int width, int height, BOOL repaint) {
    Window window = x_window(handle);
    if (!window) return 0;
    XMoveResizeWindow(server, window, left, top, width > 0 ? width : 1, height > 0 ? height : 1);
    return x_unlock(1);
}

/* SW_HIDE (0) unmaps; SW_MINIMIZE (6) and the other minimizing ones unmap and leave it iconic; the
 * rest map it again. Says whether it was visible. */
BOOL ShowWindow(HANDLE handle, int how) {
    XWindowAttributes attributes;
    Window window = x_window(handle);
    if (!window) return 0;
    BOOL was = XGetWindowAttributes(server, window, &attributes) && attributes.map_state != IsUnmapped;
    if (how == 0) {
        XUnmapWindow(server, window);
    } else if (how == 2 || how == 6 || how == 7 || how == 11) {
        set_wm_state(window, IconicState);
        XUnmapWindow(server, window);
    } else {
        if (wm_state(window) == IconicState) set_wm_state(window, NormalState);
        XMapWindow(server, window);
    }
    x_unlock(1);
    return was;
}

/* The input desktop is always the user's own, "Default". */
HANDLE OpenInputDesktop(uint32_t flags, BOOL inherit, uint32_t access) { return fake(); }
BOOL GetUserObjectInformationW(HANDLE object, int index, WCHAR *info, uint32_t size, uint32_t *needed) {
    *needed = 16;
    if (size < 16) { errno = 122; return 0; }     /* ERROR_INSUFFICIENT_BUFFER */
    widen("Default", info, size / 2);
    return 1;
}
BOOL CloseDesktop(HANDLE desktop) { return 1; }

/* dwmapi: no window is cloaked. */
int DwmGetWindowAttribute(HANDLE window, uint32_t attribute, void *value, uint32_t size) {
    memset(value, 0, size);
    return 0;
}

/* advapi32 */

/* The manager opens; no service is registered with it (1060, ERROR_SERVICE_DOES_NOT_EXIST). */
HANDLE OpenSCManagerW(const WCHAR *machine, const WCHAR *database, uint32_t access) { return fake(); }
HANDLE OpenServiceW(HANDLE manager, const WCHAR *name, uint32_t access) { errno = 1060; return NULL; }
BOOL QueryServiceStatus(HANDLE service, int32_t *status) { errno = 6; return 0; }
BOOL CloseServiceHandle(HANDLE handle) { return 1; }

BOOL OpenProcessToken(HANDLE process, uint32_t access, HANDLE *token) { *token = fake(); return 1; }
BOOL LookupPrivilegeValueW(const WCHAR *system, const WCHAR *name, int64_t *luid) {
    char utf8[256];
    narrow(name, utf8, sizeof utf8);
    if (strcmp(utf8, "SeSystemtimePrivilege") != 0) { errno = 1313; return 0; }    /* ERROR_NO_SUCH_PRIVILEGE */
    *luid = 12;
    return 1;
}
BOOL AdjustTokenPrivileges(HANDLE token, BOOL disable_all, void *state, uint32_t length, void *previous, uint32_t *returned) {
    return 1;
}

/* Signs in only the account that $DRATAFEN_ACCOUNT names; anything else is 1326, ERROR_LOGON_FAILURE. */
BOOL LogonUserW(const WCHAR *user, const WCHAR *domain, const WCHAR *password, uint32_t type,
    uint32_t provider, HANDLE *token) {
    char given[1024], name[512], secret[512];
    const char *account = getenv("DRATAFEN_ACCOUNT");
    narrow(user, name, sizeof name);
    narrow(password, secret, sizeof secret);
    snprintf(given, sizeof given, "%s:%s", name, secret);
    *token = NULL;
    if (!account || !*name || strcmp(account, given) != 0) { errno = 1326; return 0; }
    *token = fake();
    return 1;
}
