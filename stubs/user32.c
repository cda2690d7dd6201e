/* Stand-in for Windows' user32.dll and kernel32.dll, so that the program runs on Linux under Mono.
 * It is not Windows: there is no real keyboard hook, window in front or SendInput here. Keys and
 * the app in front are typed into standard input, one line each, and the keys that would reach
 * the app are printed:
 *   fg NAME      NAME (such as chrome.exe) becomes the app in front
 *   VK down|up   a physical key, VK in hex ("14 down" is CapsLock pressed)
 *   exit         ends the process
 * Printed: "out VK down" or "out VK up" for each key that the hook let through.
 * Build: gcc -shared -fPIC -o stubs/libuser32.so stubs/user32.c -lpthread && cp stubs/libuser32.so stubs/libkernel32.so
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

typedef intptr_t (*hook_proc)(int code, intptr_t w, intptr_t l);
typedef void (*win_event_proc)(intptr_t hook, uint32_t ev, intptr_t hwnd, int obj, int child, uint32_t thread, uint32_t time);

typedef struct { uint32_t vk, scan, flags, time; uintptr_t extra; } KB;
typedef struct {
  uint32_t type;
  union {
    struct { int32_t dx, dy; uint32_t data, flags, time; uintptr_t extra; } mi;
    struct { uint16_t vk, scan; uint32_t flags, time; uintptr_t extra; } ki;
  } u;
} INPUT;

static hook_proc hook;
static win_event_proc fg_proc;
static intptr_t fg;            /* handle of the window in front; 0 = none */
static char fg_name[260];
static uint32_t ticks;

/* One key to the hook; printed when the hook lets it through. */
static void key(uint32_t vk, int down, uint32_t flags, uintptr_t extra) {
  KB k = { vk, 0, flags, ++ticks, extra };
  if (!hook || hook(0, down ? 0x100 : 0x101, (intptr_t)&k) == 0) {
    printf("out %02X %s\n", vk, down ? "down" : "up");
    fflush(stdout);
  }
}

static void *read_input(void *arg) {
  char line[300], word[300];
  unsigned vk;
  (void)arg;
  while (fgets(line, sizeof line, stdin)) {
    if (sscanf(line, "fg %259s", fg_name) == 1) {
      fg++;
      if (fg_proc) fg_proc(0, 3, fg, 0, 0, 0, ticks);
    } else if (sscanf(line, "%x %299s", &vk, word) == 2 && (!strcmp(word, "down") || !strcmp(word, "up"))) {
      key(vk, !strcmp(word, "down"), 0, 0);
    } else if (!strncmp(line, "exit", 4)) {
      fflush(stdout);
      _exit(0);
    }
  }
  return NULL;
}

intptr_t SetWindowsHookEx(int id, hook_proc proc, intptr_t module, uint32_t thread) {
  static pthread_t reader;
  (void)id; (void)module; (void)thread;
  hook = proc;
  if (!reader) pthread_create(&reader, NULL, read_input, NULL);
  return 1;
}
int UnhookWindowsHookEx(intptr_t h) { (void)h; hook = NULL; return 1; }
intptr_t CallNextHookEx(intptr_t h, int code, intptr_t w, intptr_t l) { (void)h; (void)code; (void)w; (void)l; return 0; }

intptr_t SetWinEventHook(uint32_t min, uint32_t max, intptr_t module, win_event_proc proc, uint32_t pid, uint32_t thread, uint32_t flags) {
  (void)min; (void)max; (void)module; (void)pid; (void)thread; (void)flags;
  fg_proc = proc;
  return 1;
}
intptr_t GetForegroundWindow(void) { return fg; }
/* The window's process id is its handle; only the window in front has one. */
uint32_t GetWindowThreadProcessId(intptr_t hwnd, uint32_t *pid) {
  *pid = hwnd != 0 && hwnd == fg ? (uint32_t)hwnd : 0;
  return *pid ? 1 : 0;
}
intptr_t OpenProcess(uint32_t access, int inherit, uint32_t pid) { (void)access; (void)inherit; return pid != 0 && pid == fg ? pid : 0; }
int QueryFullProcessImageName(intptr_t p, uint32_t flags, char *name, int *size) {
  (void)flags;
  if (p == 0 || p != fg || (int)strlen(fg_name) >= *size) return 0;
  *size = snprintf(name, *size, "%s", fg_name);
  return 1;
}
int CloseHandle(intptr_t h) { (void)h; return 1; }

/* Injected keys go through the hook like physical ones, marked LLKHF_INJECTED (16). */
uint32_t SendInput(uint32_t count, INPUT *in, int size) {
  (void)size;
  for (uint32_t i = 0; i < count; i++)
    if (in[i].type == 1) key(in[i].u.ki.vk, !(in[i].u.ki.flags & 2), 16, in[i].u.ki.extra);
  return count;
}

uint32_t MapVirtualKey(uint32_t code, uint32_t type) { (void)code; (void)type; return 0; }
intptr_t GetModuleHandle(const char *name) { (void)name; return 1; }
int SetProcessDpiAwarenessContext(intptr_t context) { (void)context; return 1; }
int SetProcessWorkingSetSize(intptr_t p, intptr_t min, intptr_t max) { (void)p; (void)min; (void)max; return 1; }
