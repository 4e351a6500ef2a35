/*
 * Stand-in for the Windows API's dwmapi.dll, used only to run WinTop here (Mono on an X display).
 * The X display has no Desktop Window Manager, so every attribute is one it lacks: the call
 * changes nothing and answers E_INVALIDARG, as Windows does for an attribute it does not know.
 * Built to libdwmapi.so by stubs/run.
 */
#include <stdint.h>

int32_t DwmSetWindowAttribute(void *hwnd, uint32_t attribute, const void *value, uint32_t size)
{
    (void)hwnd; (void)attribute; (void)value; (void)size;
    return (int32_t)0x80070057;
}
