/*
 * Stand-in for Windows' ntdll.dll, which this machine lacks: only RtlGetVersion, for
 * src/Versioning/VersionWindows.cs. It reports the Windows version that the caller puts in
 * environment variables:
 *   WINDOWS_VERSION       major.minor.build, e.g. 10.0.22631
 *   WINDOWS_PRODUCT_TYPE  1 workstation, 2 domain controller, 3 server
 *   WINDOWS_SUITE_MASK    suite flags, e.g. 0x8000 for Home Server
 * Built by the test project into libntdll.so, which Mono loads for "ntdll.dll".
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

/* The layout of src/Versioning/OSVERSIONINFOEXA.cs. */
typedef struct
{
    int32_t os_version_info_size;
    int32_t major_version;
    int32_t minor_version;
    int32_t build_number;
    int32_t platform_id;
    uint16_t csd_version[128];
    int16_t service_pack_major;
    int16_t service_pack_minor;
    uint16_t suite_mask;
    uint8_t product_type;
    uint8_t reserved;
} os_version_info;

static long environment_number(const char *name)
{
    const char *value = getenv(name);
    return value ? strtol(value, NULL, 0) : 0;
}

uint32_t RtlGetVersion(os_version_info *info)
{
    const char *version = getenv("WINDOWS_VERSION");
    if (version)
        sscanf(version, "%d.%d.%d", &info->major_version, &info->minor_version, &info->build_number);
    info->platform_id = 2; /* VER_PLATFORM_WIN32_NT */
    info->product_type = (uint8_t)environment_number("WINDOWS_PRODUCT_TYPE");
    info->suite_mask = (uint16_t)environment_number("WINDOWS_SUITE_MASK");
    return 0; /* STATUS_SUCCESS */
}
