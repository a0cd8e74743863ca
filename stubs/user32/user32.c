/* Stand-in for user32.dll off Windows: the few user32 functions that Win32.cs imports, over X11.
 * Built by src/XCompose.csproj as libuser32.so and mapped to user32.dll for XCompose.exe alone by the
 * dllmap in XCompose.exe.config, which only the off-Windows build writes.
 * Windows are the X windows that are direct children of the root window (no window manager);
 * HWND_TOPMOST is kept as _NET_WM_STATE_ABOVE; WM_HOTKEY reaches Mono's NativeWindow as a posted
 * message (a ClientMessage of the atom _SWF_PostMessageAtom). */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <pthread.h>
#include <poll.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
typedef struct { int left, top, right, bottom; } RECT;
typedef BOOL (*WNDENUMPROC)(void *hwnd, intptr_t lParam);

#define WM_CLOSE 0x0010
#define WM_HOTKEY 0x0312
#define MOD_ALT 1
#define MOD_CONTROL 2
#define MOD_SHIFT 4
#define MOD_WIN 8
#define MOD_NOREPEAT 0x4000
#define GWL_EXSTYLE (-20)
#define WS_EX_TOPMOST 0x0008
#define SW_HIDE 0

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static int x_error;
static int (*prev_handler)(Display *, XErrorEvent *);

static int on_error(Display *d, XErrorEvent *e)
{
    if (d == dpy) { x_error = e->error_code; return 0; }
    return prev_handler ? prev_handler(d, e) : 0;
}

/* Takes the lock and opens the display; every entry point pairs it with leave(). */
static Display *enter(void)
{
    int (*h)(Display *, XErrorEvent *);
    pthread_mutex_lock(&lock);
    if (!dpy) {
        dpy = XOpenDisplay(NULL);
        if (dpy) XkbSetDetectableAutoRepeat(dpy, True, NULL);
    }
    h = XSetErrorHandler(on_error);
    if (h != on_error) prev_handler = h;
    x_error = 0;
    return dpy;
}

static void leave(void) { pthread_mutex_unlock(&lock); }

static Atom atom(const char *name) { return XInternAtom(dpy, name, False); }

static BOOL synced_ok(void) { XSync(dpy, False); return x_error == 0; }

/* ---------- hotkeys ---------- */

typedef struct { Window hwnd; int id; unsigned mods, vk; KeyCode code; unsigned xmods; int down; } HotKey;
static HotKey keys[32];
static int nkeys;
static pthread_t pump;
static int pump_started;
static const unsigned lock_variants[4] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };

static KeySym vk_to_keysym(unsigned vk)
{
    static const struct { unsigned vk; KeySym sym; } named[] = {
        { 0x08, XK_BackSpace }, { 0x09, XK_Tab }, { 0x0D, XK_Return }, { 0x1B, XK_Escape }, { 0x20, XK_space },
        { 0x21, XK_Prior }, { 0x22, XK_Next }, { 0x23, XK_End }, { 0x24, XK_Home }, { 0x25, XK_Left },
        { 0x26, XK_Up }, { 0x27, XK_Right }, { 0x28, XK_Down }, { 0x2D, XK_Insert }, { 0x2E, XK_Delete } };
    size_t i;
    if (vk >= 'A' && vk <= 'Z') return XK_a + (vk - 'A');
    if (vk >= '0' && vk <= '9') return XK_0 + (vk - '0');
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + (vk - 0x70);
    for (i = 0; i < sizeof named / sizeof named[0]; i++)
        if (named[i].vk == vk) return named[i].sym;
    return NoSymbol;
}

static void post_hotkey(HotKey *k)
{
    XEvent ev;
    memset(&ev, 0, sizeof ev);
    ev.xclient.type = ClientMessage;
    ev.xclient.window = k->hwnd;
    ev.xclient.message_type = atom("_SWF_PostMessageAtom");
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = (long)k->hwnd;
    ev.xclient.data.l[1] = WM_HOTKEY;
    ev.xclient.data.l[2] = k->id;
    ev.xclient.data.l[3] = (long)((k->vk << 16) | (k->mods & 0xF));
    XSendEvent(dpy, k->hwnd, False, NoEventMask, &ev);
    XFlush(dpy);
}

