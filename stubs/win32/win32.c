// Stand-in for Windows on Linux: the user32, kernel32, dwmapi, xinput, hid, setupapi, advapi32,
// shell32, psapi and gdi32 functions the project declares, with Windows' documented
// semantics as far as a caller can see them. It simulates one desktop read from the text file named
// by $WIN32_DESKTOP (default: desktop.txt beside this library; its top comment gives the format),
// read again when the file changes: monitors, top-level windows in Z order with their processes,
// the cursor, keys, mouse buttons, XInput pads and timed input. The program's own window (class
// UnityWndClass) exists from load. Its messages (mouse buttons, WM_HOTKEY, WM_DISPLAYCHANGE,
// WM_SETTINGCHANGE) and the WinEvents are delivered when the caller pumps (PeekMessageW). HID and SetupDi find no devices, registry writes are appended to
// $HOME/.config/win32-stand-in/registry.txt and window capture gives a flat colour per window.
// Failures set errno, which .NET reads for SetLastError=true.
// Built as win32core.so (all the state); every "xxx.dll" is an empty library that needs it.
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

#define API __attribute__((visibility("default")))
typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;
typedef intptr_t LPARAM, LRESULT;
typedef uintptr_t WPARAM;
typedef void *HANDLE, *HWND;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef struct { HWND hwnd; uint32_t message; WPARAM wParam; LPARAM lParam; DWORD time; POINT pt; } MSG;
typedef LRESULT (*WNDPROC)(HWND, uint32_t, WPARAM, LPARAM);
typedef void (*WINEVENTPROC)(HANDLE, DWORD, HWND, int32_t, int32_t, DWORD, DWORD);
typedef BOOL (*WNDENUMPROC)(HWND, LPARAM);
typedef BOOL (*MONITORENUMPROC)(HANDLE, HANDLE, RECT *, LPARAM);

enum { WS_VISIBLE = 0x10000000, WS_MINIMIZE = 0x20000000, WS_EX_TOPMOST = 8, WS_EX_TRANSPARENT = 0x20,
       E_ACCESS = 5, E_HANDLE = 6, E_PARAM = 87, E_BUFFER = 122, E_NOMORE = 259 };
enum { EV_FOREGROUND = 3, EV_MINSTART = 0x16, EV_MINEND = 0x17, EV_CREATE = 0x8000, EV_DESTROY, EV_SHOW, EV_HIDE,
       EV_REORDER, EV_LOCATION = 0x800B, EV_CLOAKED = 0x8017, EV_UNCLOAKED };

typedef struct { intptr_t id; RECT rc; WCHAR cls[64], title[128]; DWORD pid; int32_t style, exstyle, cloak; WNDPROC proc; } Win;
typedef struct { RECT rc, work; int primary; } Mon;
typedef struct { int on; DWORD packet; uint16_t buttons; uint8_t lt, rt; int16_t lx, ly, rx, ry; } Pad;
typedef struct { double t; char *line; } Timed;
typedef struct { DWORD ev; intptr_t hwnd; int32_t obj; DWORD pid, time; } WinEv;
typedef struct { HANDLE id; DWORD mn, mx, pid, flags; WINEVENTPROC fn; } Hook;
typedef struct { intptr_t hwnd; int id; DWORD mods, vk; } HotKey;

static pthread_mutex_t mu;
static Win wins[256];                 // Z order, index 0 is the front
static int nwin;
static Mon mons[16];
static int nmon;
static char procs[64][128];           // simulated processes; pid = PID0 + 4 * index
#define PID0 0x70000000u
static int nproc;
static uint8_t keys[256], pressed[256];
static POINT cur;
static Pad pads[4];
static Timed *timed;
static int ntimed, nexttimed;
static MSG queue[1024];
static int nq;
static WinEv evq[1024];
static int nev;
static Hook hooks[32];
static HotKey hotkeys[32];
static int nhot;
static intptr_t ownhwnd = 0x000A0001, fg, capturehwnd;
static int emit;                      // 0 while (re)loading the desktop file: no messages or events
static int fixed;                     // 1 while reading the file's untimed lines (listed front to back)
static double t0;
static char deskpath[1024], defpath[1024];
static struct timespec deskmtime;
static double lastcheck = -1;

static double now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec * 1e-9 - t0;
}
static DWORD ms(void) { return (DWORD)(now() * 1000); }
static int fail(int e) { errno = e; return 0; }
static Win *W(HWND h)
{
    for (int i = 0; i < nwin; i++)
        if (wins[i].id == (intptr_t)h) return &wins[i];
    return NULL;
}
static int zof(Win *w) { return (int)(w - wins); }
static Win *own(void) { return W((HWND)ownhwnd); }
static int has(RECT r, POINT p) { return p.x >= r.left && p.x < r.right && p.y >= r.top && p.y < r.bottom; }
static int slot(HANDLE h, intptr_t base)   // index of handle base + 4 * i in a 64-slot table, or -1
{
    intptr_t i = ((intptr_t)h - base) / 4;
    return i >= 0 && i < 64 ? (int)i : -1;
}

// ---- text ----
static int wlen(const WCHAR *s) { int n = 0; if (s) while (s[n]) n++; return n; }
static void u8to16(const char *s, WCHAR *d, int max)
{
    const unsigned char *p = (const unsigned char *)s;
    int n = 0;
    while (*p && n < max - 2)
    {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 7) << 18 | (p[0] & 63) << 12 | (p[1] & 63) << 6 | (p[2] & 63); p += 3; }
        else if (c >= 0xE0) { c = (c & 15) << 12 | (p[0] & 63) << 6 | (p[1] & 63); p += 2; }
        else if (c >= 0xC0) { c = (c & 31) << 6 | (p[0] & 63); p += 1; }
        if (c >= 0x10000) { c -= 0x10000; d[n++] = 0xD800 | c >> 10; d[n++] = 0xDC00 | (c & 0x3FF); }
        else d[n++] = c;
    }
    d[n] = 0;
}
static void u16to8(const WCHAR *s, char *d, int max)
{
    int n = 0;
    for (; s && *s && n < max - 5; s++)
    {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1]) { c = 0x10000 + ((c & 0x3FF) << 10 | (s[1] & 0x3FF)); s++; }
        if (c < 0x80) d[n++] = c;
        else if (c < 0x800) { d[n++] = 0xC0 | c >> 6; d[n++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { d[n++] = 0xE0 | c >> 12; d[n++] = 0x80 | (c >> 6 & 63); d[n++] = 0x80 | (c & 63); }
        else { d[n++] = 0xF0 | c >> 18; d[n++] = 0x80 | (c >> 12 & 63); d[n++] = 0x80 | (c >> 6 & 63); d[n++] = 0x80 | (c & 63); }
    }
    d[n] = 0;
}
static int wcopy(const WCHAR *s, WCHAR *d, int max)   // copies with truncation, returns chars copied
{
    if (!d || max <= 0) return 0;
    int n = wlen(s);
    if (n > max - 1) n = max - 1;
    memcpy(d, s, n * 2);
    d[n] = 0;
    return n;
}
static int weq(const WCHAR *a, const WCHAR *b) { while (*a && *a == *b) a++, b++; return *a == *b; }

