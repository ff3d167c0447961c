/* Stand-in for kernel32's SetThreadExecutionState off Windows: keeps the state, returns the
   previous one and writes each call's flags to stderr. */
#include <stdio.h>

static unsigned int state;

unsigned int SetThreadExecutionState(unsigned int flags)
{
    unsigned int previous = state;
    state = flags;
    fprintf(stderr, "SetThreadExecutionState(0x%08X)\n", flags);
    return previous;
}
