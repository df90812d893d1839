/* Windows stand-in for running JumpKeys under Mono on Linux.
 *
 * Built as libuser32.so (with libkernel32.so, libshell32.so, libgdi32.so, libdwmapi.so and
 * libshlwapi.so linked to it) so that the program's [DllImport("user32.dll")] and friends land
 * here. It exports the Windows functions the program declares, under the declared names; each
 * prints one line "win32 stand-in: Name(arguments)" to stderr and answers plainly.
 *
 * If WIN32_STANDIN_FEED names a file, a thread follows it while a hook is set (and ends when
 * none is, so that the process can exit) and acts on each appended line:
 *   key Ctrl+Alt+F12   calls the keyboard hook with that F-key down and up, modifiers held
 *   fg /path/app.exe   makes that program the foreground window and calls the WinEvent hook
 *   idle 700           GetLastInputInfo reports the last input 700 seconds ago
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>
#include <unistd.h>
#include <sys/stat.h>

typedef uint16_t wchar16;
typedef intptr_t (*hook_proc)(int code, intptr_t w, intptr_t l);
typedef void (*winevent_proc)(intptr_t hook, uint32_t ev, intptr_t hwnd, int32_t obj, int32_t child,
                              uint32_t thread, uint32_t time);

#define LOG(...) do { fprintf(stderr, "win32 stand-in: " __VA_ARGS__); fputc('\n', stderr); fflush(stderr); } while (0)

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static volatile hook_proc keyboard_hook;
static volatile winevent_proc fg_hook;
static volatile int held[256];
static volatile long idle_seconds;
static void start_feed(void);

#define MAX_PROGRAMS 64
static char programs[MAX_PROGRAMS][1024];
static int program_count;
static volatile int foreground = -1;          /* index into programs, -1: no foreground window */

static intptr_t window_of(int i) { return 0x10000 + 16 * i; }
static uint32_t pid_of(int i) { return 4000 + 4 * i; }
static intptr_t handle_of(int i) { return 0x30000 + i; }

/* Milliseconds on the clock Mono's Environment.TickCount reads, so idle times subtract cleanly. */
static uint32_t tick_ms(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC_COARSE, &t);
    return (uint32_t)((uint64_t)t.tv_sec * 1000 + t.tv_nsec / 1000000);
}

/* UTF-16 (as Mono marshals Unicode strings) to UTF-8 and back. */
static void to_utf8(const wchar16 *s, char *out, size_t size)
{
    size_t n = 0;
    if (!s) { out[0] = 0; return; }
    for (; *s && n + 4 < size; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00); s++; }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 63)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 63)); out[n++] = (char)(0x80 | (c & 63)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 63)); out[n++] = (char)(0x80 | (c >> 6 & 63)); out[n++] = (char)(0x80 | (c & 63)); }
    }
    out[n] = 0;
}

/* Writes s as UTF-16 into out (room for size units with the terminator); returns the units written. */
static uint32_t to_utf16(const char *s, wchar16 *out, uint32_t size)
{
    const unsigned char *p = (const unsigned char *)s;
    uint32_t n = 0;
    while (*p && n + 2 < size) {
        uint32_t c = *p++;
        if (c >= 0xF0) { c = (c & 7) << 18 | (p[0] & 63) << 12 | (p[1] & 63) << 6 | (p[2] & 63); p += 3; }
        else if (c >= 0xE0) { c = (c & 15) << 12 | (p[0] & 63) << 6 | (p[1] & 63); p += 2; }
        else if (c >= 0xC0) { c = (c & 31) << 6 | (p[0] & 63); p += 1; }
        if (c >= 0x10000) { c -= 0x10000; out[n++] = (wchar16)(0xD800 + (c >> 10)); out[n++] = (wchar16)(0xDC00 + (c & 0x3FF)); }
        else out[n++] = (wchar16)c;
    }
    out[n] = 0;
    return n;
}

/* ---- user32 ---------------------------------------------------------------------------- */

