/* Stand-in for the Windows system libraries (user32, kernel32, advapi32, shell32, userenv,
   winmm, wtsapi32, gdi32, d3d11, dxgi, mfplat, sas) when Brivaza runs under Mono on Linux.
   Brivaza.exe.config maps each of those DLLs to this library. Each function has the Windows
   name Mono looks up (CharSet.Unicode finds NAMEW, the default charset NAMEA) and the x86_64
   calling convention Mono uses: IntPtr and handles are pointers, int, uint and bool are
   32 bits, ref and out are pointers.
   A query answers that there is nothing (FALSE, NULL, 0) unless Linux has the real answer
   (tick count, CPU times, memory). An action prints one line to stderr,
   "win32 stand-in: NAME(arguments)", and reports success. The stand-in hands out no handle
   but a low-level keyboard hook's, so a call that releases another answers FALSE.
   SetWindowsHookEx for WH_KEYBOARD_LL (13) does the hook's work on the X server named by
   DISPLAY: a thread of its own receives every key press and release through the RECORD
   extension and calls the hook procedure with WM_KEYDOWN or WM_KEYUP and a KBDLLHOOKSTRUCT
   holding the key's Windows virtual-key code; UnhookWindowsHookEx stops it. X can't swallow a
   key, so what the procedure returns changes nothing. GetLastInputInfo answers from the X
   server's idle time (MIT-SCREEN-SAVER). */

#define _GNU_SOURCE
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>
#include <pthread.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/record.h>
#include <X11/extensions/scrnsaver.h>

#define API __attribute__((visibility("default")))
#define H(p) ((unsigned long)(uintptr_t)(p)) /* a handle or pointer, printed 0x... */

typedef uint16_t WCHAR;
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } GUID;

#define E_NOTIMPL ((int32_t)0x80004001)
#define HRESULT_FILE_NOT_FOUND ((int32_t)0x80070002)

/* One whole line a call, written at once so lines from several threads stay apart. */
static void say(const char *fmt, ...)
{
    char *text = NULL, *line = NULL;
    va_list ap;
    va_start(ap, fmt);
    if (vasprintf(&text, fmt, ap) < 0) text = NULL;
    va_end(ap);
    int n = asprintf(&line, "win32 stand-in: %s\n", text ? text : "?");
    if (n > 0) { ssize_t w = write(2, line, (size_t)n); (void)w; }
    free(text);
    free(line);
}

/* A UTF-16 string as quoted UTF-8 (NULL when there is none), into a stream. */
static void wstr(FILE *f, const WCHAR *s)
{
    if (!s) { fputs("NULL", f); return; }
    fputc('"', f);
    for (; *s; s++)
    {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) fputc((int)c, f);
        else if (c < 0x800) { fputc(0xC0 | (c >> 6), f); fputc(0x80 | (c & 0x3F), f); }
        else if (c < 0x10000) { fputc(0xE0 | (c >> 12), f); fputc(0x80 | ((c >> 6) & 0x3F), f); fputc(0x80 | (c & 0x3F), f); }
        else { fputc(0xF0 | (c >> 18), f); fputc(0x80 | ((c >> 12) & 0x3F), f); fputc(0x80 | ((c >> 6) & 0x3F), f); fputc(0x80 | (c & 0x3F), f); }
    }
    fputc('"', f);
}

/* The milliseconds clock Mono's Environment.TickCount reads, so the two agree to the tick
   (coarse, like the Windows tick count). */
static uint64_t ticks(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC_COARSE, &ts);
    return (uint64_t)ts.tv_sec * 1000 + (uint64_t)ts.tv_nsec / 1000000;
}

/* ---------- kernel32 ---------- */

API uint64_t GetTickCount64(void) { return ticks(); }

/* FILETIMEs (100 ns) from the "cpu" line of /proc/stat. Kernel time includes idle time,
   as on Windows; I/O wait counts as idle. */
