/*
 * Stand-in for the Windows API's user32.dll, used only to run WinTop here (Mono on an X
 * display). It is not Windows: an HWND is an X window id, and the calls below do their work on
 * the X server through Xlib and the X-Resource extension. Built to libuser32.so by stubs/run.
 *
 * Only the entry points that src/NativeMethods.cs declares are exported, under the names Mono
 * looks up for them (the W form for CharSet.Unicode declarations, whose strings are UTF-16).
 */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/XRes.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/select.h>
#include <sys/time.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef void (*WINEVENTPROC)(void *hook, uint32_t event, void *hwnd, int32_t idObject,
                             int32_t idChild, uint32_t thread, uint32_t time);

#define WM_HOTKEY 0x0312
#define WM_NCLBUTTONDOWN 0x00A1
#define HTCAPTION 2
#define MOD_ALT 0x0001
#define MOD_CONTROL 0x0002
#define MOD_SHIFT 0x0004
#define MOD_WIN 0x0008
#define MOD_NOREPEAT 0x4000
#define SWP_NOSIZE 0x0001
#define SWP_NOMOVE 0x0002
#define EVENT_SYSTEM_FOREGROUND 0x0003
#define EVENT_OBJECT_DESTROY 0x8001
#define EVENT_OBJECT_LOCATIONCHANGE 0x800B
#define WINEVENT_SKIPOWNPROCESS 0x0002
#define HWND_TOPMOST ((intptr_t)-1)
#define HWND_NOTOPMOST ((intptr_t)-2)
#define KEY_MODS (ShiftMask | ControlMask | Mod1Mask | Mod4Mask)

/* One connection for the calls and the hotkey thread, used under `lock` only. */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static Window root;

/* X errors on our connections are caught here instead of ending the process. */
static int (*previous_handler)(Display *, XErrorEvent *);
static Display *trap_display;
static int trapped_error;

static int trap_handler(Display *d, XErrorEvent *e)
{
    if (d == trap_display) {
        trapped_error = e->error_code;
        return 0;
    }
    return previous_handler ? previous_handler(d, e) : 0;
}

static void trap_begin(Display *d)
{
    XSync(d, False);
    trapped_error = 0;
    trap_display = d;
    previous_handler = XSetErrorHandler(trap_handler);
}

static int trap_end(Display *d)
{
    XSync(d, False);
    XSetErrorHandler(previous_handler);
    trap_display = NULL;
    return trapped_error;
}

/* Takes the lock and opens the connection on first use; returns 0 when there is no display. */
static int enter(void)
{
    pthread_mutex_lock(&lock);
    if (!dpy) {
        dpy = XOpenDisplay(NULL);
        if (dpy) {
            root = DefaultRootWindow(dpy);
            XkbSetDetectableAutoRepeat(dpy, True, NULL);
        }
    }
    if (!dpy) {
        pthread_mutex_unlock(&lock);
        return 0;
    }
    trap_begin(dpy);
    return 1;
}

static int leave(void)
{
    int error = trap_end(dpy);
    pthread_mutex_unlock(&lock);
    return error;
}

/* The child of the root that holds w; 0 when w is gone or is the root. */
static Window toplevel(Display *d, Window w)
{
    Window r, parent, *children;
    unsigned int count;
    while (w) {
        if (!XQueryTree(d, w, &r, &parent, &children, &count)) return 0;
        if (children) XFree(children);
        if (parent == r) return w;
        w = parent;
    }
    return 0;
}

static uint32_t window_pid(Display *d, Window w)
{
    XResClientIdSpec spec = { w, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids = NULL;
    long count = 0;
    uint32_t pid = 0;
    if (XResQueryClientIds(d, 1, &spec, &count, &ids) == Success) {
        for (long i = 0; i < count && !pid; i++) {
            pid_t found = XResGetClientPid(&ids[i]);
            if (found > 0) pid = (uint32_t)found;
        }
        XResClientIdsDestroy(count, ids);
    }
    return pid;
}

static Window focused_toplevel(Display *d)
{
    Window focus, r, child;
    int revert, rx, ry, wx, wy;
    unsigned int mask;
    XGetInputFocus(d, &focus, &revert);
    if (focus == PointerRoot) {
        /* Focus follows the pointer: the top-level under it holds the input. */
        if (!XQueryPointer(d, DefaultRootWindow(d), &r, &child, &rx, &ry, &wx, &wy, &mask)) return 0;
        return child;
    }
    if (focus == None || focus == DefaultRootWindow(d)) return 0;
    return toplevel(d, focus);
}

static char *utf16_to_utf8(const WCHAR *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        }
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) {
            *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else {
            *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 0x3F));
            *p++ = (char)(0x80 | (c >> 6 & 0x3F)); *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = 0;
    return out;
}