int16_t GetAsyncKeyState(int vk)
{
    int down = vk >= 0 && vk < 256 && held[vk];
    LOG("GetAsyncKeyState(0x%02X) -> %s", vk, down ? "down" : "up");
    return down ? (int16_t)0x8000 : 0;
}

int EnumWindows(void *proc, intptr_t l) { (void)proc; LOG("EnumWindows(%p, %ld)", proc, (long)l); return 1; }
int IsWindowVisible(intptr_t h) { LOG("IsWindowVisible(0x%lx)", (long)h); return 0; }
int IsIconic(intptr_t h) { LOG("IsIconic(0x%lx)", (long)h); return 0; }
intptr_t GetWindow(intptr_t h, uint32_t cmd) { LOG("GetWindow(0x%lx, %u)", (long)h, cmd); return 0; }
int32_t GetWindowLong(intptr_t h, int idx) { LOG("GetWindowLong(0x%lx, %d)", (long)h, idx); return 0; }
int GetWindowTextLength(intptr_t h) { LOG("GetWindowTextLength(0x%lx)", (long)h); return 0; }

uint32_t GetWindowThreadProcessId(intptr_t h, uint32_t *pid)
{
    int i = -1;
    pthread_mutex_lock(&lock);
    for (int k = 0; k < program_count; k++) if (window_of(k) == h) i = k;
    pthread_mutex_unlock(&lock);
    if (pid) *pid = i >= 0 ? pid_of(i) : 0;
    LOG("GetWindowThreadProcessId(0x%lx) -> pid %u", (long)h, i >= 0 ? pid_of(i) : 0);
    return i >= 0 ? pid_of(i) + 1 : 0;
}

intptr_t GetForegroundWindow(void)
{
    int i = foreground;
    LOG("GetForegroundWindow() -> 0x%lx", (long)(i >= 0 ? window_of(i) : 0));
    return i >= 0 ? window_of(i) : 0;
}

int SetForegroundWindow(intptr_t h) { LOG("SetForegroundWindow(0x%lx)", (long)h); return 1; }
int BringWindowToTop(intptr_t h) { LOG("BringWindowToTop(0x%lx)", (long)h); return 1; }
int ShowWindow(intptr_t h, int cmd) { LOG("ShowWindow(0x%lx, %d)", (long)h, cmd); return 1; }
int LockWorkStation(void) { LOG("LockWorkStation()"); return 1; }

intptr_t SendMessageTimeout(intptr_t h, uint32_t msg, intptr_t w, intptr_t l, uint32_t flags, uint32_t timeout, intptr_t *result)
{
    LOG("SendMessageTimeout(0x%lx, 0x%x, 0x%lx, %ld, %u, %u)", (long)h, msg, (long)w, (long)l, flags, timeout);
    if (result) *result = 0;
    return 1;
}

/* INPUT as the program lays it out: type, then KEYBDINPUT at offset 8. */
uint32_t SendInput(uint32_t n, const unsigned char *inputs, int size)
{
    for (uint32_t i = 0; i < n; i++) {
        const unsigned char *in = inputs + (size_t)i * size;
        uint16_t vk, scan; uint32_t flags;
        memcpy(&vk, in + 8, 2); memcpy(&scan, in + 10, 2); memcpy(&flags, in + 12, 4);
        const char *dir = flags & 2 ? "up" : "down";
        if (flags & 4) {
            char ch[8]; wchar16 u[2] = { scan, 0 };
            to_utf8(u, ch, sizeof ch);
            LOG("SendInput(char '%s' U+%04X %s)", ch, scan, dir);
        } else LOG("SendInput(vk 0x%02X %s)", vk, dir);
    }
    return n;
}

intptr_t SetWindowsHookEx(int id, hook_proc proc, intptr_t mod, uint32_t thread)
{
    LOG("SetWindowsHookEx(%d, %p, 0x%lx, %u)", id, (void *)proc, (long)mod, thread);
    keyboard_hook = proc;
    start_feed();
    return 0x1001;
}

