/* Stand-in for kernel32.dll's MoveFileExW, which Mono on Linux lacks. There is no restart to wait
   for here: it prints the path that Windows would delete at the next restart, and reports success. */
#include <stdint.h>
#include <stdio.h>

int MoveFileExW(const uint16_t *from, const uint16_t *to, int flags)
{
    printf("Queued for deletion at restart: ");
    for (; *from; from++)
        putchar(*from < 128 ? *from : '?');
    putchar('\n');
    fflush(stdout);
    return 1;
}