/* The window's title in UTF-8 (_NET_WM_NAME, else WM_NAME); NULL when it has none. */
static char *window_title(Display *d, Window w)
{
    Atom type;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    if (XGetWindowProperty(d, w, XInternAtom(d, "_NET_WM_NAME", False), 0, 1024, False,
                           XInternAtom(d, "UTF8_STRING", False), &type, &format, &count, &after,
                           &data) == Success && data && format == 8) {
        char *title = strndup((char *)data, count);
        XFree(data);
        return title;
    }
    if (data) XFree(data);
    XTextProperty text;
    char *title = NULL;
    if (XGetWMName(d, w, &text)) {
        char **list = NULL;
        int n = 0;
        if (Xutf8TextPropertyToTextList(d, &text, &list, &n) >= Success && n > 0) title = strdup(list[0]);
        if (list) XFreeStringList(list);
        XFree(text.value);
    }
    return title;
}

static Atom post_atom(Display *d)
{
    return XInternAtom(d, "_SWF_PostMessageAtom", False);
}

/* Delivers a message the way Mono's Windows Forms posts one between its windows. */
static void post(Display *d, Window target, uint32_t msg, intptr_t wparam, intptr_t lparam)
{
    XEvent event;
    memset(&event, 0, sizeof event);
    event.xclient.type = ClientMessage;
    event.xclient.window = target;
    event.xclient.message_type = post_atom(d);
    event.xclient.format = 32;
    event.xclient.data.l[0] = (long)target;
    event.xclient.data.l[1] = (long)msg;
    event.xclient.data.l[2] = (long)wparam;
    event.xclient.data.l[3] = (long)lparam;
    XSendEvent(d, target, False, NoEventMask, &event);
}

/* A message to a top-level goes to its only child, which is the Mono form's own handle. */
static BOOL post_message(void *hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam)
{
    if (!enter()) return 0;
    Window w = (Window)hwnd, r, parent, *children = NULL;
    unsigned int count = 0;
    BOOL ok = XQueryTree(dpy, w, &r, &parent, &children, &count) != 0;
    if (ok && parent == r && count == 1) w = children[0];
    if (children) XFree(children);
    if (ok) post(dpy, w, msg, wparam, lparam);
    return leave() == 0 && ok;
}

uint32_t RegisterWindowMessageW(const WCHAR *name)
{
    if (!name || !enter()) return 0;
    char *utf8 = utf16_to_utf8(name);
    Atom atom = XInternAtom(dpy, utf8, False);
    free(utf8);
    leave();
    return atom ? 0xC000 + (uint32_t)atom : 0;
}

/* WinTop looks windows up by title alone, so the class name is not matched. */
void *FindWindowW(const WCHAR *class_name, const WCHAR *title)
{
    (void)class_name;
    if (!title || !enter()) return NULL;
    char *want = utf16_to_utf8(title);
    Window r, parent, *children = NULL, found = 0;
    unsigned int count = 0;
    XQueryTree(dpy, root, &r, &parent, &children, &count);
    /* From the top of the stacking order down, as Windows searches its Z order. */
    for (unsigned int i = count; i-- > 0 && !found;) {
        char *have = window_title(dpy, children[i]);
        if (have && strcmp(have, want) == 0) found = children[i];
        free(have);
    }
    if (children) XFree(children);
    free(want);
    leave();
    return (void *)found;
}

BOOL PostMessageW(void *hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam)
{
    return post_message(hwnd, msg, wparam, lparam);
}

/* Windows' own handling of a press on a caption: the window follows the pointer until the
 * left button is released. The pointer is polled, since the press's grab belongs to Mono. */
static void drag_caption(Window hwnd)
{
    Window r, child, top = 0;
    int px = 0, py = 0, x, y, wx, wy;
    unsigned int mask = 0;
    XWindowAttributes start;
    if (enter()) {
        top = toplevel(dpy, hwnd);
        if (!top || !XGetWindowAttributes(dpy, top, &start) ||
            !XQueryPointer(dpy, root, &r, &child, &px, &py, &wx, &wy, &mask)) mask = 0;
        leave();
    }
    while (mask & Button1Mask) {
        usleep(10000);
        if (!enter()) return;
        if (!XQueryPointer(dpy, root, &r, &child, &x, &y, &wx, &wy, &mask)) mask = 0;
        XMoveWindow(dpy, top, start.x + x - px, start.y + y - py);
        leave();
    }
}

