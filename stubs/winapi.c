/* Stand-in for the Windows API calls of BazaStudio (user32, dwmapi, uxtheme), which Mono on Linux
   does not have. BazaStudio.exe.config maps those library names here; the Studio's build compiles
   this file beside BazaStudio.exe. Every call does nothing and answers as Windows does when nothing
   was done: no message handled, no capture, no menu, and E_NOTIMPL from the theme functions. */
#include <stdint.h>

#define EM_GETOLEINTERFACE 0x043C

intptr_t SendMessageW(intptr_t window, uint32_t message, intptr_t wparam, intptr_t lparam)
{
    /* The Studio asks a rich edit control for its document interface: there is none. */
    if (message == EM_GETOLEINTERFACE && lparam != 0)
        *(intptr_t *)lparam = 0;
    return 0;
}

int ReleaseCapture(void) { return 0; }

intptr_t GetSystemMenu(intptr_t window, int revert) { return 0; }

int TrackPopupMenuEx(intptr_t menu, uint32_t flags, int x, int y, intptr_t window, intptr_t reserved) { return 0; }

int DwmSetWindowAttribute(intptr_t window, uint32_t attribute, const void *value, uint32_t size) { return (int)0x80004001; }

int SetWindowTheme(intptr_t window, const void *theme, const void *list) { return (int)0x80004001; }