int UnhookWindowsHookEx(intptr_t h) { LOG("UnhookWindowsHookEx(0x%lx)", (long)h); keyboard_hook = 0; return 1; }
intptr_t CallNextHookEx(intptr_t h, int code, intptr_t w, intptr_t l) { LOG("CallNextHookEx(0x%lx, %d, 0x%lx, 0x%lx)", (long)h, code, (long)w, (long)l); return 0; }

intptr_t SetWinEventHook(uint32_t min, uint32_t max, intptr_t mod, winevent_proc proc, uint32_t pid, uint32_t tid, uint32_t flags)
{
    LOG("SetWinEventHook(%u, %u, 0x%lx, %p, %u, %u, %u)", min, max, (long)mod, (void *)proc, pid, tid, flags);
    fg_hook = proc;
    start_feed();
    return 0x2001;
}

int UnhookWinEvent(intptr_t h) { LOG("UnhookWinEvent(0x%lx)", (long)h); fg_hook = 0; return 1; }

typedef struct { uint32_t cbSize, dwTime; } LASTINPUTINFO;
int GetLastInputInfo(LASTINPUTINFO *info)
{
    long idle = idle_seconds;
    info->dwTime = tick_ms() - (uint32_t)(idle * 1000);
    LOG("GetLastInputInfo() -> %ld s ago", idle);
    return 1;
}

int EnumDisplayDevices(const wchar16 *device, uint32_t n, void *dd, uint32_t flags)
{
    char name[256]; to_utf8(device, name, sizeof name);
    LOG("EnumDisplayDevices(\"%s\", %u, %p, %u) -> false", name, n, dd, flags);
    return 0;
}

uint32_t PrivateExtractIcons(const wchar16 *file, int index, int cx, int cy, intptr_t *icons, int *ids, uint32_t n, uint32_t flags)
{
    char name[1024]; to_utf8(file, name, sizeof name);
    LOG("PrivateExtractIcons(\"%s\", %d, %d, %d, %p, %p, %u, %u) -> 0", name, index, cx, cy, (void *)icons, (void *)ids, n, flags);
    return 0;
}

int DestroyIcon(intptr_t h) { LOG("DestroyIcon(0x%lx)", (long)h); return 1; }
int RegisterHotKey(intptr_t h, int id, uint32_t mods, uint32_t vk) { LOG("RegisterHotKey(0x%lx, %d, 0x%x, 0x%02X)", (long)h, id, mods, vk); return 1; }
int UnregisterHotKey(intptr_t h, int id) { LOG("UnregisterHotKey(0x%lx, %d)", (long)h, id); return 1; }

/* ---- kernel32 -------------------------------------------------------------------------- */

intptr_t GetModuleHandle(const wchar16 *name)
{
    char n[256]; to_utf8(name, n, sizeof n);
    LOG("GetModuleHandle(%s%s%s)", name ? "\"" : "", name ? n : "null", name ? "\"" : "");
    return 0x400000;
}

intptr_t OpenProcess(uint32_t access, int inherit, uint32_t pid)
{
    intptr_t h = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < program_count; i++) if (pid_of(i) == pid) h = handle_of(i);
    pthread_mutex_unlock(&lock);
    LOG("OpenProcess(0x%x, %d, %u) -> 0x%lx", access, inherit, pid, (long)h);
    return h;
}

int CloseHandle(intptr_t h) { LOG("CloseHandle(0x%lx)", (long)h); return 1; }

int QueryFullProcessImageName(intptr_t h, uint32_t flags, wchar16 *name, uint32_t *size)
{
    char path[1024] = "";
    pthread_mutex_lock(&lock);
    for (int i = 0; i < program_count; i++) if (handle_of(i) == h) strcpy(path, programs[i]);
    pthread_mutex_unlock(&lock);
    LOG("QueryFullProcessImageName(0x%lx, %u) -> \"%s\"", (long)h, flags, path);
    if (!path[0]) return 0;
    *size = to_utf16(path, name, *size);
    return 1;
}