/* Another thread's window procedure cannot be run from here, so the message is posted. */
intptr_t SendMessageW(void *hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam)
{
    post_message(hwnd, msg, wparam, lparam);
    if (msg == WM_NCLBUTTONDOWN && wparam == HTCAPTION) drag_caption((Window)hwnd);
    return 0;
}

/* Mono keeps the mouse capture itself. */
BOOL ReleaseCapture(void)
{
    return 1;
}

void *GetForegroundWindow(void);

uint32_t GetWindowThreadProcessId(void *hwnd, uint32_t *pid)
{
    uint32_t found = 0;
    if (enter()) {
        Window top = toplevel(dpy, (Window)hwnd);
        if (top) found = window_pid(dpy, top);
        leave();
    }
    if (pid) *pid = found;
    /* The window's thread is taken to be its process's main thread, whose id is the pid. */
    return found;
}

int GetClassNameW(void *hwnd, WCHAR *buffer, int size)
{
    int n = 0;
    if (size <= 0 || !enter()) return 0;
    Window top = toplevel(dpy, (Window)hwnd);
    XClassHint hint = { NULL, NULL };
    if (top && XGetClassHint(dpy, top, &hint) && hint.res_class) {
        /* WM_CLASS is Latin-1, which maps one to one onto UTF-16. */
        for (; hint.res_class[n] && n < size - 1; n++) buffer[n] = (unsigned char)hint.res_class[n];
    }
    buffer[n] = 0;
    if (hint.res_name) XFree(hint.res_name);
    if (hint.res_class) XFree(hint.res_class);
    leave();
    return n;
}

BOOL GetWindowRect(void *hwnd, RECT *rect)
{
    if (!enter()) return 0;
    XWindowAttributes attributes;
    Window top = toplevel(dpy, (Window)hwnd);
    BOOL ok = top && XGetWindowAttributes(dpy, top, &attributes);
    if (ok) {
        int border = attributes.border_width * 2;
        rect->left = attributes.x;
        rect->top = attributes.y;
        rect->right = attributes.x + attributes.width + border;
        rect->bottom = attributes.y + attributes.height + border;
    }
    return leave() == 0 && ok;
}

/* Adds or removes _NET_WM_STATE_ABOVE in the window's _NET_WM_STATE list. */
static void set_above(Window w, int above)
{
    Atom state = XInternAtom(dpy, "_NET_WM_STATE", False);
    Atom above_atom = XInternAtom(dpy, "_NET_WM_STATE_ABOVE", False);
    Atom type, list[64];
    int format, n = 0;
    unsigned long count = 0, after;
    unsigned char *data = NULL;
    if (XGetWindowProperty(dpy, w, state, 0, 64, False, XA_ATOM, &type, &format, &count, &after,
                           &data) == Success && data && format == 32) {
        for (unsigned long i = 0; i < count && n < 63; i++) {
            Atom a = (Atom)((unsigned long *)data)[i];
            if (a != above_atom) list[n++] = a;
        }
    }
    if (data) XFree(data);
    if (above) list[n++] = above_atom;
    XChangeProperty(dpy, w, state, XA_ATOM, 32, PropModeReplace, (unsigned char *)list, n);
}

BOOL SetWindowPos(void *hwnd, void *insert_after, int x, int y, int cx, int cy, uint32_t flags)
{
    if (!enter()) return 0;
    Window top = toplevel(dpy, (Window)hwnd);
    if (top) {
        if ((intptr_t)insert_after == HWND_TOPMOST) {
            XRaiseWindow(dpy, top);
            set_above(top, 1);
        } else if ((intptr_t)insert_after == HWND_NOTOPMOST) {
            set_above(top, 0);
        }
        if (!(flags & SWP_NOMOVE)) XMoveWindow(dpy, top, x, y);
        if (!(flags & SWP_NOSIZE) && cx > 0 && cy > 0) XResizeWindow(dpy, top, (unsigned)cx, (unsigned)cy);
    }
    return leave() == 0 && top != 0;
}

/* ---- Hotkeys: passive key grabs on the root, read by a thread of their own. ---- */

struct hotkey {
    Window hwnd;
    int id;
    uint32_t vk, mods;
    KeyCode keycode;
    unsigned int xmods;
    int down;
    struct hotkey *next;
};

static struct hotkey *hotkeys;
static pthread_t hotkey_thread;
static int hotkey_thread_started;
/* CapsLock and NumLock do not change the combination. */
static const unsigned int lock_variants[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };

static KeySym vk_keysym(uint32_t vk)
{
    static const struct { uint32_t vk; KeySym sym; } named[] = {
        { 0x08, XK_BackSpace }, { 0x09, XK_Tab }, { 0x0D, XK_Return }, { 0x13, XK_Pause },
        { 0x1B, XK_Escape }, { 0x20, XK_space }, { 0x21, XK_Prior }, { 0x22, XK_Next },
        { 0x23, XK_End }, { 0x24, XK_Home }, { 0x25, XK_Left }, { 0x26, XK_Up },
        { 0x27, XK_Right }, { 0x28, XK_Down }, { 0x2C, XK_Print }, { 0x2D, XK_Insert },
        { 0x2E, XK_Delete }, { 0x6A, XK_KP_Multiply }, { 0x6B, XK_KP_Add },
        { 0x6D, XK_KP_Subtract }, { 0x6E, XK_KP_Decimal }, { 0x6F, XK_KP_Divide },
        { 0xBA, XK_semicolon }, { 0xBB, XK_equal }, { 0xBC, XK_comma }, { 0xBD, XK_minus },
        { 0xBE, XK_period }, { 0xBF, XK_slash }, { 0xC0, XK_grave }, { 0xDB, XK_bracketleft },
        { 0xDC, XK_backslash }, { 0xDD, XK_bracketright }, { 0xDE, XK_apostrophe },
    };
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    for (size_t i = 0; i < sizeof named / sizeof named[0]; i++) {
        if (named[i].vk == vk) return named[i].sym;
    }
    return NoSymbol;
}

static void grab(KeyCode keycode, unsigned int xmods, int on)
{
    for (size_t i = 0; i < 4; i++) {
        if (on) XGrabKey(dpy, keycode, xmods | lock_variants[i], root, False, GrabModeAsync, GrabModeAsync);
        else XUngrabKey(dpy, keycode, xmods | lock_variants[i], root);
    }
}

static void *hotkey_loop(void *unused)
{
    (void)unused;
    for (;;) {
        pthread_mutex_lock(&lock);
        int fd = ConnectionNumber(dpy);
        trap_begin(dpy);
        while (XPending(dpy)) {
            XEvent event;
            XNextEvent(dpy, &event);
            if (event.type != KeyPress && event.type != KeyRelease) continue;
            for (struct hotkey *h = hotkeys; h; h = h->next) {
                if (h->keycode != event.xkey.keycode) continue;
                /* The modifiers may already be up when the key is released. */
                if (event.type == KeyRelease) h->down = 0;
                else if (h->xmods != (event.xkey.state & KEY_MODS)) continue;
                else if (!(h->down && (h->mods & MOD_NOREPEAT))) {
                    h->down = 1;
                    post(dpy, h->hwnd, WM_HOTKEY, h->id, (intptr_t)((h->vk << 16) | (h->mods & 0x0F)));
                }
            }
        }
        trap_end(dpy);
        pthread_mutex_unlock(&lock);
        fd_set fds;
        FD_ZERO(&fds);
        FD_SET(fd, &fds);
        struct timeval wait = { 0, 50000 };
        select(fd + 1, &fds, NULL, NULL, &wait);
    }
    return NULL;
}

BOOL RegisterHotKey(void *hwnd, int id, uint32_t mods, uint32_t vk)
{
    if (!enter()) return 0;
    KeySym sym = vk_keysym(vk);
    KeyCode keycode = sym == NoSymbol ? 0 : XKeysymToKeycode(dpy, sym);
    unsigned int xmods = (mods & MOD_SHIFT ? ShiftMask : 0) | (mods & MOD_CONTROL ? ControlMask : 0) |
                         (mods & MOD_ALT ? Mod1Mask : 0) | (mods & MOD_WIN ? Mod4Mask : 0);
    int taken = keycode == 0;
    for (struct hotkey *h = hotkeys; h && !taken; h = h->next) {
        taken = h->keycode == keycode && h->xmods == xmods;
    }
    if (!taken) {
        grab(keycode, xmods, 1);
        XSync(dpy, False);
        /* BadAccess: another X client already grabs this combination. */
        if (trapped_error) {
            grab(keycode, xmods, 0);
            taken = 1;
        }
    }
    if (!taken) {
        struct hotkey *h = calloc(1, sizeof *h);
        h->hwnd = (Window)hwnd;
        h->id = id;
        h->vk = vk;
        h->mods = mods;
        h->keycode = keycode;
        h->xmods = xmods;
        h->next = hotkeys;
        hotkeys = h;
        if (!hotkey_thread_started) {
            hotkey_thread_started = pthread_create(&hotkey_thread, NULL, hotkey_loop, NULL) == 0;
        }
    }
    trapped_error = 0;
    leave();
    return !taken;
}