API int GetSystemTimes(int64_t *idle, int64_t *kernel, int64_t *user)
{
    unsigned long long us, ni, sy, id, io, irq, sirq;
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    int n = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu", &us, &ni, &sy, &id, &io, &irq, &sirq);
    fclose(f);
    if (n != 7) return 0;
    int64_t hz = sysconf(_SC_CLK_TCK), k = 10000000 / hz;
    if (idle) *idle = (int64_t)(id + io) * k;
    if (kernel) *kernel = (int64_t)(sy + irq + sirq + id + io) * k;
    if (user) *user = (int64_t)(us + ni) * k;
    return 1;
}

typedef struct
{
    uint32_t dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile;
    uint64_t ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

static unsigned long long field(const char *file, const char *name)
{
    char line[256];
    unsigned long long v = 0;
    size_t len = strlen(name);
    FILE *f = fopen(file, "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f))
        if (!strncmp(line, name, len) && line[len] == ':') { v = strtoull(line + len + 1, NULL, 10); break; }
    fclose(f);
    return v;
}

/* Physical memory and swap from /proc/meminfo; the page file is memory plus swap, as
   Windows' commit limit is. The virtual space is x86_64's 128 TiB user half, less what this
   process has mapped. */
API int GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    uint64_t total = field("/proc/meminfo", "MemTotal") * 1024;
    uint64_t avail = field("/proc/meminfo", "MemAvailable") * 1024;
    uint64_t swap = field("/proc/meminfo", "SwapTotal") * 1024;
    uint64_t swapFree = field("/proc/meminfo", "SwapFree") * 1024;
    if (total == 0) return 0;
    m->dwMemoryLoad = (uint32_t)((total - avail) * 100 / total);
    m->ullTotalPhys = total;
    m->ullAvailPhys = avail;
    m->ullTotalPageFile = total + swap;
    m->ullAvailPageFile = avail + swapFree;
    m->ullTotalVirtual = 1ULL << 47;
    m->ullAvailVirtual = m->ullTotalVirtual - field("/proc/self/status", "VmSize") * 1024;
    m->ullAvailExtendedVirtual = 0;
    return 1;
}

API void *GetModuleHandleW(const WCHAR *name) { (void)name; return NULL; }
API int CloseHandle(void *h) { (void)h; return 0; }
API void *OpenProcess(uint32_t access, int inherit, uint32_t id) { (void)access; (void)inherit; (void)id; return NULL; }
API void *GlobalLock(void *h) { (void)h; return NULL; }
API int GlobalUnlock(void *h) { (void)h; return 0; }
API size_t GlobalSize(void *h) { (void)h; return 0; }

/* The previous state is returned, as Windows does; ES_CONTINUOUS keeps the new one. */
API uint32_t SetThreadExecutionState(uint32_t flags)
{
    static __thread uint32_t state = 0x80000000;
    uint32_t previous = state;
    if (flags & 0x80000000) state = flags;
    say("SetThreadExecutionState(0x%x)", flags);
    return previous;
}

/* No session is attached to a Windows console here. */
API uint32_t WTSGetActiveConsoleSessionId(void) { return 0xFFFFFFFF; }

/* ---------- user32: clipboard ---------- */

API int AddClipboardFormatListener(void *hwnd) { say("AddClipboardFormatListener(0x%lx)", H(hwnd)); return 1; }
API int RemoveClipboardFormatListener(void *hwnd) { say("RemoveClipboardFormatListener(0x%lx)", H(hwnd)); return 1; }
API int OpenClipboard(void *owner) { (void)owner; return 0; }
API int CloseClipboard(void) { return 0; }
API int IsClipboardFormatAvailable(uint32_t format) { (void)format; return 0; }
API void *GetClipboardData(uint32_t format) { (void)format; return NULL; }

/* ---------- user32: input ---------- */

typedef struct { uint32_t cbSize, dwTime; } LASTINPUTINFO;

/* The tick of the X server's last input; FALSE without a display. */
API int GetLastInputInfo(LASTINPUTINFO *l)
{
    XScreenSaverInfo info;
    int ok = 0;
    Display *d = XOpenDisplay(NULL);
    if (!d) return 0;
    if (XScreenSaverQueryInfo(d, DefaultRootWindow(d), &info)) { l->dwTime = (uint32_t)(ticks() - info.idle); ok = 1; }
    XCloseDisplay(d);
    return ok;
}

typedef struct
{
    uint32_t type;
    union
    {
        struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t dwExtraInfo; } mi;
        struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t dwExtraInfo; } ki;
        struct { uint32_t uMsg; uint16_t wParamL, wParamH; } hi;
    } u;
} INPUT;

