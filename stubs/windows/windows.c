/*
 * Stand-in for the Windows system libraries (user32, kernel32, gdi32, shell32, uxtheme, winmm, ole32) that the
 * program calls through DllImport. Under Mono on Linux there is no Windows desktop behind the program's
 * windows, so this plain stand-in answers as a desktop with no other window would: no window is found,
 * no message is delivered, no hook is set, no sound device opens. Only the calls that need no window
 * do their work here: window message names are registered, the current thread has its id, a short path
 * is the path itself. Program.exe.config maps the DLL names onto this library (dllmap), and
 * NAudio.WinMM.dll.config maps NAudio's winmm.dll the same way. Mono's own COM activation (mscorlib's
 * ole32 calls) can't be mapped from a program's config: the build links this library as libole32.so
 * too, which Mono finds on LD_LIBRARY_PATH; the one COM class the program makes, the taskbar list, is
 * a taskbar with nothing on it.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <string.h>
#include <unistd.h>
#include <sys/syscall.h>
#include <pthread.h>

typedef uint16_t wchar16;

static size_t wlen(const wchar16 *s) { size_t n = 0; while (s && s[n]) n++; return n; }

/* RegisterWindowMessage: the same name gives the same number, from 0xC000 up, as Windows numbers them. */
#define MAX_NAMES 256
static wchar16 *names[MAX_NAMES];
static int name_count;
static pthread_mutex_t names_lock = PTHREAD_MUTEX_INITIALIZER;

int RegisterWindowMessage(const wchar16 *name)
{
    extern void *malloc(size_t);
    if (!name || !name[0]) return 0;
    size_t n = wlen(name);
    int id = 0;
    pthread_mutex_lock(&names_lock);
    for (int i = 0; i < name_count && !id; i++)
        if (wlen(names[i]) == n && memcmp(names[i], name, n * 2) == 0) id = 0xC000 + i;
    if (!id && name_count < MAX_NAMES) {
        wchar16 *copy = malloc((n + 1) * 2);
        memcpy(copy, name, (n + 1) * 2);
        names[name_count] = copy;
        id = 0xC000 + name_count++;
    }
    pthread_mutex_unlock(&names_lock);
    return id;
}

/* kernel32 */
uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }

/* The short form of a path is the path itself on this file system. */
uint32_t GetShortPathName(const wchar16 *path, wchar16 *buffer, uint32_t size)
{
    size_t n = wlen(path);
    if (!path) return 0;
    if (!buffer || size <= n) return (uint32_t)n + 1;
    memcpy(buffer, path, (n + 1) * 2);
    return (uint32_t)n;
}

/* user32: there is no other window to find, message or hook. */
int PostMessage(intptr_t window, int message, intptr_t w, intptr_t l) { return 0; }
intptr_t SendMessage(intptr_t window, int message, intptr_t w, intptr_t l) { return 0; }
intptr_t SendMessageW(intptr_t window, int message, intptr_t w, intptr_t l) { return 0; }
int AllowSetForegroundWindow(int process) { return 1; }
int EnumWindows(void *callback, intptr_t parameter) { return 1; }
int EnumThreadWindows(uint32_t thread, void *callback, intptr_t parameter) { return 1; }
uint32_t GetWindowThreadProcessId(intptr_t window, uint32_t *process) { if (process) *process = 0; return 0; }
intptr_t SetWindowsHookEx(int type, void *procedure, intptr_t instance, uint32_t thread) { return 0; }
intptr_t CallNextHookEx(intptr_t hook, int code, intptr_t w, intptr_t l) { return 0; }
int GetClassName(intptr_t window, wchar16 *name, int size) { if (name && size > 0) name[0] = 0; return 0; }
int IsWindow(intptr_t window) { return 0; }
/* The program's own windows are Mono's; none is disabled through this library, so one that exists is enabled. */
int IsWindowEnabled(intptr_t window) { return window != 0; }
int IsWindowVisible(intptr_t window) { return 0; }
int RedrawWindow(intptr_t window, intptr_t rect, intptr_t region, uint32_t flags) { return 1; }
void keybd_event(uint8_t key, uint8_t scan, uint32_t flags, uintptr_t info) { }
intptr_t WindowFromPoint(int64_t point) { return 0; }
int ReleaseCapture(void) { return 1; }
intptr_t GetForegroundWindow(void) { return 0; }
int DestroyIcon(intptr_t icon) { return 1; }
int ChangeWindowMessageFilterEx(intptr_t window, int message, int action, intptr_t status) { return 1; }

