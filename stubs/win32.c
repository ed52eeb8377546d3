/*
 * Stand-in for Windows' user32.dll and kernel32.dll, and for the VersaPad touchpad driver
 * (the device \\.\IEVP), so that the tray program runs under Mono off Windows.
 *
 * Each call is recorded as one line in the file $VERSAPAD_STUB_LOG (stderr when unset).
 * The desktop holds one top-level window, which has the focus and no child; it has a horizontal
 * scroll bar while $VERSAPAD_SCROLL_BAR is set.
 * The driver is the named pipe $VERSAPAD_DRIVER_PIPE: FUNCTION_READ_HSCROLL returns the
 * gesture bytes written into it; FUNCTION_SEND_HARDWARE records the setting sent.
 * A hotkey is a key grab on the X display; pressing it posts WM_HOTKEY to the window.
 */
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define DESKTOP_WINDOW ((intptr_t)0x10010)
#define FOCUS_WINDOW ((intptr_t)0x20020)
#define WM_HOTKEY 0x0312
#define FUNCTION_SEND_HARDWARE 2305
#define FUNCTION_READ_HSCROLL 2308
#define MAX_HOTKEYS 16

static void record(const char *format, ...)
{
    char line[1024];
    const char *path = getenv("VERSAPAD_STUB_LOG");
    int fd = path ? open(path, O_WRONLY | O_APPEND | O_CREAT, 0666) : 2;
    if (fd < 0) return;
    va_list args;
    va_start(args, format);
    int n = vsnprintf(line, sizeof line - 1, format, args);
    va_end(args);
    if (n > (int)sizeof line - 2) n = sizeof line - 2;
    line[n++] = '\n';
    (void)!write(fd, line, n);
    if (path) close(fd);
}

/* ---- user32.dll: input ---- */

typedef struct { uint16_t vk, scan; uint32_t flags, time; void *extra; } KEYBDINPUT;
typedef struct { int32_t dx, dy; uint32_t mouseData, flags, time; void *extra; } MOUSEINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mouse; KEYBDINPUT keyboard; } data; } INPUT;

uint32_t SendInput(uint32_t count, const char *inputs, int size)
{
    for (uint32_t i = 0; i < count; i++) {
        const INPUT *input = (const INPUT *)(inputs + i * size);
        if (input->type == 1)
            record("SendInput keyboard vk=0x%X %s", input->data.keyboard.vk,
                   (input->data.keyboard.flags & 2) ? "up" : "down");
        else
            record("SendInput mouse flags=0x%X mouseData=%d", input->data.mouse.flags,
                   (int32_t)input->data.mouse.mouseData);
    }
    return count;
}

/* ---- user32.dll: windows ---- */

int SendMessage(intptr_t hwnd, int msg, intptr_t wParam, intptr_t lParam)
{
    record("SendMessage hwnd=0x%lX msg=0x%X wParam=0x%lX lParam=0x%lX", (long)hwnd, msg, (long)wParam, (long)lParam);
    return 0;
}

int PostMessage(intptr_t hwnd, int msg, intptr_t wParam, intptr_t lParam)
{
    record("PostMessage hwnd=0x%lX msg=0x%X wParam=0x%lX lParam=0x%lX", (long)hwnd, msg, (long)wParam, (long)lParam);
    return 1;
}

typedef struct { int32_t cbSize, flags; intptr_t active, focus, capture, menuOwner, moveSize, caret; int32_t rect[4]; } GUITHREADINFO;

int GetGUIThreadInfo(uint32_t thread, GUITHREADINFO *info)
{
    record("GetGUIThreadInfo thread=%u", thread);
    info->active = info->focus = FOCUS_WINDOW;
    return 1;
}

intptr_t GetAncestor(intptr_t hwnd, uint32_t flags)
{
    record("GetAncestor hwnd=0x%lX flags=%u", (long)hwnd, flags);
    return hwnd == DESKTOP_WINDOW ? 0 : DESKTOP_WINDOW;
}

int GetClassName(intptr_t hwnd, char *name, int size)
{
    record("GetClassName hwnd=0x%lX", (long)hwnd);
    snprintf(name, size, "%s", hwnd == DESKTOP_WINDOW ? "#32769" : "VersaPadStandInWindow");
    return strlen(name);
}

typedef struct { uint32_t cbSize, mask; int32_t min, max; uint32_t page; int32_t pos, trackPos; } SCROLLINFO;

static int thumb;

int GetScrollInfo(intptr_t hwnd, int bar, SCROLLINFO *info)
{
    record("GetScrollInfo hwnd=0x%lX bar=%d", (long)hwnd, bar);
    if (hwnd != FOCUS_WINDOW || bar != 0 || !getenv("VERSAPAD_SCROLL_BAR")) return 0;
    info->pos = info->trackPos = thumb;
    return 1;
}

int SetScrollInfo(intptr_t hwnd, int bar, const SCROLLINFO *info, int redraw)
{
    record("SetScrollInfo hwnd=0x%lX bar=%d pos=%d", (long)hwnd, bar, info->pos);
    thumb = info->pos;
    return thumb;
}

int EnumChildWindows(intptr_t parent, void *callback, int lParam)
{
    record("EnumChildWindows hwnd=0x%lX lParam=%d", (long)parent, lParam);
    return 0;
}

typedef struct { char deviceName[32]; int16_t specVersion, driverVersion, size, driverExtra; int32_t fields, x, y, orientation; } DEVMODE;

int EnumDisplaySettings(const char *device, int mode, DEVMODE *devMode)
{
    record("EnumDisplaySettings mode=%d", mode);
    devMode->orientation = 0;
    return 1;
}