/* Reads the grabbed key presses and hands each one on as WM_HOTKEY. */
static void *pump_loop(void *unused)
{
    struct pollfd pfd;
    (void)unused;
    for (;;) {
        int i;
        pfd.fd = ConnectionNumber(dpy);
        pfd.events = POLLIN;
        poll(&pfd, 1, 50);
        enter();
        while (XPending(dpy)) {
            XEvent ev;
            XNextEvent(dpy, &ev);
            if (ev.type != KeyPress && ev.type != KeyRelease) continue;
            for (i = 0; i < nkeys; i++) {
                HotKey *k = &keys[i];
                if (k->code != ev.xkey.keycode) continue;
                if (ev.type == KeyRelease) { k->down = 0; continue; } /* the modifiers may be up first */
                if (k->xmods != (ev.xkey.state & ~(LockMask | Mod2Mask))) continue;
                if (!(k->down && (k->mods & MOD_NOREPEAT))) post_hotkey(k);
                k->down = 1;
            }
        }
        leave();
    }
    return NULL;
}

static void grab(HotKey *k, int on)
{
    int i;
    Window root = DefaultRootWindow(dpy);
    for (i = 0; i < 4; i++) {
        if (on) XGrabKey(dpy, k->code, k->xmods | lock_variants[i], root, False, GrabModeAsync, GrabModeAsync);
        else XUngrabKey(dpy, k->code, k->xmods | lock_variants[i], root);
    }
}

BOOL RegisterHotKey(void *hwnd, int id, unsigned mods, unsigned vk)
{
    HotKey k;
    KeySym sym = vk_to_keysym(vk);
    int i;
    BOOL ok = 0;
    if (!enter() || sym == NoSymbol || nkeys == 32) { leave(); return 0; }
    for (i = 0; i < nkeys; i++)  /* one registration a key combination, as on Windows */
        if ((keys[i].mods & 0xF) == (mods & 0xF) && keys[i].vk == vk) { leave(); return 0; }
    memset(&k, 0, sizeof k);
    k.hwnd = (Window)hwnd; k.id = id; k.mods = mods; k.vk = vk;
    k.code = XKeysymToKeycode(dpy, sym);
    k.xmods = ((mods & MOD_ALT) ? Mod1Mask : 0) | ((mods & MOD_CONTROL) ? ControlMask : 0)
            | ((mods & MOD_SHIFT) ? ShiftMask : 0) | ((mods & MOD_WIN) ? Mod4Mask : 0);
    if (k.code) {
        grab(&k, 1);
        ok = synced_ok();  /* BadAccess: another client holds the key */
        if (ok) keys[nkeys++] = k;
        else { grab(&k, 0); XSync(dpy, False); }
    }
    if (ok && !pump_started) pump_started = pthread_create(&pump, NULL, pump_loop, NULL) == 0;
    leave();
    return ok;
}

BOOL UnregisterHotKey(void *hwnd, int id)
{
    int i;
    BOOL ok = 0;
    if (!enter()) { leave(); return 0; }
    for (i = 0; i < nkeys; i++) {
        if (keys[i].hwnd != (Window)hwnd || keys[i].id != id) continue;
        grab(&keys[i], 0);
        XSync(dpy, False);
        keys[i] = keys[--nkeys];
        ok = 1;
        break;
    }
    leave();
    return ok;
}

/* ---------- windows ---------- */

static int attributes(Window w, XWindowAttributes *a)
{
    return w && XGetWindowAttributes(dpy, w, a) && x_error == 0;
}

/* A property's raw bytes (XFree them), or NULL. */
static unsigned char *property(Window w, Atom name, Atom type, unsigned long *count)
{
    Atom actual;
    int format;
    unsigned long after;
    unsigned char *data = NULL;
    *count = 0;
    if (XGetWindowProperty(dpy, w, name, 0, 4096, False, type, &actual, &format, count, &after, &data) != Success
        || x_error || actual == None) {
        if (data) XFree(data);
        *count = 0;
        return NULL;
    }
    return data;
}