/* gdi32 */
int DeleteObject(intptr_t object) { return 1; }

/* uxtheme: no visual styles to set (S_OK); dark mode is not offered. */
int SetWindowTheme(intptr_t window, const wchar16 *application, const wchar16 *list) { return 0; }
int AllowDarkModeForWindow(intptr_t window, int allow) { return 0; }
int SetPreferredAppMode(int mode) { return 0; }

/* winmm: no sound device behind the media control interface (MCIERR_INVALID_DEVICE_NAME). */
int mciSendString(const wchar16 *command, intptr_t answer, int size, intptr_t callback) { return 263; }
/* winmm as NAudio calls it (mapped by NAudio.WinMM.dll.config): no wave device to count, open or set
 * the volume of (MMSYSERR_BADDEVICEID). */
int waveInGetNumDevs(void) { return 0; }
int waveOutGetNumDevs(void) { return 0; }
int waveInOpen(intptr_t *wave, intptr_t device, void *format, intptr_t callback, intptr_t instance, int flags) { if (wave) *wave = 0; return 2; }
int waveOutOpen(intptr_t *wave, intptr_t device, void *format, intptr_t callback, intptr_t instance, int flags) { if (wave) *wave = 0; return 2; }
int waveOutSetVolume(intptr_t wave, uint32_t volume) { return 2; }
int waveOutGetVolume(intptr_t wave, uint32_t *volume) { if (volume) *volume = 0; return 2; }

/* shell32: no shell items here (E_NOTIMPL). */
int SHCreateItemFromParsingName(const wchar16 *path, intptr_t context, void *iid, void **item)
{
    if (item) *item = 0;
    return (int)0x80004001u;
}

/* ole32: the taskbar list (CLSID 56FDF344-FD6D-11d0-958A-006097C9A090) as a desktop with no taskbar has
   it: it answers for IUnknown and ITaskbarList, 2 and 3, and each of its calls succeeds and shows nothing.
   Any other class is not registered (REGDB_E_CLASSNOTREG). */
typedef struct { uint32_t a; uint16_t b, c; uint8_t d[8]; } guid;
static const guid taskbar_class = { 0x56FDF344, 0xFD6D, 0x11d0, { 0x95, 0x8A, 0x00, 0x60, 0x97, 0xC9, 0xA0, 0x90 } };
static const guid taskbar_interfaces[] = {
    { 0x00000000, 0x0000, 0x0000, { 0xC0, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x46 } },
    { 0x56FDF342, 0xFD6D, 0x11d0, { 0x95, 0x8A, 0x00, 0x60, 0x97, 0xC9, 0xA0, 0x90 } },
    { 0x602D4995, 0xB13A, 0x429b, { 0xA6, 0x6E, 0x19, 0x35, 0xE4, 0x4F, 0x43, 0x17 } },
    { 0xea1afb91, 0x9e28, 0x4b86, { 0x90, 0xE9, 0x9e, 0x9f, 0x8a, 0x5e, 0xef, 0xaf } },
};
static int taskbar_query(void *self, const guid *iid, void **object)
{
    for (size_t i = 0; i < sizeof taskbar_interfaces / sizeof taskbar_interfaces[0]; i++)
        if (!memcmp(iid, &taskbar_interfaces[i], sizeof(guid))) { *object = self; return 0; }
    *object = 0;
    return (int)0x80004002u;
}
static intptr_t taskbar_nothing(void *self) { return 0; }
/* IUnknown's three calls, then ITaskbarList's five, ITaskbarList2's one and ITaskbarList3's twelve. */
static void *taskbar_calls[21] = { (void *)taskbar_query, [1 ... 20] = (void *)taskbar_nothing };
static struct { void **calls; } taskbar = { taskbar_calls };

int CoCreateInstance(const guid *clsid, void *outer, uint32_t context, const guid *iid, void **object)
{
    if (memcmp(clsid, &taskbar_class, sizeof(guid))) { *object = 0; return (int)0x80040154u; }
    return taskbar_query(&taskbar, iid, object);
}