/* ---- user32.dll: hotkeys, grabbed on the X display ---- */

typedef struct { intptr_t hwnd; int id, modifiers, vk; KeyCode code; unsigned int mask; } HOTKEY;

static Display *display;
static HOTKEY hotkeys[MAX_HOTKEYS];
static int hotkeyCount;
static pthread_mutex_t hotkeyLock = PTHREAD_MUTEX_INITIALIZER;

static void *ListenHotKeys(void *unused)
{
    Atom postMessage = XInternAtom(display, "_SWF_PostMessageAtom", False);
    for (;;) {
        XEvent event;
        XNextEvent(display, &event);
        if (event.type != KeyPress) continue;
        pthread_mutex_lock(&hotkeyLock);
        for (int i = 0; i < hotkeyCount; i++) {
            HOTKEY *key = &hotkeys[i];
            if (key->code != event.xkey.keycode || key->mask != (event.xkey.state & (Mod1Mask | ControlMask | ShiftMask | Mod4Mask)))
                continue;
            XEvent message = { 0 };
            message.xclient.type = ClientMessage;
            message.xclient.window = key->hwnd;
            message.xclient.message_type = postMessage;
            message.xclient.format = 32;
            message.xclient.data.l[0] = key->hwnd;
            message.xclient.data.l[1] = WM_HOTKEY;
            message.xclient.data.l[2] = key->id;
            message.xclient.data.l[3] = (key->vk << 16) | key->modifiers;
            XSendEvent(display, key->hwnd, False, 0, &message);
            XFlush(display);
        }
        pthread_mutex_unlock(&hotkeyLock);
    }
    return NULL;
}

int RegisterHotKey(intptr_t hwnd, int id, int modifiers, int vk)
{
    record("RegisterHotKey hwnd=0x%lX id=%d modifiers=%d vk=0x%X", (long)hwnd, id, modifiers, vk);
    if (!display) {
        pthread_t listener;
        if (!(display = XOpenDisplay(NULL))) return 0;
        pthread_create(&listener, NULL, ListenHotKeys, NULL);
    }
    KeySym symbol = ((vk >= 'A' && vk <= 'Z') || (vk >= '0' && vk <= '9')) ? (KeySym)(vk | 0x20) : NoSymbol;
    KeyCode code = XKeysymToKeycode(display, symbol);
    if (!code) return 0;
    pthread_mutex_lock(&hotkeyLock);
    int ok = hotkeyCount < MAX_HOTKEYS;
    if (ok) {
        HOTKEY key = { hwnd, id, modifiers, vk, code,
                       ((modifiers & 1) ? Mod1Mask : 0) | ((modifiers & 2) ? ControlMask : 0) |
                       ((modifiers & 4) ? ShiftMask : 0) | ((modifiers & 8) ? Mod4Mask : 0) };
        hotkeys[hotkeyCount++] = key;
        XGrabKey(display, code, key.mask, DefaultRootWindow(display), False, GrabModeAsync, GrabModeAsync);
        XFlush(display);
    }
    pthread_mutex_unlock(&hotkeyLock);
    return ok;
}

int UnregisterHotKey(intptr_t hwnd, int id)
{
    record("UnregisterHotKey hwnd=0x%lX id=%d", (long)hwnd, id);
    int found = 0;
    pthread_mutex_lock(&hotkeyLock);
    for (int i = 0; i < hotkeyCount; i++) {
        if (hotkeys[i].hwnd != hwnd || hotkeys[i].id != id) continue;
        XUngrabKey(display, hotkeys[i].code, hotkeys[i].mask, DefaultRootWindow(display));
        XFlush(display);
        hotkeys[i--] = hotkeys[--hotkeyCount];
        found = 1;
    }
    pthread_mutex_unlock(&hotkeyLock);
    return found;
}

/* ---- kernel32.dll: the VersaPad driver ---- */

/* Mono cannot close a handle that it did not open, so the device keeps one descriptor of the pipe. */
static int driver = -1;

intptr_t CreateFile(const char *name, uint32_t access, uint32_t share, void *security,
                    uint32_t disposition, uint32_t flags, void *template)
{
    const char *pipe = getenv("VERSAPAD_DRIVER_PIPE");
    struct stat named, opened;
    int present = strcmp(name, "\\\\.\\IEVP") == 0 && pipe && stat(pipe, &named) == 0;
    if (driver >= 0 && (!present || fstat(driver, &opened) != 0 || opened.st_ino != named.st_ino)) {
        close(driver);
        driver = -1;
    }
    if (present && driver < 0)
        driver = open(pipe, O_RDWR);
    int fd = present ? driver : -1;
    record("CreateFile %s -> %d", name, fd);
    return fd;
}

int DeviceIoControl(intptr_t device, int code, const unsigned char *in, int inSize,
                    unsigned char *out, int outSize, int *returned, void *overlapped)
{
    int function = (code >> 2) & 0xFFF;
    if (function == FUNCTION_READ_HSCROLL) {
        int n = read(device, out, outSize);
        if (n <= 0) return 0;
        char bytes[3 * 256 + 1] = "";
        for (int i = 0; i < n && i < 256; i++) sprintf(bytes + 3 * i, " %02X", out[i]);
        record("DeviceIoControl READ_HSCROLL ->%s", bytes);
        *returned = n;
        return 1;
    }
    if (function == FUNCTION_SEND_HARDWARE && inSize == 2) {
        record("DeviceIoControl SEND_HARDWARE %d %d", in[0], in[1]);
        return 1;
    }
    record("DeviceIoControl function=%d", function);
    return 0;
}
