/* Stand-in for the Windows API calls of BazaStudio (user32, dwmapi, uxtheme), which Mono on Linux
   does not have. BazaStudio.exe.config maps those library names here; the Studio's build compiles
   this file beside BazaStudio.exe. Every call does nothing and answers as Windows does when nothing
   was done: no message handled, no capture, no menu, and E_NOTIMPL from the theme functions; only a rich
   edit control's document is answered (below). */
#include <stdint.h>
#include <string.h>

#define EM_GETOLEINTERFACE 0x043C

/* The rich edit control's document: one object for every control. QueryInterface gives itself for
   the text document interface (ITextDocument), and Undo (slot 22) accepts tomSuspend and tomResume,
   which bracket the Studio's colouring pass; the colours themselves go through Mono's RichTextBox. */
typedef struct { void **vtable; } Document;
static const uint8_t TextDocumentId[16] = { 0xC0, 0x97, 0xC4, 0x8C, 0xDF, 0xA1, 0xCE, 0x11, 0x80, 0x98, 0x00, 0xAA, 0x00, 0x47, 0xBE, 0x5D };
static int32_t references;

static uint32_t AddRef(Document *self) { return (uint32_t)++references; }
static uint32_t Release(Document *self) { return (uint32_t)--references; }
static int32_t QueryInterface(Document *self, const uint8_t *id, void **result)
{
    *result = memcmp(id, TextDocumentId, 16) == 0 ? self : 0;
    if (*result == 0) return (int32_t)0x80004002; /* E_NOINTERFACE */
    AddRef(self);
    return 0;
}
static int32_t Undo(Document *self, int32_t count, int32_t *done) { return count == -9999995 || count == -9999994 ? 0 : (int32_t)0x80004001; }
static int32_t NotImplemented(void) { return (int32_t)0x80004001; }
static void *DocumentMethods[23] = { [0] = QueryInterface, [1] = AddRef, [2] = Release, [3 ... 21] = NotImplemented, [22] = Undo };
static Document TheDocument = { DocumentMethods };

intptr_t SendMessageW(intptr_t window, uint32_t message, intptr_t wparam, intptr_t lparam)
{
    /* The Studio asks a rich edit control for its document interface (an added reference). */
    if (message == EM_GETOLEINTERFACE && lparam != 0)
    {
        *(void **)lparam = &TheDocument;
        AddRef(&TheDocument);
        return 1;
    }
    return 0;
}

int ReleaseCapture(void) { return 0; }

intptr_t GetSystemMenu(intptr_t window, int revert) { return 0; }

int TrackPopupMenuEx(intptr_t menu, uint32_t flags, int x, int y, intptr_t window, intptr_t reserved) { return 0; }

int DwmSetWindowAttribute(intptr_t window, uint32_t attribute, const void *value, uint32_t size) { return (int)0x80004001; }

int SetWindowTheme(intptr_t window, const void *theme, const void *list) { return (int)0x80004001; }
