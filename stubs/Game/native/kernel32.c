// Stand-in for the process calls (kernel32) that the smoke helper makes: the id of this process.
#include <stdint.h>
#include <unistd.h>

uint32_t GetCurrentProcessId(void) { return (uint32_t)getpid(); }