_Static_assert(sizeof(INPUT) == 40, "INPUT is 40 bytes on 64-bit Windows");

/* Windows refuses a cbSize other than sizeof(INPUT) and sends nothing. */
API uint32_t SendInput(uint32_t count, const INPUT *inputs, int32_t cbSize)
{
    char *buf = NULL;
    size_t len = 0;
    FILE *f = open_memstream(&buf, &len);
    fprintf(f, "SendInput(%u, [", count);
    for (uint32_t i = 0; cbSize == (int32_t)sizeof(INPUT) && i < count; i++)
    {
        const INPUT *in = &inputs[i];
        if (i) fputs(", ", f);
        if (in->type == 0)
            fprintf(f, "mouse dx=%d dy=%d mouseData=%d flags=0x%x", in->u.mi.dx, in->u.mi.dy, (int32_t)in->u.mi.mouseData, in->u.mi.dwFlags);
        else if (in->type == 1)
            fprintf(f, "keyboard wVk=0x%x wScan=0x%x flags=0x%x", in->u.ki.wVk, in->u.ki.wScan, in->u.ki.dwFlags);
        else
            fprintf(f, "hardware type=%u uMsg=0x%x", in->type, in->u.hi.uMsg);
    }
    fprintf(f, "], %d)", cbSize);
    fclose(f);
    say("%s", buf);
    free(buf);
    return cbSize == (int32_t)sizeof(INPUT) ? count : 0;
}

API void keybd_event(uint8_t vk, uint8_t scan, uint32_t flags, uintptr_t extra)
{
    say("keybd_event(wVk=0x%x, wScan=0x%x, flags=0x%x, 0x%lx)", vk, scan, flags, H(extra));
}

API void mouse_event(uint32_t flags, int32_t dx, int32_t dy, int32_t data, uintptr_t extra)
{
    say("mouse_event(flags=0x%x, dx=%d, dy=%d, mouseData=%d, 0x%lx)", flags, dx, dy, data, H(extra));
}

API int BlockInput(int block) { say("BlockInput(%d)", block); return 1; }

/* No layout to look a key up in: 0, as Windows answers for a key it has no translation for. */
API uint32_t MapVirtualKeyW(uint32_t code, uint32_t type) { (void)code; (void)type; return 0; }

typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t dwExtraInfo; } KBDLLHOOKSTRUCT;
typedef intptr_t (*HOOKPROC)(int code, uintptr_t wParam, intptr_t lParam);

/* A keyboard hook: the RECORD context, the thread it runs on, and each X key code's virtual
   key (0: not passed on) and extended flag, read once from the keyboard map. */
typedef struct
{
    Display *control, *data;
    XRecordContext context;
    pthread_t thread;
    HOOKPROC proc;
    uint8_t vk[256], extended[256];
} HOOK;