BOOL EnumWindows(WNDENUMPROC cb, intptr_t lParam)
{
    Window root, parent, *children = NULL, *copy = NULL;
    unsigned n = 0;
    int i;
    if (enter() && XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &children, &n) && n) {
        copy = malloc(n * sizeof(Window));
        memcpy(copy, children, n * sizeof(Window));
    }
    if (children) XFree(children);
    leave();
    /* XQueryTree lists bottom to top; EnumWindows gives the top first */
    for (i = (int)n - 1; copy && i >= 0; i--)
        if (!cb((void *)copy[i], lParam)) break;
    free(copy);
    return 1;
}

BOOL IsWindow(void *hwnd)
{
    XWindowAttributes a;
    BOOL ok = enter() && attributes((Window)hwnd, &a);
    leave();
    return ok;
}

BOOL IsWindowVisible(void *hwnd)
{
    XWindowAttributes a;
    BOOL ok = enter() && attributes((Window)hwnd, &a) && a.map_state == IsViewable;
    leave();
    return ok;
}

unsigned GetWindowThreadProcessId(void *hwnd, unsigned *pid)
{
    unsigned long n;
    unsigned char *data;
    unsigned found = 0;
    if (enter() && hwnd && (data = property((Window)hwnd, atom("_NET_WM_PID"), XA_CARDINAL, &n))) {
        if (n) found = (unsigned)*(unsigned long *)data;
        XFree(data);
    }
    leave();
    if (pid) *pid = found;
    return found;
}

/* _NET_WM_NAME (UTF-8), else WM_NAME, written as UTF-16 */
int GetWindowTextW(void *hwnd, uint16_t *buf, int max)
{
    unsigned long n = 0, i = 0;
    unsigned char *s = NULL;
    int utf8 = 1, len = 0;
    if (max <= 0) return 0;
    if (enter() && hwnd) {
        s = property((Window)hwnd, atom("_NET_WM_NAME"), atom("UTF8_STRING"), &n);
        if (!s) { s = property((Window)hwnd, XA_WM_NAME, AnyPropertyType, &n); utf8 = 0; }
    }
    while (s && i < n && len < max - 1) {
        unsigned c = s[i++];
        if (utf8 && c >= 0xC0) {
            int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : 1;
            c &= 0x3F >> extra;
            while (extra-- && i < n) c = (c << 6) | (s[i++] & 0x3F);
        }
        if (c >= 0x10000) {
            if (len + 2 > max - 1) break;
            c -= 0x10000;
            buf[len++] = (uint16_t)(0xD800 | (c >> 10));
            buf[len++] = (uint16_t)(0xDC00 | (c & 0x3FF));
        } else buf[len++] = (uint16_t)c;
    }
    buf[len] = 0;
    if (s) XFree(s);
    leave();
    return len;
}

/* the top-level window that holds the input focus */
void *GetForegroundWindow(void)
{
    Window focus = None, root, parent, *children;
    unsigned n;
    int revert;
    if (enter()) {
        XGetInputFocus(dpy, &focus, &revert);
        root = DefaultRootWindow(dpy);
        if (focus == PointerRoot || focus == root) focus = None;
        while (focus != None && XQueryTree(dpy, focus, &root, &parent, &children, &n) && !x_error) {
            if (children) XFree(children);
            if (parent == root) break;
            focus = parent;
        }
        if (x_error) focus = None;
    }
    leave();
    return (void *)focus;
}

BOOL SetForegroundWindow(void *hwnd)
{
    BOOL ok = 0;
    if (enter() && hwnd) {
        XRaiseWindow(dpy, (Window)hwnd);
        XSetInputFocus(dpy, (Window)hwnd, RevertToParent, CurrentTime);
        ok = synced_ok();
    }
    leave();
    return ok;
}

