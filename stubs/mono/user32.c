/* Stand-in for user32.dll outside Windows: the mouse and keyboard are a device, so each call that
   Desktop makes is printed with its arguments on standard output instead of being replayed. Mono
   finds this library as libuser32.so beside EvvaTra.exe. */
#include <stdio.h>
#include <stdint.h>

int SetCursorPos(int x, int y)
{
    printf("SetCursorPos(%d, %d)\n", x, y);
    fflush(stdout);
    return 1;
}

void mouse_event(uint32_t flags, int32_t dx, int32_t dy, int32_t data, uintptr_t extra)
{
    printf("mouse_event(0x%04x, %d, %d, %d, %lu)\n", flags, dx, dy, data, (unsigned long)extra);
    fflush(stdout);
}

void keybd_event(uint8_t key, uint8_t scan, uint32_t flags, uintptr_t extra)
{
    printf("keybd_event(0x%02x, %u, 0x%x, %lu)\n", key, scan, flags, (unsigned long)extra);
    fflush(stdout);
}