/* The Windows virtual key of a key's unshifted keysym, and whether Windows flags it extended. */
static uint8_t vk_for(KeySym s, uint8_t *extended)
{
    static const struct { KeySym sym; uint8_t vk, extended; } keys[] =
    {
        { XK_Return, 0x0D, 0 }, { XK_BackSpace, 0x08, 0 }, { XK_Tab, 0x09, 0 }, { XK_Escape, 0x1B, 0 },
        { XK_space, 0x20, 0 }, { XK_Caps_Lock, 0x14, 0 }, { XK_Prior, 0x21, 1 }, { XK_Next, 0x22, 1 },
        { XK_End, 0x23, 1 }, { XK_Home, 0x24, 1 }, { XK_Left, 0x25, 1 }, { XK_Up, 0x26, 1 },
        { XK_Right, 0x27, 1 }, { XK_Down, 0x28, 1 }, { XK_Insert, 0x2D, 1 }, { XK_Delete, 0x2E, 1 },
        { XK_Shift_L, 0xA0, 0 }, { XK_Shift_R, 0xA1, 0 }, { XK_Control_L, 0xA2, 0 }, { XK_Control_R, 0xA3, 1 },
        { XK_Alt_L, 0xA4, 0 }, { XK_Alt_R, 0xA5, 1 }, { XK_Super_L, 0x5B, 1 }, { XK_Super_R, 0x5C, 1 },
        { XK_semicolon, 0xBA, 0 }, { XK_equal, 0xBB, 0 }, { XK_comma, 0xBC, 0 }, { XK_minus, 0xBD, 0 },
        { XK_period, 0xBE, 0 }, { XK_slash, 0xBF, 0 }, { XK_grave, 0xC0, 0 }, { XK_bracketleft, 0xDB, 0 },
        { XK_backslash, 0xDC, 0 }, { XK_bracketright, 0xDD, 0 }, { XK_apostrophe, 0xDE, 0 }, { XK_less, 0xE2, 0 },
    };
    *extended = 0;
    if (s >= XK_a && s <= XK_z) return (uint8_t)(0x41 + (s - XK_a));
    if (s >= XK_0 && s <= XK_9) return (uint8_t)(0x30 + (s - XK_0));
    if (s >= XK_F1 && s <= XK_F12) return (uint8_t)(0x70 + (s - XK_F1));
    for (size_t i = 0; i < sizeof keys / sizeof keys[0]; i++)
        if (keys[i].sym == s) { *extended = keys[i].extended; return keys[i].vk; }
    return 0;
}

/* One recorded event: a key press or release goes to the hook procedure. */
static void recorded(XPointer arg, XRecordInterceptData *d)
{
    HOOK *h = (HOOK *)arg;
    if (d->category == XRecordFromServer && d->data_len > 0)
    {
        int type = d->data[0] & 0x7F, code = d->data[1];
        if ((type == KeyPress || type == KeyRelease) && h->vk[code])
        {
            KBDLLHOOKSTRUCT k = { h->vk[code], 0, h->extended[code] | (type == KeyRelease ? 0x80 : 0), (uint32_t)ticks(), 0 };
            h->proc(0, type == KeyPress ? 0x0100 : 0x0101, (intptr_t)&k);
        }
    }
    XRecordFreeData(d);
}

/* Runs until UnhookWindowsHookEx disables the context. */
static void *record(void *arg)
{
    HOOK *h = arg;
    XRecordEnableContext(h->data, h->context, recorded, (XPointer)h);
    return NULL;
}

/* Only WH_KEYBOARD_LL is done, and only with a display that has RECORD: else NULL. */
static void *hook(const char *name, int id, void *proc, void *module, uint32_t thread)
{
    int major, minor;
    say("%s(%d, 0x%lx, 0x%lx, %u)", name, id, H(proc), H(module), thread);
    if (id != 13) return NULL;
    HOOK *h = calloc(1, sizeof *h);
    h->proc = (HOOKPROC)proc;
    h->control = XOpenDisplay(NULL);
    h->data = XOpenDisplay(NULL);
    if (h->control && h->data && XRecordQueryVersion(h->control, &major, &minor))
    {
        XRecordClientSpec clients = XRecordAllClients;
        XRecordRange *range = XRecordAllocRange();
        range->device_events.first = KeyPress;
        range->device_events.last = KeyRelease;
        h->context = XRecordCreateContext(h->control, 0, &clients, 1, &range, 1);
        XFree(range);
        for (int code = 8; code < 256; code++)
            h->vk[code] = vk_for(XkbKeycodeToKeysym(h->control, (KeyCode)code, 0, 0), &h->extended[code]);
        XSync(h->control, False);
        if (h->context && pthread_create(&h->thread, NULL, record, h) == 0) return h;
        if (h->context) XRecordFreeContext(h->control, h->context);
    }
    if (h->control) XCloseDisplay(h->control);
    if (h->data) XCloseDisplay(h->data);
    free(h);
    return NULL;
}

API void *SetWindowsHookExA(int id, void *proc, void *module, uint32_t thread) { return hook("SetWindowsHookExA", id, proc, module, thread); }
API void *SetWindowsHookExW(int id, void *proc, void *module, uint32_t thread) { return hook("SetWindowsHookExW", id, proc, module, thread); }