BOOL GetWindowRect(void *hwnd, RECT *r)
{
    XWindowAttributes a;
    Window child;
    int x = 0, y = 0;
    BOOL ok = enter() && attributes((Window)hwnd, &a)
        && XTranslateCoordinates(dpy, (Window)hwnd, a.root, 0, 0, &x, &y, &child);
    memset(r, 0, sizeof *r);
    if (ok) { r->left = x; r->top = y; r->right = x + a.width; r->bottom = y + a.height; }
    leave();
    return ok;
}

BOOL ShowWindow(void *hwnd, int cmd)
{
    XWindowAttributes a;
    BOOL was = 0;
    if (enter() && attributes((Window)hwnd, &a)) {
        was = a.map_state == IsViewable;
        if (cmd == SW_HIDE) XUnmapWindow(dpy, (Window)hwnd);
        else XMapWindow(dpy, (Window)hwnd);
        XSync(dpy, False);
    }
    leave();
    return was;
}

BOOL MoveWindow(void *hwnd, int x, int y, int w, int h, BOOL repaint)
{
    BOOL ok = 0;
    (void)repaint;
    if (enter() && hwnd && w > 0 && h > 0) {
        XMoveResizeWindow(dpy, (Window)hwnd, x, y, (unsigned)w, (unsigned)h);
        ok = synced_ok();
    }
    leave();
    return ok;
}

static int has_above(Window w)
{
    unsigned long n, i;
    int found = 0;
    Atom above = atom("_NET_WM_STATE_ABOVE");
    Atom *states = (Atom *)property(w, atom("_NET_WM_STATE"), XA_ATOM, &n);
    for (i = 0; states && i < n; i++) if (states[i] == above) found = 1;
    if (states) XFree(states);
    return found;
}

/* Only the z-order part that the callers use: HWND_TOPMOST (-1) and HWND_NOTOPMOST (-2). */
BOOL SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, unsigned flags)
{
    BOOL ok = 0;
    intptr_t where = (intptr_t)after;
    Window w = (Window)hwnd;
    (void)x; (void)y; (void)cx; (void)cy; (void)flags;
    if (enter() && w && (where == -1 || where == -2)) {
        Atom state = atom("_NET_WM_STATE"), above = atom("_NET_WM_STATE_ABOVE");
        unsigned long n, i, kept = 0;
        Atom *old = (Atom *)property(w, state, XA_ATOM, &n);
        Atom *next = malloc((n + 1) * sizeof(Atom));
        for (i = 0; i < n; i++) if (old[i] != above) next[kept++] = old[i];
        if (where == -1) next[kept++] = above;
        XChangeProperty(dpy, w, state, XA_ATOM, 32, PropModeReplace, (unsigned char *)next, (int)kept);
        if (where == -1) XRaiseWindow(dpy, w);
        ok = synced_ok();
        free(next);
        if (old) XFree(old);
    }
    leave();
    return ok;
}

int GetWindowLongW(void *hwnd, int index)
{
    int v = 0;
    if (enter() && hwnd && index == GWL_EXSTYLE && has_above((Window)hwnd)) v = WS_EX_TOPMOST;
    leave();
    return v;
}

/* WM_CLOSE goes out as the WM_DELETE_WINDOW protocol message; no other message is posted. */
BOOL PostMessageW(void *hwnd, unsigned msg, uintptr_t wParam, intptr_t lParam)
{
    XEvent ev;
    BOOL ok = 0;
    (void)wParam; (void)lParam;
    if (enter() && hwnd && msg == WM_CLOSE) {
        memset(&ev, 0, sizeof ev);
        ev.xclient.type = ClientMessage;
        ev.xclient.window = (Window)hwnd;
        ev.xclient.message_type = atom("WM_PROTOCOLS");
        ev.xclient.format = 32;
        ev.xclient.data.l[0] = (long)atom("WM_DELETE_WINDOW");
        ev.xclient.data.l[1] = CurrentTime;
        XSendEvent(dpy, (Window)hwnd, False, NoEventMask, &ev);
        ok = synced_ok();
    }
    leave();
    return ok;
}