// ---- messages and WinEvents ----
static void post(intptr_t h, uint32_t m, WPARAM wp, LPARAM lp)
{
    if (nq < 1024) queue[nq++] = (MSG){ (HWND)h, m, wp, lp, ms(), cur };
}
static void winev(DWORD ev, Win *w, int32_t obj)
{
    if (!emit || nev >= 1024) return;
    int k = 0;
    while (k < 32 && !hooks[k].fn) k++;
    if (k < 32) evq[nev++] = (WinEv){ ev, w ? w->id : 0, obj, w ? w->pid : 4, ms() };
}
static LPARAM mkl(int lo, int hi) { return (LPARAM)(uint32_t)((lo & 0xFFFF) | (hi & 0xFFFF) << 16); }

// ---- windows and Z order ----
static void zmove(Win *w, int to)     // moves a window to Z index `to` (after removing it)
{
    Win t = *w;
    int from = zof(w);
    memmove(&wins[from], &wins[from + 1], (nwin - from - 1) * sizeof(Win));
    if (to > nwin - 1) to = nwin - 1;
    memmove(&wins[to + 1], &wins[to], (nwin - 1 - to) * sizeof(Win));
    wins[to] = t;
}
static Win *place(Win *w, int back)   // to the front or back of its band (topmost or not)
{
    int ntop = 0;
    intptr_t id = w->id;
    for (int i = 0; i < nwin; i++) ntop += &wins[i] != w && (wins[i].exstyle & WS_EX_TOPMOST);
    int to = w->exstyle & WS_EX_TOPMOST ? (back ? ntop : 0) : (back ? nwin - 1 : ntop);
    if (to != zof(w)) { zmove(w, to); winev(EV_REORDER, NULL, 0); }
    return W((HWND)id);
}
static Win *addwin(intptr_t id, RECT rc, const char *cls, const char *title, DWORD pid, int style, int exstyle, int back)
{
    if (nwin >= 256 || W((HWND)id)) return W((HWND)id);
    Win *w = &wins[nwin++];
    *w = (Win){ .id = id, .rc = rc, .pid = pid, .style = style, .exstyle = exstyle };
    u8to16(cls, w->cls, 64);
    u8to16(title, w->title, 128);
    int e = emit;
    emit = 0;                         // a new window raises EVENT_OBJECT_CREATE, not a reorder
    w = place(w, back);
    emit = e;
    return w;
}
static Win *atpoint(POINT p)
{
    for (int i = 0; i < nwin; i++)
    {
        Win *w = &wins[i];
        if ((w->style & WS_VISIBLE) && !(w->style & WS_MINIMIZE) && !w->cloak && !(w->exstyle & WS_EX_TRANSPARENT) && has(w->rc, p))
            return w;
    }
    return NULL;
}
static void setfg(Win *w)
{
    if (!w || w->id == fg) return;
    fg = w->id;
    winev(EV_FOREGROUND, w, 0);
}
static void closewin(Win *w)
{
    if (w->style & WS_VISIBLE) winev(EV_HIDE, w, 0);
    winev(EV_DESTROY, w, 0);
    intptr_t id = w->id;
    memmove(w, w + 1, (nwin - zof(w) - 1) * sizeof(Win));
    nwin--;
    if (capturehwnd == id) capturehwnd = 0;
    if (fg == id)
    {
        fg = 0;
        for (int i = 0; i < nwin && !fg; i++)
            if ((wins[i].style & WS_VISIBLE) && !(wins[i].style & WS_MINIMIZE)) setfg(&wins[i]);
    }
}
static void setrect(Win *w, RECT r)
{
    if (!memcmp(&w->rc, &r, sizeof r)) return;
    w->rc = r;
    winev(EV_LOCATION, w, 0);
}
static void setshow(Win *w, int visible)
{
    if (!!(w->style & WS_VISIBLE) == !!visible) return;
    w->style = visible ? w->style | WS_VISIBLE : w->style & ~WS_VISIBLE;
    winev(visible ? EV_SHOW : EV_HIDE, w, 0);
}
static void setmin(Win *w, int m)
{
    if (!!(w->style & WS_MINIMIZE) == !!m) return;
    w->style = m ? w->style | WS_MINIMIZE : w->style & ~WS_MINIMIZE;
    winev(m ? EV_MINSTART : EV_MINEND, w, 0);
    winev(EV_LOCATION, w, 0);
}
static void setcloak(Win *w, int k)   // 0, 1 (by the app, DWMWA_CLOAK) or 2 (by the shell)
{
    if (!w->cloak != !k) winev(k ? EV_CLOAKED : EV_UNCLOAKED, w, 0);
    w->cloak = k;
}

// ---- keys, mouse, hotkeys ----
static int down(int vk)
{
    if (vk == 0x10) return keys[0x10] | keys[0xA0] | keys[0xA1];
    if (vk == 0x11) return keys[0x11] | keys[0xA2] | keys[0xA3];
    if (vk == 0x12) return keys[0x12] | keys[0xA4] | keys[0xA5];
    return vk > 0 && vk < 256 && keys[vk];
}
static void mousemsg(uint32_t m)
{
    Win *w = capturehwnd ? W((HWND)capturehwnd) : atpoint(cur);
    if (!emit || !w || w->id != (capturehwnd ? capturehwnd : ownhwnd)) return;
    WPARAM wp = (keys[1] ? 1 : 0) | (keys[2] ? 2 : 0) | (down(0x10) ? 4 : 0) | (down(0x11) ? 8 : 0) | (keys[4] ? 16 : 0);
    post(w->id, m, wp, mkl(cur.x - w->rc.left, cur.y - w->rc.top));
}
static void setkey(int vk, int d)
{
    if (vk <= 0 || vk > 255) return;
    if (d && !keys[vk] && emit) pressed[vk] = 1;
    keys[vk] = d;
    if (vk == 1 || vk == 2 || vk == 4)
        mousemsg(vk == 1 ? (d ? 0x201 : 0x202) : vk == 2 ? (d ? 0x204 : 0x205) : (d ? 0x207 : 0x208));
    else if (d && emit)
    {
        DWORD mods = (down(0x12) ? 1 : 0) | (down(0x11) ? 2 : 0) | (down(0x10) ? 4 : 0) | (keys[0x5B] || keys[0x5C] ? 8 : 0);
        for (int i = 0; i < nhot; i++)
            if (hotkeys[i].vk == (DWORD)vk && (hotkeys[i].mods & 15) == mods)
                post(hotkeys[i].hwnd, 0x312, hotkeys[i].id, mkl(mods, vk));
    }
}
static int vkcode(const char *s)
{
    static const struct { const char *n; int vk; } names[] = {
        {"LBUTTON", 1}, {"RBUTTON", 2}, {"MBUTTON", 4}, {"BACK", 8}, {"TAB", 9}, {"RETURN", 13}, {"ENTER", 13},
        {"SHIFT", 16}, {"CONTROL", 17}, {"CTRL", 17}, {"MENU", 18}, {"ALT", 18}, {"ESCAPE", 27}, {"ESC", 27},
        {"SPACE", 32}, {"PRIOR", 33}, {"NEXT", 34}, {"END", 35}, {"HOME", 36}, {"LEFT", 37}, {"UP", 38},
        {"RIGHT", 39}, {"DOWN", 40}, {"INSERT", 45}, {"DELETE", 46}, {"LWIN", 0x5B}, {"RWIN", 0x5C},
        {"LSHIFT", 0xA0}, {"RSHIFT", 0xA1}, {"LCONTROL", 0xA2}, {"RCONTROL", 0xA3}, {"LMENU", 0xA4}, {"RMENU", 0xA5}};
    if (s[0] >= '0' && s[0] <= '9' && s[1]) return (int)strtol(s, NULL, 0);
    if (!s[1]) return s[0] >= 'a' && s[0] <= 'z' ? s[0] - 32 : s[0];
    if ((s[0] == 'F' || s[0] == 'f') && atoi(s + 1) > 0) return 0x6F + atoi(s + 1);
    for (size_t i = 0; i < sizeof names / sizeof *names; i++)
        if (!strcasecmp(s, names[i].n)) return names[i].vk;
    return 0;
}