API int UnhookWindowsHookEx(void *handle)
{
    HOOK *h = handle;
    if (!h) return 0;
    XRecordDisableContext(h->control, h->context);
    XSync(h->control, False);
    pthread_join(h->thread, NULL);
    XRecordFreeContext(h->control, h->context);
    XCloseDisplay(h->control);
    XCloseDisplay(h->data);
    free(h);
    return 1;
}

API intptr_t CallNextHookEx(void *h, int code, intptr_t w, intptr_t l) { (void)h; (void)code; (void)w; (void)l; return 0; }

/* ---------- user32: session, desktop, display ---------- */

API int LockWorkStation(void) { say("LockWorkStation()"); return 1; }
API int ExitWindowsEx(uint32_t flags, uint32_t reason) { say("ExitWindowsEx(0x%x, 0x%x)", flags, reason); return 1; }
/* Nothing leaves a window out of the picture under X: FALSE, as an older Windows answers. */
API int SetWindowDisplayAffinity(void *hwnd, uint32_t affinity) { say("SetWindowDisplayAffinity(0x%lx, 0x%x)", H(hwnd), affinity); return 0; }
API int SetLayeredWindowAttributes(void *hwnd, uint32_t key, uint8_t alpha, uint32_t flags) { say("SetLayeredWindowAttributes(0x%lx, 0x%x, %u, 0x%x)", H(hwnd), key, alpha, flags); return 1; }

/* pvParam is printed as the text it is for SPI_SETDESKWALLPAPER, else as its address. */
API int SystemParametersInfoW(uint32_t action, uint32_t param, void *pv, uint32_t winIni)
{
    char *buf = NULL;
    size_t len = 0;
    FILE *f = open_memstream(&buf, &len);
    fprintf(f, "SystemParametersInfoW(0x%x, %u, ", action, param);
    if (action == 0x14) wstr(f, pv); else fprintf(f, "0x%lx", H(pv));
    fprintf(f, ", 0x%x)", winIni);
    fclose(f);
    say("%s", buf);
    free(buf);
    return 1;
}

typedef struct
{
    WCHAR dmDeviceName[32];
    uint16_t dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    uint32_t dmFields;
    struct { int32_t x, y; uint32_t dmDisplayOrientation, dmDisplayFixedOutput; } pos;
    int16_t dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    WCHAR dmFormName[32];
    uint16_t dmLogPixels;
    uint32_t dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
    uint32_t dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2;
    uint32_t dmPanningWidth, dmPanningHeight;
} DEVMODEW;

_Static_assert(sizeof(DEVMODEW) == 220, "DEVMODEW is 220 bytes");

/* The mode is printed with the fields dmFields says are set. */
API int32_t ChangeDisplaySettingsExW(const WCHAR *device, const DEVMODEW *mode, void *hwnd, uint32_t flags, void *param)
{
    char *buf = NULL;
    size_t len = 0;
    FILE *f = open_memstream(&buf, &len);
    fputs("ChangeDisplaySettingsExW(", f);
    wstr(f, device);
    if (!mode) fputs(", NULL", f);
    else
    {
        fprintf(f, ", {fields=0x%x", mode->dmFields);
        if (mode->dmFields & 0x20) fprintf(f, " position=%d,%d", mode->pos.x, mode->pos.y);
        if (mode->dmFields & 0x80) fprintf(f, " orientation=%u", mode->pos.dmDisplayOrientation);
        if (mode->dmFields & 0x40000) fprintf(f, " bpp=%u", mode->dmBitsPerPel);
        if (mode->dmFields & 0x80000) fprintf(f, " width=%u", mode->dmPelsWidth);
        if (mode->dmFields & 0x100000) fprintf(f, " height=%u", mode->dmPelsHeight);
        if (mode->dmFields & 0x400000) fprintf(f, " frequency=%u", mode->dmDisplayFrequency);
        fputc('}', f);
    }
    fprintf(f, ", 0x%lx, 0x%x, 0x%lx)", H(hwnd), flags, H(param));
    fclose(f);
    say("%s", buf);
    free(buf);
    return 0; /* DISP_CHANGE_SUCCESSFUL */
}

API int EnumDisplaySettingsW(const WCHAR *device, uint32_t mode, DEVMODEW *dm) { (void)device; (void)mode; (void)dm; return 0; }

