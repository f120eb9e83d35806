/*
 * Stand-in for the few user32, kernel32 and shell32 functions that the program calls, for Mono on
 * systems other than Windows (mapped by <dllmap> in App.config). There is no window manager behind
 * it: no window is found, none is in front, no message is delivered and the change notice goes
 * nowhere. GetCurrentThreadId answers the calling thread's id.
 */
#define _GNU_SOURCE
#include <stdint.h>
#include <unistd.h>
#include <sys/syscall.h>

typedef void *HWND;

HWND FindWindow(const void *cls, const void *title) { return 0; }
HWND FindWindowW(const void *cls, const void *title) { return 0; }
intptr_t SendMessageTimeout(HWND w, uint32_t msg, intptr_t wp, void *lp, uint32_t flags, uint32_t timeout, intptr_t *result) { if (result) *result = 0; return 0; }
intptr_t SendMessageTimeoutW(HWND w, uint32_t msg, intptr_t wp, void *lp, uint32_t flags, uint32_t timeout, intptr_t *result) { return SendMessageTimeout(w, msg, wp, lp, flags, timeout, result); }
int SetForegroundWindow(HWND w) { return 0; }
HWND GetForegroundWindow(void) { return 0; }
uint32_t GetWindowThreadProcessId(HWND w, uint32_t *process) { if (process) *process = 0; return 0; }
int AttachThreadInput(uint32_t source, uint32_t target, int attach) { return 0; }
int GetWindowLong(HWND w, int index) { return 0; }
int GetWindowLongW(HWND w, int index) { return 0; }
int GetWindowLongA(HWND w, int index) { return 0; }
uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }
void SHChangeNotify(uint32_t e, uint32_t f, void *a, void *b) { }