/* Looks the name up in the directories of PATH, as Windows' SearchPath does with no path given. */
uint32_t SearchPath(const wchar16 *where, const wchar16 *file, const wchar16 *ext, uint32_t length, wchar16 *buffer, intptr_t part)
{
    char name[1024], full[4096] = "";
    (void)where; (void)ext; (void)part;
    to_utf8(file, name, sizeof name);
    const char *env = getenv("PATH");
    char *dirs = strdup(env ? env : ""), *save = NULL;
    for (char *d = strtok_r(dirs, ":", &save); d; d = strtok_r(NULL, ":", &save)) {
        struct stat st;
        snprintf(full, sizeof full, "%s/%s", d, name);
        if (stat(full, &st) == 0 && S_ISREG(st.st_mode)) break;
        full[0] = 0;
    }
    free(dirs);
    LOG("SearchPath(\"%s\") -> \"%s\"", name, full);
    return full[0] ? to_utf16(full, buffer, length) : 0;
}

/* ---- shell32, gdi32, dwmapi, shlwapi ---------------------------------------------------- */

#define E_FAIL ((int32_t)0x80004005)

int32_t SHCreateItemFromParsingName(const wchar16 *path, intptr_t pbc, void *iid, void **out)
{
    char p[1024]; to_utf8(path, p, sizeof p);
    (void)pbc; (void)iid;
    if (out) *out = 0;
    LOG("SHCreateItemFromParsingName(\"%s\") -> E_FAIL", p);
    return E_FAIL;
}

intptr_t ILCombine(intptr_t a, intptr_t b) { LOG("ILCombine(0x%lx, 0x%lx) -> 0", (long)a, (long)b); return 0; }
void ILFree(intptr_t p) { LOG("ILFree(0x%lx)", (long)p); }

int32_t SHGetNameFromIDList(intptr_t pidl, int sigdn, wchar16 **name)
{
    if (name) *name = 0;
    LOG("SHGetNameFromIDList(0x%lx, 0x%x) -> E_FAIL", (long)pidl, sigdn);
    return E_FAIL;
}

typedef struct { int32_t cbSize; intptr_t hWnd; uint32_t msg, edge; int32_t left, top, right, bottom; intptr_t lParam; } APPBARDATA;
uintptr_t SHAppBarMessage(uint32_t msg, APPBARDATA *d)
{
    static const char *names[] = { "ABM_NEW", "ABM_REMOVE", "ABM_QUERYPOS", "ABM_SETPOS" };
    LOG("SHAppBarMessage(%s, edge %u, %d,%d,%d,%d)", msg < 4 ? names[msg] : "?", d->edge, d->left, d->top, d->right, d->bottom);
    return 1;
}

int DeleteObject(intptr_t h) { LOG("DeleteObject(0x%lx)", (long)h); return 1; }
int32_t DwmGetWindowAttribute(intptr_t h, int attr, void *value, int size) { (void)value; LOG("DwmGetWindowAttribute(0x%lx, %d, %d) -> E_FAIL", (long)h, attr, size); return E_FAIL; }

int32_t AssocQueryString(uint32_t flags, int str, const wchar16 *assoc, const wchar16 *extra, wchar16 *out, uint32_t *length)
{
    char a[256]; to_utf8(assoc, a, sizeof a);
    (void)extra; (void)out; (void)length;
    LOG("AssocQueryString(0x%x, %d, \"%s\") -> E_FAIL", flags, str, a);
    return E_FAIL;
}

/* ---- the feed --------------------------------------------------------------------------- */

enum { VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_LWIN = 0x5B, VK_F1 = 0x70 };
enum { WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105 };

typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t extra; } KBDLLHOOKSTRUCT;