API int GetCursorInfo(void *info) { (void)info; return 0; }

/* There are no Windows windows here: the callback is never called. */
API int EnumWindows(void *proc, intptr_t param) { (void)proc; (void)param; return 0; }

typedef struct { int32_t fIcon; uint32_t xHotspot, yHotspot; void *hbmMask, *hbmColor; } ICONINFO;

API int GetIconInfo(void *icon, ICONINFO *info) { (void)icon; memset(info, 0, sizeof *info); return 0; }
API void *CreateIconIndirect(ICONINFO *info) { (void)info; return NULL; }
API int DestroyIcon(void *icon) { (void)icon; return 0; }

API void *OpenInputDesktop(uint32_t flags, int inherit, uint32_t access) { (void)flags; (void)inherit; (void)access; return NULL; }

API int GetUserObjectInformationW(void *obj, int index, void *info, uint32_t length, uint32_t *needed)
{
    (void)obj; (void)index; (void)info; (void)length;
    if (needed) *needed = 0;
    return 0;
}

API int SetThreadDesktop(void *desk) { (void)desk; return 0; }
API int CloseDesktop(void *desk) { (void)desk; return 0; }

/* ---------- gdi32 ---------- */

API int DeleteObject(void *obj) { (void)obj; return 0; }

/* ---------- wtsapi32 ---------- */

API int WTSQueryUserToken(uint32_t session, void **token) { (void)session; *token = NULL; return 0; }

/* No Windows sign-ins here: success, with none. */
API int WTSEnumerateSessionsW(void *server, uint32_t reserved, uint32_t version, void **sessions, uint32_t *count)
{
    (void)server; (void)reserved; (void)version;
    *sessions = NULL;
    *count = 0;
    return 1;
}

API int WTSQuerySessionInformationW(void *server, uint32_t session, int infoClass, void **buffer, uint32_t *bytes)
{
    (void)server; (void)session; (void)infoClass;
    *buffer = NULL;
    *bytes = 0;
    return 0;
}

API void WTSFreeMemory(void *memory) { (void)memory; }

API int WTSConnectSessionW(uint32_t session, uint32_t target, const WCHAR *password, int wait)
{
    (void)password; /* never printed */
    say("WTSConnectSessionW(%u, %u, ..., %d)", session, target, wait);
    return 1;
}

API int WTSLogoffSession(void *server, uint32_t session, int wait) { say("WTSLogoffSession(0x%lx, %d, %d)", H(server), (int32_t)session, wait); return 1; }

/* ---------- advapi32, userenv ---------- */

typedef struct { void *hProcess, *hThread; uint32_t dwProcessId, dwThreadId; } PROCESS_INFORMATION;

/* Its token can only come from WTSQueryUserToken, which has none to give, so nothing starts. */
API int CreateProcessAsUserW(void *token, const WCHAR *app, WCHAR *cmd, void *pa, void *ta, int inherit,
    uint32_t flags, void *env, const WCHAR *dir, void *si, PROCESS_INFORMATION *pi)
{
    char *buf = NULL;
    size_t len = 0;
    FILE *f = open_memstream(&buf, &len);
    fprintf(f, "CreateProcessAsUserW(0x%lx, ", H(token));
    wstr(f, app);
    fputs(", ", f);
    wstr(f, cmd);
    fprintf(f, ", 0x%lx, 0x%lx, %d, 0x%x, 0x%lx, ", H(pa), H(ta), inherit, flags, H(env));
    wstr(f, dir);
    fprintf(f, ", 0x%lx)", H(si));
    fclose(f);
    say("%s", buf);
    free(buf);
    memset(pi, 0, sizeof *pi);
    return 0;
}

API int OpenProcessToken(void *process, uint32_t access, void **token) { (void)process; (void)access; *token = NULL; return 0; }
API int LookupPrivilegeValueW(const WCHAR *system, const WCHAR *name, int64_t *luid) { (void)system; (void)name; *luid = 0; return 0; }