BOOL UnregisterHotKey(void *hwnd, int id)
{
    if (!enter()) return 0;
    struct hotkey **link = &hotkeys, *found = NULL;
    for (; *link; link = &(*link)->next) {
        if ((*link)->hwnd == (Window)hwnd && (*link)->id == id) {
            found = *link;
            *link = found->next;
            grab(found->keycode, found->xmods, 0);
            free(found);
            break;
        }
    }
    leave();
    return found != NULL;
}

/* ---- Window events: each hooking thread watches the top-levels on a connection of its own. ---- */

struct hook {
    uint32_t min, max, flags;
    WINEVENTPROC proc;
    struct hook *next;
};

struct pending {
    uint32_t event;
    Window hwnd;
    uint32_t pid;
};

static __thread Display *hook_dpy;
static __thread struct hook *thread_hooks;
static __thread Window last_foreground;
static __thread int delivering;

static uint32_t now_ms(void)
{
    struct timeval tv;
    gettimeofday(&tv, NULL);
    return (uint32_t)(tv.tv_sec * 1000 + tv.tv_usec / 1000);
}

void *SetWinEventHook(uint32_t min, uint32_t max, void *module, WINEVENTPROC proc,
                      uint32_t process, uint32_t thread, uint32_t flags)
{
    (void)module; (void)process; (void)thread;
    if (!proc || !enter()) return NULL;
    if (!hook_dpy) {
        hook_dpy = XOpenDisplay(NULL);
        if (hook_dpy) {
            XSelectInput(hook_dpy, DefaultRootWindow(hook_dpy), SubstructureNotifyMask);
            XSync(hook_dpy, False);
            last_foreground = focused_toplevel(dpy);
        }
    }
    leave();
    if (!hook_dpy) return NULL;
    struct hook *h = calloc(1, sizeof *h);
    h->min = min;
    h->max = max;
    h->flags = flags;
    h->proc = proc;
    h->next = thread_hooks;
    thread_hooks = h;
    return h;
}

BOOL UnhookWinEvent(void *handle)
{
    struct hook **link = &thread_hooks;
    for (; *link; link = &(*link)->next) {
        if (*link == handle) {
            *link = ((struct hook *)handle)->next;
            free(handle);
            if (!thread_hooks && hook_dpy) {
                pthread_mutex_lock(&lock);
                XCloseDisplay(hook_dpy);
                pthread_mutex_unlock(&lock);
                hook_dpy = NULL;
            }
            return 1;
        }
    }
    return 0;
}

/* Also the point where this thread's out-of-context hooks get the events that are pending. */
void *GetForegroundWindow(void)
{
    struct pending *events = NULL;
    size_t n = 0, size = 0;
    if (!enter()) return NULL;
    Window foreground = focused_toplevel(dpy);
    if (thread_hooks && !delivering) {
        while (XPending(hook_dpy)) {
            XEvent event;
            XNextEvent(hook_dpy, &event);
            if (n == size) events = realloc(events, (size = size * 2 + 16) * sizeof *events);
            if (event.type == DestroyNotify) {
                events[n++] = (struct pending){ EVENT_OBJECT_DESTROY, event.xdestroywindow.window, 0 };
            } else if (event.type == ConfigureNotify) {
                events[n++] = (struct pending){ EVENT_OBJECT_LOCATIONCHANGE, event.xconfigure.window, 0 };
            }
        }
        if (foreground && foreground != last_foreground) {
            if (n == size) events = realloc(events, (size = size * 2 + 16) * sizeof *events);
            events[n++] = (struct pending){ EVENT_SYSTEM_FOREGROUND, foreground, 0 };
        }
        last_foreground = foreground;
        /* The id of a destroyed window still names the client that made it. */
        for (size_t i = 0; i < n; i++) events[i].pid = window_pid(dpy, events[i].hwnd);
    }
    leave();

    delivering = 1;
    uint32_t own = (uint32_t)getpid(), time = now_ms();
    for (size_t i = 0; i < n; i++) {
        for (struct hook *h = thread_hooks, *next; h; h = next) {
            next = h->next;
            if (events[i].event < h->min || events[i].event > h->max) continue;
            if ((h->flags & WINEVENT_SKIPOWNPROCESS) && events[i].pid == own) continue;
            h->proc(h, events[i].event, (void *)events[i].hwnd, 0, 0, events[i].pid, time);
        }
    }
    delivering = 0;
    free(events);
    return (void *)foreground;
}
