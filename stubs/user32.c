/* Stand-in for Windows' user32.dll, built as libuser32.so beside Daldetra.Patcher.exe so that
 * Mono finds it. It holds only the two calls the launcher makes; the display size comes from X. */
#include <X11/Xlib.h>
#include <string.h>

int SetProcessDPIAware(void) { return 1; }

/* Writes the X display's size into the caller's DEVMODE: dmPelsWidth at byte 172, dmPelsHeight
 * at 176. FALSE when no display opens. */
int EnumDisplaySettingsW(const void *device, int mode, unsigned char *settings) {
    Display *display = XOpenDisplay(NULL);
    if (display == NULL) return 0;
    int width = DisplayWidth(display, DefaultScreen(display)), height = DisplayHeight(display, DefaultScreen(display));
    XCloseDisplay(display);
    memcpy(settings + 172, &width, sizeof width);
    memcpy(settings + 176, &height, sizeof height);
    return 1;
}