static void feed_key(char *spec)
{
    int mods[4], m = 0, f = 0;
    for (char *save = NULL, *part = strtok_r(spec, "+", &save); part; part = strtok_r(NULL, "+", &save)) {
        if (!strcasecmp(part, "Shift")) mods[m++] = VK_SHIFT;
        else if (!strcasecmp(part, "Ctrl")) mods[m++] = VK_CONTROL;
        else if (!strcasecmp(part, "Alt")) mods[m++] = VK_MENU;
        else if (!strcasecmp(part, "Win")) mods[m++] = VK_LWIN;
        else if ((part[0] == 'F' || part[0] == 'f') && atoi(part + 1) >= 1 && atoi(part + 1) <= 12) f = atoi(part + 1);
        if (m == 4) break;
    }
    hook_proc proc = keyboard_hook;
    if (!f || !proc) { LOG("feed: key %s ignored (%s)", spec, f ? "no keyboard hook" : "not an F-key"); return; }
    int alt = 0;
    for (int i = 0; i < m; i++) { held[mods[i]] = 1; alt |= mods[i] == VK_MENU; }
    KBDLLHOOKSTRUCT k = { (uint32_t)(VK_F1 + f - 1), 0, 0, tick_ms(), 0 };
    intptr_t down = proc(0, alt ? WM_SYSKEYDOWN : WM_KEYDOWN, (intptr_t)&k);
    k.flags = 0x80; k.time = tick_ms();
    intptr_t up = proc(0, alt ? WM_SYSKEYUP : WM_KEYUP, (intptr_t)&k);
    for (int i = 0; i < m; i++) held[mods[i]] = 0;
    LOG("feed: key F%d down -> %s, up -> %s", f, down ? "eaten" : "passed on", up ? "eaten" : "passed on");
}

static void feed_fg(const char *path)
{
    int i = -1;
    pthread_mutex_lock(&lock);
    for (int k = 0; k < program_count; k++) if (!strcmp(programs[k], path)) i = k;
    if (i < 0 && program_count < MAX_PROGRAMS) { i = program_count++; snprintf(programs[i], sizeof programs[i], "%s", path); }
    pthread_mutex_unlock(&lock);
    if (i < 0) return;
    foreground = i;
    LOG("feed: foreground is %s (window 0x%lx, pid %u)", path, (long)window_of(i), pid_of(i));
    winevent_proc proc = fg_hook;
    if (proc) proc(0x2001, 3 /* EVENT_SYSTEM_FOREGROUND */, window_of(i), 0, 0, pid_of(i) + 1, tick_ms());
}

static void feed_line(char *line)
{
    line[strcspn(line, "\r\n")] = 0;
    if (!strncmp(line, "key ", 4)) feed_key(line + 4);
    else if (!strncmp(line, "fg ", 3)) feed_fg(line + 3);
    else if (!strncmp(line, "idle ", 5)) { idle_seconds = atol(line + 5); LOG("feed: idle %ld s", idle_seconds); }
    else if (line[0]) LOG("feed: unknown line \"%s\"", line);
}

/* Follows the file like tail -f, from its start; lines are acted on as they are appended. The
 * place in the file is kept, so a thread started by the next hook goes on from there. */
static char feed_path[1024], partial[1024];
static size_t have;
static long offset;
static int feeding;

static void *follow(void *arg)
{
    for (;;) {
        pthread_mutex_lock(&lock);
        if (!keyboard_hook && !fg_hook) { feeding = 0; pthread_mutex_unlock(&lock); return arg; }
        pthread_mutex_unlock(&lock);
        FILE *f = fopen(feed_path, "r");
        if (f) {
            fseek(f, offset, SEEK_SET);
            int c;
            while ((c = fgetc(f)) != EOF) {
                offset++;
                if (c == '\n') { partial[have] = 0; feed_line(partial); have = 0; }
                else if (have + 1 < sizeof partial) partial[have++] = (char)c;
            }
            fclose(f);
        }
        usleep(100 * 1000);
    }
}

static void start_feed(void)
{
    const char *path = getenv("WIN32_STANDIN_FEED");
    if (!path || !*path) return;
    pthread_mutex_lock(&lock);
    if (!feeding) {
        snprintf(feed_path, sizeof feed_path, "%s", path);
        pthread_t t;
        feeding = pthread_create(&t, NULL, follow, NULL) == 0;
        if (feeding) pthread_detach(t);
    }
    pthread_mutex_unlock(&lock);
}
