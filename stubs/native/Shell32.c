/* Stand-in for the Windows shell's SHChangeNotify (Shell32.dll), built as libShell32.so: there is no
 * shell here whose icons could refresh, so it prints the notification it was given. */
#include <stdint.h>
#include <stdio.h>

void SHChangeNotify(uint64_t eventId, uint64_t flags, void *item1, void *item2)
{
    printf("SHChangeNotify: event 0x%08llx, flags 0x%llx, items %p %p\n",
           (unsigned long long)eventId, (unsigned long long)flags, item1, item2);
    fflush(stdout);
}
