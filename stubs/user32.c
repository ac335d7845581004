/* Stand-in for Windows' user32.dll under Mono: built into libuser32.so beside Galsalia.exe, which
   Mono loads for "user32.dll". Only the four calls the program makes, each with the answer a
   desktop with nothing special to report would give. */
#include <stddef.h>

/* The animation query fails, so the caller keeps its default. */
int SystemParametersInfo(unsigned int action, unsigned int parameter, int *value, unsigned int flags) { (void)action; (void)parameter; (void)flags; if (value) *value = 0; return 0; }
/* Icons are managed by Mono; nothing native is left to free. */
int DestroyIcon(void *icon) { (void)icon; return 1; }
/* No other instance's window is ever found, and no message is posted. */
void *FindWindow(const void *cls, const void *title) { (void)cls; (void)title; return NULL; }
void *FindWindowW(const void *cls, const void *title) { return FindWindow(cls, title); }
int PostMessage(void *window, int message, void *w, void *l) { (void)window; (void)message; (void)w; (void)l; return 0; }
int PostMessageA(void *window, int message, void *w, void *l) { return PostMessage(window, message, w, l); }