// ---- the desktop file ----
static DWORD procid(const char *exe)
{
    for (int i = 0; i < nproc; i++)
        if (!strcmp(procs[i], exe)) return PID0 + 4 * i;
    if (nproc >= 64) return PID0;
    snprintf(procs[nproc], sizeof procs[0], "%s", exe);
    return PID0 + 4 * nproc++;
}
static int tokens(char *s, char **t, int max)
{
    int n = 0;
    while (n < max)
    {
        while (*s == ' ' || *s == '\t' || *s == '\r' || *s == '\n') s++;
        if (!*s || *s == '#') break;
        if (*s == '"')
        {
            t[n++] = ++s;
            while (*s && *s != '"') s++;
        }
        else
        {
            t[n++] = s;
            while (*s && *s != ' ' && *s != '\t' && *s != '\r' && *s != '\n') s++;
        }
        if (*s) *s++ = 0;
    }
    return n;
}
static RECT rect4(char **t) { return (RECT){ atoi(t[0]), atoi(t[1]), atoi(t[2]), atoi(t[3]) }; }
static void apply(char *line)
{
    char buf[512], *t[32];
    snprintf(buf, sizeof buf, "%s", line);
    int n = tokens(buf, t, 32);
    if (!n) return;
    Win *w = n > 1 ? W((HWND)(intptr_t)strtoll(t[1], NULL, 0)) : NULL;
    const char *c = t[0];
    if (!strcmp(c, "monitor") && n >= 5 && nmon < 16)
    {
        Mon *m = &mons[nmon++];
        *m = (Mon){ rect4(t + 1), rect4(t + 1), 0 };
        for (int i = 5; i < n; i++)
            if (!strcmp(t[i], "work") && i + 4 < n) m->work = rect4(t + i + 1), i += 4;
            else if (!strcmp(t[i], "primary")) m->primary = 1;
    }
    else if (!strcmp(c, "window") && n >= 9)
    {
        int style = WS_VISIBLE | 0x00CF0000, ex = 0, cloak = 0;
        for (int i = 9; i < n; i++)
        {
            if (!strcmp(t[i], "hidden")) style &= ~WS_VISIBLE;
            if (!strcmp(t[i], "minimized")) style |= WS_MINIMIZE;
            if (!strcmp(t[i], "cloaked")) cloak = 2;
            if (!strcmp(t[i], "topmost")) ex |= WS_EX_TOPMOST;
        }
        if (w) return;
        w = addwin((intptr_t)strtoll(t[1], NULL, 0), rect4(t + 2), t[6], t[8], procid(t[7]), style, ex, fixed);
        if (!w) return;
        w->cloak = cloak;
        winev(EV_CREATE, w, 0);
        if (style & WS_VISIBLE) winev(EV_SHOW, w, 0);
    }
    else if (!strcmp(c, "cursor") && n >= 3)
    {
        cur = (POINT){ atoi(t[1]), atoi(t[2]) };
    }
    else if (!strcmp(c, "key") && n >= 3) setkey(vkcode(t[2]), !strcmp(t[1], "down"));
    else if (!strcmp(c, "mouse") && n >= 3)
    {
        if (!strcmp(t[1], "move") && n >= 4)
        {
            cur = (POINT){ atoi(t[2]), atoi(t[3]) };
            winev(EV_LOCATION, NULL, -9);
            mousemsg(0x200);
        }
        else setkey(!strcmp(t[2], "left") ? 1 : !strcmp(t[2], "right") ? 2 : 4, !strcmp(t[1], "down"));
    }
    else if (!strcmp(c, "pad") && n >= 2)
    {
        Pad *p = &pads[atoi(t[1]) & 3];
        p->on = n < 3 || strcmp(t[2], "off") != 0;
        for (int k = 2; k + 1 < n; k += 2)
        {
            long v = strtol(t[k + 1], NULL, 0);
            if (!strcmp(t[k], "buttons")) p->buttons = v;
            else if (!strcmp(t[k], "lx")) p->lx = v;
            else if (!strcmp(t[k], "ly")) p->ly = v;
            else if (!strcmp(t[k], "rx")) p->rx = v;
            else if (!strcmp(t[k], "ry")) p->ry = v;
            else if (!strcmp(t[k], "lt")) p->lt = v;
            else if (!strcmp(t[k], "rt")) p->rt = v;
        }
        p->packet++;
    }
    else if (!w) return;
    else if (!strcmp(c, "move") && n >= 6) setrect(w, rect4(t + 2));
    else if (!strcmp(c, "close")) closewin(w);
    else if (!strcmp(c, "show")) setshow(w, 1);
    else if (!strcmp(c, "hide")) setshow(w, 0);
    else if (!strcmp(c, "minimize")) setmin(w, 1);
    else if (!strcmp(c, "restore")) setmin(w, 0);
    else if (!strcmp(c, "cloak")) setcloak(w, 2);
    else if (!strcmp(c, "uncloak")) setcloak(w, 0);
    else if (!strcmp(c, "front")) setfg(place(w, 0));
    else if (!strcmp(c, "back")) place(w, 1);
}
static void libdir(char *d, size_t n)
{
    Dl_info di;
    snprintf(d, n, ".");
    if (dladdr((void *)libdir, &di) && di.dli_fname && strrchr(di.dli_fname, '/'))
    {
        snprintf(d, n, "%s", di.dli_fname);
        *strrchr(d, '/') = 0;
    }
}
static void load(void)
{
    static Win old[256];
    Win self = *own();
    Mon oldm[16];
    int nold = nwin, noldm = nmon;
    memcpy(old, wins, sizeof old);
    memcpy(oldm, mons, sizeof oldm);
    for (int i = 0; i < ntimed; i++) free(timed[i].line);
    free(timed);
    timed = NULL;
    ntimed = nexttimed = nwin = nmon = 0;
    memset(keys, 0, sizeof keys);
    memset(pads, 0, sizeof pads);
    emit = 0;
    FILE *f = fopen(deskpath, "r");
    char line[512];
    int cap = 0;
    while (f && fgets(line, sizeof line, f))
    {
        char *s = line;
        while (*s == ' ' || *s == '\t') s++;
        if (strncmp(s, "at ", 3)) { fixed = 1; apply(s); fixed = 0; continue; }
        char *end;
        double t = strtod(s + 3, &end);
        if (ntimed == cap) timed = realloc(timed, (cap = cap * 2 + 16) * sizeof(Timed));
        int i = ntimed++;
        while (i > 0 && timed[i - 1].t > t) { timed[i] = timed[i - 1]; i--; }   // stable by time
        timed[i] = (Timed){ t, strdup(end) };
    }
    if (f) fclose(f);
    if (!nmon) mons[nmon++] = (Mon){ { 0, 0, 1920, 1080 }, { 0, 0, 1920, 1040 }, 1 };
    int p = -1;                       // the primary: the one marked, else the one holding (0,0), else the first
    for (int i = 0; i < nmon; i++) if (p < 0 && mons[i].primary) p = i;
    for (int i = 0; i < nmon; i++) if (p < 0 && has(mons[i].rc, (POINT){ 0, 0 })) p = i;
    for (int i = 0; i < nmon; i++) mons[i].primary = i == (p < 0 ? 0 : p);
    Win *o = addwin(self.id, self.rc, "", "", self.pid, self.style, self.exstyle, 0);
    if (o) *o = self;
    while (nexttimed < ntimed && timed[nexttimed].t <= now()) apply(timed[nexttimed++].line);
    emit = 1;
    if (!W((HWND)fg)) fg = ownhwnd;
    // what changed, for WinEvent hooks and the program's window
    int reordered = 0, j = 0;
    for (int i = 0; i < nwin; i++)
    {
        Win *w = &wins[i], *was = NULL;
        for (int k = 0; k < nold && !was; k++) if (old[k].id == w->id) was = &old[k];
        if (!was) { winev(EV_CREATE, w, 0); if (w->style & WS_VISIBLE) winev(EV_SHOW, w, 0); continue; }
        if (memcmp(&was->rc, &w->rc, sizeof(RECT))) winev(EV_LOCATION, w, 0);
        if ((was->style ^ w->style) & WS_VISIBLE) winev(w->style & WS_VISIBLE ? EV_SHOW : EV_HIDE, w, 0);
        if ((was->style ^ w->style) & WS_MINIMIZE) winev(w->style & WS_MINIMIZE ? EV_MINSTART : EV_MINEND, w, 0);
        if (was->cloak != w->cloak) winev(w->cloak ? EV_CLOAKED : EV_UNCLOAKED, w, 0);
        while (j < nold && !W((HWND)old[j].id)) j++;
        if (j < nold && old[j++].id != w->id) reordered = 1;
    }
    for (int k = 0; k < nold; k++)
        if (!W((HWND)old[k].id)) winev(EV_DESTROY, &old[k], 0);
    if (reordered) winev(EV_REORDER, NULL, 0);
    int mchanged = nmon != noldm, wchanged = 0;
    for (int i = 0; i < nmon && i < noldm; i++)
    {
        mchanged |= memcmp(&mons[i].rc, &oldm[i].rc, sizeof(RECT)) != 0;
        wchanged |= memcmp(&mons[i].work, &oldm[i].work, sizeof(RECT)) != 0;
    }
    Mon *pm = &mons[0];
    for (int i = 0; i < nmon; i++) if (mons[i].primary) pm = &mons[i];
    if (noldm && mchanged) post(ownhwnd, 0x7E, 32, mkl(pm->rc.right - pm->rc.left, pm->rc.bottom - pm->rc.top));
    else if (wchanged) post(ownhwnd, 0x1A, 0x2F, 0);
}
static void tick(void)                 // called under the lock by every entry point
{
    int e = errno;
    double t = now();
    if (t - lastcheck >= 0.25 || lastcheck < 0)
    {
        lastcheck = t;
        const char *env = getenv("WIN32_DESKTOP");   // looked up again, so that a later setenv() counts
        if (strcmp(env && *env ? env : defpath, deskpath))
        {
            snprintf(deskpath, sizeof deskpath, "%s", env && *env ? env : defpath);
            deskmtime.tv_sec = -1;
        }
        struct stat st;
        struct timespec m = { 0, 0 };
        if (!stat(deskpath, &st)) m = st.st_mtim;
        if (m.tv_sec != deskmtime.tv_sec || m.tv_nsec != deskmtime.tv_nsec) { deskmtime = m; load(); }
    }
    while (nexttimed < ntimed && timed[nexttimed].t <= t) apply(timed[nexttimed++].line);
    errno = e;
}
static LRESULT defproc(HWND h, uint32_t m, WPARAM wp, LPARAM lp);
__attribute__((constructor)) static void init(void)
{
    pthread_mutexattr_t a;
    pthread_mutexattr_init(&a);
    pthread_mutexattr_settype(&a, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(&mu, &a);
    t0 = 0;
    t0 = now();
    libdir(defpath, sizeof defpath - 16);
    strcat(defpath, "/desktop.txt");
    Win *o = addwin(ownhwnd, (RECT){ 0, 0, 1280, 720 }, "UnityWndClass", "Desktop Mascot", getpid(), WS_VISIBLE | 0x00CF0000, 0, 0);
    o->proc = defproc;
    fg = ownhwnd;
    emit = 1;
    tick();
}
#define LOCK pthread_mutex_lock(&mu); tick()
#define RET(v) do { __typeof__(v) r_ = (v); pthread_mutex_unlock(&mu); return r_; } while (0)

// ======== user32: windows ========
static LRESULT defproc(HWND h, uint32_t m, WPARAM wp, LPARAM lp) { (void)h; (void)m; (void)wp; (void)lp; return 0; }
API LRESULT CallWindowProcW(WNDPROC p, HWND h, uint32_t m, WPARAM wp, LPARAM lp) { return p ? p(h, m, wp, lp) : 0; }
API HWND FindWindowW(const WCHAR *cls, const WCHAR *title)
{
    LOCK;
    for (int i = 0; i < nwin; i++)
        if ((!cls || weq(cls, wins[i].cls)) && (!title || weq(title, wins[i].title))) RET((HWND)wins[i].id);
    errno = 1400;
    RET((HWND)NULL);
}
API BOOL EnumWindows(WNDENUMPROC fn, LPARAM lp)
{
    intptr_t ids[256];
    LOCK;
    int n = nwin;
    for (int i = 0; i < n; i++) ids[i] = wins[i].id;
    pthread_mutex_unlock(&mu);
    for (int i = 0; i < n; i++)
        if (!fn((HWND)ids[i], lp)) break;
    return 1;
}
API BOOL IsWindowVisible(HWND h) { LOCK; Win *w = W(h); RET(w && (w->style & WS_VISIBLE)); }
API BOOL IsIconic(HWND h) { LOCK; Win *w = W(h); RET(w && (w->style & WS_MINIMIZE)); }
API BOOL GetWindowRect(HWND h, RECT *r)
{
    LOCK;
    Win *w = W(h);
    if (!w) RET(fail(1400));
    *r = w->rc;
    RET(1);
}
API BOOL GetClientRect(HWND h, RECT *r)
{
    LOCK;
    Win *w = W(h);
    if (!w) RET(fail(1400));
    *r = (RECT){ 0, 0, w->rc.right - w->rc.left, w->rc.bottom - w->rc.top };
    RET(1);
}
API BOOL ClientToScreen(HWND h, POINT *p)
{
    LOCK;
    Win *w = W(h);
    if (!w) RET(0);
    p->x += w->rc.left, p->y += w->rc.top;
    RET(1);
}
API int GetClassNameW(HWND h, WCHAR *buf, int max)
{
    LOCK;
    Win *w = W(h);
    if (!w) RET(fail(1400));
    RET(wcopy(w->cls, buf, max));
}
API int GetWindowTextW(HWND h, WCHAR *buf, int max)
{
    LOCK;
    Win *w = W(h);
    if (!w) { if (buf && max > 0) buf[0] = 0; RET(fail(1400)); }
    RET(wcopy(w->title, buf, max));
}
API DWORD GetWindowThreadProcessId(HWND h, DWORD *pid)
{
    LOCK;
    Win *w = W(h);
    if (pid) *pid = w ? w->pid : 0;
    RET(w ? w->pid : (DWORD)fail(1400));
}
static intptr_t longptr(HWND h, int i, intptr_t v, int set)
{
    LOCK;
    Win *w = W(h);
    if (!w) RET((intptr_t)fail(1400));
    if (i != -4 && i != -16 && i != -20) RET((intptr_t)fail(1413));
    intptr_t prev = i == -16 ? (intptr_t)w->style : i == -20 ? (intptr_t)w->exstyle : (intptr_t)w->proc;
    if (set && i == -16)
    {
        setshow(w, v & WS_VISIBLE);
        setmin(w, v & WS_MINIMIZE);
        w->style = (int32_t)v;
    }
    else if (set && i == -20) w->exstyle = (int32_t)((v & ~WS_EX_TOPMOST) | (w->exstyle & WS_EX_TOPMOST));
    else if (set) w->proc = (WNDPROC)v;
    RET(prev);
}
API intptr_t GetWindowLongPtrW(HWND h, int i) { return longptr(h, i, 0, 0); }
API intptr_t SetWindowLongPtrW(HWND h, int i, intptr_t v) { return longptr(h, i, v, 1); }
API BOOL SetWindowPos(HWND h, HWND after, int x, int y, int cx, int cy, uint32_t fl)
{
    LOCK;
    Win *w = W(h);
    if (!w) RET(fail(1400));
    RECT r = w->rc;
    if (!(fl & 2)) r = (RECT){ x, y, x + r.right - r.left, y + r.bottom - r.top };
    if (!(fl & 1)) r.right = r.left + cx, r.bottom = r.top + cy;
    setrect(w, r);
    intptr_t a = (intptr_t)after;
    Win *b = a > 1 ? W(after) : NULL;
    if (fl & 4) ;
    else if (a == -1) w->exstyle |= WS_EX_TOPMOST, w = place(w, 0);
    else if (a == -2) { if (w->exstyle & WS_EX_TOPMOST) w->exstyle &= ~WS_EX_TOPMOST, w = place(w, 0); }
    else if (a == 1) w->exstyle &= ~WS_EX_TOPMOST, w = place(w, 1);
    else if (a == 0) w = place(w, 0);
    else if (b && b != w)
    {
        intptr_t id = w->id;
        zmove(w, zof(b) + (zof(b) > zof(w) ? 0 : 1));
        winev(EV_REORDER, NULL, 0);
        w = W((HWND)id);
    }
    if (fl & 0x40) setshow(w, 1);
    if (fl & 0x80) setshow(w, 0);
    if (!(fl & 0x10) && !(fl & 4) && (w->style & WS_VISIBLE)) setfg(w);
    RET(1);
}
API BOOL SetLayeredWindowAttributes(HWND h, DWORD key, uint8_t alpha, DWORD fl) { (void)key; (void)alpha; (void)fl; LOCK; RET(W(h) ? 1 : fail(1400)); }

// ======== user32: input, messages, hooks ========
API int16_t GetAsyncKeyState(int vk)
{
    LOCK;
    int16_t r = (int16_t)((down(vk) ? 0x8000 : 0) | (vk > 0 && vk < 256 && pressed[vk] ? 1 : 0));
    if (vk > 0 && vk < 256) pressed[vk] = 0;
    RET(r);
}
API BOOL GetCursorPos(POINT *p) { LOCK; *p = cur; RET(1); }
API HWND SetCapture(HWND h) { LOCK; intptr_t p = capturehwnd; if (W(h)) capturehwnd = (intptr_t)h; RET((HWND)p); }
API BOOL ReleaseCapture(void) { LOCK; capturehwnd = 0; RET(1); }
API BOOL RegisterHotKey(HWND h, int id, uint32_t mods, uint32_t vk)
{
    LOCK;
    if (h && !W(h)) RET(fail(1400));
    for (int i = 0; i < nhot; i++)
        if ((hotkeys[i].mods & 15) == (mods & 15) && hotkeys[i].vk == vk) RET(fail(1409));
    if (nhot >= 32) RET(fail(8));
    hotkeys[nhot++] = (HotKey){ (intptr_t)h, id, mods, vk };
    RET(1);
}
API BOOL UnregisterHotKey(HWND h, int id)
{
    LOCK;
    for (int i = 0; i < nhot; i++)
        if (hotkeys[i].hwnd == (intptr_t)h && hotkeys[i].id == id) { hotkeys[i] = hotkeys[--nhot]; RET(1); }
    RET(fail(1419));
}
static void deliver_winevents(void)
{
    WinEv e[1024];
    Hook hk[32];
    LOCK;
    int n = nev;
    memcpy(e, evq, n * sizeof *e);
    memcpy(hk, hooks, sizeof hk);
    nev = 0;
    pthread_mutex_unlock(&mu);
    DWORD me = (DWORD)getpid();
    for (int i = 0; i < n; i++)
        for (int k = 0; k < 32; k++)
        {
            Hook *h = &hk[k];
            if (!h->fn || e[i].ev < h->mn || e[i].ev > h->mx) continue;
            // WINEVENT_SKIPOWNTHREAD (1) is taken as WINEVENT_SKIPOWNPROCESS (2)
            if ((h->pid && h->pid != e[i].pid) || ((h->flags & 3) && e[i].pid == me)) continue;
            h->fn(h->id, e[i].ev, (HWND)e[i].hwnd, e[i].obj, 0, e[i].pid, e[i].time);
        }
}
API BOOL PeekMessageW(MSG *out, HWND h, uint32_t mn, uint32_t mx, uint32_t remove)
{
    deliver_winevents();
    LOCK;
    for (int i = 0; i < nq; i++)
    {
        MSG *m = &queue[i];
        if (h && (h == (HWND)-1 ? m->hwnd != NULL : m->hwnd != h)) continue;
        if ((mn || mx) && (m->message < mn || m->message > mx)) continue;
        *out = *m;
        if (remove & 1) memmove(m, m + 1, (--nq - i) * sizeof(MSG));
        RET(1);
    }
    RET(0);
}
API BOOL TranslateMessage(const MSG *m) { (void)m; return 0; }
API LRESULT DispatchMessageW(const MSG *m)
{
    LOCK;
    Win *w = W(m->hwnd);
    WNDPROC p = w ? w->proc : NULL;
    pthread_mutex_unlock(&mu);
    return p ? p(m->hwnd, m->message, m->wParam, m->lParam) : 0;
}
API HANDLE SetWinEventHook(DWORD mn, DWORD mx, HANDLE mod, WINEVENTPROC fn, DWORD pid, DWORD tid, DWORD flags)
{
    (void)mod; (void)tid;
    LOCK;
    for (int k = 0; k < 32; k++)
        if (!hooks[k].fn)
        {
            hooks[k] = (Hook){ (HANDLE)(intptr_t)(0x5E000 + k), mn, mx, pid, flags, fn };
            RET(hooks[k].id);
        }
    RET((HANDLE)NULL);
}
API BOOL UnhookWinEvent(HANDLE h)
{
    LOCK;
    for (int k = 0; k < 32; k++)
        if (hooks[k].fn && hooks[k].id == h) { hooks[k].fn = NULL; RET(1); }
    RET(0);
}

// ======== user32: monitors, metrics, DPI ========
static HANDLE hmon(int i) { return (HANDLE)(intptr_t)(0x10001 + i); }
static Mon *M(HANDLE h) { intptr_t i = (intptr_t)h - 0x10001; return i >= 0 && i < nmon ? &mons[i] : NULL; }
static HANDLE primary(void) { for (int i = 0; i < nmon; i++) if (mons[i].primary) return hmon(i); return hmon(0); }
static HANDLE monfrom(RECT r, DWORD flags)   // the monitor with the largest overlap
{
    int best = -1;
    long area = 0, dist = -1;
    for (int i = 0; i < nmon; i++)
    {
        RECT m = mons[i].rc;
        long w = (r.right < m.right ? r.right : m.right) - (r.left > m.left ? r.left : m.left);
        long h = (r.bottom < m.bottom ? r.bottom : m.bottom) - (r.top > m.top ? r.top : m.top);
        if (w > 0 && h > 0 && w * h > area) area = w * h, best = i;
    }
    if (best >= 0) return hmon(best);
    if (flags == 1) return primary();
    if (flags != 2) return NULL;
    for (int i = 0; i < nmon; i++)
    {
        RECT m = mons[i].rc;
        long dx = r.left >= m.right ? r.left - m.right + 1 : m.left >= r.right ? m.left - r.right + 1 : 0;
        long dy = r.top >= m.bottom ? r.top - m.bottom + 1 : m.top >= r.bottom ? m.top - r.bottom + 1 : 0;
        if (dist < 0 || dx * dx + dy * dy < dist) dist = dx * dx + dy * dy, best = i;
    }
    return hmon(best);
}
API HANDLE MonitorFromWindow(HWND h, DWORD flags)
{
    LOCK;
    Win *w = W(h);
    RET(w ? monfrom(w->rc, flags) : flags ? primary() : NULL);
}
API BOOL GetMonitorInfoW(HANDLE h, void *info)
{
    LOCK;
    Mon *m = M(h);
    DWORD cb = *(DWORD *)info;
    if (!m || cb < 40) RET(fail(E_PARAM));
    uint8_t *p = info;
    memcpy(p + 4, &m->rc, 16);
    memcpy(p + 20, &m->work, 16);
    *(DWORD *)(p + 36) = m->primary;
    RET(1);
}
API BOOL EnumDisplayMonitors(HANDLE hdc, const RECT *clip, MONITORENUMPROC fn, LPARAM lp)
{
    (void)hdc;
    LOCK;
    Mon ms_[16];
    int n = nmon;
    memcpy(ms_, mons, sizeof ms_);
    pthread_mutex_unlock(&mu);
    for (int i = 0; i < n; i++)
    {
        RECT r = ms_[i].rc;
        if (clip && (clip->right <= r.left || clip->left >= r.right || clip->bottom <= r.top || clip->top >= r.bottom)) continue;
        if (!fn(hmon(i), NULL, &r, lp)) return 0;
    }
    return 1;
}
API int GetSystemMetrics(int i)
{
    LOCK;
    RECT v = mons[0].rc, p = mons[0].rc;
    for (int k = 0; k < nmon; k++)
    {
        RECT m = mons[k].rc;
        if (mons[k].primary) p = m;
        if (m.left < v.left) v.left = m.left;
        if (m.top < v.top) v.top = m.top;
        if (m.right > v.right) v.right = m.right;
        if (m.bottom > v.bottom) v.bottom = m.bottom;
    }
    int r = i == 0 ? p.right - p.left : i == 1 ? p.bottom - p.top : i == 76 ? v.left : i == 77 ? v.top
          : i == 78 ? v.right - v.left : i == 79 ? v.bottom - v.top : 0;   // SM_SWAPBUTTON (23) and the rest: 0
    RET(r);
}
API HANDLE GetThreadDpiAwarenessContext(void) { return (HANDLE)(intptr_t)-4; }   // per-monitor v2
API int GetAwarenessFromDpiAwarenessContext(HANDLE c) { intptr_t v = (intptr_t)c; return v == -1 ? 0 : v == -2 ? 1 : v == -3 || v == -4 ? 2 : -1; }

// ======== dwmapi ========
API int32_t DwmGetWindowAttribute(HWND h, DWORD attr, void *pv, DWORD cb)
{
    LOCK;
    Win *w = W(h);
    if (!w) RET((int32_t)0x80070006);
    if (attr == 9 && cb >= 16) { memcpy(pv, &w->rc, 16); RET(0); }
    if (attr == 14 && cb >= 4) { *(DWORD *)pv = w->cloak; RET(0); }
    RET((int32_t)0x80070057);
}
API int32_t DwmSetWindowAttribute(HWND h, DWORD attr, const void *pv, DWORD cb)
{
    LOCK;
    Win *w = W(h);
    if (!w) RET((int32_t)0x80070006);
    if (attr == 13 && cb >= 4) setcloak(w, *(const int32_t *)pv ? 1 : 0);
    RET(0);
}
API int32_t DwmExtendFrameIntoClientArea(HWND h, const void *margins) { (void)margins; LOCK; RET(W(h) ? 0 : (int32_t)0x80070006); }

// ======== xinput ========
API DWORD XInputGetState(DWORD i, void *state)
{
    LOCK;
    if (i > 3 || !pads[i].on) RET((DWORD)1167);
    Pad *p = &pads[i];
    uint8_t *s = state;
    memcpy(s, &p->packet, 4);
    memcpy(s + 4, &p->buttons, 2);
    s[6] = p->lt, s[7] = p->rt;
    int16_t ax[4] = { p->lx, p->ly, p->rx, p->ry };
    memcpy(s + 8, ax, 8);
    RET((DWORD)0);
}

// ======== hid, setupapi: no devices ========
API void HidD_GetHidGuid(uint8_t *g)
{
    static const uint8_t hid[16] = { 0xB2, 0x55, 0x1E, 0x4D, 0x6F, 0xF1, 0xCF, 0x11, 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 };
    memcpy(g, hid, 16);
}
API BOOL HidD_GetPreparsedData(HANDLE h, void **pp) { (void)h; *pp = NULL; return fail(E_HANDLE); }
API BOOL HidD_FreePreparsedData(void *pp) { (void)pp; return 0; }
API BOOL HidD_GetAttributes(HANDLE h, void *a) { (void)h; (void)a; return fail(E_HANDLE); }
API BOOL HidD_GetProductString(HANDLE h, void *b, DWORD n) { (void)h; (void)b; (void)n; return fail(E_HANDLE); }
#define HIDP_BAD 0xC0110001
API int32_t HidP_GetCaps(void *pp, void *caps) { (void)pp; (void)caps; return (int32_t)HIDP_BAD; }
API int32_t HidP_GetValueCaps(int t, void *c, uint16_t *n, void *pp) { (void)t; (void)c; (void)pp; *n = 0; return (int32_t)HIDP_BAD; }
API int32_t HidP_GetButtonCaps(int t, void *c, uint16_t *n, void *pp) { (void)t; (void)c; (void)pp; *n = 0; return (int32_t)HIDP_BAD; }
API uint32_t HidP_MaxUsageListLength(int t, uint16_t page, void *pp) { (void)t; (void)page; (void)pp; return 0; }
API int32_t HidP_GetUsageValue(int t, uint16_t page, uint16_t link, uint16_t usage, uint32_t *v, void *pp, void *rep, uint32_t len)
{
    (void)t; (void)page; (void)link; (void)usage; (void)pp; (void)rep; (void)len;
    *v = 0;
    return (int32_t)HIDP_BAD;
}
API int32_t HidP_GetUsages(int t, uint16_t page, uint16_t link, uint16_t *list, uint32_t *n, void *pp, void *rep, uint32_t len)
{
    (void)t; (void)page; (void)link; (void)list; (void)pp; (void)rep; (void)len;
    *n = 0;
    return (int32_t)HIDP_BAD;
}
API HANDLE SetupDiGetClassDevsW(const void *guid, const WCHAR *en, HWND parent, DWORD flags)
{
    (void)guid; (void)en; (void)parent; (void)flags;
    return (HANDLE)(intptr_t)0x5D000;   // an empty device information set
}
API BOOL SetupDiEnumDeviceInterfaces(HANDLE set, void *dev, const void *guid, DWORD i, void *data)
{
    (void)set; (void)dev; (void)guid; (void)i; (void)data;
    return fail(E_NOMORE);
}
API BOOL SetupDiGetDeviceInterfaceDetailW(HANDLE set, void *data, void *detail, DWORD size, DWORD *need, void *dev)
{
    (void)set; (void)data; (void)detail; (void)size; (void)dev;
    if (need) *need = 0;
    return fail(E_NOMORE);
}
API BOOL SetupDiDestroyDeviceInfoList(HANDLE set) { return set == (HANDLE)(intptr_t)0x5D000 ? 1 : fail(E_HANDLE); }

// ======== kernel32, psapi: files, processes ========
static DWORD hpid[64];                // process handles from OpenProcess: 0x7A000 + 4 * slot
API HANDLE CreateFileW(const WCHAR *path, DWORD acc, DWORD share, void *sa, DWORD disp, DWORD fl, HANDLE tmpl)
{
    (void)path; (void)acc; (void)share; (void)sa; (void)disp; (void)fl; (void)tmpl;
    errno = 2;
    return (HANDLE)(intptr_t)-1;
}
API BOOL ReadFile(HANDLE h, void *buf, DWORD n, DWORD *read, void *ov) { (void)h; (void)buf; (void)n; (void)ov; if (read) *read = 0; return fail(E_HANDLE); }
API BOOL CancelIoEx(HANDLE h, void *ov) { (void)h; (void)ov; return fail(1168); }
API BOOL CloseHandle(HANDLE h)
{
    int i = slot(h, 0x7A000);
    if (i < 0 || !hpid[i]) return h == (HANDLE)(intptr_t)-1 ? 1 : fail(E_HANDLE);
    hpid[i] = 0;
    return 1;
}
API HANDLE GetCurrentProcess(void) { return (HANDLE)(intptr_t)-1; }
API DWORD GetCurrentProcessId(void) { return (DWORD)getpid(); }
API HANDLE OpenProcess(DWORD acc, BOOL inherit, DWORD pid)
{
    (void)acc; (void)inherit;
    LOCK;
    if (pid != (DWORD)getpid() && (pid < PID0 || pid >= PID0 + 4u * nproc)) RET((HANDLE)(intptr_t)fail(E_PARAM));
    for (int i = 0; i < 64; i++)
        if (!hpid[i]) { hpid[i] = pid; RET((HANDLE)(intptr_t)(0x7A000 + 4 * i)); }
    RET((HANDLE)(intptr_t)fail(E_ACCESS));
}
static int exepath(HANDLE h, char *out, size_t n)   // image path of a process handle
{
    int i = slot(h, 0x7A000);
    DWORD pid = h == (HANDLE)(intptr_t)-1 ? (DWORD)getpid() : i >= 0 ? hpid[i] : 0;
    if (!pid) return 0;
    if (pid == (DWORD)getpid())
    {
        ssize_t k = readlink("/proc/self/exe", out, n - 1);
        out[k > 0 ? k : 0] = 0;
        return k > 0;
    }
    const char *exe = procs[(pid - PID0) / 4];
    snprintf(out, n, strchr(exe, '/') ? "%s" : "C:/Windows/%s", exe);   // '/' so that .NET splits it on Linux too
    return 1;
}
API BOOL QueryFullProcessImageNameW(HANDLE h, DWORD fl, WCHAR *buf, DWORD *size)
{
    (void)fl;
    char p[1024];
    WCHAR w[1024];
    LOCK;
    if (!exepath(h, p, sizeof p)) RET(fail(E_HANDLE));
    u8to16(p, w, 1024);
    int n = wlen(w);
    if ((DWORD)n + 1 > *size) RET(fail(E_BUFFER));
    *size = wcopy(w, buf, n + 1);
    RET(1);
}
API DWORD GetModuleFileNameW(HANDLE mod, WCHAR *buf, DWORD size)
{
    (void)mod;
    char p[1024];
    WCHAR w[1024];
    ssize_t k = readlink("/proc/self/exe", p, sizeof p - 1);
    p[k > 0 ? k : 0] = 0;
    u8to16(p, w, 1024);
    int n = wcopy(w, buf, size);
    if (n < wlen(w)) errno = E_BUFFER;
    return n;
}
API BOOL GetProcessHandleCount(HANDLE h, DWORD *count)
{
    if (h != (HANDLE)(intptr_t)-1) return fail(E_HANDLE);
    DIR *d = opendir("/proc/self/fd");
    DWORD n = 0;
    if (!d) return fail(E_ACCESS);
    while (readdir(d)) n++;
    closedir(d);
    *count = n > 3 ? n - 3 : 0;       // ".", ".." and the directory's own descriptor
    return 1;
}
API BOOL GetProcessMemoryInfo(HANDLE h, void *counters, DWORD cb)
{
    if (h != (HANDLE)(intptr_t)-1) return fail(E_HANDLE);
    if (cb < 40 + 4 * sizeof(size_t)) return fail(E_BUFFER);
    size_t v[10] = { 0 }, kb;               // PeakWorkingSet, WorkingSet, 4 pools, Pagefile, PeakPagefile, Private
    char line[256];
    FILE *f = fopen("/proc/self/status", "r");
    while (f && fgets(line, sizeof line, f))
    {
        if (sscanf(line, "VmHWM: %zu", &kb) == 1) v[0] = kb * 1024;
        if (sscanf(line, "VmRSS: %zu", &kb) == 1) v[1] = kb * 1024;
        if (sscanf(line, "RssAnon: %zu", &kb) == 1) v[6] += kb * 1024;
        if (sscanf(line, "VmSwap: %zu", &kb) == 1) v[6] += kb * 1024;
    }
    if (f) fclose(f);
    v[7] = v[8] = v[6];
    memcpy((uint8_t *)counters + 8, v, (cb >= 80 ? 9 : 8) * sizeof(size_t));   // with PrivateUsage in the _EX layout
    return 1;
}

// ======== advapi32, shell32: the registry as an append-only text file ========
static char *regkeys[64];             // open keys: 0x7C000 + 4 * slot
static const char *regroot(HANDLE h)
{
    uint32_t v = (uint32_t)(uintptr_t)h;
    return v == 0x80000000u ? "HKCR" : v == 0x80000001u ? "HKCU" : v == 0x80000002u ? "HKLM" : v == 0x80000003u ? "HKU" : NULL;
}
static const char *regpath(HANDLE h)
{
    int i = slot(h, 0x7C000);
    return regroot(h) ? regroot(h) : i >= 0 ? regkeys[i] : NULL;
}
static void reglog(const char *fmt, const char *a, const char *b, const char *c)
{
    char p[1024];
    const char *home = getenv("HOME");
    snprintf(p, sizeof p, "%s", home ? home : "/tmp");
    mkdir(p, 0755);                   // HOME may not exist yet (the registry always does)
    strcat(p, "/.config");
    mkdir(p, 0755);
    strcat(p, "/win32-stand-in");
    mkdir(p, 0755);
    strcat(p, "/registry.txt");
    FILE *f = fopen(p, "a");
    if (f) { fprintf(f, fmt, a, b, c); fclose(f); }
}
API int32_t RegCreateKeyExW(HANDLE key, const WCHAR *sub, DWORD res, WCHAR *cls, DWORD opt, DWORD sam, void *sa, HANDLE *out, DWORD *disp)
{
    (void)res; (void)cls; (void)opt; (void)sam; (void)sa;
    char s[512], full[1024];
    LOCK;
    const char *base = regpath(key);
    if (!base) RET((int32_t)E_HANDLE);
    u16to8(sub, s, sizeof s);
    snprintf(full, sizeof full, *s ? "%s\\%s" : "%s", base, s);
    for (int i = 0; i < 64; i++)
        if (!regkeys[i])
        {
            regkeys[i] = strdup(full);
            *out = (HANDLE)(intptr_t)(0x7C000 + 4 * i);
            if (disp) *disp = 1;
            reglog("key %s\n", full, "", "");
            RET((int32_t)0);
        }
    RET((int32_t)8);
}
API int32_t RegSetValueExW(HANDLE key, const WCHAR *name, DWORD res, DWORD type, const uint8_t *data, DWORD cb)
{
    (void)res;
    char n[256], v[2048] = "";
    LOCK;
    const char *path = regpath(key);
    if (!path) RET((int32_t)E_HANDLE);
    u16to8(name, n, sizeof n);
    if (type == 1 || type == 2)
    {
        WCHAR w[1024] = { 0 };
        memcpy(w, data, cb < sizeof w - 2 ? cb : sizeof w - 2);
        u16to8(w, v, sizeof v);
    }
    else if (type == 4 && cb >= 4) snprintf(v, sizeof v, "dword:%u", *(const uint32_t *)data);
    else for (DWORD i = 0; i < cb && i < 1000; i++) sprintf(v + 2 * i, "%02x", data[i]);
    reglog("value %s \"%s\" \"%s\"\n", path, n, v);
    RET((int32_t)0);
}
API int32_t RegCloseKey(HANDLE key)
{
    LOCK;
    int i = slot(key, 0x7C000);
    if (regroot(key)) RET((int32_t)0);
    if (i < 0 || !regkeys[i]) RET((int32_t)E_HANDLE);
    free(regkeys[i]);
    regkeys[i] = NULL;
    RET((int32_t)0);
}
API void SHChangeNotify(int32_t ev, uint32_t fl, const void *a, const void *b) { (void)ev; (void)fl; (void)a; (void)b; }

// ======== gdi32, user32: capture fills pixels with the window's flat colour ========
typedef struct { int used, w, h; uint32_t *px; intptr_t sel; } Gdi;   // a memory DC or a bitmap
static Gdi gdi[64];                    // handles 0x6D000 + 4 * slot
static Gdi *G(HANDLE h) { int i = slot(h, 0x6D000); return i >= 0 && gdi[i].used ? &gdi[i] : NULL; }
static HANDLE gnew(Gdi g)
{
    for (int i = 0; i < 64; i++)
        if (!gdi[i].used) { g.used = 1; gdi[i] = g; return (HANDLE)(intptr_t)(0x6D000 + 4 * i); }
    return NULL;
}
static uint32_t colour(intptr_t hwnd) { uint32_t h = (uint32_t)hwnd * 2654435761u; return 0xFF000000u | (h & 0x7F7F7F) | 0x404040; }
static void fill(Gdi *dc, int x, int y, int w, int h, uint32_t c)
{
    Gdi *b = dc ? G((HANDLE)dc->sel) : NULL;
    if (!b) return;
    for (int j = y < 0 ? 0 : y; j < y + h && j < b->h; j++)
        for (int i = x < 0 ? 0 : x; i < x + w && i < b->w; i++) b->px[j * b->w + i] = c;
}
API HANDLE CreateCompatibleDC(HANDLE dc) { (void)dc; LOCK; RET(gnew((Gdi){ 0 })); }
API HANDLE CreateDIBSection(HANDLE dc, const void *bmi, uint32_t usage, void **bits, HANDLE sec, DWORD off)
{
    (void)dc; (void)usage; (void)sec; (void)off;
    const int32_t *hdr = bmi;
    int w = hdr[1], h = hdr[2] < 0 ? -hdr[2] : hdr[2];
    LOCK;
    HANDLE b = w > 0 && h > 0 ? gnew((Gdi){ .w = w, .h = h, .px = calloc((size_t)w * h, 4) }) : NULL;
    if (bits) *bits = b ? G(b)->px : NULL;
    RET(b);
}
API HANDLE SelectObject(HANDLE dc, HANDLE obj)
{
    LOCK;
    Gdi *d = G(dc);
    if (!d || (!G(obj) && obj != (HANDLE)0x6DFFF)) RET((HANDLE)NULL);
    intptr_t prev = d->sel;
    d->sel = obj == (HANDLE)0x6DFFF ? 0 : (intptr_t)obj;
    RET((HANDLE)(prev ? prev : 0x6DFFF));   // 0x6DFFF: the DC's initial (stock) bitmap
}
API BOOL DeleteObject(HANDLE obj)
{
    LOCK;
    Gdi *g = G(obj);
    if (!g) RET(0);
    free(g->px);
    g->used = 0;
    RET(1);
}
API BOOL DeleteDC(HANDLE dc) { LOCK; Gdi *g = G(dc); if (g) g->used = 0; RET(g != NULL); }
API BOOL PrintWindow(HWND h, HANDLE dc, uint32_t fl)
{
    (void)fl;
    LOCK;
    Win *w = W(h);
    if (!w || !G(dc)) RET(0);
    fill(G(dc), 0, 0, w->rc.right - w->rc.left, w->rc.bottom - w->rc.top, colour(w->id));
    RET(1);
}