API int AdjustTokenPrivileges(void *token, int disableAll, void *state, uint32_t length, void *previous, uint32_t *needed)
{
    (void)state; (void)previous; (void)needed;
    say("AdjustTokenPrivileges(0x%lx, %d, ..., %u)", H(token), disableAll, length);
    return 1;
}
API int CreateEnvironmentBlock(void **env, void *token, int inherit) { (void)token; (void)inherit; *env = NULL; return 0; }
API int DestroyEnvironmentBlock(void *env) { (void)env; return 0; }
API int GetUserProfileDirectoryW(void *token, WCHAR *dir, int32_t *size) { (void)token; (void)dir; (void)size; return 0; }

/* ---------- shell32 ---------- */

API void SHChangeNotify(int32_t eventId, uint32_t flags, void *a, void *b) { say("SHChangeNotify(0x%x, 0x%x, 0x%lx, 0x%lx)", eventId, flags, H(a), H(b)); }

/* No known folder exists here. */
API int32_t SHGetKnownFolderPath(const GUID *id, uint32_t flags, void *token, WCHAR **path)
{
    (void)id; (void)flags; (void)token;
    *path = NULL;
    return HRESULT_FILE_NOT_FOUND;
}

/* No drop has files; index 0xFFFFFFFF asks for the count, also 0. */
API uint32_t DragQueryFileW(void *drop, uint32_t index, WCHAR *name, uint32_t size) { (void)drop; (void)index; (void)name; (void)size; return 0; }

/* ---------- sas ---------- */

API void SendSAS(int asUser) { say("SendSAS(%d)", asUser); }

/* ---------- winmm ---------- */

API uint32_t timeBeginPeriod(uint32_t ms) { say("timeBeginPeriod(%u)", ms); return 0; }
API uint32_t timeEndPeriod(uint32_t ms) { say("timeEndPeriod(%u)", ms); return 0; }

/* No sound device here: waveOutOpen answers MMSYSERR_NODRIVER, and the stand-in never hands
   out a wave handle, so every call on one answers MMSYSERR_INVALHANDLE. */
API uint32_t waveOutOpen(void **h, uint32_t device, const void *format, uintptr_t callback, uintptr_t instance, uint32_t flags)
{
    (void)device; (void)format; (void)callback; (void)instance; (void)flags;
    *h = NULL;
    return 6;
}

API uint32_t waveOutPrepareHeader(void *h, void *header, uint32_t size) { (void)h; (void)header; (void)size; return 5; }
API uint32_t waveOutUnprepareHeader(void *h, void *header, uint32_t size) { (void)h; (void)header; (void)size; return 5; }
API uint32_t waveOutWrite(void *h, void *header, uint32_t size) { (void)h; (void)header; (void)size; return 5; }
API uint32_t waveOutReset(void *h) { (void)h; return 5; }
API uint32_t waveOutClose(void *h) { (void)h; return 5; }

/* ---------- dxgi, d3d11: no graphics adapter here ---------- */

API int32_t CreateDXGIFactory1(const GUID *riid, void **factory) { (void)riid; *factory = NULL; return E_NOTIMPL; }

API int32_t D3D11CreateDevice(void *adapter, int32_t driverType, void *software, uint32_t flags, void *levels,
    uint32_t levelCount, uint32_t sdkVersion, void **device, int32_t *level, void **context)
{
    (void)adapter; (void)driverType; (void)software; (void)flags; (void)levels; (void)levelCount; (void)sdkVersion;
    *device = NULL;
    *level = 0;
    *context = NULL;
    return E_NOTIMPL;
}

/* ---------- mfplat: no Media Foundation here ---------- */

API int32_t MFStartup(int32_t version, int32_t flags) { (void)version; (void)flags; return E_NOTIMPL; }
API int32_t MFCreateMediaType(void **type) { *type = NULL; return E_NOTIMPL; }
API int32_t MFCreateSample(void **sample) { *sample = NULL; return E_NOTIMPL; }
API int32_t MFCreateMemoryBuffer(int32_t size, void **buffer) { (void)size; *buffer = NULL; return E_NOTIMPL; }

/* No transform matches: S_OK with an empty list. The category GUID comes by value. */
API int32_t MFTEnumEx(GUID category, int32_t flags, void *inputType, void *outputType, void **activates, int32_t *count)
{
    (void)category; (void)flags; (void)inputType; (void)outputType;
    *activates = NULL;
    *count = 0;
    return 0;
}
