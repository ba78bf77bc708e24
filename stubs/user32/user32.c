/*
 * Stand-in for Windows' user32.dll, the five calls EvdeVex.Launcher P/Invokes, so the
 * Launcher runs under Mono here. Built as libuser32.so into the app folder (Mono finds
 * "user32.dll" under that name).
 * GetAsyncKeyState reads the real keyboard of the X display (XQueryKeymap): Shift held
 * sets the high bit 0x8000 for VK_SHIFT (0x10), VK_LSHIFT (0xA0) and VK_RSHIFT (0xA1).
 * FindWindow, IsIconic, ShowWindow and SetForegroundWindow are plain stand-ins: no window
 * is found, none is minimized, nothing is shown or raised.
 */
#include <X11/Xlib.h>
#include <X11/keysym.h>

#define VK_SHIFT 0x10
#define VK_LSHIFT 0xA0
#define VK_RSHIFT 0xA1

static int key_down(Display *display, const char keys[32], KeySym sym)
{
    KeyCode code = XKeysymToKeycode(display, sym);
    return code != 0 && (keys[code / 8] & (1 << (code % 8))) != 0;
}

short GetAsyncKeyState(int vKey)
{
    Display *display = XOpenDisplay(NULL);
    char keys[32];
    int held = 0;
    if (display == NULL)
        return 0;
    XQueryKeymap(display, keys);
    if (vKey == VK_SHIFT || vKey == VK_LSHIFT)
        held |= key_down(display, keys, XK_Shift_L);
    if (vKey == VK_SHIFT || vKey == VK_RSHIFT)
        held |= key_down(display, keys, XK_Shift_R);
    XCloseDisplay(display);
    return held ? (short)0x8000 : 0;
}

void *FindWindow(const void *className, const void *windowName) { return 0; }
int IsIconic(void *hWnd) { return 0; }
int ShowWindow(void *hWnd, int nCmdShow) { return 0; }
int SetForegroundWindow(void *hWnd) { return 0; }
