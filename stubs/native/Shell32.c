/* Stand-in for the Windows shell's SHChangeNotify (Shell32.dll), built as libShell32.so: there is no
 * shell here whose icons could refresh, so it prints the notification it was given. */
#include <stdint.h>
#include <stdio.h>

void SHChangeNotify(int32_t eventId, uint32_t flags, void *item1, void *item2)
{
    printf("SHChangeNotify: event 0x%08x, flags 0x%x, items %p %p\n",
           (unsigned)eventId, (unsigned)flags, item1, item2);
    fflush(stdout);
}
