/* Stand-in for kernel32.dll's GetConsoleWindow, which does not exist under Mono on Linux.
 * A Windows Forms program has no console window, so it answers NULL, as Windows does for one. */
#include <stddef.h>

void *GetConsoleWindow(void)
{
    return NULL;
}
