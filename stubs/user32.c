/*
 * Stand-in for Windows' user32.dll, which this machine lacks: only GetSystemMetrics, for
 * src/Versioning/VersionWindows.cs. SM_SERVERR2 (89) answers the environment variable
 * WINDOWS_SERVERR2 (a build number on Server 2003 R2, else 0); other metrics answer 0.
 * Built by the test project into libuser32.so, which Mono loads for "user32.dll".
 */
#include <stdlib.h>

#define SM_SERVERR2 89

int GetSystemMetrics(int index)
{
    const char *value = getenv("WINDOWS_SERVERR2");
    return index == SM_SERVERR2 && value ? atoi(value) : 0;
}
